using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UtcPropClock {
  public partial class MapForm : Form {
    /// <summary>
    /// Writes a diagnostic log comparing far-distance evaluation without (alt) and with (neu)
    /// FarFix. It changes x's evidence sources, FarFix and UseOwn along the way and leaves FarFix
    /// and UseOwn true.
    /// </summary>
    private void FarDiag(FCtx x, float[,] graw, float[,] gs, int bnd, bool lp) {
      var inv = System.Globalization.CultureInfo.InvariantCulture;
      var sb = new StringBuilder();
      // On the long path the condition uses the rest of the great circle instead of the short
      // distance.
      Func<double, double> cond = dk => lp ? 40030.173592041145 - dk : dk; // the distance used for the condition (long path: other way round)
      var cls = new List<KeyValuePair<Ev, double>>(); var prov = new Prov();
      sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + BandNames[bnd] + "m " + (lp ? "LP" : "SP") + "  (alt = ohne Weitstrecken-Regeln, neu = mit)");

      // evidence regions (5x5° cells): source callsign → its measurements
      var reg = new Dictionary<int, Dictionary<string, List<double>>>();
      var rsum = new Dictionary<int, double[]>();
      foreach (var f in new[] { x.Ft8, x.Wspr, x.Own })
        foreach (var e in f.All()) {
          if (cond(Ft8Feed.Km(qLat, qLon, e.Lat, e.Lon)) <= FarKm) continue;
          int bin = Ft8Feed.Bin5(e.Lat, e.Lon);
          Dictionary<string, List<double>> d;
          if (!reg.TryGetValue(bin, out d)) { reg[bin] = d = new Dictionary<string, List<double>>(); rsum[bin] = new double[3]; }
          List<double> ls;
          // Position sums grow only when a station is first seen in a bin. The region centre is
          // therefore the mean of station positions, not of spots.
          if (!d.TryGetValue(e.Sta, out ls)) { d[e.Sta] = ls = new List<double>(); rsum[bin][0] += e.Lat; rsum[bin][1] += e.Lon; rsum[bin][2] += 1; }
          ls.Add(e.Cw);
        }
      var ft8All = x.Ft8; var wsAll = x.Wspr; var ownAll = x.Own; var rbnAll = x.Rbn; var none = new EvIndex();
      int onlyOne = 0;
      var fer = new List<double[]>();
      foreach (KeyValuePair<int, Dictionary<string, List<double>>> kv in reg) {
        // Regions with a single station are counted but not scored.
        if (kv.Value.Count < 2) { onlyOne++; continue; }
        var perSta = new List<double>();
        foreach (var ls in kv.Value.Values) perSta.Add(Median(ls)); // median per source callsign (within region)
        double obsRel = CwToRel(TrimmedMedian(perSta));               // trimmed median over the stations
        double rlat = rsum[kv.Key][0] / rsum[kv.Key][2], rlon = rsum[kv.Key][1] / rsum[kv.Key][2];
        // With all evidence indices empty, the forecast at the region centre excludes the direct
        // evidence. They are restored after both evaluations.
        x.Ft8 = none; x.Wspr = none; x.Own = none; x.Rbn = none; x.FarFix = false;
        double old = Evaluate(x, rlat, rlon, null, cls);
        x.FarFix = true;
        double nw = Evaluate(x, rlat, rlon, null, cls);
        x.Ft8 = ft8All; x.Wspr = wsAll; x.Own = ownAll; x.Rbn = rbnAll;
        // Row layout: observed, alt, neu, displayed smoothed value, station count.
        fer.Add(new double[] { obsRel, old, nw, RelAtFine(gs, rlat, rlon), perSta.Count });
      }
      sb.AppendLine("  Evidenz-Regionen > 9000 km (5°, ≥ 2 Stationen): " + fer.Count + ", nur 1 Station: " + onlyOne + "  (Vorhersage OHNE die direkte Evidenz = was evidenzlose Fernzellen zeigen)");
      // Per column: count, mean prediction minus observation, class hit rate, and how often the
      // class was too high. NaN predictions are skipped; n = 0 prints "--".
      Action<string, List<double[]>> stat = (name, rr) => {
        foreach (int col in new[] { 1, 2 }) {
          int n = 0, hit = 0, opt = 0; double bias = 0;
          foreach (double[] t in rr) {
            if (double.IsNaN(t[col])) continue;
            n++; bias += t[col] - t[0];
            int c = Cls3(t[col]), o = Cls3(t[0]);
            if (c == o) hit++; if (c > o) opt++;
          }
          sb.AppendLine("  " + name + (col == 1 ? " alt" : " neu") + ": n=" + n + ", mittl. Abweichung Vorhersage−Beobachtung " + (n > 0 ? (bias / n).ToString("+0;-0", inv) : "--") + " Punkte, Klassentreffer " + (n > 0 ? (100.0 * hit / n).ToString("0", inv) : "--") + " %, zu optimistisch " + opt);
        }
      };
      stat("Fern-Evidenz", fer);
      foreach (double[] t in fer)
        sb.AppendLine("    beob. " + t[0].ToString("0", inv) + " %  alt " + t[1].ToString("0", inv) + " %  neu " + t[2].ToString("0", inv) + " %  angezeigt " + t[3].ToString("0", inv) + " %  (" + t[4] + " St.)");
      // negative evidence: far cells where FT8 is active (≥ 30) but nothing within 500 km of them was heard
      var neg = new List<double[]>();
      // Needs at least 20 receptions near the QTH and 30 of activity in the cell.
      if (x.FtAct != null && x.NearRx >= 20)
        foreach (KeyValuePair<int, int> kv in x.FtAct) {
          if (kv.Value < 30) continue;
          // Key = row × 100 + column of 5° cells; integer division before scaling. Key 1203 → lat
          // −27.5, lon −162.5.
          double la = kv.Key / 100 * 5 - 87.5, lo = kv.Key % 100 * 5 - 177.5;
          if (cond(Ft8Feed.Km(qLat, qLon, la, lo)) <= FarKm) continue;
          // Cells with any FT8 evidence within EvRadius are skipped.
          x.Ft8.Query(la, lo, EvRadius, cls); if (cls.Count > 0) continue;
          x.FarFix = false; double old = Evaluate(x, la, lo, null, cls);
          x.FarFix = true; double nw = Evaluate(x, la, lo, null, cls);
          // The observed column is set to 15 for these cells.
          neg.Add(new double[] { 15, old, nw, RelAtFine(gs, la, lo), 0 });
        }
      sb.AppendLine("  Negativ-Evidenz > 9000 km (FT8 aktiv dort, QTH hört nichts): " + neg.Count + " Felder");
      stat("Negativ", neg);
      // surface: 3° grid far field, count what is (old) green/yellow vs. the new floor
      var cntNew = new int[6]; var cntOld = new int[6]; var why = new int[6];
      for (int la = -87; la <= 87; la += 3)
        for (int lo = -180; lo < 180; lo += 3) {
          if (cond(Ft8Feed.Km(qLat, qLon, la, lo)) <= FarKm) continue;
          x.FarFix = false; double old = Evaluate(x, la, lo, prov, cls);
          // "Raised" means more than 3 points above the solar value, no direct observation, and
          // fewer than 3 stations.
          bool evidenceRaised = prov.Final > prov.Solar + 3 && double.IsNaN(prov.Obs) && prov.Stations < 3;
          // Each raised point lands in the first matching cause, in this order.
          if (evidenceRaised && old >= YellowRel) {
            if (prov.Stations > 0) why[0]++;
            else if (prov.SimW > 0 && prov.SimT > prov.Solar) why[1]++;
            else if (prov.GlobalApplied > 0 || prov.BiasApplied > 0) why[2]++;
            else if (prov.RbnS > 0) why[3]++;
            else why[4]++;
          }
          if (old >= YellowRel && !evidenceRaised && prov.Solar >= YellowRel) why[5]++;
          x.FarFix = true;
          double nw = Evaluate(x, la, lo, null, cls);
          if (old >= GreenRel) cntOld[0]++; else if (old >= YellowRel) cntOld[1]++;
          if (nw >= GreenRel) cntNew[0]++; else if (nw >= YellowRel) cntNew[1]++;
          if (evidenceRaised && old >= YellowRel) cntOld[4]++;
          // cntOld[5] counts every far point evaluated.
          cntOld[5]++;
        }
      sb.AppendLine("  Fläche > 9000 km (3°-Raster, " + cntOld[5] + " Punkte, ungeglättet): alt grün/gelb " + cntOld[0] + "/" + cntOld[1] + ", neu " + cntNew[0] + "/" + cntNew[1] + "; alt durch Ähnlichkeit/Globalfeld/Einzelstation angehoben und farbig: " + cntOld[4] + " (davon 1-2 Stationen " + why[0] + ", Ähnlichkeit " + why[1] + ", Kalibrierung/Weltfeld " + why[2] + ", RBN " + why[3] + ", sonst " + why[4] + "); farbig schon durch Modell+Sonne: " + why[5]);
      // Long-path entries are stored 11 after the short-path ones.
      sb.AppendLine("  Glättungs-Überlauf > 9000 km (1°-Zellen ≥ gelb, vor→nach Begrenzung): " + stCorr[bnd + (lp ? 11 : 0)]);
      // own signal: measured value vs. the map without own spots
      x.UseOwn = false;
      foreach (Ev ow in x.OwnList) {
        double d = cond(Ft8Feed.Km(qLat, qLon, ow.Lat, ow.Lon));
        if (d <= FarKm) continue;
        x.FarFix = false; double a = Evaluate(x, ow.Lat, ow.Lon, null, cls);
        x.FarFix = true; double b = Evaluate(x, ow.Lat, ow.Lon, null, cls);
        sb.AppendLine("  EIGEN " + ow.Who + " " + d.ToString("0", inv) + " km: beob. " + CwToRel(ow.Cw).ToString("0", inv) + " %, Karte ohne eigene Spots alt " + a.ToString("0", inv) + " % / neu " + b.ToString("0", inv) + " %");
      }
      x.UseOwn = true;
      x.FarFix = true;
      // Hold-out result is logged for the short path only.
      if (!lp) sb.AppendLine("  Hold-out " + farHold[bnd]);
      try { File.WriteAllText(Path.Combine(dataDir, "far-" + BandNames[bnd] + (lp ? "m-lp" : "m-sp") + ".log"), sb.ToString()); }
      catch { } // ignore locked file
    }

    /// <summary>Zone E–W radius in grid columns (111.2 km per degree, longitude shrinking with cos(latitude), capped at half circumference).</summary>
    private static int LonRad(int r, double km) {
      // Row r is latitude 90 − r. Latitude is capped at 88° and cos is floored at 0.035 so polar
      // rows stay finite; the radius is capped at 180 columns. r = 40, 450 km → 450 / (111.2 ×
      // 0.643) ≈ 6.3 → 7.
      double c = Math.Cos(Math.Min(88, Math.Abs(90 - r)) * D2R);
      return Math.Min(180, (int)Math.Ceiling(km / (111.2 * Math.Max(0.035, c))));
    }

    /// <summary>Gaussian smoothing, separable along the 1° grid (rows always full circle); NaN cells are skipped.</summary>
    private static float[,] Gauss(float[,] g, double sigmaKm) {
      const int R = 181, C = 361;
      var t = new float[R, C]; var o = new float[R, C];
      // Window is 3 sigma: sigma 150 km → ceil(450 / 111.2) = 5 rows.
      int lr = (int)Math.Ceiling(3 * sigmaKm / 111.2);
      Parallel.For(0, R, PO, r => { CalcCheckpoint();
        for (int c = 0; c < C; c++) {
          double s = 0, ws = 0;
          for (int d = -lr; d <= lr; d++) {
            // Rows beyond the poles are skipped, not wrapped. Dividing by ws keeps edges and NaN
            // gaps from pulling values down.
            int rr = r + d; if (rr < 0 || rr >= R) continue;
            float v = g[rr, c]; if (float.IsNaN(v)) continue;
            double dist = d * 111.2, w = Math.Exp(-dist * dist / (2 * sigmaKm * sigmaKm));
            s += w * v; ws += w;
          }
          t[r, c] = ws > 0 ? (float)(s / ws) : float.NaN;
        }
      });
      // Second pass runs along longitude over the row-smoothed field, wrapping across 360 columns.
      Parallel.For(0, R, PO, r => { CalcCheckpoint();
        int lc = LonRad(r, 3 * sigmaKm);
        double cosR = 111.2 * Math.Max(0.035, Math.Cos(Math.Min(88, Math.Abs(90 - r)) * D2R)); // km per column
        for (int c = 0; c < C; c++) {
          double s = 0, ws = 0;
          for (int d = -lc; d <= lc; d++) {
            // Wrap: c 358 + 5 → 3, c 0 − 2 → 358.
            int cc = ((c + d) % 360 + 360) % 360;
            float v = t[r, cc]; if (float.IsNaN(v)) continue;
            double dist = d * cosR, w = Math.Exp(-dist * dist / (2 * sigmaKm * sigmaKm));
            s += w * v; ws += w;
          }
          o[r, c] = ws > 0 ? (float)(s / ws) : float.NaN;
        }
        // Column 360 duplicates column 0, so reads at +180° and bilinear reads at c0 + 1 match.
        o[r, 360] = o[r, 0];
      });
      return o;
    }

    /// <summary>Windowed maximum or minimum, separable along the 1° grid like Gauss.</summary>
    private static float[,] MinMax(float[,] g, double radKm, bool max) {
      const int R = 181, C = 361;
      var t = new float[R, C]; var o = new float[R, C];
      int lr = (int)Math.Ceiling(radKm / 111.2);
      Parallel.For(0, R, PO, r => { CalcCheckpoint();
        for (int c = 0; c < C; c++) {
          float best = max ? float.MinValue : float.MaxValue; bool any = false;
          for (int d = -lr; d <= lr; d++) {
            int rr = r + d; if (rr < 0 || rr >= R) continue;
            float v = g[rr, c]; if (float.IsNaN(v)) continue;
            any = true; best = max ? Math.Max(best, v) : Math.Min(best, v);
          }
          t[r, c] = any ? best : float.NaN;
        }
      });
      // The two passes give a rectangular window of ±lr rows by ±lc columns, not a disc.
      Parallel.For(0, R, PO, r => { CalcCheckpoint();
        int lc = LonRad(r, radKm);
        for (int c = 0; c < C; c++) {
          float best = max ? float.MinValue : float.MaxValue; bool any = false;
          for (int d = -lc; d <= lc; d++) {
            int cc = ((c + d) % 360 + 360) % 360;
            float v = t[r, cc]; if (float.IsNaN(v)) continue;
            any = true; best = max ? Math.Max(best, v) : Math.Min(best, v);
          }
          o[r, c] = any ? best : float.NaN;
        }
        o[r, 360] = o[r, 0];
      });
      return o;
    }

    /// <summary>8-connected clusters whose area (Σ cos(lat), ~ km²) lies below 1,000,000 km² (green) or 600,000 km² (yellow)
    /// get damped just below that colour's threshold.</summary>
    private static void NoIslands(float[,] g) { NoIslands(g, null); }
    /// <summary>
    /// For each threshold, 8-connected cells at or above it are flood-filled, wrapping in longitude
    /// but not across poles. Clusters below the area limit drop to threshold − 1 unless a cell is
    /// marked in keep. Green runs first, so damped cells join the yellow pass at their new value.
    /// </summary>
    private static void NoIslands(float[,] g, bool[,] keep) { // keep: cells whose cluster is never damped
      foreach (double thr in new[] { GreenRel, YellowRel }) {
      double lim = thr == GreenRel ? 1000000 : 600000;
      var vis = new bool[181, 361];
      var cl = new List<int>();
      var stk = new Stack<int>();
      for (int r0 = 0; r0 < 181; r0++)
        for (int c0 = 0; c0 < 360; c0++) {
          if (vis[r0, c0] || float.IsNaN(g[r0, c0]) || g[r0, c0] < thr) continue;
          // Cells are keyed r × 361 + c.
          cl.Clear(); stk.Push(r0 * 361 + c0); vis[r0, c0] = true; double mass = 0; bool hold = false;
          while (stk.Count > 0) {
            int k = stk.Pop(); int r = k / 361, c = k % 361; cl.Add(k);
            if (keep != null && keep[r, c]) hold = true;
            // cos is floored at 0.02 so polar cells still add some area.
            mass += 12364.0 * Math.Max(0.02, Math.Cos((90 - r) * Math.PI / 180));
            for (int dr = -1; dr <= 1; dr++)
              for (int dc = -1; dc <= 1; dc++) {
              int rr = r + dr; if (rr < 0 || rr > 180) continue;
              int cc = ((c + dc) % 360 + 360) % 360;
              if (vis[rr, cc] || float.IsNaN(g[rr, cc]) || g[rr, cc] < thr) continue;
              vis[rr, cc] = true; stk.Push(rr * 361 + cc);
            }
          }
          if (mass < lim && !hold) foreach (int k in cl) g[k / 361, k % 361] = (float)(thr - 1);
        }
      // Only columns 0..359 are visited, so column 360 is resynced.
      for (int r = 0; r < 181; r++) g[r, 360] = g[r, 0];
      }
    }

    /// <summary>Region smoothing: the measurement weight blends a narrow average into a wide, opened and closed field; the result is capped by the local maximum within 600 km.</summary>
    private static float[,] Regional(float[,] raw, float[,] pairs) {
      // Upper cap: the raw maximum within 600 km, so smoothing never exceeds nearby raw values.
      float[,] maxv = MinMax(raw, 600, true);
      var w1 = new float[181, 361];
      for (int r = 0; r < 181; r++) for (int c = 0; c < 361; c++) w1[r, c] = (float)Smooth(4, 8, pairs[r, c]);
      w1 = Gauss(w1, 150);                              // spread the measurement weight
      float[,] rel = Gauss(raw, 150);                     // narrow average
      float[,] fill = Gauss(raw, 300);                    // wide average
      // Opening (min then max) removes isolated peaks; the closing after it fills narrow gaps.
      fill = MinMax(MinMax(fill, EvRadius, false), EvRadius, true); // opening (500 km)
      fill = MinMax(MinMax(fill, EvRadius, true), EvRadius, false); // closing (500 km)
      fill = Gauss(fill, 200);                      // soften the edges
      for (int r = 0; r < 181; r++)
        for (int c = 0; c < 361; c++) {
          // Weight is scaled by 1.5 and capped at 1: w1 0.4 → 60 % narrow average, 40 % wide
          // field.
          float w = Math.Min(1f, w1[r, c] * 1.5f);
          if (w > 0 && !float.IsNaN(rel[r, c])) fill[r, c] = fill[r, c] * (1 - w) + rel[r, c] * w;
          if (!float.IsNaN(maxv[r, c]) && fill[r, c] > maxv[r, c]) fill[r, c] = maxv[r, c];
        }
      return fill;
    }

    /// <summary>Cell value at 1° precision (bilinear over 2x2), NaN where not all four cells are known.</summary>
    private static double RelAtFine(float[,] g, double lat, double lon) {
      // Row y = 90 − lat, column lon + 180, wrapped. r is capped at 179 and c0 at 359, so r + 1
      // and c0 + 1 stay inside the 181 × 361 grid. Lat 48.3, lon 11.6 → r 41, c0 191, dy 0.7, dx
      // 0.6.
      double y = 90 - lat, xx = lon + 180;
      if (y < 0) y = 0; if (y > 180) y = 180;
      xx = ((xx % 360) + 360) % 360;
      int r = Math.Min(179, (int)y), c0 = Math.Min(359, (int)xx);
      double dy = y - r, dx = xx - c0;
      float a = g[r, c0], b = g[r, c0 + 1], d = g[r + 1, c0], f = g[r + 1, c0 + 1];
      if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(d) || float.IsNaN(f)) return double.NaN;
      return ((a * (1 - dx) + b * dx) * (1 - dy) + (d * (1 - dx) + f * dx) * dy);
    }
    private static string Pct(double v) { return double.IsNaN(v) ? "--" : v.ToString("+0;−0;0", L.Ci) + " %"; }

    private string BiasText(FCtx x) {       // live calibration status of the asked band/path in the panel
      if (x == null) return "";
      string pre = "Kalibrierung " + BandNames[x.Bnd] + " m " + (x.Lp ? "LP" : "SP") + ": ";
      if (x.Model == null) return pre + "nicht anwendbar (kein Modell)";
      // Band-wide calibration needs at least 10 regions. A NaN stratum falls back to the band-wide
      // value.
      if (!x.BiasReady || double.IsNaN(x.BiasAll)) return pre + "keine (bandweit nur " + x.BiasAllN + " Regionen mit Messwerten, min. 10)";
      var s = pre + "bandweit " + Pct(x.BiasAll) + " (n=" + x.BiasAllN + ")";
      for (int lev = 0; lev < 4; lev++)
        s += ", " + StratName[lev] + " " + (double.IsNaN(x.BiasRaw[lev]) ? "→ bandweit (n=" + x.BiasN[lev] + ")" : Pct(x.BiasRaw[lev]) + " (n=" + x.BiasN[lev] + ")");
      return s;
    }

    private static string Cls(double R) { return double.IsNaN(R) ? "keine Daten" : (R >= GreenRel ? "grün (gut)" : (R >= YellowRel ? "gelb (knapp)" : "keine Farbe")); }

    private string ProvText(Prov p, double regional) {
      var ci = L.Ci;                          // number formats in the content language
      var s = new StringBuilder();
      const string br = "\n";
      s.Append("Fläche (regional geglättet): " + (double.IsNaN(regional) ? "--" : regional.ToString("0", ci) + " %") + " → " + Cls(regional) + br);
      s.Append("Punktwert ungeglättet " + (double.IsNaN(p.Final) ? "--" : p.Final.ToString("0", ci) + " %") + " (Quelle: " + p.Used + ")" + br);
      if (p.NoModel)
        s.Append("P.533-Modell: keins (6 m / > 30 MHz) – nur Messwerte" + br);
      else
        s.Append("P.533-Modell: " + (double.IsNaN(p.Model) ? "--" : p.Model.ToString("0", ci) + " %")
          + (p.Corr.Length > 0 ? ", Korrekturen: " + p.Corr.TrimEnd(' ', ';') + " → " + p.Solar.ToString("0", ci) + " %" : ", keine Sonnen-/Geomagnetik-Korrektur") + br);
      if (!p.NoModel && !double.IsNaN(p.GlobalB))
        s.Append("Weltweites Feld (Kontrollpunkte): " + Pct(p.GlobalB) + ", angewandt " + Pct(p.GlobalApplied) + br);
      // Shown only when the similarity weight exceeds 1 % and there is no direct observation.
      if (p.SimW > 0.01 && double.IsNaN(p.Obs)) s.Append("abgeleitet aus ähnlichen Pfaden (n=" + p.SimN + " Paare): " + p.SimT.ToString("0", ci) + " %, Gewicht " + (p.SimW * 100).ToString("0", ci) + " %" + br);
      if (p.PhysCap) s.Append("Anhebung begrenzt (Physik: max. +Modellwert, Nachtseite ≥ 21 MHz nie ohne direkte Messung)" + br);
      if (!p.NoModel)
        s.Append("Kalibrierung (" + StratName[p.Strat] + "): " + (double.IsNaN(p.BiasStratum) ? "keine" : Pct(p.BiasStratum) + ", angewandt " + Pct(p.BiasApplied) + (double.IsNaN(p.Obs) ? "" : " (hier zählen Messwerte vorrangig)")) + br);
      s.Append("FT8 ≤ 500 km: " + p.Ft8N + " Paare von " + p.Ft8S + " Stationen" + (p.Ft8Recent > 0 ? " (" + p.Ft8Recent + " in den letzten 10 min)" : "") + (double.IsNaN(p.Ft8Med) ? "" : ", Median " + p.Ft8Med.ToString("+0;-0", ci) + " dB (FT8-Rapport)") + br);
      s.Append("WSPR ≤ 500 km: " + p.WsprN + " Paare von " + p.WsprS + " Stationen" + (double.IsNaN(p.WsprMed) ? "" : ", Median " + p.WsprMed.ToString("+0;-0", ci) + " dB CW/500 Hz bei 100 W") + br);
      if (p.OwnS > 0) s.Append("EIGENES SIGNAL (" + OwnCall + "): " + p.OwnS + " Empfangsstationen, Median " + p.OwnMed.ToString("+0;-0", ci) + " dB CW/500 Hz, Anhebung " + p.OwnGain.ToString("+0;-0;0", ci) + " Punkte" + br);
      if (p.RbnS > 0) s.Append("RBN: " + p.RbnS + " Stationen (" + p.RbnFull + " voll gewichtet" + (p.RbnCorr ? ", durch FT8/WSPR bestätigt" : "") + "), " + "Median " + p.RbnMed.ToString("+0;-0", ci) + " dB CW/500 Hz, Anhebung " + p.RbnGain.ToString("+0;-0;0", ci) + " Punkte" + br);
      if (p.Used == "FT8" || p.Used == "WSPR") s.Append(p.Stations + " verschiedene Stationen → Gewicht Messung " + (p.Conf * 100).ToString("0", ci) + " %, nächste Gegenstation " + p.DistKm.ToString("0", ci) + " km" + br);
      if (p.Excluded > 0) s.Append(p.Excluded + " Spots vor Flare-Beginn verworfen" + br);
      return s.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Inverse of the map projection; false when outside the clip or map.
    /// </summary>
    private bool Unproject(int X, int Y, out double lat, out double lon) {
      lat = lon = 0;
      if (!InClip(X, Y)) return false;              // outside the drawing clip
      if (pAzi) {
        double dx = X - cxp, dy = Y - cyp, rr = Math.Sqrt(dx * dx + dy * dy);
        if (rr > rpx) return false;                 // outside the disc
        // Bearing is clockwise from north with screen y growing downward; the rim of the disc is π
        // radians, the antipode.
        double lt, ln; Dest(qLat * D2R, qLon * D2R, Math.Atan2(dx, -dy), rr / rpx * Math.PI, out lt, out ln);
        // Normalises longitude to −180..180: 190° → (190 + 540) % 360 − 180 = −170.
        lat = lt / D2R; lon = (ln / D2R + 540) % 360 - 180;
        return true;
      }
      if (X < wr.Left || X >= wr.Right || Y < wr.Top || Y >= wr.Bottom) return false;
      // Equirectangular: the left edge is −180°, the top edge +90°.
      lon = (X - wr.X) / (double)wr.Width * 360 - 180;
      lat = 90 - (Y - wr.Y) / (double)wr.Height * 180;
      return true;
    }
  }
}
