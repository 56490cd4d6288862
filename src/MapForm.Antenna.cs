using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace UtcPropClock
{
    // ---------------- Karte ----------------
    public partial class MapForm : Form
    {
        // ---------------- Antennen-Richtungsmodell (von RBN gelernt) ----------------
        // Gelernter OFFSET eines eigenen Sektors relativ zum Mittel aller eigenen Sektoren
        // desselben Bandes; erst ab 3 gelernten Sektoren mit je >=5 Vergleichen, sonst null.
        // Ergebnis begrenzt auf +/-4 dB.
        private double AntCorr(int bnd, double az)
        {
            // antV is also the lock object for antV, antN, antSeen and the lazy load.
            lock (antV)
            {
                if (!antLoaded) AntLoad();
                // Only bands 0..10 have rows, matching the 11 rows AntSave writes.
                if (bnd < 0 || bnd > 10) return 0.0;
                // Sector 0 is centred on north because +22.5 shifts the boundaries, so 337.5..22.5
                // maps to 0. For example, az −10 becomes 350, then 372.5/45 = 8, and 8 % 8 = 0.
                int sec = (int)(((az % 360.0 + 360.0) % 360.0 + 22.5) / 45.0) % 8;
                // This sector needs at least 5 comparisons, otherwise there is no correction.
                if (antN[bnd, sec] < 5.0) return 0.0;
                double sum = 0.0;
                int cnt = 0;
                for (int s = 0; s < 8; s++)
                {
                    if (antN[bnd, s] >= 5.0)
                    {
                        sum += antV[bnd, s];
                        cnt++;
                    }
                }
                // The mean counts only learned sectors, this one included, and needs at least
                // three of them.
                if (cnt < 3) return 0.0;
                return Math.Max(-4.0, Math.Min(4.0, antV[bnd, sec] - sum / cnt));
            }
        }

        // Je Band+Richtung: wie weit die Empfangsfeldstaerke VOM EIGENEN QTH in diese Richtung
        // ueblicherweise ueber/unter dem Median anderer Stationen liegt. Aktualisierung als
        // gleitendes Mittel ueber die letzten ~50 Vergleiche dieser Richtung/Band.
        private void AntLearn(int bnd, List<RbnPair> rl)
        {
            string me = OwnCall;
            // Without an own call no row can be matched, so nothing is learned.
            if (me.Length == 0) return;
            lock (antV)
            {
                if (!antLoaded) AntLoad();
                foreach (RbnPair own in rl)
                {
                    if (own.Band != bnd || !string.Equals(own.Near, me, StringComparison.OrdinalIgnoreCase) || own.Snrs.Count == 0)
                        continue;
                    // The key band|remote|time makes each own report count once, even over
                    // repeated calls on the same snapshot. It is added only after the report
                    // qualifies, so a report with too few others now can still count later.
                    string key = bnd + "|" + own.Remote + "|" + own.T.Ticks;
                    if (antSeen.Contains(key)) continue;
                    List<double> others = new List<double>();
                    foreach (RbnPair o in rl)
                    {
                        // Others are receivers hearing the same transmitter on this band within
                        // ±10 min of the own report. Their latest SNR is used.
                        if (o.Band == bnd && o.Remote == own.Remote && !string.Equals(o.Near, me, StringComparison.OrdinalIgnoreCase) && o.Snrs.Count > 0
                            && Math.Abs((o.T - own.T).TotalMinutes) <= 10.0)
                            others.Add(o.Snrs[o.Snrs.Count - 1]);
                    }
                    if (others.Count < 2) continue;
                    antSeen.Add(key);
                    // This bounds memory; clearing forgets every key at once.
                    if (antSeen.Count > 50000) antSeen.Clear();
                    // The ±20 dB clamp limits how far one outlier can move the average.
                    double diff = Math.Max(-20.0, Math.Min(20.0, own.Snrs[own.Snrs.Count - 1] - Median(others)));
                    // Bearing already returns 0..360, so no extra normalisation is needed here.
                    int sec = (int)((Bearing(own.Lat, own.Lon) + 22.5) / 45.0) % 8;
                    // k = 1/min(50, n+1). The first 50 comparisons form a plain running mean (n=0
                    // gives k=1, n=1 gives 0.5), and after that each new one weighs 1/50. antN
                    // keeps counting past 50.
                    double k = 1.0 / Math.Min(50.0, antN[bnd, sec] + 1.0);
                    antV[bnd, sec] += k * (diff - antV[bnd, sec]);
                    antN[bnd, sec] += 1.0;
                }
                // The table is written at most every 5 minutes.
                if ((DateTime.UtcNow - antSaved).TotalMinutes > 5.0) AntSave();
            }
        }

        private void AntLoad()
        {
            // The flag is set first, so a missing or unreadable file is tried only once. A bad
            // line ends the load through the catch, and the rows read before it are kept.
            antLoaded = true;
            try
            {
                if (!File.Exists(AntPath)) return;
                foreach (string line in File.ReadAllLines(AntPath))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 4) continue;
                    int b = int.Parse(p[0]);
                    int s = int.Parse(p[1]);
                    // Invariant culture matches the format AntSave writes.
                    antV[b, s] = double.Parse(p[2], CultureInfo.InvariantCulture);
                    antN[b, s] = double.Parse(p[3], CultureInfo.InvariantCulture);
                }
            }
            catch { }
        }

        private void AntSave()
        {
            // Test mode neither writes nor advances antSaved.
            if (TestMode) return;
            // The stamp is taken before writing, so after a failed write the next attempt also
            // waits 5 minutes.
            antSaved = DateTime.UtcNow;
            try
            {
                StringBuilder sb = new StringBuilder();
                for (int b = 0; b < 11; b++)
                {
                    for (int s = 0; s < 8; s++)
                    {
                        // One tab-separated line per sector with at least one comparison: band,
                        // sector, value with two decimals, count as an integer.
                        if (antN[b, s] > 0.0)
                            sb.Append(b).Append('\t').Append(s).Append('\t')
                              .Append(antV[b, s].ToString("0.00", CultureInfo.InvariantCulture)).Append('\t')
                              .Append(antN[b, s].ToString("0", CultureInfo.InvariantCulture)).Append('\n');
                    }
                }
                File.WriteAllText(AntPath, sb.ToString());
            }
            catch { }
        }

        private string AntText(int bnd)
        {
            StringBuilder sb = new StringBuilder();
            string[] names = { "N", "NO", "O", "SO", "S", "SW", "W", "NW" };
            int learned = 0;
            for (int s = 0; s < 8; s++)
            {
                // s*45 falls exactly on sector s, so the values line up with the names array.
                double corr = AntCorr(bnd, s * 45);
                if (antN[bnd, s] >= 5.0) learned++;
                // Non-zero values carry a sign (a Unicode minus for negatives). Sectors with fewer
                // than 5 comparisons show a dash.
                sb.Append((s > 0 ? ", " : "") + L.T(names[s]) + " " + (antN[bnd, s] >= 5.0 ? corr.ToString("+0.0;−0.0;0", L.Ci) : "–"));
            }
            if (learned >= 3) return sb.ToString() + L.T(" dB");
            return L.T("noch nicht gelernt (mind. 3 Sektoren mit je 5 Vergleichen)");
        }

        private double Bearing(double lat, double lon)
        {
            double dist, az;
            DistAz(qLat * D2R, qLon * D2R, lat * D2R, lon * D2R, out dist, out az);
            // Converts radians to degrees and maps negative azimuths into 0..360.
            return (az / D2R + 360.0) % 360.0;
        }

        private double OwnCorr(double lat, double lon) { return OwnCorr(lat, lon, -1); }

        private double OwnCorr(double lat, double lon, int bnd)
        {
            double dist, az;
            DistAz(qLat * D2R, qLon * D2R, lat * D2R, lon * D2R, out dist, out az);
            double brg = (az / D2R + 360.0) % 360.0;
            // Own antenna gain is subtracted and power is normalised to 100 W with
            // 10·log10(100/P). For example, 10 W adds 10 dB, and anything below 1 W is treated as
            // 1 W, which adds 20 dB. bnd −1 uses the band-independent gain.
            return -(bnd >= 0 ? OwnGain(brg, bnd) : OwnGain(brg)) + 10.0 * Math.Log10(100.0 / Math.Max(1.0, ownPower));
        }

        private static string OwnCall { get { return MyCall; } }

        private bool OwnPath(int bnd, bool lp, double la, double lo)
        {
            // Band 10, and bands missing either grid, count only toward the short-path map.
            if (bnd > 9) return !lp;
            float[,] sp = rel[bnd];
            float[,] lpg = relLp[bnd];
            if (sp == null || lpg == null) return !lp;
            double rs = RelAt(sp, la, lo);
            double rl = RelAt(lpg, la, lo);
            // A path clearly better on one route (more than 10 points) while the other route stays
            // below yellow goes only to that route's map.
            if (rl > rs + 10.0 && rs < YellowRel) return lp;
            if (rs > rl + 10.0 && rl < YellowRel) return !lp;
            // Otherwise the short-path map always keeps the path. The long-path map keeps it only
            // at 15000 km or more, or when the short-path value is not at least the long-path one
            // (NaN included).
            return !(Ft8Feed.Km(qLat, qLon, la, lo) < 15000.0) || !(rs >= rl) || !lp;
        }

        /// <summary>
        /// For one grid point, this combines own-station events within their reach into a target
        /// tgt and a blend strength a. It returns false when nothing is close enough.
        /// </summary>
        private bool OwnLift(FCtx x, double lat, double lon, List<KeyValuePair<Ev, double>> tmp,
            out double a, out double tgt, out double ev, out bool lone, out int ns, out double med)
        {
            a = 0.0; tgt = 0.0; ev = 0.0;
            lone = false;
            ns = 0;
            med = double.NaN;
            x.Own.Query(lat, lon, 1200.0, tmp);
            if (tmp.Count == 0) return false;
            Dictionary<string, double> best = new Dictionary<string, double>();
            Dictionary<string, List<double>> cws = new Dictionary<string, List<double>>();
            double minD = 1e9;
            bool bk = false;
            int co = 0;
            foreach (KeyValuePair<Ev, double> kv in tmp)
            {
                Ev e = kv.Key;
                double reach = OwnReach(e);
                if (kv.Value >= reach) continue;
                double q = kv.Value / reach;
                // The weight is (1−q²)², so an event at half its reach gets 0.5625.
                double w = 1.0 - q * q;
                w = w * w;
                double age = Math.Max(0.0, (x.Now - e.T).TotalMinutes);
                // Weight is full up to 10 min, then falls linearly to a floor of 0.25 at 30 min.
                // For example, 20 min gives 0.625.
                w *= age <= 10.0 ? 1.0 : Math.Max(0.25, 1.0 - 0.75 * (age - 10.0) / 20.0);
                double cur;
                if (!best.TryGetValue(e.Sta, out cur))
                {
                    best[e.Sta] = 0.0;
                    cws[e.Sta] = new List<double>();
                }
                if (w > best[e.Sta]) best[e.Sta] = w;
                cws[e.Sta].Add(e.Cw);
                if (e.Dk < minD) minD = e.Dk;
                if (e.Bk) bk = true;
                if (e.Co > co) co = e.Co;
            }
            if (best.Count == 0) return false;
            List<double> meds = new List<double>();
            double wMax = 0.0;
            foreach (string sta in best.Keys)
            {
                // Each station contributes one median, so a busy station does not outvote the
                // others.
                meds.Add(Median(cws[sta]));
                wMax = Math.Max(wMax, best[sta]);
            }
            ns = meds.Count;
            med = Median(meds);
            // An event is lone when it comes from a single station beyond FarKm that fewer than 3
            // other receivers hear.
            lone = ns < 2 && minD > FarKm && co < 3;
            // Far events without the skimmer-bias flag lose 6 dB before conversion.
            ev = CwToRel(med - (!bk && minD > FarKm ? 6 : 0));
            // The target is at least 45; the caps below only lower it when evidence is thin or
            // far.
            tgt = Math.Max(ev, 45.0);
            if (lone) tgt = Math.Min(tgt, 55.0);
            if ((x.Lp || minD > FarKm) && ns < 3) tgt = Math.Min(tgt, 68.0);
            if ((x.Lp || minD > FarKm) && ns < 2 && x.Model != null && !(RelAt(x.Model, lat, lon) >= 10.0))
                tgt = Math.Min(tgt, 40.0);
            // Strength is 1.25× the best weight, capped at 1. For example, 0.5 gives 0.625.
            a = Math.Min(1.0, wMax * 1.25);
            return a > 0.01;
        }

        private bool[,] OwnSectors(FCtx x, float[,] g)
        {
            int rows = g.GetLength(0);
            int cols = g.GetLength(1);
            bool[,] lifted = new bool[rows, cols];
            // Long-path grids are never lifted here.
            if (x.Lp) return lifted;
            List<double[]> sp = new List<double[]>();
            foreach (Ev e in x.OwnList)
            {
                if ((x.Now - e.T).TotalMinutes > 30.0) continue;
                double km = Ft8Feed.Km(qLat, qLon, e.Lat, e.Lon);
                if (km > FarKm || km < 100.0) continue;
                // The "good" threshold depends on the source: OwnGoodRbn for RBN (Src 2), −8 for
                // FT8 (Src 0), −15 for the rest.
                bool good = e.Src == 2 ? e.Raw >= OwnGoodRbn : e.Src == 0 ? e.Raw >= -8.0 : e.Raw >= -15.0;
                // The station hash is stored as a double so the HashSets count distinct stations.
                sp.Add(new double[] { Bearing(e.Lat, e.Lon), km, good ? 1 : 0, Fnv(e.Sta) });
            }
            if (sp.Count == 0) return lifted;
            ownSecN = sp.Count;
            // This is the grid step in degrees, e.g. 181 rows give 1°. Columns use the same step,
            // starting at −180.
            double st = 180.0 / (rows - 1);
            double minKm = 1e9;
            foreach (double[] s in sp) minKm = Math.Min(minKm, s[1]);
            // From band 5 up, cells closer than 70% of the nearest spot are left alone.
            double edge = x.Bnd >= 5 ? 0.7 * minKm : 0.0;
            // Each iteration writes only its own row of g and lifted, and the sets are per row.
            Parallel.For(0, rows, PO, r =>
            {
                HashSet<double> good = new HashSet<double>();
                HashSet<double> all = new HashSet<double>();
                for (int c = 0; c < cols; c++)
                {
                    double la = 90.0 - r * st;
                    double lo = -180.0 + c * st;
                    double km = Ft8Feed.Km(qLat, qLon, la, lo);
                    if (km > FarKm || km < Math.Max(50.0, edge)) continue;
                    double brg = Bearing(la, lo);
                    good.Clear();
                    all.Clear();
                    double secW = 0.0, loneW = 0.0, farthest = 0.0;
                    foreach (double[] s in sp)
                    {
                        // A spot covers cells only out to its own distance plus max(300 km, 15%).
                        // For example, a spot at 3000 km reaches 3450 km.
                        if (km > s[1] + Math.Max(300.0, 0.15 * s[1])) continue;
                        // This is the smallest angle between the bearings, 0..180. For example,
                        // 350 vs 10 gives 20.
                        double dAz = Math.Abs(((brg - s[0]) % 360.0 + 540.0) % 360.0 - 180.0);
                        if (dAz > OwnSecDeg) continue;
                        bool shared = false;
                        // A spot is shared when another station's spot lies within OwnSecDeg of
                        // it. Further spots from the same station do not count.
                        foreach (double[] o in sp)
                        {
                            if (Math.Abs(((o[0] - s[0]) % 360.0 + 540.0) % 360.0 - 180.0) <= OwnSecDeg && o[3] != s[3])
                            {
                                shared = true;
                                break;
                            }
                        }
                        if (!shared)
                        {
                            // A lone spot lifts a narrow corridor. Its cross-track distance is
                            // compared with a width of max(120 km, km·sin 3.5°) and faded by
                            // Smooth between one and two widths.
                            double cross = km * Math.Sin(dAz * Math.PI / 180.0);
                            double wid = Math.Max(120.0, km * Math.Sin(3.5 * D2R));
                            double w = 1.0 - Smooth(wid, 2.0 * wid, cross);
                            if (w > loneW) loneW = w;
                        }
                        else
                        {
                            double w = 1.0 - Smooth(OwnSecDeg * 0.55, OwnSecDeg, dAz);
                            if (w <= 0.0) continue;
                            all.Add(s[3]);
                            if (s[2] > 0.0) good.Add(s[3]);
                            if (w > secW) secW = w;
                            if (s[1] > farthest) farthest = s[1];
                        }
                    }
                    double b = g[r, c];
                    if (double.IsNaN(b)) b = 0.0;
                    double v = b;
                    // The target is 82 with enough distinct good stations (3 if the farthest
                    // shared spot is beyond 4000 km, otherwise 2), else 50. It is never below the
                    // base.
                    if (all.Count > 0)
                        v = Lerp(b, Math.Max(b, good.Count >= (farthest > 4000.0 ? 3 : 2) ? 82.0 : 50.0), secW);
                    if (loneW > 0.0)
                        v = Math.Max(v, Lerp(b, Math.Max(b, 50.0), loneW));
                    if (v > b + 0.01)
                    {
                        g[r, c] = (float)v;
                        lifted[r, c] = true;
                    }
                }
            });
            // The last column repeats the first, since ±180 is the same meridian.
            for (int r = 0; r < rows; r++)
            {
                g[r, cols - 1] = g[r, 0];
                lifted[r, cols - 1] = lifted[r, 0];
            }
            return lifted;
        }

        private void OwnPost(FCtx x, float[,] g)
        {
            int rows = g.GetLength(0);
            int cols = g.GetLength(1);
            double st = 180.0 / (rows - 1);
            // Each worker gets its own tmp buffer because OwnLift fills it.
            Parallel.For(0, rows, PO,
                () => new List<KeyValuePair<Ev, double>>(),
                (r, ls, tmp) =>
                {
                    for (int c = 0; c < cols; c++)
                    {
                        double v = g[r, c];
                        double a, tgt, ev, med;
                        bool lone;
                        int ns;
                        if (!double.IsNaN(v) && OwnLift(x, 90.0 - r * st, -180.0 + c * st, tmp, out a, out tgt, out ev, out lone, out ns, out med))
                        {
                            double k = Lerp(v, tgt, a);
                            if (k > v) g[r, c] = (float)k;
                        }
                    }
                    return tmp;
                },
                tmp => { });
        }

        private double OwnReach(Ev e)
        {
            // Rk ≤ 0 means Dk and Rk have not been cached on the event yet. Reach is 7% of the
            // distance, clamped to EvRadius..1200 km.
            if (e.Rk <= 0.0)
            {
                e.Dk = Ft8Feed.Km(qLat, qLon, e.Lat, e.Lon);
                e.Rk = Math.Max(EvRadius, Math.Min(1200.0, 0.07 * e.Dk));
            }
            return e.Rk;
        }

        private static double Median(List<double> l)
        {
            // The list is copied so the caller's order stays. An empty list gives NaN.
            List<double> s = new List<double>(l);
            s.Sort();
            int n = s.Count;
            if (n == 0) return double.NaN;
            if (n % 2 == 1) return s[n / 2];
            return 0.5 * (s[n / 2 - 1] + s[n / 2]);
        }

        private static uint Fnv(string s)
        {
            // 32-bit FNV-1a over UTF-16 code units.
            uint h = 2166136261u;
            foreach (char ch in s)
            {
                h ^= ch;
                h *= 16777619u;
            }
            return h;
        }

        private static int Cls3(double R) { return R >= GreenRel ? 2 : R >= YellowRel ? 1 : 0; }

        private static double Sq(double v) { return v * v; }

        private static int MagClass(double m)
        {
            m = Math.Abs(m);
            return m <= 20.0 ? 0 : m <= 55.0 ? 1 : 2;
        }

        private void BuildSims(FCtx x)
        {
            // Sims stays null without a model.
            x.Sims = null;
            if (x.Model == null) return;
            Dictionary<int, List<Ev>> bins = new Dictionary<int, List<Ev>>();
            foreach (EvIndex idx in new EvIndex[] { x.Ft8, x.Wspr })
            {
                foreach (Ev e in idx.All())
                {
                    if (Ft8Feed.Km(qLat, qLon, e.Lat, e.Lon) < EvRadius) continue;
                    int key = Ft8Feed.Bin5(e.Lat, e.Lon);
                    List<Ev> l;
                    if (!bins.TryGetValue(key, out l)) bins[key] = l = new List<Ev>();
                    l.Add(e);
                }
            }
            List<SimEv> sims = new List<SimEv>();
            List<KeyValuePair<Ev, double>> tmp = new List<KeyValuePair<Ev, double>>();
            Prov p = new Prov();
            // x.SW is held at 0 while Evaluate runs here and is restored afterwards.
            double sw = x.SW;
            x.SW = 0.0;
            foreach (KeyValuePair<int, List<Ev>> bin in bins)
            {
                HashSet<string> stas = new HashSet<string>();
                double la = 0.0, lo = 0.0;
                foreach (Ev e in bin.Value)
                {
                    stas.Add(e.Sta);
                    la += e.Lat;
                    lo += e.Lon;
                }
                // Bins with fewer than 3 distinct stations are skipped.
                if (stas.Count < 3) continue;
                la /= bin.Value.Count;
                lo /= bin.Value.Count;
                Evaluate(x, la, lo, p, tmp);
                if (double.IsNaN(p.Obs) || p.Conf < 0.5) continue;
                // Hops counts one per started 4000 km, minimum 1, so 9000 km gives 3.
                sims.Add(new SimEv
                {
                    Lat = la, Lon = lo, Score = p.Obs, N = p.Pairs, Se = p.Se,
                    MagLat = p.MagLat, Mag = MagClass(p.MagLat), D = p.D, Az = p.Az,
                    Hops = Math.Max(1, (int)Math.Ceiling(p.D / 4000.0)), Drap = p.Drap, Aur = p.Aur
                });
            }
            x.SW = sw;
            x.Sims = sims;
        }

        private static string[] StratName
        {
            get
            {
                // The array is built on every get so the current language applies.
                return new string[] { L.T("Tag, mittl. Breite"), L.T("Nacht, mittl. Breite"), L.T("Tag, hohe Breite"), L.T("Nacht, hohe Breite") };
            }
        }

        private static double Down(double R)
        {
            if (R >= GreenRel) return 50.0;
            if (R >= YellowRel) return 15.0;
            return R * 0.5;
        }

        private static double CwToRel(double cw)
        {
            if (cw <= -6.0) return 5.0;
            // Piecewise linear; for example, −3 dB gives 5 + 3/6·25 = 17.5.
            if (cw <= 0.0) return 5.0 + (cw + 6.0) / 6.0 * 25.0;
            if (cw <= 6.0) return YellowRel + cw / 6.0 * 40.0;
            if (cw <= 12.0) return GreenRel + (cw - 6.0) / 6.0 * 20.0;
            return 90.0;
        }

        private static double RelExt(double cw)
        {
            // Above 12 dB the value keeps rising 10 per 6 dB, capped at 100. For example, 15 dB
            // gives 95.
            if (cw > 12.0) return Math.Min(100.0, 90.0 + (cw - 12.0) / 6.0 * 10.0);
            return CwToRel(cw);
        }

        private static double RelToCw(double r)
        {
            // This inverts RelExt segment by segment. Above 90 it continues without the cap.
            if (r <= 5.0) return -6.0;
            if (r <= YellowRel) return -6.0 + (r - 5.0) / 25.0 * 6.0;
            if (r <= GreenRel) return (r - YellowRel) / 40.0 * 6.0;
            if (r <= 90.0) return 6.0 + (r - GreenRel) / 20.0 * 6.0;
            return 12.0 + (r - 90.0) / 10.0 * 6.0;
        }

        private static double FarLossDb(double D)
        {
            // 0.75 dB per 1000 km beyond FarKm, capped at 6 dB, which is reached 8000 km beyond.
            return Math.Min(6.0, Math.Max(0.0, (D - FarKm) / 1000.0 * 0.75));
        }

        private static double FarRamp(double D) { return Smooth(FarKm, 12000.0, D); }

        private static double TrimmedMedian(List<double> v)
        {
            // Sorts in place, so callers pass copies. floor(10%) is dropped at each end: n=10
            // drops one per side, below 10 nothing is trimmed, and an empty list gives NaN.
            v.Sort();
            int n = v.Count;
            int cut = (int)Math.Floor(n * 0.1);
            int m = n - 2 * cut;
            if (m <= 0) return double.NaN;
            if (m % 2 == 1) return v[cut + m / 2];
            return 0.5 * (v[cut + m / 2 - 1] + v[cut + m / 2]);
        }

        private static double GeomagLat(double latR, double lonR)
        {
            double poleLat = 1.4102260356114182;
            double poleLon = -1.270599695451872;
            double s = Math.Sin(latR) * Math.Sin(poleLat) + Math.Cos(latR) * Math.Cos(poleLat) * Math.Cos(lonR - poleLon);
            // The clamp keeps rounding from pushing the Asin argument outside ±1.
            return Math.Asin(Math.Max(-1.0, Math.Min(1.0, s))) / D2R;
        }

        private bool DrapFresh
        {
            // DRAP and aurora data also count after a cache restore, still within their age
            // window.
            get { return (live.Drap != null || restored) && (DateTime.UtcNow - live.DrapFetched).TotalMinutes < 20.0; }
        }

        private bool KpFresh
        {
            get { return !double.IsNaN(live.Kp) && (DateTime.UtcNow - live.KpTime).TotalMinutes < 30.0; }
        }

        private bool XFresh
        {
            get { return !double.IsNaN(live.XFlux) && (DateTime.UtcNow - live.XTime).TotalMinutes < 20.0; }
        }

        private bool AurFresh
        {
            get { return (live.Aurora != null || restored) && (DateTime.UtcNow - live.AuroraTime).TotalMinutes < 60.0; }
        }

        private bool BzFresh
        {
            get { return !double.IsNaN(live.Bz) && (DateTime.UtcNow - live.BzTime).TotalHours < 3.0; }
        }

        private bool WsprFresh
        {
            get { return live.Wspr != null && (DateTime.UtcNow - live.WsprTime).TotalMinutes < 20.0; }
        }

        private bool Ft8Fresh
        {
            get { return ft8 != null && ft8.Fresh; }
        }

        private FCtx BuildCtx(int bnd, bool lp) { return BuildCtx(bnd, lp, false); }

        private FCtx BuildCtx(int bnd, bool lp, bool hold) { return BuildCtx(bnd, lp, hold, 1); }
    }
}
