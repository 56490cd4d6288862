using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        private void EsCompute(out float[,] eg, out int[,] bg, out int used, out int patches, out int spots, out string log)
        {
            // Sporadic-E-Wolken aus Live-Spots (FT8, WSPR, RBN) der letzten 20 min mit Pfaden von 300–2300 km;
            // Pfade, die die F2-MUF schon erklärt, zählen nicht.
            DateTime now = DateTime.UtcNow;
            List<EsIn> raw = new List<EsIn>();
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder lg = new StringBuilder();
            // The field is read once so that the null check and the snapshot use the same
            // instance.
            Ft8Feed ft8f = ft8;
            if (ft8f != null)
                foreach (EsSpot ft in ft8f.EsSnapshot(now.AddMinutes(-20)))
                    raw.Add(new EsIn { Band = ft.Band, Src = 0, MLat = ft.MLat, MLon = ft.MLon, Km = ft.Km, Snr = ft.Snr, A = ft.A, B = ft.B, T = ft.T });
            List<WsprSpot> ws = live.Wspr;
            if (ws != null)
                foreach (WsprSpot w in ws)
                {
                    if (w.Band < 7) continue;                              // Kernband: 15 m und höher
                    if ((now - w.T).TotalMinutes > 20) continue;
                    double km = Ft8Feed.Km(qLat, qLon, w.Lat, w.Lon);
                    if (km < 300 || km > 2300) continue;
                    double mlat, mlon;
                    Ft8Feed.Mid(qLat, qLon, w.Lat, w.Lon, out mlat, out mlon);
                    raw.Add(new EsIn { Band = w.Band, Src = 1, MLat = mlat, MLon = mlon, Km = km, Snr = w.Snr100, A = w.Call, B = w.Near, T = w.T });
                }
            RbnFeed rbnF = rbn;
            if (rbnF != null)
                foreach (RbnPair r in rbnF.Snapshot())
                {
                    if (r.Band < 7) continue;                              // Kernband: 15 m und höher
                    TimeSpan age = now - r.T;
                    if (age.TotalMinutes > 20) continue;
                    double km = Ft8Feed.Km(qLat, qLon, r.Lat, r.Lon);
                    if (km < 300 || km > 2300) continue;
                    double snr = r.Median15(now);                          // 15-min-Median
                    if (double.IsNaN(snr)) continue;
                    double mlat, mlon;
                    Ft8Feed.Mid(qLat, qLon, r.Lat, r.Lon, out mlat, out mlon);
                    raw.Add(new EsIn { Band = r.Band, Src = 2, MLat = mlat, MLon = mlon, Km = km, Snr = snr, A = r.Remote, B = r.Near, T = r.T });
                }
            // Entwicklungsfixture: test-es.txt im Datenverzeichnis, nur im Testmodus
            string tf = Path.Combine(dataDir, "test-es.txt");
            if (TestMode && File.Exists(tf))
                foreach (string ln in File.ReadAllLines(tf))
                {
                    string[] pt = ln.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Length is checked before the comment marker, so commented lines with at
                    // least nine tokens are also skipped. The fields are band, sender lat/lon,
                    // receiver lat/lon, SNR, two calls, age in minutes and an optional source. A
                    // number that fails to parse throws out of this method.
                    if (pt.Length < 9 || ln.StartsWith("#")) continue;
                    int bi = Array.IndexOf(BandNames, pt[0].Replace("m", "")); if (bi < 0) continue;
                    double slat = double.Parse(pt[1], inv), slon = double.Parse(pt[2], inv), rlat = double.Parse(pt[3], inv), rlon = double.Parse(pt[4], inv);
                    double mlat, mlon; Ft8Feed.Mid(slat, slon, rlat, rlon, out mlat, out mlon);
                    raw.Add(new EsIn { Band = bi, Src = pt.Length > 9 ? int.Parse(pt[9], inv) : 0, MLat = mlat, MLon = mlon, Km = Ft8Feed.Km(slat, slon, rlat, rlon),
                        Snr = double.Parse(pt[5], inv), A = pt[6], B = pt[7], T = now.AddMinutes(-double.Parse(pt[8], inv)) });
                }
            // This counts every collected spot, before the filters below.
            spots = raw.Count;
            used = 0;
            Dictionary<int, Dictionary<string, double>> cellCalls = new Dictionary<int, Dictionary<string, double>>();
            bg = new int[91, 180]; for (int r = 0; r < 91; r++) for (int c = 0; c < 180; c++) bg[r, c] = -1;
            int dropSnr = 0, dropF2 = 0;
            // Stationsgewichte je Zelle getrennt nach Band (Index = Band − 7)
            var bandCalls = new Dictionary<int, Dictionary<string, double>>[4];
            for (int b = 0; b < 4; b++) bandCalls[b] = new Dictionary<int, Dictionary<string, double>>();
            // 1) Anzahl der Spots je Rufzeichen
            Dictionary<string, int> callSpots = new Dictionary<string, int>();
            foreach (EsIn i in raw)
                foreach (string s in new[] { i.A, i.B })
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    int n; callSpots.TryGetValue(s, out n); callSpots[s] = n + 1;
                }
            float[,] foGrid = new float[91, 180];
            int[,] srcMask = new int[91, 180];                           // Quellen-Bitmaske je Zelle
            foreach (EsIn i in raw)
            {
                TimeSpan age = now - i.T;
                // FT8 and fixture entries reach this point unfiltered, so the age, distance and
                // band limits are applied again here.
                if (age.TotalMinutes > 20 || i.Km < 300 || i.Km > 2300 || i.Band < 7) continue;
                // Paths under 800 km need band index 9 or higher and a stricter SNR than the
                // general minimum below: FT8 +5, WSPR +0 and RBN +25 dB above EsMinFt8.
                if (i.Km < 800 && (i.Band < 9 || i.Snr < EsMinFt8 + (i.Src == 0 ? 5 : (i.Src == 1 ? 0 : 25)))) { dropSnr++; continue; }
                bool aboveMin = i.Src == 0 ? i.Snr >= EsMinFt8 : (i.Src == 1 ? i.Snr >= EsMinFt8 - 5 : i.Snr >= EsMinFt8 + 20);
                if (!aboveMin) { dropSnr++; continue; }
                // F2-MUF auf der Pfadlänge; ohne MUF-Karte gilt nur 6 m als Es
                double bMHz = BandMHz[i.Band];
                // MufAt gives a 3000-km value, and SecPhi(km)/Sec3000 rescales it to this path
                // length.
                double mufPath = muf != null ? MufAt(i.MLat, i.MLon) * SecPhi(i.Km) / Sec3000 : double.NaN;
                // Without a MUF map only band index 10 and up pass. With a map, a spot counts only
                // when its band frequency reaches EsF2Margin times the path MUF.
                if (double.IsNaN(mufPath) ? i.Band < 10 : bMHz < EsF2Margin * mufPath) { dropF2++; continue; }
                used++;
                // Gewicht fällt mit dem Alter; Rufzeichen mit nur einem Spot zählen halb
                double ww = Math.Exp(-Math.Max(0, age.TotalMinutes) / 8) * EsSeason(i.MLat, now);
                int na, nb;
                callSpots.TryGetValue(i.A ?? "", out na); callSpots.TryGetValue(i.B ?? "", out nb);
                // A call missing from the count (null or empty) is treated as 9, so only a call
                // seen in exactly one spot halves the weight. The counts include spots that are
                // dropped later.
                if (Math.Min(na == 0 ? 9 : na, nb == 0 ? 9 : nb) < 2) ww *= 0.5;
                // This is the equivalent vertical frequency of the Es layer via the secant law.
                // EsApplied turns it back into a path frequency with the same EsSec.
                double fo = bMHz / EsSec(i.Km);
                // This picks the nearest 2° cell, where row r is latitude 90−2r and column c is
                // longitude −180+2c. Example: 47.3/8.6 gives row 21 (48°) and column 94 (8°). A
                // column of 180 is wrapped by the modulo below.
                int gr0 = (int)Math.Round((90 - i.MLat) / 2), gc0 = (int)Math.Round((i.MLon + 180) / 2);
                for (int dr = -2; dr <= 2; dr++)
                    for (int dc = -4; dc <= 4; dc++)
                    {
                        int rr = gr0 + dr; if (rr < 0 || rr > 90) continue;
                        int cc = ((gc0 + dc) % 180 + 180) % 180;
                        double dg = Ft8Feed.Km(i.MLat, i.MLon, 90 - 2 * rr, -180 + 2 * cc);
                        if (dg > 450) continue;
                        // At 220 km a cell keeps e^−1 ≈ 37 % of the spot weight, and at 450 km
                        // about 1.5 %, which the 0.02 cut already drops.
                        double wCell = ww * Math.Exp(-(dg / 220) * (dg / 220));  // σ = 220 km
                        if (wCell < 0.02) continue;
                        // Only cells close to the spot midpoint set the Es frequency, and each
                        // cell keeps the highest value seen.
                        if (wCell > 0.2 && fo > foGrid[rr, cc]) foGrid[rr, cc] = (float)fo;
                        srcMask[rr, cc] |= (1 << i.Src);
                        int ck = rr * 180 + cc;
                        Dictionary<string, double> cell; if (!cellCalls.TryGetValue(ck, out cell)) cellCalls[ck] = cell = new Dictionary<string, double>();
                        // Each call keeps only its best weight per cell, so the cell sum counts
                        // stations, not repeated spots.
                        foreach (string s in new[] { i.A, i.B }) { double pv; if (!string.IsNullOrEmpty(s) && (!cell.TryGetValue(s, out pv) || wCell > pv)) cell[s] = wCell; }
                        Dictionary<string, double> lb; if (!bandCalls[i.Band - 7].TryGetValue(ck, out lb)) bandCalls[i.Band - 7][ck] = lb = new Dictionary<string, double>();
                        foreach (string s in new[] { i.A, i.B }) { double pl; if (!string.IsNullOrEmpty(s) && (!lb.TryGetValue(s, out pl) || wCell > pl)) lb[s] = wCell; }
                    }
            }
            {
                // höchstes Band je Zelle mit mindestens zwei Stationsgewichten
                for (int di = 0; di < 4; di++)
                    foreach (KeyValuePair<int, Dictionary<string, double>> kv in bandCalls[di])
                    {
                        double sum = 0;
                        foreach (double s in kv.Value.Values) sum += s;
                        // bg holds the highest band index whose station sum in that cell reaches
                        // 2, or −1 if none does.
                        if (sum >= 2) { int row = kv.Key / 180, col = kv.Key % 180; if (di + 7 > bg[row, col]) bg[row, col] = di + 7; }
                    }
            }
            // 2) Summe der Stationsgewichte je Zelle, dann geglättet
            float[,] sumGrid = new float[91, 180];
            foreach (KeyValuePair<int, Dictionary<string, double>> kv in cellCalls)
            {
                double wss = 0; foreach (double wl in kv.Value.Values) wss += wl;
                sumGrid[kv.Key / 180, kv.Key % 180] = (float)wss;
            }
            eg = new float[91, 180];                    // gewichtete 3×3-Faltung, mindestens 60 % des Rohwerts
            for (int row = 0; row < 91; row++)
                for (int col = 0; col < 180; col++)
                {
                    double ss = 0, wgt = 0;
                    for (int dr = -1; dr <= 1; dr++)
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            int r = row + dr; if (r < 0 || r > 90) continue;
                            int c = ((col + dc) % 180 + 180) % 180;
                            double ww = (dr == 0 ? 2 : 1) * (dc == 0 ? 2 : 1);
                            ss += sumGrid[r, c] * ww; wgt += ww;
                        }
                    // The floor of 60 % of the raw value keeps isolated cells from being
                    // flattened. A lone cell of 5 with empty neighbours averages to 5·4/16 = 1.25,
                    // but the floor keeps it at 3.0, which still reaches the cloud threshold.
                    eg[row, col] = (float)Math.Max(sumGrid[row, col] * 0.6, ss / wgt);
                }
            // 3) zusammenhängende Zellen ab 3 Stationsgewicht bilden eine Wolke
            bool[,] seen = new bool[91, 180];
            patches = 0;
            for (int row = 0; row < 91; row++)
                for (int col = 0; col < 180; col++)
                {
                    // A cloud is a group of 8-connected cells at or above 3. Longitude wraps, but
                    // a cloud never crosses over a pole. The explicit stack keeps large clouds
                    // from deepening the call stack.
                    if (seen[row, col] || eg[row, col] < 3f) continue;
                    patches++;
                    var st = new Stack<int>(); st.Push(row * 180 + col); seen[row, col] = true;
                    double peak = 0; int peakR = row, peakC = col, cells = 0;
                    int topBand = -1;                                    // höchstes bestätigtes Band der Wolke
                    while (st.Count > 0)
                    {
                        int z = st.Pop(); int r = z / 180, c0 = z % 180; cells++;
                        if (eg[r, c0] > peak) { peak = eg[r, c0]; peakR = r; peakC = c0; }
                        topBand = Math.Max(topBand, bg[r, c0]);
                        for (int dr = -1; dr <= 1; dr++)
                            for (int dc = -1; dc <= 1; dc++)
                            {
                                int rn = r + dr; if (rn < 0 || rn > 90) continue;
                                int c = ((c0 + dc) % 180 + 180) % 180;
                                if (!seen[rn, c] && eg[rn, c] >= 3f) { seen[rn, c] = true; st.Push(rn * 180 + c); }
                            }
                    }
                    lg.AppendLine("  Wolke " + patches + ": Zentrum " + (90 - 2 * peakR) + "/" + (-180 + 2 * peakC)
                        + ", max " + peak.ToString("0.0", inv) + " Stationen, " + cells + " Zellen, bis " + (topBand >= 0 ? BandNames[topBand] + " m" : "?"));
                }
            esFoNext = foGrid;
            esFt8OnlyNext = new bool[91, 180];
            for (int r = 0; r < 91; r++) for (int c = 0; c < 180; c++) esFt8OnlyNext[r, c] = srcMask[r, c] == 1;
            lg.AppendLine("  verworfen: SNR " + dropSnr + ", F2-erklärbar " + dropF2 + (muf == null ? " (keine MUF-Karte)" : ""));
            log = lg.ToString();
        }

        private float[,] EsApplied(int idx, float[,] g)
        {
            return EsApplied(idx, g, true);
        }

        /// <summary>Hebt die Bandkarte dort an, wo eine Es-Wolke am Pfadmittelpunkt das Band trägt.
        /// Ergebnis wird je Bandseite zwischengespeichert.</summary>
        private float[,] EsApplied(int idx, float[,] g, bool compute)
        {
            int band = idx % 11;
            bool lp = idx >= 11;
            float[,] grid = esGrid;
            // Long path, bands below index 7, a missing Es grid or disabled Es all return the
            // input grid itself.
            if (g == null || !showEs || band < 7 || lp || grid == null || !EsRaise) return g;
            lock (esAppl)
            {
                // A cached entry is valid only for the same Es version and the very same source
                // array instance. A new base grid or a new Es run forces a recompute.
                if (esAppl[idx] != null && esApplVer[idx] == esVersion && esApplSrc[idx] == g) return esAppl[idx];
            }
            // With compute false, a cache miss returns the unmodified grid and stores nothing.
            if (!compute) return g;
            // The version is read before computing. A result that finishes after a newer Es run is
            // therefore stored under the old version and recomputed on the next call.
            int ver = esVersion;
            // This is a 1° work grid, where row r is latitude 90−r and column c is longitude
            // −180+c.
            float[,] add = new float[181, 361];
            for (int r = 0; r < 181; r++)
                for (int c = 0; c < 361; c++)
                {
                    double lat = 90 - r, lon = -180 + c;
                    double km = Ft8Feed.Km(qLat, qLon, lat, lon);
                    if (km < 300 || km > 2400) continue;
                    double mlat, mlon;
                    Ft8Feed.Mid(qLat, qLon, lat, lon, out mlat, out mlon);
                    double es = EsAt(grid, mlat, mlon);
                    if (es < 2) continue;
                    double fo = EsFoAt(mlat, mlon);
                    bool open = fo > 0 ? fo * EsSec(km) >= BandMHz[band] : EsBandAt(mlat, mlon) >= band;
                    if (!open) continue;
                    double distW = Smooth(300, 400, km) * (1 - Smooth(2200, 2400, km));
                    // Cloud strength 3 gives 0.5 and 6 gives 0.67 before the 2–3.5 ramp; below 2
                    // the weight is zero.
                    double w = es / (es + 3) * Smooth(2, 3.5, es) * distW;
                    float v = g[r, c];
                    if (float.IsNaN(v)) v = 0f;
                    // The increment covers only the gap up to 50, so cells already at 50 or above
                    // get nothing here.
                    if (50 > v && w > 0.01) add[r, c] = (float)(w * (50 - v));
                }
            add = Gauss(add, 200);
            // The grid is cloned because g is the cache key and must stay unchanged.
            float[,] res = (float[,])g.Clone();
            for (int r = 0; r < 181; r++)
                for (int c = 0; c < 361; c++)
                {
                    if (add[r, c] <= 0.05) continue;
                    float v = res[r, c];
                    if (float.IsNaN(v)) v = 0f;
                    // Cells below 50 rise by at most the blurred increment and never past 50,
                    // while cells at or above 50 keep their value. Example: v = 20 and add = 40
                    // give 50.
                    res[r, c] = Math.Min(Math.Max(v, 50f), v + add[r, c]);
                }
            lock (esAppl)
            {
                esAppl[idx] = res;
                esApplVer[idx] = ver;
                esApplSrc[idx] = g;
            }
            return res;
        }

        private string Hm(DateTime t)
        {
            if (t == DateTime.MinValue) return "--";
            return t.ToString("HH:mm", CultureInfo.InvariantCulture) + L.T(" UTC");
        }

        private sealed class EsIn
        {
            public int Band, Src;          // Src: 0 = FT8 (PSK Reporter, weltweit), 1 = WSPR, 2 = RBN-Telegrafie
            public double MLat, MLon, Km, Snr;
            public string A, B; public DateTime T;
        }
    }
}
