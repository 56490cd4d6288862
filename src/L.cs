using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace UtcPropClock {
public static class L {
  public static string Lang = "de";
  public static CultureInfo Ci = CultureInfo.GetCultureInfo("de-DE");
  public static string UiFont = "Segoe UI", UiSemi = "Segoe UI Semibold", DateFont = "Consolas";
  public static readonly string[] Codes = new string[]{"de","en","es","zh","ja","ru"};
  static readonly Dictionary<string,string> rev = new Dictionary<string,string>();
  static Dictionary<string,string> tab;

  // Map a translated text back to its German source text.
  public static string Src(string s) {
    if (s == null) return s;
    string t;
    lock (rev) return rev.TryGetValue(s, out t) ? t : s;
  }
  /// <summary>
  /// The exe directory from the last Init is reused, so only the language changes.
  /// </summary>
  public static void Switch(string code) { Init(exeDirS ?? AppDomain.CurrentDomain.BaseDirectory, code); }
  static readonly ToolTip tips = new ToolTip();
  static readonly List<KeyValuePair<Control,string>> tipList = new List<KeyValuePair<Control,string>>();
  /// <summary>
  /// The German text is stored so that Relabel can translate the tooltip again after a language
  /// switch.
  /// </summary>
  public static void Tip(Control c, string de) { tips.SetToolTip(c, T(de)); tipList.Add(new KeyValuePair<Control,string>(c, de)); }
  public static void Relabel(Control root) {
    if (root == null || root.IsDisposed) return;
    // Controls translate their own Text (Src+T). TextBoxBase's Text is editable user content
    // and ComboBox Text would T() the DataSource labels back.
    if (!(root is TextBoxBase) && !(root is ComboBox) && !string.IsNullOrEmpty(root.Text)) {
      // Src comes first, so already translated text is mapped back to German before T. A second
      // language switch would otherwise look up a translation whose key is not in the table.
      string x = T(Src(root.Text)); if (x != root.Text) root.Text = x;
    }
    if (root.ContextMenuStrip != null) RelabelItems(root.ContextMenuStrip.Items);
    if (root is ToolStrip) RelabelItems(((ToolStrip)root).Items);
    foreach (Control c in root.Controls) Relabel(c);
    tipList.RemoveAll(kv => kv.Key.IsDisposed);
    foreach (var kv in tipList) tips.SetToolTip(kv.Key, T(kv.Value));
  }
  static void RelabelItems(ToolStripItemCollection items) {
    foreach (ToolStripItem it in items) {
      if (!string.IsNullOrEmpty(it.Text)) it.Text = T(Src(it.Text));
      var dd = it as ToolStripDropDownItem; if (dd != null) RelabelItems(dd.DropDownItems);
    }
  }

  // Read "Language=xx" straight from ini text; a missing or unreadable file gives null.
  static string IniLang(string path) {
    // Only the exact key "Language" counts, and the first match wins. Any I/O error gives null.
    try { if (File.Exists(path)) { foreach (string line in File.ReadAllLines(path)) {
      int i = line.IndexOf('='); if (i > 0 && line.Substring(0, i).Trim() == "Language") return line.Substring(i + 1).Trim().ToLowerInvariant();
    }}} catch {}
    return null;
  }
  public static void Init(string exeDir, string force) {
    inited = true; exeDirS = exeDir;
    // The precedence is the forced code, then UtcClock.ini, then UtcClockMap.ini, and English when
    // none of these gives a value.
    string code = force ?? IniLang(Path.Combine(exeDir, "UtcClock.ini")) ?? IniLang(Path.Combine(exeDir, "UtcClockMap.ini")) ?? "en";
    // A code that is set but unknown falls back to German, not English.
    if (Array.IndexOf(Codes, code) < 0) code = "de";
    Lang = code;
    Ci = CultureInfo.GetCultureInfo(code == "de" ? "de-DE" : code == "en" ? "en-GB" : code == "es" ? "es-ES" : code == "zh" ? "zh-CN" : code == "ja" ? "ja-JP" : "ru-RU");
    if (code == "zh") { UiFont = "Microsoft YaHei UI"; UiSemi = "Microsoft YaHei UI"; DateFont = "Microsoft YaHei UI"; } // Consolas has no CJK glyphs
    else if (code == "ja") { UiFont = "Yu Gothic UI"; UiSemi = "Yu Gothic UI Semibold"; DateFont = "Yu Gothic UI"; }
    else { UiFont = "Segoe UI"; UiSemi = "Segoe UI Semibold"; DateFont = "Consolas"; }
    // tab is cleared before the German early return, so switching back to German stops all
    // translation.
    tab = null;
    if (code == "de") return; // German source text needs no translation.
    string file = Path.Combine(Path.Combine(exeDir, "lang"), code + ".txt");
    try {
      // A missing or unreadable language file leaves tab null, so the German source text is shown.
      if (!File.Exists(file)) return;
      var t = new Dictionary<string,string>();
      foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
        // '#' starts a comment line. The key is the text before the first '=', the value is
        // unescaped, and a repeated key keeps the last line.
        if (line.Length == 0 || line[0] == '#') continue;
        int i = line.IndexOf('='); if (i <= 0) continue;
        t[line.Substring(0, i).Trim()] = Unesc(line.Substring(i + 1));
      }
      tab = t;
    } catch {}
  }
  static string exeDirS; static bool inited;
  /// <summary>
  /// Lazy init, so T works even if Init was never called.
  /// </summary>
  static void Ensure() { if (!inited) Init(AppDomain.CurrentDomain.BaseDirectory, null); }
  /// <summary>
  /// \n, \t, \r and \s (space) are decoded, and any other escaped character is taken literally. A
  /// lone trailing backslash is kept.
  /// </summary>
  public static string Unesc(string s) {
    if (s.IndexOf('\\') < 0) return s;
    var b = new StringBuilder();
    for (int i = 0; i < s.Length; i++) {
      if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i];
        b.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 's' ? ' ' : c == 'r' ? '\r' : c); }
      else b.Append(s[i]);
    }
    return b.ToString();
  }
  public static string Key(string s) {
    // This is 32-bit FNV-1a over the UTF-16 code units, giving "s" plus 8 lowercase hex digits.
    // The multiply relies on unchecked wrap-around modulo 2^32.
    uint h = 2166136261; foreach (char ch in s) { h ^= ch; h *= 16777619; } return "s" + h.ToString("x8");
  }
  public static string T(string s) {
    Ensure();
    if (tab == null || s == null) return s;
    string v;
    // Each translation is recorded against its German source so that Src can invert it. The lock
    // pairs with the one in Src.
    if (tab.TryGetValue(Key(s), out v)) { lock (rev) rev[v] = s; return v; }
    return s;
  }

  /// <summary>
  /// German and Russian use "dmy", Spanish uses "dsl", and the others use "ymd".
  /// </summary>
  public static string DefDateFmt { get { return Lang == "en" || Lang == "zh" || Lang == "ja" ? "ymd" : Lang == "es" ? "dsl" : "dmy"; } }
  public static string NativeName(string c) { return c == "de" ? "Deutsch" : c == "en" ? "English" : c == "es" ? "Español" : c == "zh" ? "中文" : c == "ja" ? "日本語" : c == "ru" ? "Русский" : c; }
  // Weekday prefix for the clock. The Japanese weekday is a single kanji, written in () as usual.
  public static string Weekday(DateTime d, string code) {
    if (code == "off") return "";
    string[] n = code == "en" ? new[]{"Sun","Mon","Tue","Wed","Thu","Fri","Sat"}
      : code == "es" ? new[]{"dom","lun","mar","mié","jue","vie","sáb"}
      : code == "zh" ? new[]{"周日","周一","周二","周三","周四","周五","周六"}
      : code == "ja" ? new[]{"日","月","火","水","木","金","土"}
      : code == "ru" ? new[]{"вс","пн","вт","ср","чт","пт","сб"}
      : new[]{"So","Mo","Di","Mi","Do","Fr","Sa"};
    // DayOfWeek counts Sunday as 0, which matches the order of every array above.
    string w = n[(int)d.DayOfWeek];
    return code == "ja" ? "(" + w + ")" : w;
  }
}
// Read the operator's call and grid from WinWarbler. The two fields it types into have
// fixed control IDs, so we address them directly instead of guessing a position.
static class WwReader {
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
  [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr p, EnumProc cb, IntPtr l);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr h, int m, IntPtr w, StringBuilder l, int f, int to, out IntPtr r);
  [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
  [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr h);
  public static int CallId = 194, GridId = 189;
  public static string State = "";
  delegate bool EnumProc(IntPtr h, IntPtr l);
  static IntPtr hCall, hGrid;
  static EnumProc ka;

  static string Text(IntPtr h) {
    var sb = new StringBuilder(64); IntPtr r;
    // 0x000D is WM_GETTEXT and flag 2 is SMTO_ABORTIFHUNG. A hung or slow window (250 ms) yields
    // null instead of blocking. wParam matches the 64-character buffer.
    if (SendMessageTimeout(h, 0x000D, (IntPtr)64, sb, 2, 250, out r) == IntPtr.Zero) return null;
    return sb.ToString().Trim();
  }
  static void Find() {
    hCall = hGrid = IntPtr.Zero;
    var pids = new HashSet<uint>();
    // Only the PIDs are kept, and each Process object is disposed at once.
    foreach (var p in Process.GetProcessesByName("WinWarbler")) { pids.Add((uint)p.Id); p.Dispose(); }
    if (pids.Count == 0) { State = "WinWarbler läuft nicht"; return; }
    IntPtr main = IntPtr.Zero;
    EnumWindows((h, x) => {
      uint pid; GetWindowThreadProcessId(h, out pid);
      if (!pids.Contains(pid) || !IsWindowVisible(h)) return true;
      var cap = new StringBuilder(256); GetWindowText(h, cap, 256);
      // The first visible top-level window of those processes whose title starts with "WinWarbler"
      // wins. Returning false ends the enumeration.
      if (cap.ToString().StartsWith("WinWarbler")) { main = h; return false; }
      return true;
    }, IntPtr.Zero);
    if (main == IntPtr.Zero) { State = "WinWarbler-Fenster nicht gefunden"; return; }
    EnumChildWindows(main, (h, x) => {
      var cls = new StringBuilder(64); GetClassName(h, cls, 64);
      if (!cls.ToString().EndsWith("TextBox")) return true;
      int id = GetDlgCtrlID(h);
      // Only the control ID decides which field is the call and which is the grid. The class name
      // just narrows the search to text boxes.
      if (id == CallId) hCall = h; else if (id == GridId) hGrid = h;
      return true;
    }, IntPtr.Zero);
    // The grid field is optional, so "ok" depends on the call field alone.
    State = hCall == IntPtr.Zero ? "Call-Feld nicht gefunden" : "ok";
  }
  public static bool Read(out string call, out string grid) {
    call = grid = "";
    try {
      // The window search runs only when there is no handle or the stored handle has become
      // invalid.
      if (hCall == IntPtr.Zero || !IsWindow(hCall)) Find();
      if (hCall == IntPtr.Zero) return false;
      string c = Text(hCall);
      // The handle is cleared so that the next Read searches again.
      if (c == null) { hCall = IntPtr.Zero; State = "WinWarbler antwortet nicht"; return false; }
      call = c.ToUpperInvariant();
      if (hGrid != IntPtr.Zero && IsWindow(hGrid)) grid = Text(hGrid) ?? "";
      // An implausible call is blanked but still counts as a successful read. The grid text is not
      // checked.
      if (!Regex.IsMatch(call, "^[A-Z0-9/]{3,15}$")) call = "";
      State = "ok";
      return true;
    } catch (Exception ex) { State = ex.Message; return false; }
  }
}

// Why data downloads fail.
public static class Net {
  // DataServer=host:port (UtcClockMap.ini): every http(s) request goes to http://<DataServer>/<host><path and query>,
  // the RBN and PSKReporter feeds to its host (stand-ins, stubs/DataServer).
  static string server;
  class ToServer : IWebRequestCreate {
    /// <summary>
    /// Even an https URI is sent as plain http to the server.
    /// </summary>
    public WebRequest Create(Uri u) { return WebRequest.CreateDefault(server == null ? u : new Uri("http://" + server + "/" + u.Host + u.PathAndQuery)); }
  }
  public static void UseServer(string hostPort) {
    server = hostPort;
    // This registration is process-wide: every later WebRequest.Create for http or https goes
    // through ToServer.
    WebRequest.RegisterPrefix("http://", new ToServer()); WebRequest.RegisterPrefix("https://", new ToServer());
  }
  /// <summary>
  /// With a server set, every host maps to the server's host name without its port.
  /// </summary>
  public static string Host(string host) { return server == null ? host : server.Split(':')[0]; }
  class St { public string Msg; public bool Tls; public DateTime T; }
  static readonly Dictionary<string, St> last = new Dictionary<string, St>();
  public static void Fail(string src, Exception ex) {
    var sb = new StringBuilder();
    bool tls = false;
    for (var e = ex; e != null; e = e.InnerException) {
      if (sb.Length > 0) sb.Append(" → ");
      sb.Append(e.Message);
      var w = e as WebException;
      if (w != null && (w.Status == WebExceptionStatus.TrustFailure || w.Status == WebExceptionStatus.SecureChannelFailure)) tls = true;
      string m = e.Message.ToLowerInvariant();
      // Message text in English and German also flags TLS trouble that the WebException status
      // does not show.
      if (m.Contains("ssl") || m.Contains("tls") || m.Contains("certificate") || m.Contains("zertifikat") || m.Contains("vertrauens") || m.Contains("trust")) tls = true;
    }
    // Only the latest failure per source is kept.
    lock (last) last[src] = new St { Msg = sb.ToString(), Tls = tls, T = DateTime.UtcNow };
  }
  /// <summary>
  /// A reason expires after 2 hours, but IsTls keeps reporting the last failure for good.
  /// </summary>
  public static string Reason(string src) { St s; lock (last) return last.TryGetValue(src, out s) && (DateTime.UtcNow - s.T).TotalHours < 2 ? s.Msg + (s.Tls ? " [TLS]" : "") : null; }
  public static bool IsTls(string src) { St s; lock (last) return last.TryGetValue(src, out s) && s.Tls; }
  public static string Report() {
    var sb = new StringBuilder("IonoWatch "+DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm")+" UTC, "+Environment.OSVersion+", .NET "+Environment.Version+"\r\n");
    lock (last) foreach (var kv in last) sb.Append(kv.Key+" "+kv.Value.T.ToString("HH:mm")+" UTC: "+kv.Value.Msg+(kv.Value.Tls?" [TLS]":"")+"\r\n");
    return sb.ToString();
  }

  // Advice for TLS failures, by Windows version. Nothing on the system is changed.
  public static string TlsHint() {
    // Version 6.1 gets the Windows 7 text and 6.2/6.3 the 8/8.1 text. All other versions get the
    // 10/11 text.
    var v = Environment.OSVersion.Version;
    // Only German or English is offered. Every other language gets English.
    bool de = L.Lang == "de";
    if (v.Major == 6 && v.Minor == 1) return de
      ? "Windows 7: Die Datenquellen verlangen TLS 1.2 und aktuelle Stammzertifikate.\n\n1. .NET Framework 4.8 installieren.\n2. Update KB3140245 installieren und TLS 1.2 wie von Microsoft beschrieben aktivieren (Registry-Wert „DefaultSecureProtocols“).\n3. Stammzertifikate aktualisieren (Microsoft-Stammzertifikat-Update).\n\nIonoWatch ändert selbst nichts."
      : "Windows 7: the data sources require TLS 1.2 and current root certificates.\n\n1. Install .NET Framework 4.8.\n2. Install update KB3140245 and enable TLS 1.2 as described by Microsoft (registry setting \"DefaultSecureProtocols\").\n3. Update the root certificates (Microsoft root certificate update).\n\nIonoWatch does not change anything itself.";
    if (v.Major == 6 && (v.Minor == 2 || v.Minor == 3)) return de
      ? "Windows 8/8.1: alle Windows-Updates und .NET Framework 4.8 installieren; Datum/Uhrzeit und Stammzertifikate prüfen. Auch ein Virenscanner mit HTTPS-Prüfung kann Zertifikatsfehler verursachen.\n\nIonoWatch ändert selbst nichts."
      : "Windows 8/8.1: install all Windows updates and .NET Framework 4.8; check date/time and the root certificates. A virus scanner with HTTPS scanning can also cause certificate errors.\n\nIonoWatch does not change anything itself.";
    return de
      ? "Windows 10/11: Datum und Uhrzeit prüfen, ausstehende Windows-Updates installieren und prüfen, ob ein Virenscanner/Proxy HTTPS-Verbindungen untersucht.\n\nIonoWatch ändert selbst nichts."
      : "Windows 10/11: check the date and time, install pending Windows updates, and check whether a virus scanner / proxy inspects HTTPS connections.\n\nIonoWatch does not change anything itself.";
  }
}

// Spots heard by a skimmer, read from its telnet feed.
class SkimHeard { public string Call; public double KHz; public int Snr; public DateTime T; }
class SkimFeed {
  /// <summary>
  /// Only "DX de" lines with a signed SNR in dB and a WPM field match. All other lines are ignored.
  /// </summary>
  static readonly Regex Rx = new Regex(@"^DX de \S+:\s+(\d+\.\d)\s+([A-Z0-9/]+)\s+(-?\d+) dB\s+\d+ WPM.*?(\d{4})Z", RegexOptions.Compiled);
  readonly List<SkimHeard> list = new List<SkimHeard>();
  readonly string login; readonly int port; readonly string host;
  volatile bool stop;
  public volatile string State = "nicht verbunden";
  public DateTime LastLine = DateTime.MinValue;
  public long Lines;
  Thread th; TcpClient client;
  public SkimFeed(string call, string host, int port) { this.host = host; login = string.IsNullOrEmpty(call) ? "N0CALL" : call; this.port = port; }
  /// <summary>
  /// Before the first line LastLine is MinValue, so Fresh is false.
  /// </summary>
  public bool Fresh { get { return (DateTime.UtcNow - LastLine).TotalMinutes < 15; } }
  public void Start() { stop = false;
    th = new Thread(() => { MapForm.DedicatedThread(); Run(); }) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "Skimmer" }; th.Start(); }
  /// <summary>
  /// Closing the client unblocks a pending Read, so the thread can notice stop.
  /// </summary>
  public void Stop() { stop = true; try { if (client != null) client.Close(); } catch {} }
  void Run() {
    while (!stop) {
      try {
        client = new TcpClient(); client.Connect(host, port);
        // After 120 s without data Read throws, which leads to a reconnect.
        var s = client.GetStream(); s.ReadTimeout = 120000;
        State = "verbunden";
        bool logged = false; var pend = new StringBuilder();
        byte[] b = new byte[4096];
        while (!stop) {
          int n = s.Read(b, 0, b.Length); if (n <= 0) break;
          pend.Append(Encoding.ASCII.GetString(b, 0, n));
          string t = pend.ToString();
          // When the buffered text ends in "call:" or "callsign:", the login is sent once. The
          // buffer is then cleared so the prompt is never parsed as a spot.
          if (!logged && Regex.IsMatch(t, @"call(sign)?\s*:\s*$", RegexOptions.IgnoreCase)) {
            var c = Encoding.ASCII.GetBytes(login + "\r\n"); s.Write(c, 0, c.Length); logged = true; pend.Clear(); continue;
          }
          int i;
          // Only complete lines are parsed, and a partial last line waits in pend for the next
          // read.
          while ((i = t.IndexOf('\n')) >= 0) { Parse(t.Substring(0, i).TrimEnd('\r')); t = t.Substring(i + 1); }
          pend.Clear(); pend.Append(t);
        }
      } catch (Exception ex) { State = "Fehler: " + ex.Message; }
      try { if (client != null) client.Close(); } catch {}
      // Reconnects are 30 s apart, with stop checked every second.
      for (int i = 0; i < 30 && !stop; i++) Thread.Sleep(1000);
    }
  }
  void Parse(string l) {
    var m = Rx.Match(l.Trim()); if (!m.Success) return;
    var h = new SkimHeard { Call = m.Groups[2].Value, KHz = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
      Snr = int.Parse(m.Groups[3].Value), T = DateTime.UtcNow };
    Lines++; LastLine = h.T;
    // Pruning runs when the list holds over 20000 entries or spans more than 60 minutes, and it
    // drops entries older than 60 minutes.
    lock (list) { list.Add(h); if (list.Count > 20000 || (list.Count > 0 && (h.T - list[0].T).TotalMinutes > 60)) list.RemoveAll(q => (h.T - q.T).TotalMinutes > 60); }
  }
  /// <summary>
  /// A copy is returned, so callers can iterate without holding the lock.
  /// </summary>
  public List<SkimHeard> Snapshot() { lock (list) return new List<SkimHeard>(list); }
}
}
