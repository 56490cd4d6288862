using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.IO; using System.Net; using System.Text.RegularExpressions; using System.Threading; using System.Windows.Forms; using Microsoft.Win32;
namespace UtcPropClock {
  // ------------------------------------------------------------------
  // Station und QTH (DXLab oder Einstellungen), UtcClockMap.ini, Bandwahl,
  // KC2G-MUF-Daten (alle 15 min, Kopie im Datenverzeichnis) und Landumrisse.
  // ------------------------------------------------------------------
  public partial class MapForm {
    /// <summary>
    /// ReadQth sets both coordinates to NaN when no valid locator is found, so one NaN means no
    /// QTH.
    /// </summary>
    bool HasQth { get { return !double.IsNaN(qLat) && !double.IsNaN(qLon); } }

    // UtcClockMap.ini neben der exe: Zeilen «Schlüssel=Wert»
    Dictionary<string, string> IniRead() {
      var d = new Dictionary<string, string>();
      // Splits at the first '='; key and value are trimmed. Lines without '=', or starting with
      // it, are skipped, and a repeated key keeps its last value. Any read error gives an empty
      // dictionary.
      try { if (File.Exists(iniPath)) foreach (string l in File.ReadAllLines(iniPath)) {
        int i = l.IndexOf('='); if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim(); } } catch { }
      return d;
    }
    /// <summary>
    /// Rereads the file on every call. An empty value counts as missing.
    /// </summary>
    string IniValue(string key) { string v; return IniRead().TryGetValue(key, out v) && v.Length > 0 ? v : null; }
    /// <summary>
    /// A missing key gives null, which TryParse rejects, so def is returned.
    /// </summary>
    int IniInt(string key, int def) { int v; return int.TryParse(IniValue(key), out v) ? v : def; }

    void LoadIni() {
      var d = IniRead(); var ci = CultureInfo.InvariantCulture; string v; int n; double x;
      // Only "1" is true. Any other stored value is false, and a missing key keeps def.
      Func<string, bool, bool> flag = (k, def) => d.TryGetValue(k, out v) ? v == "1" : def;
      int[] b = new int[4];
      string[] bk = { "X", "Y", "W", "H" };
      bool ok = true;
      // Window bounds are restored only if all four numbers parse.
      for (int i = 0; i < 4; i++) ok &= d.TryGetValue(bk[i], out v) && int.TryParse(v, out b[i]);
      if (ok) savedBounds = new Rectangle(b[0], b[1], b[2], b[3]);
      if (d.TryGetValue("Band", out v) && int.TryParse(v, out n) && n >= 0 && n < BandNames.Length) band = n;
      longPath = flag("LongPath", longPath); azimuthal = flag("Azimuthal", azimuthal);
      showAurora = flag("Aurora", showAurora); showEs = flag("Es", showEs);
      callFromDx = flag("CallFromDx", callFromDx); locFromDx = flag("LocFromDx", locFromDx);
      if (d.TryGetValue("Call", out v)) userCall = v.ToUpperInvariant();
      if (d.TryGetValue("Locator", out v)) userLoc = ValidGrid(v) ? NormGrid(v) : "";
      // Power must be positive. Gain may be zero or negative.
      if (d.TryGetValue("Power", out v) && double.TryParse(v, NumberStyles.Float, ci, out x) && x > 0) ownPower = x;
      if (d.TryGetValue("Gain", out v) && double.TryParse(v, NumberStyles.Float, ci, out x)) ownGainDbi = x;
      // Only steps listed in AccSteps are accepted.
      if (d.TryGetValue("AccStep", out v) && int.TryParse(v, out n) && Array.IndexOf(AccSteps, n) >= 0) AccStep = n;
      if (d.TryGetValue("CqMin", out v) && int.TryParse(v, out n) && n > 0) CqMin = n;
      SkimNearZoom = flag("SkimNearZoom", SkimNearZoom);
    }

    // Schreibt die eigenen Schlüssel; fremde (PreloadDelaySec, DataServer, SkimmerHost …) bleiben stehen.
    void SaveIni() {
      var ci = CultureInfo.InvariantCulture;
      // When maximised or minimised, RestoreBounds saves the normal-window rectangle instead of
      // the full screen.
      Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      var own = new Dictionary<string, string> {
        { "X", r.X.ToString(ci) }, { "Y", r.Y.ToString(ci) }, { "W", r.Width.ToString(ci) }, { "H", r.Height.ToString(ci) },
        { "Band", band.ToString(ci) }, { "LongPath", longPath ? "1" : "0" }, { "Azimuthal", azimuthal ? "1" : "0" },
        { "Aurora", showAurora ? "1" : "0" }, { "Es", showEs ? "1" : "0" },
        { "CallFromDx", callFromDx ? "1" : "0" }, { "Call", userCall }, { "LocFromDx", locFromDx ? "1" : "0" }, { "Locator", userLoc },
        { "Power", ownPower.ToString("0.##", ci) }, { "Gain", ownGainDbi.ToString("0.##", ci) },
        { "AccStep", AccStep.ToString(ci) }, { "CqMin", CqMin.ToString(ci) }, { "SkimNearZoom", SkimNearZoom ? "1" : "0" },
        { "Language", L.Lang } };
      var lines = new List<string>();
      // Foreign keys are written first, then this form's keys, which overwrite any old copies.
      foreach (var kv in IniRead()) if (!own.ContainsKey(kv.Key)) lines.Add(kv.Key + "=" + kv.Value);
      foreach (var kv in own) lines.Add(kv.Key + "=" + kv.Value);
      // Write errors are ignored; the settings then just aren't persisted.
      try { File.WriteAllLines(iniPath, lines.ToArray()); } catch { }
    }

    // Aurora/Sporadic-E-Schalter: aus der Leinwand übernehmen, speichern, neu zeichnen
    void SaveSettings() {
      showAurora = canvas.ShowAur; showEs = canvas.ShowEs;
      SaveIni();
      Render(); canvas.Invalidate();
    }

    // Rufzeichen und Locator: aus DXLab (wenn angehakt und nicht /nodx), sonst aus den Einstellungen
    void ReadQth() {
      string dxc = DxCall(), dxg = DxGrid();
      // Falls back to userCall, which may be empty, when DXLab is not used or has no call.
      MyCall = callFromDx && dxc.Length > 0 ? dxc : userCall;
      bool fromDx = locFromDx && ValidGrid(dxg);
      // Priority: valid DXLab locator when ticked, then the user's own locator, otherwise none.
      string g = fromDx ? NormGrid(dxg) : ValidGrid(userLoc) ? NormGrid(userLoc) : "";
      double la, lo;
      if (g.Length > 0 && GridToLatLon(g, out la, out lo)) {
        if (HasQth && (Math.Abs(la - qLat) > .001 || Math.Abs(lo - qLon) > .001)) { for (int i = 0; i <= 10; i++) { rel[i] = null; relLp[i] = null; } propTime = DateTime.MinValue; }   // neuer Standort: alte Vorhersage verwerfen
        qLat = la; qLon = lo; qGrid = g; qSource = fromDx ? L.T("DXLab") : L.T("Einstellungen");
      } else { qLat = qLon = double.NaN; qGrid = ""; qSource = ""; }
    }

    // DXLab speichert seine Einstellungen unter HKCU\Software\VB and VBA Program Settings\<Programm>\<Abschnitt>.
    // Gelesen werden: DXKeeper\Defaults\StationCallsign und DXView\Location\Gridsquare.
    static string DxReg(string app, string section, string name) {
      // With NoDx every DXLab value reads as empty, which callers treat as absent.
      if (NoDx) return "";
      try {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\VB and VBA Program Settings\" + app + @"\" + section)) {
          object o = k == null ? null : k.GetValue(name);
          return o == null ? "" : o.ToString().Trim();
        }
      } catch { return ""; }
    }
    public static string DxCall() { return DxReg("DXKeeper", "Defaults", "StationCallsign").ToUpperInvariant(); }
    public static string DxGrid() { string g = DxReg("DXView", "Location", "Gridsquare"); return ValidGrid(g) ? NormGrid(g) : ""; }

    // Maidenhead-Locator mit 4, 6 oder 8 Zeichen
    static bool ValidGrid(string g) {
      // Accepts field, square, subsquare and extended square, e.g. JO31, JO31le, JO31le45, in
      // either case.
      return g != null && Regex.IsMatch(g.Trim(), @"^[A-Ra-r]{2}[0-9]{2}([A-Xa-x]{2}([0-9]{2})?)?$");
    }
    static string NormGrid(string g) {
      g = g.Trim();
      // Expects a valid grid. Example: " jo31LE45 " becomes "JO31le45".
      return g.Substring(0, 2).ToUpperInvariant() + g.Substring(2, 2) + (g.Length > 4 ? g.Substring(4, 2).ToLowerInvariant() + g.Substring(6) : "");
    }
    // Mittelpunkt des Locator-Felds
    static bool GridToLatLon(string g, out double lat, out double lon) {
      // Both outputs are NaN whenever false is returned.
      lat = lon = double.NaN;
      if (!ValidGrid(g)) return false;
      g = g.Trim().ToUpperInvariant();
      // Example JO31: lon = 9·20−180+3·2 = 6, lat = 14·10−90+1 = 51. Adding half a square gives
      // 7.0 / 51.5.
      lon = (g[0] - 'A') * 20.0 - 180 + (g[2] - '0') * 2.0;
      lat = (g[1] - 'A') * 10.0 - 90 + (g[3] - '0') * 1.0;
      double w = 2.0, h = 1.0;
      // A subsquare is 1/24 of a square. For JO31le: lon 6 + 11·0.0833 + 0.0417 ≈ 6.958, lat 51 +
      // 4·0.0417 + 0.0208 ≈ 51.188.
      if (g.Length >= 6) { w /= 24; h /= 24; lon += (g[4] - 'A') * w; lat += (g[5] - 'A') * h; }
      // Extended square digits split a subsquare into tenths.
      if (g.Length >= 8) { w /= 10; h /= 10; lon += (g[6] - '0') * w; lat += (g[7] - '0') * h; }
      lon += w / 2; lat += h / 2;
      return true;
    }

    // Band wählen ohne den CheckedChanged-Handler erneut auszulösen
    public void SelectBand(int b) {
      band = b;
      // The flag must be set while Checked changes so the band handler ignores its own event. b
      // must be a valid index into bandButtons.
      suppressBandEvent = true;
      bandButtons[b].Checked = true;
      suppressBandEvent = false;
      ColorBands();
      Render();
    }
    // gewähltes Band und gewählten Weg auf den Schaltflächen hervorheben
    void ColorBands() {
      foreach (RadioButton b in bandButtons) PaintChoice(b, (int)b.Tag == band);
      foreach (RadioButton b in pathButtons) PaintChoice(b, (bool)b.Tag == longPath);
    }
    static void PaintChoice(RadioButton b, bool on) {
      b.BackColor = on ? Color.FromArgb(0, 102, 204) : SystemColors.Control;
      b.ForeColor = on ? Color.White : SystemColors.ControlText;
      // Keeps flat checked buttons in the same colour as PaintChoice chose.
      b.FlatAppearance.CheckedBackColor = b.BackColor;
    }

    // ---- KC2G: MUF-Konturen und Stationsliste ----
    string MufFile { get { return Path.Combine(dataDir, "kc2g-mufd.geojson"); } }
    string StaFile { get { return Path.Combine(dataDir, "kc2g-stations.json"); } }

    // holt beide Dateien im Hintergrund; ein Fehler behält das alte Raster
    void StartFetch() {
      // Both files are downloaded and parsed before anything is written, so the stored pair stays
      // consistent.
      ThreadPool.QueueUserWorkItem(_ => {
        try {
          string mj, sj;
          using (WebClient wc = new WebClient { Headers = { { "User-Agent", "IonoWatch/1.0" } } }) {
            mj = wc.DownloadString("https://prop.kc2g.com/renders/current/mufd-normal-now.geojson");
            sj = wc.DownloadString("https://prop.kc2g.com/api/stations.json");
          }
          int n; DateTime newest;
          float[,] g = BuildGrid(mj, sj, out n, out newest);
          if (g == null) throw new Exception(L.T("KC2G-Daten leer"));
          Directory.CreateDirectory(dataDir);
          File.WriteAllText(MufFile, mj); File.WriteAllText(StaFile, sj);
          // Grid and status text are applied on the UI thread.
          BeginInvoke(new MethodInvoker(() => { SetMuf(g, n, newest); DataChanged(); }));
        } catch (Exception ex) {
          Net.Fail("KC2G", ex);
          // BeginInvoke can throw once the form's handle is gone. The note is shown only if no
          // earlier grid exists.
          try { BeginInvoke(new MethodInvoker(() => { if (muf == null) dataNote = L.T("KC2G nicht erreichbar"); })); } catch { }
        }
      });
    }
    // letzte gespeicherte KC2G-Daten beim Öffnen
    void LoadStoredMuf() {
      try {
        // Both files are needed; with one missing nothing is loaded.
        if (!File.Exists(MufFile) || !File.Exists(StaFile)) return;
        int n; DateTime newest;
        float[,] g = BuildGrid(File.ReadAllText(MufFile), File.ReadAllText(StaFile), out n, out newest);
        if (g != null) SetMuf(g, n, newest);
      } catch { }
    }
    void SetMuf(float[,] g, int stations, DateTime newest) {
      muf = g;
      // If no station time is known, the load time is shown instead.
      dataTime = newest > DateTime.MinValue ? newest : DateTime.UtcNow;
      dataNote = L.T("KC2G: ") + stations + L.T(" Stationen, Stand ") + dataTime.ToString("HH:mm", CultureInfo.InvariantCulture) + L.T(" UTC");
    }
    static double ToD(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }

    // Landumrisse (Natural Earth 1:110m) aus data/land-110m.txt: je Zeile ein Ring «lon lat lon lat …»
    void EnsureLand() {
      // Loaded once. After a read error the rings parsed so far are kept and never reloaded.
      if (landRings != null) return;
      var rings = new List<double[]>();
      try {
        foreach (string l in File.ReadAllLines(Path.Combine(dataDir, "land-110m.txt"))) {
          if (l.Length == 0 || l[0] == '#') continue;
          string[] f = l.Split(' ');
          // An odd field count drops the last value; e.g. 7 fields give 6 numbers, i.e. 3 points.
          double[] r = new double[f.Length & ~1];
          for (int i = 0; i < r.Length; i++) r[i] = double.Parse(f[i], CultureInfo.InvariantCulture);
          rings.Add(r);
        }
      } catch (Exception ex) { ErrLog("Land", ex); }
      landRings = rings;
    }
  }
}
