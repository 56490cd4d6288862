using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    public class LangTests
    {
        static string Root()
        {
            var d = new DirectoryInfo(Path.GetDirectoryName(typeof(LangTests).Assembly.Location));
            while (!File.Exists(Path.Combine(d.FullName, "IonoWatch.csproj"))) d = d.Parent;
            return d.FullName;
        }

        // Tokens from t[i] up to a char of stop at bracket depth 0 (only depth-0 tokens):
        // '"' string literal (text), 'i' identifier, 'o' operator or opening bracket.
        static List<KeyValuePair<char, string>> Scan(string t, int i, string stop)
        {
            // Brackets of all three kinds raise the depth, so a stop character inside a nested
            // call or indexer does not end the scan.
            var r = new List<KeyValuePair<char, string>>(); int depth = 0;
            while (i < t.Length)
            {
                char c = t[i];
                if (c == '"' || (c == '@' || c == '$') && t[i + 1] == '"')
                {
                    bool verb = c == '@', interp = c == '$'; int j = c == '"' ? i + 1 : i + 2; var b = new StringBuilder();
                    for (; ; j++)
                    {
                        // In a verbatim string, a doubled quote stands for one quote and does not
                        // end the literal.
                        if (verb && t[j] == '"' && t[j + 1] == '"') { b.Append('"'); j++; continue; }
                        if (t[j] == '"') break;
                        if (!verb && t[j] == '\\')
                        {
                            char e = t[++j];
                            if (e == 'u') { b.Append((char)Convert.ToInt32(t.Substring(j + 1, 4), 16)); j += 4; }
                            else b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e);
                            continue;
                        }
                        b.Append(t[j]);
                    }
                    // Interpolated strings and literals nested in brackets are never returned.
                    if (depth == 0 && !interp) r.Add(new KeyValuePair<char, string>('"', b.ToString()));
                    i = j + 1; continue;
                }
                // A char literal is skipped whole so a quote or bracket inside it is not read as
                // code; for '\'' the search for the closing quote starts at i + 3, past the
                // escaped one.
                if (c == '\'') { i = t.IndexOf('\'', i + (t[i + 1] == '\\' ? 3 : 2)) + 1; continue; }
                // Stops at the newline, not past it; the newline is then read as an ordinary char.
                if (c == '/' && t[i + 1] == '/') { i = t.IndexOf('\n', i); continue; }
                if (c == '/' && t[i + 1] == '*') { i = t.IndexOf("*/", i) + 2; continue; }
                // Checked only after literals and comments, so a stop char inside a string or
                // comment never ends the scan.
                if (depth == 0 && stop.IndexOf(c) >= 0) break;
                if (depth == 0)
                {
                    var m = Regex.Match(t.Substring(i, Math.Min(60, t.Length - i)), @"^([A-Za-z_]\w*|==|!=|\?\?|[?:+,.(\[])");
                    bool id = char.IsLetter(c) || c == '_';
                    // A letter preceded by a letter, digit or underscore is mid-word and yields no
                    // token, e.g. the f suffix of 2.5f.
                    if (m.Success && !(id && (char.IsLetterOrDigit(t[i - 1]) || t[i - 1] == '_')))
                        r.Add(new KeyValuePair<char, string>(id ? 'i' : 'o', m.Value));
                    // Single-char matches such as ( and [ fall through, so the depth counter below
                    // sees them.
                    if (m.Success && m.Length > 1) { i += m.Length; continue; }
                }
                if ("([{".IndexOf(c) >= 0) depth++; else if (")]}".IndexOf(c) >= 0) depth--;
                i++;
            }
            return r;
        }

        // Texts an expression hands to L.T: its literals (not those compared with ==/!=) and, for
        // arrays/fields/locals named in it, the texts stored into them.
        static void Collect(List<KeyValuePair<char, string>> tk, string file, Dictionary<string, string> src, HashSet<string> texts, HashSet<string> seen)
        {
            for (int k = 0; k < tk.Count; k++)
            {
                string prev = k > 0 ? tk[k - 1].Value : "", next = k + 1 < tk.Count ? tk[k + 1].Value : "";
                // Literals beside == or != are comparisons, not shown texts; literals without a
                // letter, such as ": ", are ignored.
                if (tk[k].Key == '"' && prev != "==" && prev != "!=" && next != "==" && next != "!=" && tk[k].Value.Any(char.IsLetter))
                    texts.Add(tk[k].Value);
                // A name followed by . or ( is an object or a call, not a value. The name|file key
                // in seen stops endless recursion when names are assigned from each other.
                if (tk[k].Key == 'i' && next != "." && next != "(" && seen.Add(tk[k].Value + "|" + file))
                    Resolve(tk[k].Value, file, src, texts, seen);
            }
        }

        static void Resolve(string name, string file, Dictionary<string, string> src, HashSet<string> texts, HashSet<string> seen)
        {
            // A foreach variable resolves to the collection in its header, searched in the same
            // file only.
            var fe = Regex.Match(src[file], @"foreach\s*\(\s*[\w<>\[\],]+\s+" + name + @"\s+in\s+");
            if (fe.Success) { Collect(Scan(src[file], fe.Index + fe.Length, ")"), file, src, texts, seen); return; }
            foreach (var f in src)
                foreach (Match m in Regex.Matches(f.Value, @"(?<!\w)" + name + @"\s*(\[[^\]=;]*\])?\s*=(?![=>])\s*(new\s*[\w\s]*\[\s*\]\s*)?(\{)?"))
                {
                    // A braced initialiser is scanned to }, a plain value to ; or ,.
                    var tk = Scan(f.Value, m.Index + m.Length, m.Groups[3].Success ? "}" : ";,");
                    // a plain copy (holdModeS[b] = mode) is followed; otherwise only its literals count
                    if (tk.Count != 1 || tk[0].Key != 'i') Collect(tk.Where(p => p.Key != 'i').ToList(), f.Key, src, texts, seen);
                    else if (seen.Add(tk[0].Value + "|" + f.Key)) Resolve(tk[0].Value, f.Key, src, texts, seen);
                }
        }

        [Fact]
        public void EveryTextPassedToLTHasAnEnglishLine()
        {
            string root = Root();
            var src = Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllText);
            var texts = new HashSet<string>(); var seen = new HashSet<string>();
            foreach (var f in src)
                foreach (Match m in Regex.Matches(f.Value, @"\bL\.(T|Tip)\("))
                {
                    var tk = Scan(f.Value, m.Index + m.Length, ")");
                    // L.Tip takes the control first, so its text starts after the first comma at
                    // depth 0.
                    if (m.Groups[1].Value == "Tip") tk = tk.SkipWhile(p => p.Value != ",").Skip(1).ToList();
                    Collect(tk, f.Key, src, texts, seen);
                }
            var en = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(root, "lang", "en.txt"), Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                // Lines starting with # and lines without a key before = are skipped; keys are
                // trimmed and values unescaped.
                if (line.Length > 0 && line[0] != '#' && i > 0) en[line.Substring(0, i).Trim()] = L.Unesc(line.Substring(i + 1));
            }
            Assert.Contains("Schnell (15°, Standard)", texts);          // AccLabels
            Assert.Contains("zeitlich getrennt", texts);                // holdModeS via mode
            Assert.Contains("SW", texts);                               // antenna sector names
            // Writes a leading or trailing space as \s, so " ab" prints as \sab and the space
            // stays visible in the message.
            Func<string, string> esc = s => Regex.Replace(s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"), "^ | $", "\\s");
            var missing = texts.Where(s => !en.ContainsKey(L.Key(s))).OrderBy(s => s, StringComparer.Ordinal).Select(s => L.Key(s) + "=" + esc(s)).ToList();
            Assert.True(missing.Count == 0, "lang/en.txt lacks these texts (German shown, put the English after '='):\n" + string.Join("\n", missing));
            Assert.DoesNotContain(en, kv => kv.Value.Trim().Length == 0);
        }
        /// <summary>
        /// Depth-first, with the parent before its children; the round-trip check compares these
        /// arrays element by element, so the order matters.
        /// </summary>
        static IEnumerable<string> Texts(Control c) { return new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts)); }

        [Fact]
        public void SwitchAndRelabelTranslateAnOpenFormBothWays()
        {
            string bin = Path.Combine(Root(), "bin");          // the build ships the files beside the exe
            Assert.True(File.Exists(Path.Combine(bin, "help", "help-en.html")) && File.Exists(Path.Combine(bin, "help", "hilfe-de.html")) && File.Exists(Path.Combine(bin, "LEGAL.txt")));
            L.Init(bin, "de");
            using (Form f = ClockForm.BuildClockSettings(false, true, "dmy", "auto"))
            {
                Control ok = (Control)f.AcceptButton;
                L.Tip(ok, "Einstellungen");
                // Reads the static ToolTip of L to see what L.Tip registered.
                var tips = (ToolTip)Priv.Get(typeof(L), null, "tips");
                string[] de = Texts(f).ToArray();
                // Switch alone does not change the open form; Relabel rewrites its texts, and
                // switching back must restore every German text exactly.
                L.Switch("en"); L.Relabel(f);
                Assert.Equal("en", L.Lang);
                string[] en = Texts(f).ToArray();
                foreach (string t in new[] { "Clock – settings", "Time format", "Show seconds", "Date format", "Weekday", "Cancel" }) Assert.Contains(t, en);
                Assert.Equal("Settings", tips.GetToolTip(ok));
                L.Switch("de"); L.Relabel(f);
                Assert.Equal(de, Texts(f).ToArray());
                Assert.Equal("Einstellungen", tips.GetToolTip(ok));
            }
        }
    }
}
