using System; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Windows.Forms;
namespace UtcPropClock {
  public partial class MapForm {
    /// <summary>Baut den Einstellungsdialog (DXLab-Uebernahme, Locator, Leistung, Antenne, Genauigkeit, Skimmer, Sprache). Liefert Validate/Read-Delegates an den Aufrufer.</summary>
    public static Form BuildSettings(string dxCall, string dxGrid, bool cFromDx, string uCall, bool lFromDx, string uLoc,
        double power, double gain, out Func<string> validate, out Action<Action<bool, string, bool, string, double, double>> read) {
      // Builds the settings dialog without showing it. The caller shows it and then pulls the
      // values out through read. Accuracy, skimmer time, language and the near-skimmer flag go
      // into static fields only when OK passes validation.
      var dlg = new Form { Text = L.T("Einstellungen"), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
        ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, Font = new Font(L.UiFont, 9F), AutoScaleMode = AutoScaleMode.Dpi,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
      var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill };
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      Func<string, Label> lb = s => new Label { Text = s, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 7, 8, 3) };
      var tCall = new TextBox { Width = 120, CharacterCasing = CharacterCasing.Upper, MaxLength = 15, Anchor = AnchorStyles.Left };
      var cCall = new CheckBox { Text = L.T("aus DXLab übernehmen"), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(10, 5, 0, 3) };
      var tLoc = new TextBox { Width = 120, MaxLength = 8, Anchor = AnchorStyles.Left };
      var cLoc = new CheckBox { Text = L.T("aus DXLab übernehmen"), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(10, 5, 0, 3) };
      var cbPow = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, Anchor = AnchorStyles.Left };
      cbPow.Items.AddRange(PowerLabels);
      // If the stored power does not map to a class in Powers, the third entry is selected.
      int pi = Array.IndexOf(Powers, PowerClass(power)); cbPow.SelectedIndex = pi >= 0 ? pi : 2;
      var cbAnt = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left };
      cbAnt.Items.AddRange(AntLabels);
      // Gains are matched with a 0.01 tolerance because they come back from the ini as formatted
      // doubles. An unmatched gain selects the second entry.
      int ai = Array.FindIndex(AntGains, gg => Math.Abs(gg - gain) < .01); cbAnt.SelectedIndex = ai >= 0 ? ai : 1;
      // Sizes the antenna box to its widest label plus scrollbar and padding. The accuracy,
      // skimmer and language boxes and the note labels reuse cbAnt.Width, so it must be set before
      // they are built.
      using (Graphics mg = cbAnt.CreateGraphics()) { int aw = 0; foreach (string s in AntLabels) { Size z = TextRenderer.MeasureText(mg, s, dlg.Font); aw = Math.Max(aw, z.Width); } cbAnt.Width = aw + SystemInformation.VerticalScrollBarWidth + 16; }
      // Expects dxCall and dxGrid to be non-null. An empty DXLab value disables its checkbox, so
      // the user cannot adopt a missing value.
      bool hasDxCall = dxCall.Length > 0, hasDxGrid = dxGrid.Length > 0;
      cCall.Enabled = hasDxCall; cLoc.Enabled = hasDxGrid;
      cCall.Checked = hasDxCall && cFromDx; cLoc.Checked = hasDxGrid && lFromDx;
      // ownCall and ownLoc hold the user's own entries apart from what the boxes show. Ticking a
      // box and unticking it again brings the own entry back.
      string ownCall = uCall, ownLoc = uLoc;
      // When checked, the box is read-only and shows the DXLab value. Setting Text raises
      // TextChanged, but the handlers below ignore it while the box is checked, so the own value
      // is kept.
      Action sync = () => { tCall.ReadOnly = cCall.Checked; tLoc.ReadOnly = cLoc.Checked;
        tCall.Text = cCall.Checked ? dxCall : ownCall; tLoc.Text = cLoc.Checked ? dxGrid : ownLoc; };
      // When unticking with no own call stored, the DXLab value is used as the starting point so
      // the field does not go blank.
      cCall.CheckedChanged += (_, __) => { if (!cCall.Checked && ownCall.Length == 0) ownCall = dxCall; sync(); };
      cLoc.CheckedChanged += (_, __) => { if (!cLoc.Checked && ownLoc.Length == 0) ownLoc = dxGrid; sync(); };
      tCall.TextChanged += (_, __) => { if (!cCall.Checked) ownCall = tCall.Text; };
      tLoc.TextChanged += (_, __) => { if (!cLoc.Checked) ownLoc = tLoc.Text; };
      // Fills the boxes once for the initial checkbox state.
      sync();
      grid.Controls.Add(lb(L.T("Rufzeichen")), 0, 0); grid.Controls.Add(tCall, 1, 0); grid.Controls.Add(cCall, 2, 0);
      grid.Controls.Add(lb(L.T("Locator")), 0, 1); grid.Controls.Add(tLoc, 1, 1); grid.Controls.Add(cLoc, 2, 1);
      var rowPow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0), WrapContents = false };
      rowPow.Controls.Add(cbPow);
      grid.Controls.Add(lb(L.T("Leistung")), 0, 2); grid.Controls.Add(rowPow, 1, 2); grid.SetColumnSpan(rowPow, 2);
      grid.Controls.Add(lb(L.T("Antenne")), 0, 3); grid.Controls.Add(cbAnt, 1, 3); grid.SetColumnSpan(cbAnt, 2);
      var lbNote = new Label { Text = L.T("Bei Nutzung von DXLab werden Rufzeichen und Locator automatisch übernommen und können hier überschrieben werden."), AutoSize = true, MaximumSize = new Size(cbAnt.Width + 90, 0), Margin = new Padding(0, 10, 0, 4), ForeColor = Color.FromArgb(48, 48, 48) };
      // -1 means no choice was made. It is replaced only by a successful OK, and ShowSettings
      // applies it only when it is > 0.
      SettingsAcc = -1;
      // P.533-Genauigkeit
      var cbAcc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left, Width = cbAnt.Width };
      foreach (string s in AccLabels) cbAcc.Items.Add(L.T(s));
      // If AccStep is not in AccSteps, the first entry is shown.
      cbAcc.SelectedIndex = Math.Max(0, Array.IndexOf(AccSteps, AccStep));
      grid.Controls.Add(lb(L.T("Genauigkeit")), 0, 4); grid.Controls.Add(cbAcc, 1, 4); grid.SetColumnSpan(cbAcc, 2);
      var lbAccNote = new Label { Text = L.T("Gilt für die ITU-R-P.533-Vorhersage. Schnell zeigt das aktuelle Band nach etwa 1–2 s (Abweichung meist unter 1 dB). Höhere Genauigkeit kann deutlich länger dauern: Genau etwa 1–2 Minuten, Maximal mehrere Minuten für alle Bänder."), AutoSize = true, MaximumSize = new Size(cbAnt.Width + 90, 0), Margin = new Padding(0, 4, 0, 4), ForeColor = Color.FromArgb(48, 48, 48) };
      grid.Controls.Add(lbAccNote, 0, 5); grid.SetColumnSpan(lbAccNote, 3);
      // Skimmer-Anzeigedauer
      SettingsCq = -1;
      var cbCq = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left, Width = cbAnt.Width };
      foreach (int m in CqSteps) cbCq.Items.Add(m + L.T(" min"));
      // If CqMin is not one of CqSteps, the first entry is shown.
      cbCq.SelectedIndex = Math.Max(0, Array.IndexOf(CqSteps, CqMin));
      grid.Controls.Add(lb(L.T("Skimmer-Anzeige")), 0, 6); grid.Controls.Add(cbCq, 1, 6); grid.SetColumnSpan(cbCq, 2);
      // Sprache
      SettingsLang = null;
      var cbLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left, Width = cbAnt.Width };
      // Order must match the items added below, since the selected index picks the code.
      string[] lc = { "de", "en" };
      cbLang.Items.Add("Deutsch"); cbLang.Items.Add("English");
      // Any language other than "en" preselects Deutsch.
      cbLang.SelectedIndex = L.Lang == "en" ? 1 : 0;
      grid.Controls.Add(lb(L.T("Sprache / Language")), 0, 7); grid.Controls.Add(cbLang, 1, 7); grid.SetColumnSpan(cbLang, 2);
      // nahe Skimmer am fernen Hotspot ausblenden
      var chkNear = new CheckBox { Text = L.T("Skimmer unter 2000 km erst beim Hineinzoomen zeigen"), AutoSize = true,
        Checked = SkimNearZoom, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 4) };
      grid.Controls.Add(chkNear, 1, 8); grid.SetColumnSpan(chkNear, 2);
      grid.Controls.Add(lbNote, 0, 9); grid.SetColumnSpan(lbNote, 3);
      var err = new Label { AutoSize = true, ForeColor = Color.FromArgb(176, 0, 0), Margin = new Padding(0, 2, 0, 2) };
      grid.Controls.Add(err, 0, 10); grid.SetColumnSpan(err, 3);
      var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
      var bv = new Button { Text = L.T("OK"), Width = 80, Height = 26 }; var bc = new Button { Text = L.T("Abbrechen"), Width = 90, Height = 26, DialogResult = DialogResult.Cancel };
      row.Controls.Add(bc); row.Controls.Add(bv);
      grid.Controls.Add(row, 0, 11); grid.SetColumnSpan(row, 3);
      dlg.Controls.Add(grid); dlg.AcceptButton = bv; dlg.CancelButton = bc; dlg.ActiveControl = cbPow;
      Func<string> val = () => {
        string call = tCall.Text.Trim();
        // A call passes either the structured pattern (prefix, optional /part, digit, suffix
        // ending in a letter, optional /suffix) or the loose 3–15 characters of A–Z, 0–9 and '/'.
        // The check is case-sensitive, so it relies on the box's upper casing. An empty call fails
        // both.
        if (!(Regex.IsMatch(call, @"^[A-Z0-9]{1,4}(/[A-Z0-9]{1,4})?[0-9][A-Z0-9]{0,4}[A-Z](/[A-Z0-9]{1,4})?$") || Regex.IsMatch(call, @"^[A-Z0-9/]{3,15}$"))) return L.T("Rufzeichen ungültig.");
        if (!ValidGrid(tLoc.Text)) return L.T("Locator ungültig (4, 6 oder 8 Zeichen, z. B. JO31 / JO31le / JO31le45).");
        return null;
      };
      // On a validation error the dialog stays open with the message in the red label, and none of
      // the static settings change.
      bv.Click += (_, __) => { string e = val(); if (e != null) { err.Text = e; return; }
        // Math.Max guards against SelectedIndex -1.
        SettingsAcc = AccSteps[Math.Max(0, cbAcc.SelectedIndex)];
        SettingsCq = CqSteps[Math.Max(0, cbCq.SelectedIndex)];
        SettingsLang = lc[Math.Max(0, cbLang.SelectedIndex)];
        SkimNearZoom = chkNear.Checked;
        dlg.DialogResult = DialogResult.OK; dlg.Close(); };
      validate = val;
      // When a checkbox is ticked, the user's own value is passed, not the DXLab one. The flag
      // tells the caller to use DXLab, and the stored own value survives for a later untick. Must
      // be called before the dialog is disposed, because it reads its controls.
      read = cb => cb(cCall.Checked, cCall.Checked ? ownCall : tCall.Text.Trim(), cLoc.Checked, cLoc.Checked ? ownLoc : tLoc.Text.Trim(), Powers[Math.Max(0, cbPow.SelectedIndex)], AntGains[Math.Max(0, cbAnt.SelectedIndex)]);
      return dlg;
    }

    // ------------------------------------------------------------------
    // Verbindungs-/Datenquellen-Anzeige.
    private List<string[]> NetRows() {
      var rows = new List<string[]>();
      Action<string, bool, string, string> add = (name, ok, key, alt) => {
        // Detail for a failed source: the recorded reason, then the feed's own state text, then a
        // generic note.
        string det = ok ? L.T("in Ordnung") : (Net.Reason(key) ?? alt ?? L.T("keine aktuellen Daten"));
        // Consumers compare column 1 with "1" and "0". Column 3 is the key passed to Net.IsTls.
        rows.Add(new[] { name, ok ? "1" : "0", det, key }); // key nur intern (TLS-Hinweis)
      };
      add("NOAA SWPC Kp", KpFresh, "Kp", null);
      add("NOAA SWPC Bz", BzFresh, "Bz", null);
      add("NOAA SWPC X-ray", XFresh, "X-ray", null);
      add("NOAA D-RAP", DrapFresh, "D-RAP", null);
      add("NOAA OVATION", AurFresh, "OVATION", null);
      // eSSN counts as fresh only when a value exists and is under 3 hours old.
      add("KC2G eSSN", !double.IsNaN(live.Essn) && (DateTime.UtcNow - live.EssnTime).TotalHours < 3, "KC2G", null);
      add("wspr.live", WsprFresh, "WSPR", null);
      add("PSKReporter (MQTT)", Ft8Fresh, "PSK", ft8 != null ? ft8.State : L.T("aus"));
      // The RBN row appears only when a call is set.
      if (MyCall.Length > 0) add("RBN (Telnet)", rbn != null && rbn.Fresh, "RBN", rbn != null ? rbn.State : L.T("aus"));
      return rows;
    }
    private void UpdateNetLbl() {
      if (netLbl == null) return;
      if ((DateTime.UtcNow - openedAt).TotalSeconds < 120) return; // in den ersten 2 Minuten nach dem Oeffnen keine Warnung
      int bad = 0; foreach (string[] r in NetRows()) if (r[1] == "0") bad++;
      // Text depends on the count: singular for one source, number plus plural otherwise.
      netLbl.Text = bad == 0 ? "" : "⚠ " + (bad == 1 ? L.T("1 Datenquelle nicht erreichbar") : bad + L.T(" Datenquellen nicht erreichbar"));
      netLbl.Visible = bad > 0;
    }
    private void ShowNet() {
      // Only one connection window at a time; a second request brings it to the front.
      if (netForm != null && !netForm.IsDisposed) { netForm.Activate(); return; }
      var rows = NetRows();
      var sb = new StringBuilder();
      bool tls = false;
      foreach (string[] r in rows) {
        sb.AppendLine((r[1] == "1" ? "✓ " : "✗ ") + r[0] + ": " + r[2]);
        // The TLS info button is enabled only if a failed source has a TLS key.
        if (r[1] == "0" && Net.IsTls(r[3])) tls = true;
      }
      netForm = new Form { Text = "IonoWatch 1.0 – " + L.T("Verbindungen"), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, Font = new Font(L.UiFont, 9F), AutoScaleMode = AutoScaleMode.Dpi, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
      var grid = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
      var tb = new TextBox { Multiline = true, ReadOnly = true, Width = 560, Height = 200, ScrollBars = ScrollBars.Vertical, Text = sb.ToString(), BackColor = Color.White };
      grid.Controls.Add(tb);
      grid.Controls.Add(new Label { Text = L.T("IonoWatch ändert nichts am PC. Die Hinweise zeigen nur, was Sie selbst prüfen können."), AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 6, 0, 6) });
      var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
      var bClose = new Button { Text = "OK", Width = 80, Height = 26, DialogResult = DialogResult.OK };
      bClose.Click += (_, __) => netForm.Close();
      var bCopy = new Button { Text = L.T("Fehler kopieren"), AutoSize = true, Height = 26 };
      // Clipboard access can throw when another process holds it. The copy is then dropped
      // silently.
      bCopy.Click += (_, __) => { try { Clipboard.SetText(Net.Report() + "\r\n" + sb); } catch { } };
      var bTls = new Button { Text = L.T("Mehr Info"), AutoSize = true, Height = 26, Enabled = tls };
      bTls.Click += (_, __) => MessageBox.Show(netForm, Net.TlsHint(), "IonoWatch – TLS", MessageBoxButtons.OK, MessageBoxIcon.Information);
      row.Controls.Add(bClose); row.Controls.Add(bCopy); row.Controls.Add(bTls);
      grid.Controls.Add(row);
      // Clearing netForm on close lets the next ShowNet build a fresh window with current rows.
      netForm.Controls.Add(grid); netForm.AcceptButton = bClose; netForm.FormClosed += (__, _) => netForm = null; netForm.Show(this);
    }

    /// <summary>Alle Labels + Fenstertitel nachziehen (Sprache gewechselt).</summary>
    private void RelabelAll() {
      L.Relabel(this);
      Text = "IonoWatch 1.0 – " + (MyCall.Length > 0 ? MyCall + " " : "") + L.T("Ausbreitung");
      projButton.Text = azimuthal ? L.T("Weltkarte") : L.T("Azimutal");
      // Clearing lastInfoRtf forces UpdateInfo to rebuild the info text in the new language.
      if (infoForm != null && !infoForm.IsDisposed) { L.Relabel(infoForm); infoForm.Text = "IonoWatch 1.0 – " + (MyCall.Length > 0 ? MyCall + " " : "") + L.T("Ausbreitung – Info"); lastInfoRtf = ""; UpdateInfo(); }
      // The connection window's text was built once in the old language, so it is closed instead
      // of relabelled.
      if (netForm != null && !netForm.IsDisposed) netForm.Close();
      tipKey = "";                                   // Einzeiler-Tooltip in der neuen Sprache neu aufbauen
      mapTip.Hide(canvas);
      UpdateNetLbl();
      Render();                                      // Quell-/Aktualitaetszeile uebersetzen
      canvas.Invalidate();                           // Headeroverlay uebersetzen
    }
    private void ShowSettings() {
      Func<string> val; Action<Action<bool, string, bool, string, double, double>> read;
      using (var dlg = BuildSettings(DxCall(), DxGrid(), callFromDx, userCall, locFromDx, userLoc, ownPower, ownGainDbi, out val, out read)) {
      // Finds BuildSettings' error label by its exact colour (176, 0, 0), so the two colours must
      // stay identical. Controls[0] is the layout grid.
      if (!HasQth) foreach (Control cc in dlg.Controls[0].Controls) if (cc is Label && cc.ForeColor == Color.FromArgb(176, 0, 0)) cc.Text = L.T("Kein Locator gefunden (weder DXLab noch Einstellungen). Bitte eingeben.");
      if (dlg.ShowDialog(this) != DialogResult.OK) return;
      // vorher-Snapshot
      double pLat = qLat, pLon = qLon, pPow = ownPower, pGain = ownGainDbi;
      string pCall = MyCall;
      read((cc, uc, lc, ul, p, g) => {
        callFromDx = cc; userCall = uc.ToUpperInvariant();
        // An invalid locator is stored as empty rather than kept.
        locFromDx = lc; userLoc = ValidGrid(ul) ? NormGrid(ul) : "";
        ownPower = p; ownGainDbi = g;
      });
      int newAcc = SettingsAcc;
      // accChg is taken before AccStep is overwritten.
      bool accChg = newAcc > 0 && newAcc != AccStep;
      if (newAcc > 0) AccStep = newAcc;
      if (SettingsCq > 0 && SettingsCq != CqMin) { CqMin = SettingsCq; canvas.Invalidate(); }
      // The language switches before ReadQth so that qSource is written in the new language.
      if (SettingsLang != null && SettingsLang != L.Lang) { L.Switch(SettingsLang); if (ClockForm.Instance != null && !TestMode) ClockForm.Instance.SetLang(SettingsLang); RelabelAll(); }
      ReadQth();
      SaveIni();
      Text = "IonoWatch 1.0 – " + (MyCall.Length > 0 ? MyCall + " " : "") + L.T("Ausbreitung");
      // During setupRun only the settings are applied and saved. No feeds or recomputation start
      // here.
      if (setupRun) return;
      // Also counts as moved when there was no QTH before (pLat NaN).
      bool moved = double.IsNaN(pLat) || Math.Abs(pLat - qLat) > .001 || Math.Abs(pLon - qLon) > .001;
      bool callm = pCall != MyCall;
      bool pwr = Math.Abs(pPow - ownPower) > .01 || Math.Abs(pGain - ownGainDbi) > .01;
      // Rufzeichen/Locator
      if (moved || callm) {
        // The RBN feed is rebuilt for the new position or call. Without a call it gets a
        // placeholder and is not started.
        if (rbn != null) { rbn.Stop(); rbn = new RbnFeed(qLat, qLon, MyCall.Length > 0 ? MyCall : "N0CALL", Path.Combine(dataDir, "cty.dat")); if (MyCall.Length > 0) rbn.Start(); }
        // The FT8 feed depends only on position, so a call change alone leaves it running.
        if (moved && ft8 != null) { ft8.Stop(); ft8 = new Ft8Feed(qLat, qLon, Path.Combine(dataDir, "ft8-buffer.tsv")); ft8.Start(); }
        // Drops all 11 short- and long-path predictions so that none computed for the old location
        // survives.
        if (moved) { for (int i = 0; i <= 10; i++) { rel[i] = null; relLp[i] = null; } propTime = DateTime.MinValue; }
        BeginWait(true);
        MaybeRun(true);
        FetchLive(true);
        FetchWspr();
      } else if (pwr) {
        BeginWait(true);
        // Power or gain alone triggers no download, only a new wait cycle.
        stLive = stWspr = true;
        CheckWait();
      }
      // Genauigkeit geaendert und feiner als beim letzten Lauf -> neu rechnen
      if (accChg && AccStep < propAcc && !moved && !callm) MaybeRun(true);
      }
    }
  }
}
