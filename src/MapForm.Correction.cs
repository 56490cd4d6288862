using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace UtcPropClock {
public partial class MapForm : Form {
  /// <summary>
  /// A new instance on every get, so the current FgMode applies. The degree is always limited to
  /// 1..ProcessorCount.
  /// </summary>
  static ParallelOptions PO {
    get {
      int maxd = FgMode ? (FgThreads > 0 ? FgThreads : Environment.ProcessorCount) : Math.Max(1, BgThreads);
      return new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, maxd)) };
    }
  }
  // Wird in allen inneren Schleifen gerufen: Abbruch und Prioritaetswechsel.
  static void CalcCheckpoint() {
    if (CalcAbort) throw new OperationCanceledException();
    ApplyPrio();
  }
  public static void ApplyPrio() {
    int want = FgMode ? 1 : 2;
    if (tMode == want) return;
    try {
      if (want == 2) {
        Thread.CurrentThread.Priority = ThreadPriority.Lowest;
        // Background mode is used only on dedicated threads, because only there is it ended again
        // (0x00020000) when switching back.
        if (tDedicated) SetThreadPriority(GetCurrentThread(), 0x00010000);  // Windows-Modus "Hintergrund"
      } else {
        // Hintergrund-Modus wieder verlassen.
        if (tMode == 2 && tDedicated) SetThreadPriority(GetCurrentThread(), 0x00020000);
        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
      }
    } catch { }
    // Set even when setting the priority threw, so a failed change is not retried until the wanted
    // mode changes.
    tMode = want;
  }
  /// <summary>
  /// tMode = 0 matches neither mode, so the priority is always applied on this thread.
  /// </summary>
  public static void DedicatedThread() { tDedicated = true; tMode = 0; ApplyPrio(); }

  /// <summary>
  /// Grids are 181 rows (lat 90..−90) by 361 columns (lon −180..180, columns 0 and 360 are the same
  /// meridian). Returns the dB correction, limited to ±10. It is all zero when there are no
  /// residuals.
  /// </summary>
  float[,] CorrField(FCtx x, int ix, float[,] bas) {
    var ic = CultureInfo.InvariantCulture;
    var S = new float[181, 361];
    var Lk = new float[181, 361];
    for (int i = 0; i < 181; i++) {
      for (int j = 0; j < 361; j++) {
        double la = 90 - i, lo = -180 + j;
        double d = Ft8Feed.Km(qLat, qLon, la, lo);
        // Long path is the full great-circle circumference minus the short-path distance.
        if (x.Lp) d = 40030.173592041145 - d;
        S[i, j] = (float)PredSnr(ix, bas, la, lo, d);
      }
    }
    x.StretchNote = "";
    var list = new List<Ev>();
    // Rueckweg-Spots je Kontinent mit den eigenen Spots gegenpruefen.
    if (x.RevList.Count > 0) {
      // Looks up the country part of the station string: after "RX " up to '|', otherwise after
      // the first space up to '-'. Returns "?" without a country database or match.
      Func<Ev, string> cont = e => {
        var c = rbn != null && rbn.CtyDb != null
          ? rbn.CtyDb.Find(e.Sta.StartsWith("RX ") ? e.Sta.Substring(3).Split('|')[0] : e.Sta.Substring(e.Sta.IndexOf(' ') + 1).Split('-')[0]) : null;
        return c == null ? "?" : c.Cont;
      };
      // Abweichung der eigenen Spots je Kontinent; ab drei Rueckweg-Spots gilt ein
      // Kontinent auch ohne Gegenprobe.
      var ownByC = new Dictionary<string, List<double>>();
      foreach (var e in x.OwnList) {
        double pr = RelAtFine(S, e.Lat, e.Lon);
        if (double.IsNaN(pr) || double.IsNaN(e.Cw)) continue;
        string k = cont(e);
        List<double> l; if (!ownByC.TryGetValue(k, out l)) ownByC[k] = l = new List<double>();
        l.Add(e.Cw - pr);
      }
      var byC = new Dictionary<string, List<KeyValuePair<Ev, double>>>();
      foreach (var e in x.RevList) {
        double pr = RelAtFine(S, e.Lat, e.Lon);
        if (double.IsNaN(pr)) continue;
        // Reverse spots are grouped by the field after the first '|', so their Sta must contain
        // one.
        string c = e.Sta.Split('|')[1];
        List<KeyValuePair<Ev, double>> l;
        if (!byC.TryGetValue(c, out l)) byC[c] = l = new List<KeyValuePair<Ev, double>>();
        l.Add(new KeyValuePair<Ev, double>(e, e.Cw - pr));
        x.RevPts.Add(new double[] { e.Lat, e.Lon, e.Raw, pr - x.StaDb, e.Cw - pr });
        x.RevCalls.Add(e.Who.Substring(3));
      }
      foreach (var kv in byC) {
        var vals = new List<double>();
        foreach (var kv2 in kv.Value) vals.Add(kv2.Value);
        double med = Median(vals);
        double own = ownByC.TryGetValue(kv.Key, out var ol) && ol.Count > 0 ? Median(ol) : double.NaN;
        // A continent counts with at least three reverse spots, or when its own median deviation
        // has the same sign. Example: 2 reverse spots with median −1 are accepted if the own
        // median is −2 and rejected if it is +1. Math.Sign(0) matches only 0.
        bool gegen = kv.Value.Count >= 3 || (!double.IsNaN(own) && Math.Sign(own) == Math.Sign(med));
        if (gegen) foreach (var kv2 in kv.Value) list.Add(kv2.Key);
        x.RevStats.Add(kv.Key + "\t" + kv.Value.Count + "\t" + med.ToString("0.0", ic) + "\t" + (gegen ? "1" : "0"));
      }
    }
    if (!x.Lp && (x.UseOwn || list.Count > 0)) {
      // Reichweitenfaktor je Azimut: Vorhersage entlang des Pfads strecken/stauchen
      // (Gewicht eigene 1.0, Rueckweg 0.5, jeweils mal Alter)
      var kern = new List<double[]>();
      var src = new List<KeyValuePair<Ev, double>>();
      if (x.UseOwn) foreach (var e in x.OwnList) src.Add(new KeyValuePair<Ev, double>(e, 1.0));
      foreach (var e in list) src.Add(new KeyValuePair<Ev, double>(e, 0.5));
      foreach (var kvs in src) {
        var e = kvs.Key;
        double ageMin = Math.Max(0, (x.Now - e.T).TotalMinutes);
        // Full weight up to 10 min, then linear down to 0 at 30 min. Example: a reverse spot aged
        // 20 min gets 0.5 · 0.5 = 0.25.
        double aw = kvs.Value * (ageMin <= 10 ? 1.0 : Math.Max(0, 1 - (ageMin - 10) / 20));
        if (aw <= 0 || double.IsNaN(e.Cw)) continue;
        DistAz(x.La1, x.Lo1, e.Lat * D2R, e.Lon * D2R, out double t, out double ga);
        double tot = t * Re;
        // Paths under 1000 km are too short to place a range factor.
        if (tot < 1000) continue;
        double bestAt = -1e9, bestD = 0;
        for (double d = 100; d <= tot; d += 100) {
          Dest(x.La1, x.Lo1, ga, d / Re, out double ea, out double oa);
          double v = RelAtFine(S, ea / D2R, ((oa / D2R + 540) % 360) - 180);
          if (!double.IsNaN(v) && v > bestAt) { bestAt = v; bestD = d; }
        }
        if (tot < bestD + 300) continue; // Station nicht deutlich hinter dem Maximum
        double bestDiff = 1e9, scale = 1;
        // Tries 70 %..110 % of the station distance in 1 % steps, only beyond the maximum, and
        // keeps the distance where the prediction best matches the measured Cw. If every sample is
        // NaN the scale stays 1.
        for (int k = 70; k <= 110; k++) {
          double d = k / 100.0 * tot;
          if (d < bestD) continue;
          Dest(x.La1, x.Lo1, ga, d / Re, out double ea, out double oa);
          double v = RelAtFine(S, ea / D2R, ((oa / D2R + 540) % 360) - 180);
          if (double.IsNaN(v)) continue;
          double dv = Math.Abs(v - e.Cw);
          if (dv < bestDiff) { bestDiff = dv; scale = k / 100.0; }
        }
        if (kvs.Value < 1 && scale >= 1) continue; // Rueckweg-Spot ohne Stauchung traegt nichts bei
        kern.Add(new double[] { ga, scale, aw });
      }
      if (kern.Count > 0) {
        const double HW = 20; double[] kStr = new double[360];
        double minK = 1, maxK = 1;
        for (int h = 0; h < 360; h++) {
          double t = h * D2R, num = 0, den = 0;
          foreach (var k in kern) {
            // Azimuth difference folded into 0..180°, then weighted with a Gaussian of 20° width.
            double dl = Math.Abs(((t - k[0]) % (2 * Math.PI) + 3 * Math.PI) % (2 * Math.PI) - Math.PI) / D2R;
            double w = k[2] * Math.Exp(-0.5 * (dl / HW) * (dl / HW));
            den += w; num += w * (k[1] - 1);
          }
          // The +2 pulls the factor toward 1 when there is little weight. Example: one fresh own
          // spot exactly on this azimuth with scale 0.8 gives 1 + (1·−0.2)/(1+2) ≈ 0.93.
          kStr[h] = 1.0 + num / (den + 2);
          if (kStr[h] < minK) minK = kStr[h];
          if (kStr[h] > maxK) maxK = kStr[h];
        }
        // These are snapshots, so every cell samples unstretched values while other rows are
        // already being overwritten in parallel.
        var S0 = (float[,])S.Clone();
        var B0 = (float[,])bas.Clone();
        Parallel.For(0, 181, PO, r => {
          for (int c = 0; c < 361; c++) {
            DistAz(x.La1, x.Lo1, (90 - r) * D2R, (-180 + c) * D2R, out double d, out double az);
            // Within 50 km the azimuth is not reliable, so these cells stay unchanged.
            if (d * Re < 50) continue;
            double cidx = (((az / D2R) % 360) + 360) % 360;
            int i0 = (int)cidx % 360, i1 = (i0 + 1) % 360;
            // Interpolates linearly between whole-degree factors. Index 359 wraps to 0.
            double fr = cidx - Math.Floor(cidx);
            double k = kStr[i0] * (1 - fr) + kStr[i1] * fr;
            if (Math.Abs(k - 1) < 0.005) continue;
            // Each cell takes the value the unstretched field has at k times its own distance on
            // the same azimuth. With k = 0.9, a cell at 5000 km shows the value from 4500 km.
            Dest(x.La1, x.Lo1, az, d * k, out double la1, out double lo1);
            double la = la1 / D2R, lo = ((lo1 / D2R + 540) % 360) - 180;
            double nf = RelAtFine(S0, la, lo), bv = RelAtFine(B0, la, lo);
            if (!double.IsNaN(nf)) S[r, c] = (float)nf;
            // bas belongs to the caller and is overwritten here, so the caller combines the
            // correction with the stretched base, not the one it passed in.
            if (!double.IsNaN(bv)) bas[r, c] = (float)bv;
          }
        });
        x.StretchNote = kern.Count + " Spots, k " + minK.ToString("0.00", ic) + ".." + maxK.ToString("0.00", ic);
      }
    }
    // Reichweite je Zelle aus dem Gradienten der Vorhersage
    int half = 3;           // +-3 Gitterzellen
    for (int r = 0; r < 181; r++) {
      int r0 = Math.Max(0, r - half), r1 = Math.Min(180, r + half);
      // The 0.15 floor keeps the east-west divisor finite near the poles.
      double coslat = Math.Max(0.15, Math.Cos((90 - r) * D2R));
      for (int c = 0; c < 361; c++) {
        int c0 = (c - half + 360) % 360, c1 = (c + half) % 360;
        // Rows are clipped at the poles, so the actual row span is used. Columns wrap and always
        // span 6°.
        double dnb = (S[r0, c] - S[r1, c]) / ((r1 - r0) * 111.2);
        double dew = (S[r, c1] - S[r, c0]) / (6 * 111.2 * coslat);
        double g = Math.Sqrt(dew * dew + dnb * dnb);
        if (double.IsNaN(g)) g = 0.005;
        // L = 6 dB divided by the gradient, limited to 400..3000 km. Example: 0.01 dB/km gives 600
        // km. A NaN gradient is set to 0.005 dB/km, which gives 1200 km.
        Lk[r, c] = (float)Math.Max(400, Math.Min(3000, 6.0 / Math.Max(1e-4, g)));
      }
    }
    var res = new List<double[]>(); // lat, lon, residuum, gewicht, reichweite, rueckweg
    Func<Ev, double> ageW = e => {
      double age = Math.Max(0, (x.Now - e.T).TotalMinutes);
      return age <= 10 ? 1.0 : Math.Max(0, 1 - (age - 10) / 20);
    };
    Action<IEnumerable<Ev>, double, string> addKind = (eList, wgt, tag) => {
      // je Station der Median der Meldungen
      var byS = new Dictionary<string, List<Ev>>();
      foreach (var e in eList) {
        if (double.IsNaN(e.Cw) || ageW(e) <= 0) continue;
        List<Ev> l; if (!byS.TryGetValue(e.Sta, out l)) byS[e.Sta] = l = new List<Ev>();
        l.Add(e);
      }
      foreach (var kvs in byS) {
        var vals = new List<double>(); double age = 0, slat = 0, slon = 0;
        // The weight is the freshest report's. The position is the last report's.
        foreach (var e in kvs.Value) { vals.Add(e.Cw); age = Math.Max(age, ageW(e)); slat = e.Lat; slon = e.Lon; }
        double dkm = Ft8Feed.Km(qLat, qLon, slat, slon);
        // Stations within 300 km are ignored.
        if (dkm < 300) continue;
        if (x.Lp) dkm = 40030.173592041145 - dkm;
        double pred = RelAtFine(S, slat, slon);
        if (double.IsNaN(pred)) continue;
        double rel = Median(vals);
        double res0 = Math.Max(-20, Math.Min(20, rel - pred));
        if (tag == "rev" && res0 <= 0) continue;  // Rueckweg: nur positive Residuen
        double gwt = wgt * age * (dkm > FarKm ? 0.5 : 1);  // jenseits 9000 km: am Horizont halb
        // positive Residuen nur dort voll, wo das Modell schon Signal sieht
        if (res0 > 0) gwt *= Smooth(5, 25, RelAtFine(bas, slat, slon));
        double lr = RelAtFine(Lk, slat, slon);
        if (double.IsNaN(lr)) lr = 800;
        res.Add(new double[] { slat, slon, res0, gwt, lr, tag == "rev" ? 1 : 0 });
        if (tag == "eigen" && x.CorrLog.Count < 80) x.CorrLog.Add("EIGEN " + kvs.Key + " " + dkm.ToString("0", ic) + " km: gemessen " + rel.ToString("+0;-0", ic) + " dB, Vorhersage " + pred.ToString("+0;-0", ic) + " dB, Residuum " + res0.ToString("+0;-0", ic) + " dB, Gewicht " + gwt.ToString("0.00", ic) + ", L " + lr.ToString("0", ic) + " km");
      }
    };
    if (x.UseOwn) addKind(x.OwnList, 1.0, "eigen");  // eigener FT8, unbewertet
    addKind(list, 0.5, "rev");
    // Nullstationen: negative Residuen dort, wo Signal vorhergesagt war
    int negN = 0;
    if (x.NegSk != null) foreach (var sk in x.NegSk) {
      double dkm = Ft8Feed.Km(qLat, qLon, sk[0], sk[1]);
      double pred = RelAtFine(S, sk[0], sk[1]);
      // Only where the prediction exceeds −3 dB. The residual is −3 − pred, floored at −10.
      // Example: pred +4 gives −7.
      if (double.IsNaN(pred) || pred <= -3) continue;
      double lr = RelAtFine(Lk, sk[0], sk[1]);
      if (double.IsNaN(lr)) lr = 800;
      res.Add(new double[] { sk[0], sk[1], Math.Max(-10, -3 - pred), 0.3, lr, 0 });
      negN++;
    }
    x.CorrN = res.Count; x.CorrNeg = negN;
    var o = new float[181, 361];
    if (res.Count == 0) { x.CorrOff = 0; return o; }
    double wsum = 0, wm = 0;
    foreach (var r0 in res) if (r0[5] <= 0) { wsum += r0[3]; wm += r0[3] * r0[2]; }
    // The offset uses only own spots and null stations, never reverse spots. The +8 shrinks it
    // toward 0. Example: three residuals of +6 dB at weight 1 give 18/11 ≈ +1.6 dB. The result is
    // limited to −4..+3 dB.
    double bias = Math.Max(-4, Math.Min(3, wm / (wsum + 8)));
    x.CorrOff = bias;
    int n = res.Count;
    double[] QX = new double[n], QY = new double[n], QZ = new double[n];
    for (int k = 0; k < n; k++) {
      double la0 = res[k][0] * D2R, lo0 = res[k][1] * D2R;
      QX[k] = Math.Cos(la0) * Math.Cos(lo0);
      QY[k] = Math.Cos(la0) * Math.Sin(lo0);
      QZ[k] = Math.Sin(la0);
    }
    // Gauss-gewichtetes Mittel der Residuen je Zelle, zum bandweiten Versatz hin gedaempft.
    Parallel.For(0, 181, PO, r => {
      CalcCheckpoint();
      double la = (90 - r) * D2R, cosLa = Math.Cos(la), sinLa = Math.Sin(la);
      for (int c = 0; c < 361; c++) {
        double lo = (-180 + c) * D2R;
        double cx = cosLa * Math.Cos(lo), cy = cosLa * Math.Sin(lo);
        double lcell = Lk[r, c];
        double swv = 0, sv = 0;
        for (int k = 0; k < n; k++) {
          // Uses the geometric mean of the two length scales. Cell 400 km and station 1600 km give
          // 800 km.
          double Lk2 = Math.Sqrt(lcell * res[k][4]);
          double dot = cx * QX[k] + cy * QY[k] + sinLa * QZ[k];
          // The dot product is clamped so rounding cannot make Acos return NaN.
          double dist = Re * Math.Acos(Math.Max(-1, Math.Min(1, dot)));
          if (dist > 3 * Lk2) continue;
          double w = res[k][3] * Math.Exp(-0.5 * (dist / Lk2) * (dist / Lk2));
          swv += w; sv += w * (res[k][2] - bias);
        }
        // The +1.5 pulls the field toward the offset where little weight is nearby. Example:
        // offset 0, total weight 0.5, deviation +4 gives 2/2 = +1 dB.
        double field = bias + sv / (swv + 1.5);
        double cdkm = Ft8Feed.Km(qLat, qLon, 90 - r, -180 + c);
        if (x.Lp) cdkm = 40030.173592041145 - cdkm;
        // Only positive corrections are damped. Negative ones are kept in full.
        if (field > 0) field *= (1.0 - 0.5 * FarRamp(cdkm));  // am Horizont halbe Korrektur
        o[r, c] = (float)Math.Max(-10, Math.Min(10, field));
      }
    });
    return o;
  }

  double CorrAt(int ix, double lat, double lon) {
    var cx = ctxCache[ix];
    if (cx == null || cx.Corr == null) return double.NaN;
    return RelAtFine(cx.Corr, lat, lon);
  }

  // Fusionsfeld je Band und Weg (kurz/lang), zwischengespeichert je Datenversion.
  float[,] FusedGrid(int bnd, bool lp, out FCtx ctx) {
    // Long-path fields use indices 11..21.
    int ix = bnd + (lp ? 11 : 0);
    int ver = dataVersion;
    var cached = fused[ix];
    // The cache is valid for the same data version when a context exists or the grid came from the
    // cache file.
    if (cached != null && fusedVer[ix] == ver && (ctxCache[ix] != null || fromCache[ix])) {
      ctx = ctxCache[ix];
      return cached;
    }
    var sw = Stopwatch.StartNew();
    var x = BuildCtx(bnd, lp);
    ctx = x;
    x.ModelOnly = true;
    var outp = new float[181, 361];
    var bas = new float[181, 361];
    // Each worker reuses one scratch list. The Prov object is new for every row.
    Parallel.For(0, 181, PO, () => new List<KeyValuePair<Ev, double>>(), (r, st, tmp) => {
      CalcCheckpoint();
      var rowProv = new Prov();
      for (int c = 0; c < 361; c++) bas[r, c] = (float)Evaluate(x, 90 - r, -180 + c, rowProv, tmp);
      return tmp;
    }, tmp => { });
    BuildGlobal(x, bas);   // weltweites Feld: gObsBins, gMeanB, x.GB
    if (!lp) { var hsw = Stopwatch.StartNew(); Holdout(bnd, x); holdMs[bnd] = hsw.ElapsedMilliseconds; }
    x.GW = gWeight[bnd]; x.SW = sWeight[bnd];
    x.Corr = x.Model != null ? CorrField(x, ix, bas) : null;
    for (int r = 0; r < 181; r++)
      for (int c = 0; c < 361; c++)
        outp[r, c] = x.Corr == null ? bas[r, c] : (float)ApplyCorr(bas[r, c], x.Corr[r, c]);
    stCellsFt8[ix] = stCellsWspr[ix] = stCellsSolar[ix] = stCellsAbs[ix] = 0;
    stCorr[ix] = x.Corr == null ? "--" : x.CorrN + L.T(" Stationen, bandweit ") + x.CorrOff.ToString("+0.0;−0.0;0", L.Ci) + " dB" + (x.StretchNote.Length > 0 ? L.T("; Reichweite ") + x.StretchNote : "");
    if (FarDiagOn) FarDiag(x, bas, outp, bnd, lp);
    fused[ix] = outp;
    ctxCache[ix] = x;
    fusedVer[ix] = ver;
    fromCache[ix] = false;
    fusedAt[ix] = DateTime.UtcNow;
    // This only writes diagnostics. Any failure is ignored and does not affect the returned grid.
    try {
      var sb = new StringBuilder();
      sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + BandNames[bnd] + (lp ? "m LP" : "m SP") + " FT8-Paare=" + stFt8Pairs[ix] + " WSPR-Paare=" + stWsprPairs[ix]);
      var probe = new List<KeyValuePair<Ev, double>>();
      var pts = new[] {
        new { n = "Sydney", la = -33.9, lo = 151.2 },
        new { n = "Perth", la = -31.9, lo = 115.9 },
        new { n = "Wellington", la = -41.3, lo = 174.8 },
        new { n = "Honolulu", la = 21.3, lo = -157.9 },
        new { n = "Tokyo", la = 35.7, lo = 139.7 },
        new { n = "New York", la = 40.7, lo = -74.0 },
        new { n = "Referenz FN43", la = 43.1, lo = -71.3 },
        new { n = "Rio", la = -22.9, lo = -43.2 }
      };
      foreach (var p in pts) {
        var pv = new Prov();
        Evaluate(x, p.la, p.lo, pv, probe);
        sb.AppendLine("  " + p.n + ": " + ProvText(pv, RelAtFine(outp, p.la, p.lo)).Replace("\n", " | "));
      }
      sb.AppendLine("  " + BiasText(x));
      var hr = hitRate[bnd];
      var ic = CultureInfo.InvariantCulture;
      sb.AppendLine("  Fusion " + sw.ElapsedMilliseconds + " ms (Hold-out " + holdMs[bnd] + " ms); weltweit: " + gObsBins[ix] + " Felder, mittl. Abw. " + gMeanB[ix].ToString("0.0", ic) + ", Gewicht " + x.GW.ToString("0.00", ic) + ", Ähnlichkeit " + x.SW.ToString("0.0", ic) + " (" + (x.Sims != null ? x.Sims.Count : 0) + " Evidenz-Regionen)"
        + (hr != null ? "; Treffer [global 0/.25/.5 x ähnl. 0/.3/.6] = " + string.Join("/", Array.ConvertAll(hr, v => v.ToString("0", ic))) + " % (n=" + hitN[bnd] + ", neg " + hitNeg[bnd] + ")" : ""));
      sb.AppendLine("  Reichweitenfaktor: " + (x.StretchNote.Length > 0 ? x.StretchNote : "keiner"));
      sb.AppendLine("  Korrekturfeld: " + x.CorrN + " Stationen (davon " + x.CorrNeg + " negativ), bandweit " + x.CorrOff.ToString("+0.0;-0.0", ic) + " dB");
      foreach (var m in x.CorrLog) sb.AppendLine("  " + m);
      sb.AppendLine("  Eigene Spots: " + x.OwnList.Count + " auf diesem Band, RBN-Web-Seed: " + (rbn == null ? (object)"--" : rbn.OwnSeed));
      sb.AppendLine("  FT8-Leistungsterm: " + stOffset[ix] + " | RBN: " + stRbnSta[ix] + " Stationen/" + stRbnPairs[ix] + " Paare, Offset " + stRbnNote[ix] + ", Gewicht " + x.RW.ToString("0.00", ic)
        + (hitRbn[bnd] != null ? ", Treffer RBN 0/.35/.7 = " + string.Join("/", Array.ConvertAll(hitRbn[bnd], v => v.ToString("0", ic))) + " %" : "")
        + (rbn != null ? ", Zeilen " + rbn.Lines + "/behalten " + rbn.Kept + ", " + rbn.State : ""));
      if (ft8 != null)
        sb.AppendLine("  FT8: Meldungen gesamt " + ft8.Messages + ", Rate " + ((ft8.Messages - ft8.RateM0) / Math.Max(1.0, (DateTime.UtcNow - ft8.RateT0).TotalSeconds)).ToString("0", ic) + "/s, QTH-Hörer-Meldungen 10 min auf Band: " + x.NearRx + ", Felder " + ft8.GlobalBins + ", WSPR global " + (live.WsprGlobal != null ? live.WsprGlobal.Count : 0));
      if (!lp && ft8 != null) {
        var all = new List<double>();
        var recent = new List<double>();
        var now = DateTime.UtcNow;
        foreach (var q in ft8.Snapshot()) {
          if (q.Band != bnd || Ft8Feed.Km(qLat, qLon, q.Lat, q.Lon) < 1000) continue;
          all.Add(q.MedianSnr);
          bool ok;
          double rm = q.RecentMedian(now, out ok);
          if (ok && (now - q.T).TotalMinutes <= 10) recent.Add(rm);
        }
        sb.AppendLine("  FT8 QTH-Paare > 1000 km: 30 min n=" + all.Count + " Median " + (all.Count > 0 ? TrimmedMedian(all).ToString("0", ic) : "--") + " dB; letzte 10 min n=" + recent.Count + " Median " + (recent.Count > 0 ? TrimmedMedian(recent).ToString("0", ic) : "--") + " dB");
      }
      if (!lp) {
        int green = 0, yellow = 0;
        for (int r = 0; r < 181; r++)
          for (int c = 0; c < 360; c++) {
            if (outp[r, c] >= GreenRel) green++;
            else if (outp[r, c] >= YellowRel) yellow++;
          }
        sb.AppendLine("  Zellen grün/gelb (1°, geglättet): " + green + "/" + yellow);
      }
      File.WriteAllText(Path.Combine(dataDir, "samples-" + BandNames[bnd] + (lp ? "m-lp" : "m-sp") + ".log"), sb.ToString());
    } catch { }
    return outp;
  }
}
}
