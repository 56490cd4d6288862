using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace UtcPropClock {
  /// <summary>Kurzwellen-Vorhersagekarte: MUF-Raster aus den KC2G-Daten, darauf die Zuverlaessigkeit
  /// je Band nach ITU-R P.533 (ITURHFProp); dazu die Live-Spots (FT8, RBN, Skimmer, WSPR).</summary>
  public partial class MapForm : Form {
    public static string[] PowerLabels { get { return new[] { L.T("QRP (5 W)"), L.T("LOW (20 W)"), L.T("LOW (100 W)"), L.T("HIGH (750 W)"), L.T("HIGH (1500 W)") }; } }
    static string AntLabel(double g) {
      for (int i = 0; i < AntGains.Length; i++) if (Math.Abs(AntGains[i] - g) < 0.01) return AntLabels[i];
      return g.ToString("+0;−0;0", CultureInfo.InvariantCulture) + L.T(" dBi");
    }
    static double PowerClass(double p) {   // naechste der 5 Leistungsstufen (5/20/100/750/1500 W), logarithmisch
      if (!(p > 0)) return 100;
      int bi = 2; double bd = 1e9;
      for (int i = 0; i < Powers.Length; i++) { double d = Math.Abs(Math.Log10(p / Powers[i])); if (d < bd) { bd = d; bi = i; } }
      return Powers[bi];
    }
    public static string[] AntLabels { get { return new[] { L.T("Kompromissantenne −6 dBi (verkürzt, Balkon, Mobil)"), L.T("Rundstrahler 0 dBi (Vertikal, Groundplane)"), L.T("Rundstrahler 3 dBi (Dipol, Drahtantenne)"), L.T("Richtstrahler 5 dBi (2-Element-Beam, Moxon)"), L.T("Richtstrahler 8 dBi (3-Element-Beam und größer)") }; } }
    double StaDb { get { return 10 * Math.Log10(Math.Max(0.1, ownPower) / 100.0) + ownGainDbi; } }
    string StaSig { get { return MyCall + "|" + qLat.ToString("0.000", CultureInfo.InvariantCulture) + "|" + qLon.ToString("0.000", CultureInfo.InvariantCulture) + "|" + ownPower.ToString("0.#", CultureInfo.InvariantCulture) + "|" + ownGainDbi.ToString("0.#", CultureInfo.InvariantCulture); } }
    double OwnGain(double azDeg) { return ownGainDbi; } // Eigen-Antennengewinn je Azimut (v1 winkelunabhaengig)
    double OwnGain(double azDeg, int bnd) { return ownGainDbi + AntCorr(bnd, azDeg); }
    // Azimutdiagramm der eigenen Antenne: Korrektur je Band (dB)
    string AntPath { get { return Path.Combine(dataDir, "antenna-sectors.tsv"); } }

    // ---- MUF live aus den Rohdaten ----
    // Konturlinien (Gewicht 1) und MUFD-Stationswerte (Gewicht 3, nur juenger als 3 h und cs >= 25)
    // werden auf ein 2-°-Raster [91,180] gewichtet gemittelt.
    static float[,] BuildGrid(string mufJson, string stJson, out int nStations, out DateTime newest) {
      // Without this, the serializer's default length limit makes large feature collections fail.
      JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
      List<double> lats = new List<double>(), lons = new List<double>(), vals = new List<double>(), wts = new List<double>();
      nStations = 0;
      newest = DateTime.MinValue;
      if (mufJson != null) {
        var root = (Dictionary<string, object>)js.DeserializeObject(mufJson);
        foreach (object fo in (object[])root["features"]) {
          var feat = (Dictionary<string, object>)fo;
          double level = ToD(((Dictionary<string, object>)feat["properties"])["level-value"]);
          var geom = (Dictionary<string, object>)feat["geometry"];
          var lines = new List<object[]>();
          if ((string)geom["type"] == "LineString") lines.Add((object[])geom["coordinates"]);
          else if ((string)geom["type"] == "MultiLineString") foreach (object l in (object[])geom["coordinates"]) lines.Add((object[])l);
          foreach (object[] line in lines)
            for (int n = 0; n < line.Length; n += 2) {   // jeder zweite Konturpunkt
              object[] pt = (object[])line[n];
              lons.Add(ToD(pt[0])); lats.Add(ToD(pt[1])); vals.Add(level); wts.Add(1);
            }
        }
      }
      if (stJson != null) {
        foreach (object so in (object[])js.DeserializeObject(stJson)) {
          var st = (Dictionary<string, object>)so;
          object mufd; DateTime t;
          if (!st.TryGetValue("mufd", out mufd) || mufd == null || !DateTime.TryParse((string)st["time"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) continue;
          if ((DateTime.UtcNow - t).TotalHours > 3) continue;
          object cs;
          double conf = st.TryGetValue("cs", out cs) && cs != null ? ToD(cs) : 0;
          if (conf < 25) continue;
          var sta = (Dictionary<string, object>)st["station"];
          double sLat = ToD(sta["latitude"]), sLon = ToD(sta["longitude"]);
          // Station longitudes given as 0..360 are shifted into −180..180, so 350 becomes −10.
          if (sLon > 180) sLon -= 360;
          lats.Add(sLat); lons.Add(sLon); vals.Add(ToD(mufd)); wts.Add(3);
          nStations++;
          if (t > newest) newest = t;
        }
      }
      int count = lats.Count;
      // The result is null when no contour or usable station remains, so callers must handle null.
      if (count == 0) return null;
      double mean = 0;
      foreach (double v in vals) mean += v;
      mean /= count;
      // 4-°-Faecher fuer die Nachbarsuche
      var buckets = new List<int>[45, 90];
      for (int i = 0; i < count; i++) {
        int br = Math.Min(44, Math.Max(0, (int)((lats[i] + 90) / 4)));
        // Longitude wraps to 0..89, so 180°E and 180°W share bucket column 0. Latitude is clamped,
        // so 90°N falls into row 44.
        int bc = ((int)Math.Floor((lons[i] + 180) / 4) % 90 + 90) % 90;
        if (buckets[br, bc] == null) buckets[br, bc] = new List<int>();
        buckets[br, bc].Add(i);
      }
      float[,] grid = new float[91, 180];
      for (int r = 0; r < 91; r++) {
        double lat = r * 2 - 90;
        int br = (int)((lat + 90) / 4);
        for (int c = 0; c < 180; c++) {
          double lon = c * 2 - 180;
          int bc = (int)((lon + 180) / 4);
          double ws = 0, vs = 0;
          double cl = Math.Cos(Math.Min(89, Math.Abs(lat) + 30) * D2R);
          // The column span in 4° buckets widens toward the poles, where a degree of longitude is
          // shorter. Adding 30° reaches the far edge of the 30° radius. At the equator cl = cos
          // 30° ≈ 0.866, giving span 10. At 60° latitude cl ≈ cos 89° < 0.12, so all 45 columns on
          // each side are searched.
          int span = cl < 0.12 ? 45 : Math.Min(45, (int)Math.Ceiling(8.5 / cl));
          // ±8 bucket rows span ±32° of latitude, which covers the 30° radius.
          for (int dr = -8; dr <= 8; dr++) {
            int rr = br + dr;
            if (rr < 0 || rr > 44) continue;
            for (int dc = -span; dc <= span; dc++) {
              List<int> cell = buckets[rr, ((bc + dc) % 90 + 90) % 90];
              if (cell == null) continue;
              foreach (int k in cell) {
                double dy = lats[k] - lat, dx = lons[k] - lon;
                if (dx > 180) dx -= 360; else if (dx < -180) dx += 360;
                // Scaling the longitude difference by the cosine of the mean latitude keeps d2
                // roughly in squared degrees of arc.
                dx *= Math.Cos((lats[k] + lat) * 0.5 * D2R);
                double d2 = dy * dy + dx * dx;
                if (d2 >= 900) continue;   // Radius 30°
                double taper = 1 - d2 / 900;
                taper *= taper;
                // The weight falls off with inverse squared distance. The +4 (a 2° offset,
                // squared) keeps a point that sits on a node from getting unbounded weight, and
                // the taper drives the weight to zero at 30°. Example: a station at 0° gets 3·1/4
                // = 0.75, while a contour point at 10° gets (1−100/900)²/104 ≈ 0.0076.
                double w = wts[k] * taper / (d2 + 4);
                ws += w;
                vs += w * vals[k];
              }
            }
          }
          // A node with no point within 30° gets the mean of all input values.
          grid[r, c] = ws > 0 ? (float)(vs / ws) : (float)mean;
        }
      }
      return grid;
    }
    double MufAt(double lat, double lon) {
      // This 2° grid runs from south to north, with row 0 at 90°S, which is the opposite of RelAt
      // and CubicAt. Columns wrap modulo 180. Example: 51°N 7°E gives a = 70.5, b = 93.5.
      double a = (lat + 90) / 2, b = (lon + 180) / 2;
      if (a < 0) a = 0; if (a > 90) a = 90;
      b = (b % 180 + 180) % 180;
      int a0 = (int)Math.Floor(a), b0 = (int)Math.Floor(b), a1 = Math.Min(90, a0 + 1), b1 = (b0 + 1) % 180;
      double ta = a - a0, tb = b - b0;
      return (muf[a0, b0] * (1 - tb) + muf[a0, b1] * tb) * (1 - ta) + (muf[a1, b0] * (1 - tb) + muf[a1, b1] * tb) * ta;
    }

    // Zielstunde der Prognose: volle UTC-Stunde, ab :30 die naechste; 0 wird 24
    static int TargetHour() {
      DateTime now = DateTime.UtcNow;
      // Examples: 13:29 gives 13, 13:30 gives 14, 23:45 gives 24, and 00:10 gives 0, which becomes
      // 24.
      int h = now.Hour + (now.Minute < 30 ? 0 : 1);
      return h != 0 ? h : 24;
    }
    void MaybeRun(bool force) {
      if (engineRunning || !HasQth) return;
      // The month and year are taken for now + 30 minutes so they match the target hour. At 23:40
      // on the last day of a month, the next month is used.
      int h = TargetHour(), m = DateTime.UtcNow.AddMinutes(30).Month;
      // A run is skipped only if the stored forecast matches the hour and month, has 6-dB
      // thresholds, has band 5 on both paths, and used a raster no coarser than AccStep.
      if (!force && propSnr6 && propHour == h && propMonth == m && rel[5] != null && relLp[5] != null && propAcc <= AccStep) return;
      engineRunning = true;
      firstPublished = false;
      firstMs = -1;
      engT0 = DateTime.UtcNow;
      engineNote = "";
      Render();
      int y = DateTime.UtcNow.AddMinutes(30).Year;
      // These copies fix the inputs for the whole run. Later changes to the location, band or path
      // do not reach the running thread.
      double la = qLat, lo = qLon;
      int cbx = band;
      bool clp = longPath;
      // A background thread does not keep the process alive after the form closes.
      Thread th = new Thread(() => { DedicatedThread(); EngineRun(h, m, y, la, lo, cbx, clp); }) { IsBackground = true, Priority = ThreadPriority.Lowest };
      th.Start();
    }
    // effektive Sonnenfleckenzahl: KC2G, sonst hamqsl, sonst 50
    static double GetEssn(out string src) {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      try {
        using (WebClient wc = new WebClient { Headers = { { "User-Agent", "IonoWatch/1.0" } } }) {
          JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
          var root = (Dictionary<string, object>)js.DeserializeObject(wc.DownloadString("https://prop.kc2g.com/api/essn.json"));
          double ssn = double.NaN, latest = 0;
          foreach (object o in (object[])root["24h"]) {
            var e = (Dictionary<string, object>)o;
            double t = ToD(e["time"]);
            // This picks the newest entry whose ssn is not null. Any exception moves on to the
            // next source.
            if (t > latest && e["ssn"] != null) { latest = t; ssn = ToD(e["ssn"]); }
          }
          if (!double.IsNaN(ssn)) { src = "KC2G"; return ssn; }
        }
      } catch { }
      try {
        using (WebClient wc = new WebClient()) {
          string xml = wc.DownloadString("https://www.hamqsl.com/solarxml.php");
          Match m = Regex.Match(xml, @"<sunspots>\s*(\d+)");
          if (m.Success) { src = "hamqsl SSN"; return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); }
        }
      } catch { }
      src = L.T("Standardwert");
      return 50;
    }

    void EnsureMonthData(int month) {
      string data = Path.Combine(EngDir, "Data");
      Directory.CreateDirectory(data);
      EnsureEngine();
      string dec = Path.Combine(data, "P1239-3 Decile Factors.txt");
      // Downloading to .tmp and then moving means an interrupted download never leaves a partial
      // file under the final name, which File.Exists would later accept.
      if (!File.Exists(dec)) { // P.1239-3 Dezilfaktoren
        using (WebClient wc = new WebClient { Headers = { { "User-Agent", "IonoWatch/1.0" } } })
          { wc.DownloadFile("https://raw.githubusercontent.com/ITU-R-Study-Group-3/ITU-R-HF/master/ITURHFProp/Data/P1239-3%20Decile%20Factors.txt", dec + ".tmp"); File.Move(dec + ".tmp", dec); }
      }
      string mm = month.ToString("00");
      using (WebClient wc = new WebClient()) {
        foreach (string f in new[] { "ionos" + mm + ".bin", "COEFF" + mm + "W.BIN", "COEFF" + mm + "W.txt" }) {
          string lp = Path.Combine(data, f);
          if (!File.Exists(lp)) { wc.DownloadFile("https://raw.githubusercontent.com/ITU-R-Study-Group-3/ITU-R-HF/master/ITURHFProp/Data/" + f, lp + ".tmp"); File.Move(lp + ".tmp", lp); }
        }
      }
    }
    // ITU-R-Binaries (Release v14.3, 64 Bit) einmalig holen; lokal ohne _x64-Suffix abgelegt
    void EnsureEngine() {
      // The lock serializes engine downloads between threads.
      lock (engLock) {
        string bin = Path.Combine(EngDir, "bin64");
        Directory.CreateDirectory(bin);
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // GitHub verlangt TLS 1.2 (.NET Framework)
        string[,] files = { { "ITURHFProp_x64.exe", "ITURHFProp.exe" }, { "P533_x64.dll", "P533.dll" }, { "P372_x64.dll", "P372.dll" } };
        for (int i = 0; i < 3; i++) {
          string target = Path.Combine(bin, files[i, 1]);
          if (File.Exists(target)) continue;
          using (WebClient wc = new WebClient { Headers = { { "User-Agent", "IonoWatch/1.0" } } })
            wc.DownloadFile("https://github.com/ITU-R-Study-Group-3/ITU-R-HF/releases/download/v14.3/" + files[i, 0], target + ".tmp");
          // A file under 10000 bytes counts as a failed download. It is deleted, and the exception
          // ends the whole run.
          if (new FileInfo(target + ".tmp").Length < 10000) { File.Delete(target + ".tmp"); throw new Exception("ITU-R engine download failed: " + files[i, 0]); }
          File.Move(target + ".tmp", target);
        }
      }
    }

    // Catmull-Rom-Spline
    static double CatmullRom(double p0, double p1, double p2, double p3, double t) {
      // The result passes through p1 at t = 0 and p2 at t = 1. Between those points it can
      // overshoot the range of the four inputs.
      return 0.5 * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (-p0 + 3 * p1 - 3 * p2 + p3) * t * t * t);
    }
    // bikubisch auf einem Weltraster (Zeile 0 = 90°N, Spalte 0 = 180°W, letzte Spalte = erste)
    static double CubicAt(float[,] g, double st, double lat, double lon) {
      int rows = g.GetLength(0), cols = g.GetLength(1);
      double y = (90 - lat) / st, x = (lon + 180) / st;
      int r0 = (int)Math.Floor(y), c0 = (int)Math.Floor(x);
      // r0 is clamped so that r0 + 1 stays in range. Neighbour rows beyond the edges repeat the
      // edge row.
      if (r0 > rows - 2) r0 = rows - 2;
      if (r0 < 0) r0 = 0;
      double ty = y - r0, tx = x - c0;
      double[] col = new double[4];
      for (int dr = -1; dr <= 2; dr++) {
        int r = Math.Max(0, Math.Min(rows - 1, r0 + dr));
        double[] row = new double[4];
        for (int dc = -1; dc <= 2; dc++) {
          // Columns wrap modulo cols − 1 because the last column duplicates the first. With 121
          // columns, index −1 becomes 119.
          int c = ((c0 + dc) % (cols - 1) + (cols - 1)) % (cols - 1);
          row[dc + 1] = g[r, c];
        }
        col[dr + 1] = CatmullRom(row[0], row[1], row[2], row[3], tx);
      }
      return CatmullRom(col[0], col[1], col[2], col[3], ty);
    }
    // bilinear im 5-°-Feld ab (laTop, lo0)
    static double BilAt(float[,] g, double laTop, double lo0, double lat, double lon) {
      int rows = g.GetLength(0), cols = g.GetLength(1);
      double y = (laTop - lat) / 5, x = (lon - lo0) / 5;
      // Outside the box, r0 and c0 stay at the edge, and tx or ty leave 0..1, so the value is
      // extrapolated linearly.
      int r0 = Math.Max(0, Math.Min(rows - 2, (int)Math.Floor(y)));
      int c0 = Math.Max(0, Math.Min(cols - 2, (int)Math.Floor(x)));
      double ty = y - r0, tx = x - c0;
      return (g[r0, c0] * (1 - tx) + g[r0, c0 + 1] * tx) * (1 - ty) + (g[r0 + 1, c0] * (1 - tx) + g[r0 + 1, c0 + 1] * tx) * ty;
    }

    // P.533-Lauf: zuerst das gewaehlte Band (eigener Weg, 5-°-Feld, anderer Weg), dann die uebrigen Baender paketweise
    void EngineRun(int hour, int month, int year, double la, double lo, int curBand, bool curLp) {
      Stopwatch sw = Stopwatch.StartNew();
      List<string> runTimes = new List<string>(), errs = new List<string>();
      double ssn = double.NaN; string src = "";
      // A step that is not in AccSteps falls back to 15°.
      int step = Array.IndexOf(AccSteps, AccStep) >= 0 ? AccStep : 15; // Raster in Grad
      bool useBox = step > 5;          // grobes Raster: zusaetzlich ein 5-°-Feld um den Standort
      var ci = CultureInfo.InvariantCulture;
      string work = null;
      int published = 0;
      long lastDc = 0;
      object plock = new object();
      List<KeyValuePair<int, float[,]>> pend = new List<KeyValuePair<int, float[,]>>();
      // A band index outside 0..9 falls back to 5.
      int cb = curBand >= 0 && curBand < 10 ? curBand : 5;
      Action<bool, bool> flush = (changed, final) => PublishPending(pend, plock, ref lastDc, changed, final);
      try {
        ssn = GetEssn(out src);
        EnsureMonthData(month);
        work = Path.Combine(EngDir, "work", "run-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks.ToString(ci));
        Directory.CreateDirectory(work);
        // 5-°-Feld um den Standort: ±45° Breite, Laenge je nach Breite bis ±75°
        double bLa0 = Math.Max(-90, Math.Floor((la - 45) / 5) * 5), bLa1 = Math.Min(90, Math.Ceiling((la + 45) / 5) * 5);
        double dLo = Math.Min(75, 45 / Math.Max(0.2, Math.Cos(la * Math.PI / 180.0)));
        double bLo0 = Math.Max(-180, Math.Floor((lo - dLo) / 5) * 5), bLo1 = Math.Min(180, Math.Ceiling((lo + dLo) / 5) * 5);
        // Baender vom gewaehlten aus nach aussen
        List<int> bandOrder = new List<int> { cb }; for (int bc = 1; bc < 10; bc++) { if (cb + bc < 10) bandOrder.Add(cb + bc); if (cb - bc >= 0) bandOrder.Add(cb - bc); }
        var jobs = new List<PJob>();
        jobs.Add(new PJob { Lp = curLp, Bands = new[] { cb }, Prio = true });
        if (useBox) jobs.Add(new PJob { Box = true, Bands = new[] { cb }, Prio = true });
        jobs.Add(new PJob { Lp = !curLp, Bands = new[] { cb }, Prio = true });
        // Paketgroesse der uebrigen Baender je nach Raster
        int batch = step >= 10 ? 5 : step == 5 ? 3 : 2;
        List<int> otherBands = bandOrder.GetRange(1, 9);
        foreach (bool lp in new[] { curLp, !curLp })  {
          for (int p = 0; p < otherBands.Count; p += batch)
            jobs.Add(new PJob { Lp = lp, Bands = otherBands.GetRange(p, Math.Min(batch, otherBands.Count - p)).ToArray() });
          // The 5° box is computed only for the short path, with all remaining bands in a single
          // job.
          if (!lp && useBox) jobs.Add(new PJob { Box = true, Bands = otherBands.ToArray() });
        }
        var glob = new[] { new float[10][,], new float[10][,] };
        var globS = new[] { new float[10][,], new float[10][,] };
        float[][,] box = new float[10][,];
        bool[,] pub = new bool[2, 10];
        Action<PJob> runJob = j => RunJob(j, work, hour, month, year, la, lo, ssn, src, step, bLa0, bLa1, bLo0, bLo1, glob, globS, box, pub, pend, plock, flush, runTimes, errs, ref published);
        DateTime now = DateTime.UtcNow;
        Action<PJob> after = j => AfterJob(j, now, flush);
        Action<List<PJob>, int> runJobs = (list, procs) => RunJobs(list, procs, runJob, after);
        // The priority jobs for the selected band all finish, using up to 3 processes, before any
        // other band starts.
        runJobs(jobs.FindAll(j => j.Prio), 3);
        // The process count is bounded by P533Procs and by the core count minus one, but is never
        // less than 1.
        runJobs(jobs.FindAll(j => !j.Prio), Math.Max(1, Math.Min(Math.Max(1, Environment.ProcessorCount - 1), P533Procs)));
      } catch (Exception e) { errs.Add(e.Message); } finally { try { if (work != null) Directory.Delete(work, true); } catch { } }
      long tot = sw.ElapsedMilliseconds;
      // 20 is the number of results: 10 bands on two paths. Logging failures are ignored.
      try { File.AppendAllText(Path.Combine(dataDir, "p533-run.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " hour=" + hour + " ssn=" + ssn.ToString("0.0", CultureInfo.InvariantCulture) + " raster=" + step + (useBox ? "+5" : "") + " erstes Band " + FirstMsText(sw) + " " + tot + " ms " + (published > 0 ? "ok " + published + "/20" : "Fehler") + (errs.Count > 0 ? " (" + string.Join(" | ", errs.ToArray()) + ")" : "") + " [" + string.Join("; ", runTimes.ToArray()) + "]\r\n"); } catch { }
      flush(true, true);
      if (Math.Abs(la - qLat) > .001 || Math.Abs(lo - qLon) > .001)   // Standort waehrend des Laufs geaendert: fuer den neuen rechnen
        try { BeginInvoke(new MethodInvoker(() => MaybeRun(true))); } catch { }
    }
    string FirstMsText(Stopwatch sw) { return firstMs >= 0 ? firstMs + " ms" : "?"; }

    // Energiesparmodus (Power Throttling) fuer den Prozess
    static void EcoQoS(Process p) {
      try {
        PPTS s = new PPTS { Version = 1, ControlMask = 1, StateMask = 1 };   // Drosselung ein
        SetProcessInformation(p.Handle, 4, ref s, 12);       // 4 = ProcessPowerThrottling
      } catch { }
    }

    // Prognose-Cache je Band und Weg: «p533-<band>m.txt» / «p533lp-<band>m.txt»,
    // Kopfzeile «month=M hour=H ssn=S src=K time=… lat=… lon=… acc=…», dann 61 Zeilen à 121 Werte.
    void LoadPropCache() {
      CultureInfo ci = CultureInfo.InvariantCulture;
      // i = 0..10 reads short-path files and i = 11..21 reads long-path files for the same 11
      // bands.
      for (int i = 0; i < 22; i++) {   // 11 Baender, kurzer und langer Weg
        int b = i % 11; bool lp = i >= 11;
        try {
          string f = Path.Combine(dataDir, (lp ? "p533lp-" : "p533-") + BandNames[b] + "m.txt");
          if (!File.Exists(f)) continue;
          string[] ln = File.ReadAllLines(f);
          if (ln.Length < 62) continue;               // Kopf + 61 Zeilen
          Match h = Regex.Match(ln[0], @"month=(\d+) hour=(\d+) ssn=([\d.]+) src=(\S+) time=(\S+)");
          Match la = Regex.Match(ln[0], @" lat=(-?[\d.]+) lon=(-?[\d.]+)");
          // A cache from a location more than 0.01° away is skipped. A header without lat or lon
          // is accepted.
          if (la.Success && (Math.Abs(double.Parse(la.Groups[1].Value, ci) - qLat) > 0.01 || Math.Abs(double.Parse(la.Groups[2].Value, ci) - qLon) > 0.01)) continue;
          float[,] g = new float[GRows, GCols];
          for (int r = 0; r < GRows; r++) {
            string[] fc = ln[r + 1].Split(',');
            for (int c2 = 0; c2 < GCols; c2++) g[r, c2] = float.Parse(fc[c2], ci);
          }
          // Any file without snrr=6 clears propSnr6, so MaybeRun recomputes even if hour and month
          // match.
          if (!ln[0].Contains("snrr=6")) propSnr6 = false;          // alte Prognose ohne 6-dB-Schwellen
          if (lp) relLp[b] = g; else { rel[b] = g;
            // The header fields are taken only from short-path files. A missing acc counts as 3.
            if (h.Success) { propMonth = int.Parse(h.Groups[1].Value); propHour = int.Parse(h.Groups[2].Value);
              propSsn = double.Parse(h.Groups[3].Value, ci); propSsnSrc = h.Groups[4].Value;
              propTime = DateTime.Parse(h.Groups[5].Value, ci, DateTimeStyles.RoundtripKind).ToUniversalTime();
              Match ac = Regex.Match(ln[0], @" acc=(\d+)");
              propAcc = ac.Success ? int.Parse(ac.Groups[1].Value) : 3; } }
        } catch { }
      }
    }

    // bilinear im 3-°-Raster [61,121]; Zeile 0 = 90°N, Spalte 0 = 180°W
    static double RelAt(float[,] g, double lat, double lon) {
      double a = (90 - lat) / 3, b = (lon + 180) / 3;
      if (a < 0) a = 0; if (a > 60) a = 60;
      b = (b % 120 + 120) % 120;
      // b1 can reach 120, which is the duplicate of column 0, so no wrap is needed.
      int a0 = (int)a, b0 = (int)b, a1 = Math.Min(60, a0 + 1), b1 = b0 + 1;
      double ta = a - a0, tb = b - b0;
      double q00 = g[a0, b0], q01 = g[a0, b1], q10 = g[a1, b0], q11 = g[a1, b1];
      // If any corner is NaN, the result is 0.
      if (double.IsNaN(q00) || double.IsNaN(q01) || double.IsNaN(q10) || double.IsNaN(q11)) return 0;
      return (q00 * (1 - tb) + q01 * tb) * (1 - ta) + (q10 * (1 - tb) + q11 * tb) * ta;
    }

    // ---- Livemessung: FT8 (UDP), RBN, Skimmer, WSPR ----
    void StartLive() {
      ft8 = new Ft8Feed(qLat, qLon, Path.Combine(dataDir, "ft8-buffer.tsv"));
      ft8.Start();
      fuseTimer.Start();
      // Without a callsign, RBN gets a placeholder call and is not started. The Skimmer feed is
      // skipped in test mode.
      rbn = new RbnFeed(qLat, qLon, MyCall.Length > 0 ? MyCall : "N0CALL", Path.Combine(dataDir, "cty.dat"));
      if (MyCall.Length > 0) rbn.Start();
      if (!TestMode) {
        skim = new SkimFeed(MyCall.Length > 0 ? MyCall : "N0CALL", IniValue("SkimmerHost") ?? "127.0.0.1", IniInt("SkimmerPort", 7300));
        skim.Start();
      }
      liveTimer.Interval = 300000;
      liveTimer.Tick += (s, e) => { liveTick++; FetchLive(liveTick % 3 == 0); FetchWspr(); };   // alle 5 Minuten, jeder dritte Abruf (15 Minuten) mit FetchLive(true)
      liveTimer.Start();
      spotTimer.Interval = 30000;
      spotTimer.Tick += (s, e) => { };
      spotTimer.Start();
      FetchLive(true);
      FetchWspr();
    }

    void FetchWspr() {
      if (wsprBusy || !HasQth) return;
      wsprBusy = true;
      double la = qLat, lo = qLon;
      ThreadPool.QueueUserWorkItem(_ => {
        ApplyPrio();
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; live.FetchWspr(la, lo); }
        catch (Exception fe) { Net.Fail("WSPR", fe); }
        // The global WSPR data is fetched at most about every 9.5 minutes, and its errors are
        // ignored.
        try { if ((DateTime.UtcNow - live.WsprGlobalTime).TotalMinutes >= 9.5) live.FetchWsprGlobal(); } catch { }
        // wsprBusy is cleared on the UI thread. If the form is already closed, BeginInvoke throws
        // and the flag is cleared directly.
        try { BeginInvoke(new MethodInvoker(() => { wsprBusy = false; stWspr = true; DataChanged(); })); }
        catch { wsprBusy = false; }   // Formular bereits geschlossen
      });
    }
  }
}
