using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace UtcPropClock {
    public static class Disclaimer {

        public const string Version = "IonoWatch 1.0";

        private static readonly string De =
"IonoWatch 1.0\r\n" +
"© 2026 Jan Beispiel, N0CALL – entwickelt mit Unterstützung von Grok Bot (KI)\r\n\r\n" +
"IonoWatch ist kostenlose Software (Freeware). Die Nutzung erfolgt auf eigene Verantwortung; Ausbreitungsvorhersagen können falsch sein. Nicht für sicherheitskritische Zwecke.\r\n\r\n" +
"Zum Abruf von Daten nimmt IonoWatch Verbindung mit mehreren externen Internet-Servern auf (z. B. KC2G, NOAA SWPC, hamqsl.com, Reverse Beacon Network, wspr.live, PSK Reporter). Ihr Rufzeichen wird an das Reverse Beacon Network übertragen, Ihr ungefährer Standort an wspr.live. Keine Telemetrie, der Autor erhebt keine Daten.\r\n\r\n" +
"IonoWatch sendet niemals und ändert keine Einstellungen Ihres PCs. Ein eigener CW-Skimmer kann die Genauigkeit verbessern, ist aber nicht erforderlich.\r\n\r\n" +
"Vollständige Lizenz-, Haftungs-, Datenschutz- und Drittanbieterhinweise: Schaltfläche „Rechtliche Hinweise“ oder Datei LEGAL.txt.";

        private static readonly string En =
"IonoWatch 1.0\r\n" +
"© 2026 Jan Beispiel, N0CALL – developed with the assistance of Grok Bot (AI)\r\n\r\n" +
"IonoWatch is free software (freeware). Use is at your own risk; propagation forecasts can be wrong. Not for safety-critical use.\r\n\r\n" +
"To fetch data, IonoWatch connects to several external internet servers (e.g. KC2G, NOAA SWPC, hamqsl.com, Reverse Beacon Network, wspr.live, PSK Reporter). Your callsign is sent to the Reverse Beacon Network, your approximate location to wspr.live. No telemetry, nothing is collected by the author.\r\n\r\n" +
"IonoWatch never transmits and does not change your PC settings. An own CW Skimmer can improve accuracy but is not required.\r\n\r\n" +
"Full license, liability, privacy and third-party notices: button \"Full legal notices\" or file LEGAL.txt.";

        /// <summary>
        /// Any language other than "de" gets the English text.
        /// </summary>
        public static string Text() { return L.Lang == "de" ? De : En; }

        public static bool Accepted(string ini) {
            try {
                // Only an exact "DisclaimerAccepted=1" line counts. A missing or unreadable file
                // means not accepted.
                if (File.Exists(ini)) foreach (string ln in File.ReadAllLines(ini))
                    if (ln.Trim() == "DisclaimerAccepted=1") return true;
            } catch { }
            return false;
        }
        public static void Store(string ini) {
            try {
                List<string> lines = new List<string>();
                if (File.Exists(ini)) foreach (string ln in File.ReadAllLines(ini))
                    if (ln.Trim().Length > 0 && !ln.Trim().StartsWith("DisclaimerAccepted")) lines.Add(ln);
                lines.Add("DisclaimerAccepted=1");
                // Write failures are swallowed, so the disclaimer simply shows again on the next
                // start.
                File.WriteAllLines(ini, lines.ToArray());
            } catch { }
        }

        public static void OpenLegal(IWin32Window owner) {
            string p = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "LEGAL.txt");
            // Shell execution is needed to open the .txt with its associated program.
            try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message + "\r\n" + p, Version); }
        }

        /// <summary>Shows the disclaimer. firstRun=true enables Accept/Decline.</summary>
        public static bool Show(IWin32Window owner, bool firstRun) {
            bool de = L.Lang == "de";
            using (Form f = new Form()) {
                f.Text = Version;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.Font = new System.Drawing.Font(L.UiFont, 9.5f);
                f.AutoScaleMode = AutoScaleMode.Dpi;
                f.ClientSize = new System.Drawing.Size(560, 380);
                f.TopMost = true;
                f.ShowInTaskbar = firstRun;

                TextBox tb = new TextBox();
                tb.Multiline = true; tb.ReadOnly = true; tb.ScrollBars = ScrollBars.Vertical;
                tb.Text = Text();
                tb.Dock = DockStyle.Fill; tb.BackColor = System.Drawing.SystemColors.Window;
                tb.TabStop = false; tb.BorderStyle = BorderStyle.None;
                Panel pan = new Panel();
                pan.Dock = DockStyle.Fill; pan.Padding = new Padding(14, 12, 14, 4);
                pan.Controls.Add(tb);

                FlowLayoutPanel bp = new FlowLayoutPanel();
                // Right-to-left flow puts the first added button at the far right: ok, then
                // decline, legal and lang.
                bp.Dock = DockStyle.Bottom; bp.FlowDirection = FlowDirection.RightToLeft;
                bp.Height = 46; bp.Padding = new Padding(8);

                Button ok = new Button(); ok.Text = firstRun ? (de ? "Akzeptieren" : "Accept") : "OK";
                ok.Width = 105; ok.Height = 28; ok.DialogResult = DialogResult.OK;
                bp.Controls.Add(ok);
                Button decline = null;
                if (firstRun) {
                    decline = new Button(); decline.Text = de ? "Beenden" : "Exit";
                    decline.Width = 105; decline.Height = 28; decline.DialogResult = DialogResult.Cancel;
                    bp.Controls.Add(decline);
                    f.CancelButton = decline;
                }
                Button legal = new Button(); legal.Text = de ? "Rechtliche Hinweise" : "Full legal notices";
                legal.AutoSize = true; legal.Height = 28;
                legal.Click += (s, e) => { OpenLegal(f); };
                bp.Controls.Add(legal);
                Button lang = new Button(); lang.Text = de ? "English" : "Deutsch";
                lang.Width = 90; lang.Height = 28;
                lang.Click += (s, e) => {
                    // The local flag toggles the display language only. L.Lang and Text() are left
                    // unchanged.
                    de = !de; tb.Text = de ? De : En; lang.Text = de ? "English" : "Deutsch";
                    legal.Text = de ? "Rechtliche Hinweise" : "Full legal notices";
                    ok.Text = firstRun ? (de ? "Akzeptieren" : "Accept") : "OK";
                    if (decline != null) decline.Text = de ? "Beenden" : "Exit";
                };
                bp.Controls.Add(lang);

                // Docking runs from the last-added control backwards, so bp takes the bottom strip
                // first and pan fills the rest. Adding them in the other order lets the panel
                // cover the buttons.
                f.Controls.Add(pan);
                f.Controls.Add(bp);
                f.AcceptButton = ok;
                // Clears any selection the read-only box gets on first focus and puts focus on OK,
                // so Enter accepts.
                f.Shown += (s, e) => { tb.SelectionLength = 0; ok.Focus(); };
                // Only OK counts as acceptance. Closing the window from the title bar also returns
                // false.
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
