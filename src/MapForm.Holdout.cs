using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        /// <summary>
        /// Strata are the stg values 0 to 3; any other value throws on the per-stratum arrays.
        /// Without a model the context is left untouched, so BiasReady keeps its earlier value.
        /// </summary>
        void StratBias(FCtx x, float[,] rs, float[,] obs, byte[,] stg, int step) {
            // Band-wide median and per-stratum regional offset (observed minus predicted) over
            // the grid; a stratum with too few distinct sites falls back to the band-wide median.
            if (x.Model == null) return;
            // Values and distinct sites are kept per stratum and band-wide. The thresholds below
            // count sites, not samples, so many cells in one region count once.
            var vals = new List<double>[4]; var sites = new HashSet<int>[4];
            var all = new List<double>(); var allS = new HashSet<int>();
            for (int k = 0; k < 4; k++) { vals[k] = new List<double>(); sites[k] = new HashSet<int>(); }
            // The last column is skipped because in the hold-out grid it sits at longitude 180,
            // the same meridian as column 0, and would be counted twice.
            int rows = rs.GetLength(0), cols = rs.GetLength(1) - 1;
            for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) {
                // A cell without an observation or a prediction contributes nothing, so sparse
                // evidence leaves most strata below their site minimum.
                if (float.IsNaN(obs[r, c]) || float.IsNaN(rs[r, c])) continue;
                double v = obs[r, c] - rs[r, c];
                int k = stg[r, c];
                // This is the site id of the 5° region holding the cell, as row*100+col. With step
                // 3, cell (10, 7) gives 30/5=6 and 21/5=4, so id 604. The column part stays below
                // 100, so rows never collide.
                int sid = r * step / 5 * 100 + c * step / 5;
                vals[k].Add(v); sites[k].Add(sid); all.Add(v); allS.Add(sid);
            }
            x.BiasAllN = allS.Count;
            // Fewer than 10 distinct sites band-wide gives NaN, which below also blanks every
            // stratum.
            x.BiasAll = allS.Count >= 10 ? TrimmedMedian(all) : double.NaN;
            for (int k = 0; k < 4; k++) {
                x.BiasN[k] = sites[k].Count;
                // A stratum needs 5 distinct sites of its own; otherwise it takes the band-wide
                // value.
                x.BiasRaw[k] = sites[k].Count >= 5 ? TrimmedMedian(vals[k]) : double.NaN;
                x.Bias[k] = double.IsNaN(x.BiasAll) ? double.NaN
                    : (!double.IsNaN(x.BiasRaw[k]) ? x.BiasRaw[k] : x.BiasAll);
            }
            // This is set even when all results are NaN, so readers must also check BiasAll
            // (BiasRows does).
            x.BiasReady = true;
        }

        // --- live global field: independent evidence average over current individual
        //     WSPR-pair SNRs ---
        void BuildGlobal(FCtx x, float[,] rs) {
            // Long-path contexts occupy the slots after the 11 bands; for example, band 3 LP is
            // index 14.
            int bi = x.Bnd + (x.Lp ? 11 : 0);
            // The grids are 36 x 72 cells of 5° each. S/ws gives the evidence mean and bs/bc the
            // model mean in the same cell.
            var S = new double[36, 72]; var ws = new double[36, 72];   // age-weighted rel sum / weight
            var bs = new double[36, 72]; var bc = new double[36, 72];  // model bias at control points
            Action<double, double, double, double> add = (la, lo, sc, w) => {
                var b = Ft8Feed.Bin5(la, lo);
                // Bin5 packs row*100+col; dividing by 100 and taking the remainder unpacks it.
                int r = b / 100, c = b % 100;
                S[r, c] += sc * w; ws[r, c] += w; };
            var wb = live.WsprGlobal;
            // The global WSPR list is ignored completely once it is 25 minutes old.
            if (wb != null && (DateTime.UtcNow - live.WsprGlobalTime).TotalMinutes < 25)
                foreach (var pr in wb) {
                    // Row layout as used here: band, both path ends as lat/lon, SNR, a weight
                    // column capped at 5, and Unix time in seconds.
                    if ((int)pr[0] != x.Bnd) continue;          // only this band
                    // Paths with either end within 1000 km of the home QTH are left out of the
                    // global field.
                    if (Ft8Feed.Km(qLat, qLon, pr[1], pr[2]) < 1000 || Ft8Feed.Km(qLat, qLon, pr[3], pr[4]) < 1000)
                        continue;                                  // skip paths with an end near the home QTH
                    // Age is measured from the context's Now, not from DateTime.UtcNow.
                    double ageMin = (x.Now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(pr[7])).TotalMinutes;
                    // For example, a weight column of 8 and an age of 15 minutes give min(8,5)*0.5
                    // = 2.5, which alone passes the bin gate of 2 below.
                    double w = Math.Min(pr[6], 5.0) * (ageMin <= 10 ? 1.0 : 0.5);   // fresh balanced pairs carry current space-weather
                    // The +7 and -6 dB match the bandwidth and antenna-reserve terms in the info
                    // panel's WSPR conversion row.
                    double sc = CwToRel(pr[5] + 7.0 - 6.0);
                    // Each pair adds its full weight to every control point on its path, so a long
                    // path feeds several bins.
                    foreach (var pc in Ft8Feed.ControlPoints(pr[1], pr[2], pr[3], pr[4])) add(pc[0], pc[1], sc, w);
                }
            // FT8 entries are lat, lon, SNR and age. They weigh 0.5 up to 10 minutes old and 0.2
            // after, so four fresh entries reach the bin gate of 2.
            if (ft8 != null && Ft8Fresh)                 // FT8/FT4 snapshot, older entries weigh less
                foreach (var pr in ft8.GlobalSnapshot(x.Bnd))
                    add(pr[0], pr[1], CwToRel(pr[2] + x.Ft8Off + 7.0), 0.5 * (pr[3] <= 10 ? 1.0 : 0.4));

            // Only every second row and column of rs is read: row r is latitude 90-r and column c
            // is longitude c-180.
            for (int r = 0; r < 181; r += 2) for (int c = 0; c < 360; c += 2) {   // 2° grid of the forecast
                float rsv = rs[r, c];                 // predicted reliability
                if (float.IsNaN(rsv)) continue;
                double tLat = (90 - r) * D2R, tLon = (-180 + c) * D2R;
                DistAz(x.La1, x.Lo1, tLat, tLon, out double dR, out double bR);
                // For the long path, the remaining arc of the great circle is used and the bearing
                // is turned by 180°.
                if (x.Lp) { dR = 2 * Math.PI - dR; bR += Math.PI; }
                // A 10000 km path gives ceil(2.5) = 3 samples, at 1/6, 1/2 and 5/6 of its length.
                // A short path still gets one sample at its midpoint.
                int n = Math.Max(1, (int)Math.Ceiling(dR * Re / 4000.0));        // one sample every ≈4000 km
                for (int kk = 0; kk < n; kk++) {
                    Dest(x.La1, x.Lo1, bR, dR * (kk + .5) / n, out double la, out double lo);
                    // Longitude is wrapped into -180..180; for example, 190° becomes
                    // (190+540)%360-180 = -170°.
                    var b = Ft8Feed.Bin5(la / D2R, (lo / D2R + 540.0) % 360.0 - 180.0);
                    int ri = b / 100, ci = b % 100;
                    // The cell's predicted reliability is added to every bin its path samples
                    // pass. bs/bc is therefore the mean model value of paths through that bin, the
                    // reference the evidence is compared with.
                    bs[ri, ci] += rsv; bc[ri, ci]++;  // model reference (its own 5° mean)
                }
            }
            var src = new List<double[]>();
            // A bin qualifies with a summed evidence weight of at least 2 and at least one model
            // sample. Its value is evidence mean minus model mean, weighted by ws.
            for (int r = 0; r < 36; r++) for (int c = 0; c < 72; c++)
                if (ws[r, c] >= 2.0 && bc[r, c] > 0)   // two weighted fresh individual evidences
                    src.Add(new[] { r * 5 - 87.5, c * 5 - 177.5,
                                    S[r, c] / ws[r, c] - bs[r, c] / bc[r, c], ws[r, c] });
            // Count and mean are recorded before the empty check, so the info panel also sees an
            // empty result.
            gObsBins[bi] = src.Count;                 // diagnostics for the info panel
            double sumB = 0, sw = 0;                  // weighted mean model bias
            foreach (var p0 in src) { sumB += p0[2] * p0[3]; sw += p0[3]; }
            gMeanB[bi] = sw > 0 ? sumB / sw : double.NaN;
            if (src.Count == 0) { x.GB = null; return; }
            var GB = new float[36, 72]; var GC = new float[36, 72];
            // Kernel 1750 km with a 5250 km horizon; points without enough evidence stay blank.
            double sig = 1750.0, lim = 3 * sig;
            // Beyond lim = 3σ (5250 km) the Gaussian weight is below e^-4.5 ≈ 0.011, so it is
            // dropped. Each parallel row writes only its own row of GB and GC.
            Parallel.For(0, 36, PO, r => {
                CalcCheckpoint();   // abort and priority check
                for (int c = 0; c < 72; c++) {
                    double la = r * 5 - 87.5, lo = c * 5 - 177.5;
                    double sn = 0, wsum = 0;
                    foreach (var pr in src) {
                        double dk = Ft8Feed.Km(la, lo, pr[0], pr[1]);
                        if (dk > lim) continue;
                        // The Gaussian in distance is multiplied by the bin's evidence weight, so
                        // heavily observed bins dominate.
                        double wt = Math.Exp(-dk * dk / (2 * sig * sig)) * pr[3];
                        sn += wt * pr[2]; wsum += wt;
                    }
                    // For example, one source of weight 5 at 0 km gives wsum 5 and a value. The
                    // same source at 1750 km gives 5·e^-0.5 ≈ 3.0, so the cell stays blank.
                    GB[r, c] = wsum >= 5.0 ? (float)(sn / wsum) : float.NaN;   // effective-evidence gate 5
                    // GC is written even where GB is NaN.
                    GC[r, c] = (float)Smooth(5.0, 40.0, wsum);                // evidence intensity, no gate
                }
            });
            x.GB = GB; x.GConf = GC;
        }

        // --- context weighting (global, simulation and RBN weights) ----------

        // learning speed: coefficients move no faster than ±0.1 per step
        static double StepW(double o, double t) { return o + Math.Max(-0.1, Math.Min(0.1, t - o)); }

        // Regime of the current solar drive: SSN class (Essn, 50-unit bands) x Kp class.
        string Regime() {
            // For example, Essn 120 and Kp 4 give "S2K1". A missing value yields its own "S?" or
            // "K?" class, with separately stored weights.
            double sn = live.Essn, kp = live.Kp;
            string s = double.IsNaN(sn) ? "S?" : sn < 50 ? "S0" : sn < 100 ? "S1" : sn < 150 ? "S2" : "S3";
            string k = double.IsNaN(kp) ? "K?" : kp < 3 ? "K0" : kp < 5 ? "K1" : "K2";
            return s + k;
        }
        /// <summary>
        /// The file has one line per "regime|band" key, holding the global, simulation and RBN
        /// weights, tab-separated.
        /// </summary>
        string RegPath { get { return Path.Combine(dataDir, "calib-regime.tsv"); } }

        // On regime change restore the class's own coefficients, otherwise keep the
        // running ones.
        void RegimeApply() {
            lock (regW) {
                // The file is read once per run; a failed read is not retried because regLoaded is
                // already set.
                if (!regLoaded) {
                    regLoaded = true;
                    try {
                        if (File.Exists(RegPath))
                            foreach (var ln in File.ReadAllLines(RegPath)) {
                                var f = ln.Split('\t');
                                // Lines with fewer than 4 fields are skipped. A parse error stops
                                // reading but keeps the entries already loaded.
                                if (f.Length >= 4) regW[f[0]] = new[] { double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture), double.Parse(f[3], CultureInfo.InvariantCulture) };
                            }
                    } catch { }
                }
                string r = Regime();
                // Weights are replaced only on a regime change, so learning steps within one
                // regime are not overwritten by stored values.
                if (r == regCur) return;
                regCur = r;
                for (int k = 0; k < 11; k++) {
                    double[] w;
                    // A band with no entry for the new regime keeps its running weights.
                    if (regW.TryGetValue(r + "|" + k, out w)) {
                        gWeight[k] = w[0];
                        sWeight[k] = w[1];
                        rbnW[k] = w[2]; } }
            }
        }
        void RegimeStore(int bnd) {     // after learning step: store in the active regime's store
            lock (regW) {
            // The key uses the regime in force at store time.
            regW[Regime() + "|" + bnd] = new[] { gWeight[bnd], sWeight[bnd], rbnW[bnd] };
            // In TestMode the store changes in memory only.
            if (TestMode) return;
            try {
                var sb = new StringBuilder();
                // The whole table is rewritten each time. Invariant culture with 3 decimals
                // matches the parse in RegimeApply.
                foreach (var e in regW) sb.Append(e.Key).Append('\t')
                    .Append(e.Value[0].ToString("0.###", CultureInfo.InvariantCulture)).Append('\t').Append(e.Value[1].ToString("0.###", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(e.Value[2].ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
                File.WriteAllText(RegPath, sb.ToString());
            } catch { }
            }
        }
        /// <summary>
        /// This is checked on every access, so the flag file can be added or removed while running.
        /// </summary>
        bool FarDiagOn { get { return File.Exists(Path.Combine(dataDir, "fardiag.on")); } }

        // Hold-out validation: rebuild the context with part of the evidence held back,
        // score the held-out test points by reliability class for each weighting
        // combination and move the global, simulation and RBN weights a bounded
        // step toward the best one.
        void Holdout(int bnd, FCtx full) {
            // Any exception ends the step silently, and weights already written keep their new
            // values.
            try {
            // Restores the band's coefficients for the current regime before this step moves them.
            RegimeApply();   // resume the band's own store before tuning
            FCtx x = null; var tests = new List<double[]>(); int negN = 0; string mode = "";
            // The time split is tried first. If it gives fewer than 10 tests, x, tests and negN
            // are replaced by the spatial split's results, even if those are fewer.
            foreach (int hmode in new[] { 2, 1 }) {   // time-split hold-out first, then spatial split
                x = BuildCtx(bnd, false, true, hmode);
                // The map's global field is reused instead of building one from the reduced
                // evidence.
                x.GB = full.GB; x.GConf = full.GConf;   // same global field as the map
                // With a 3° step there are 61 rows (90 to -90) and 121 columns; the last column,
                // at 180°, repeats the first.
                int st = 3; int HR = 181 / st + 1, HC = 360 / st + 1;
                var rs = new float[HR, HC]; var obs = new float[HR, HC]; var stg = new byte[HR, HC];
                var xc = x;
                // Each worker gets its own scratch list for Evaluate. The final action has nothing
                // to merge because results go straight into the row arrays.
                Parallel.For(0, HR, PO, () => new List<KeyValuePair<Ev, double>>(), (r, ps, tmp) => {
                    CalcCheckpoint(); var pr = new Prov();
                    for (int cc = 0; cc < HC; cc++) {
                        Evaluate(xc, Math.Max(-90, 90 - r * st), Math.Min(180, -180 + cc * st), pr, tmp);
                        // Strat must be 0 to 3 for StratBias.
                        rs[r, cc] = (float)pr.Solar; obs[r, cc] = (float)pr.Obs; stg[r, cc] = (byte)pr.Strat;
                    }
                    return tmp; }, tmp => { });
                StratBias(x, rs, obs, stg, st);
                tests = new List<double[]>(); negN = 0;
                // test points: 5° bin centres with at least 3 distinct stations
                var groups = new Dictionary<int, List<Ev>>();
                foreach (var ev in x.Held) {
                    if (Ft8Feed.Km(qLat, qLon, ev.Lat, ev.Lon) < EvRadius) continue;   // skip the home area
                    // The key separates sources within a bin. It assumes Src is 0 or 1, since 2
                    // would collide with the next bin's key.
                    int key = Ft8Feed.Bin5(ev.Lat, ev.Lon) * 2 + ev.Src;
                    List<Ev> g2; if (!groups.TryGetValue(key, out g2)) groups[key] = g2 = new List<Ev>();
                    g2.Add(ev);
                }
                foreach (var g2 in groups.Values) {
                    var stas = new Dictionary<string, List<double>>(); double latS = 0, lonS = 0;
                    foreach (var ev in g2) {
                        // Each station's position is summed once, from its first event, so the
                        // test point is the mean of station positions, not of spots.
                        List<double> lst; if (!stas.TryGetValue(ev.Sta, out lst)) { stas[ev.Sta] = lst = new List<double>(); latS += ev.Lat; lonS += ev.Lon; }
                        lst.Add(ev.Cw); }
                    var staMeds = new List<double>();
                    // One median per station means a busy station counts once; stations with 1, 4
                    // and 9 spots give three values.
                    foreach (var lst in stas.Values) staMeds.Add(Median(lst));
                    // A group with fewer than 3 stations yields no test. The class comes from the
                    // trimmed median of the station medians.
                    if (staMeds.Count >= 3)
                        tests.Add(new[] { latS / staMeds.Count, lonS / staMeds.Count, Cls3(CwToRel(TrimmedMedian(staMeds))) });
                }
                var ng = new List<KeyValuePair<Ev, double>>();
                // Held-back negative points become closed tests (class 0) only if there is no
                // evidence within EvRadius in the full feed and the point is more than 1000 km
                // from home.
                foreach (var t in x.HeldNeg) {
                    full.Ft8.Query(t[0], t[1], EvRadius, ng);     // any evidence nearby counts as open
                    if (ng.Count == 0 && Ft8Feed.Km(qLat, qLon, t[0], t[1]) > 1000) { tests.Add(new[] { t[0], t[1], 0.0 }); negN++; }
                }
                // These German strings are also the translation keys used when the info panel
                // shows holdModeS.
                mode = hmode == 2 ? "zeitlich getrennt" : "räumlich";
                if (tests.Count >= 10) break;   // enough tests — else fall back to the spatial split
            }
            holdModeS[bnd] = mode;
            // Confidence in the hold-out (holdConf) = number of independent tests.
            int N = tests.Count;
            // Under 10 tests is none, 10-24 low, 25-59 medium, 60 and up high. The texts are
            // translation keys for the info panel.
            holdConf[bnd] = N < 10 ? "keine (zu wenige Tests)" : N < 25 ? "niedrig" : N < 60 ? "mittel" : "hoch";

            x.GW = 0; x.SW = 0; BuildSims(x);
            // In the 3x3 grid, i/3 picks the global weight and i%3 the simulation weight; i=5 is
            // 0.25 and 0.6. Index 0 is pure climatology.
            var W3 = new[] { 0.0, .25, .5 }; var W3s = new[] { 0.0, .3, .6 };
            var rates = new double[9];
            for (int i = 0; i < 9; i++) {
                // Without a model every combination runs as 0/0, so all nine rates are equal.
                x.GW = full.Model != null ? W3[i / 3] : 0.0;
                x.SW = full.Model != null ? W3s[i % 3] : 0.0;
                int hit = 0; var lst = new List<KeyValuePair<Ev, double>>();
                foreach (var t in tests) {
                    double g = Evaluate(x, t[0], t[1], null, lst);
                    if (!double.IsNaN(g) && Cls3(g) == (int)t[2]) hit++;
                }
                // The rate is NaN when there are no tests.
                rates[i] = tests.Count > 0 ? 100.0 * hit / tests.Count : double.NaN;
            }   // index 0 = pure climatology (gW=0, sW=0)
            hitRate[bnd] = rates;
            hitN[bnd] = N; hitNeg[bnd] = negN;   // test count and negative tests of the hold-out
            // Without a model the RBN weight is left unchanged and nothing is stored for the
            // regime.
            if (full.Model == null) { gWeight[bnd] = 0; sWeight[bnd] = 0; return; }      // no model, no learning
            // neutral targets the weights move toward while evidence is thin
            double target = full.GB != null ? 0.25 : 0;
            double targetS = 0.3; double targetR = 0.7;
            // With under 10 tests the weights only drift toward the neutral targets, by 0.1 at
            // most per step, and the regime store is not updated.
            if (N < 10) { gWeight[bnd] = StepW(gWeight[bnd], target); sWeight[bnd] = StepW(sWeight[bnd], targetS); rbnW[bnd] = StepW(rbnW[bnd], targetR); x.GW = gWeight[bnd]; x.SW = sWeight[bnd]; farHold[bnd] = FarHoldText(x, tests); return; }   // too small a sample
            int best = 8;                               // argmax with epsilon
            // Ties go to the higher index: a lower one wins only if it beats the current best by
            // more than 0.01 points.
            for (int k = 7; k >= 0; k--) if (rates[k] > rates[best] + 0.01) best = k;
            // Confidence grows with the test count.
            double conf = N / (N + 30.0);
            if (bnd <= 2) conf *= 0.5;               // lowest bands → half
            // For example, target 0.25, best weight 0.5 and conf 0.5 aim at 0.375, and StepW then
            // moves at most 0.1. Without a global field the target is 0.
            gWeight[bnd] = StepW(gWeight[bnd], full.GB != null ? target + (W3[best / 3] - target) * conf : 0);
            sWeight[bnd] = StepW(sWeight[bnd], targetS + (W3s[best % 3] - targetS) * conf);
            x.GW = gWeight[bnd]; x.SW = sWeight[bnd];
            // the RBN weighting learns by the same rule — detached, on its own
            // "would the RBN upgrade be worth it if it were 0 or 0.35 or 0.7"
            var W3r = new[] { 0.0, .35, .7 }; var ratesR = new double[3];
            // Scored with the global and simulation weights just learned. The rate divides by N,
            // which is at least 10 here.
            for (int i = 0; i < 3; i++) {
                x.RW = W3r[i];
                int hit = 0;
                var lstR = new List<KeyValuePair<Ev, double>>();
                foreach (var t in tests) { double g = Evaluate(x, t[0], t[1], null, lstR); if (!double.IsNaN(g) && Cls3(g) == (int)t[2]) hit++; }
                ratesR[i] = 100.0 * hit / N;
            }
            hitRbn[bnd] = ratesR;
            // The same tie rule applies, starting from the heaviest RBN weight, 0.7.
            int bestR = 2; for (int k = 1; k >= 0; k--) if (ratesR[k] > ratesR[bestR] + 0.01) bestR = k;
            rbnW[bnd] = StepW(rbnW[bnd], targetR + (W3r[bestR] - targetR) * conf);
            x.RW = rbnW[bnd];
            // The far-range text uses the final learned weights.
            farHold[bnd] = FarHoldText(x, tests);
            // Reached only on the full learning path, not after the small-sample or no-model
            // returns.
            RegimeStore(bnd);     // remember how this band is calibrated for the current sunspot/Kp regime
            } catch { }
        }

        // held-out hit rate split by distance from the home QTH at FarKm,
        // each without and with the far-range rules
        string FarHoldText(FCtx xh, List<double[]> tests) {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            var lstH = new List<KeyValuePair<Ev, double>>();   // reused throughout FarHoldText
            bool prev = xh.FarFix;
            foreach (bool farSide in new[] { false, true })
                foreach (bool fx in new[] { false, true }) {
                // There are four rows: near without rules, near with, far without, far with. Each
                // is "label\tvalue", and the info panel splits at the first tab.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(L.T("Hold-out ") + (farSide ? L.T("über") : L.T("bis")) + L.T(" 9000 km\t") + (fx ? L.T("mit Regeln: ") : L.T("ohne Regeln: ")));
                xh.FarFix = fx;
                int hit = 0, n2 = 0, over = 0;
                foreach (var t in tests) {
                    double dist = Ft8Feed.Km(qLat, qLon, t[0], t[1]);
                    // A test exactly at FarKm counts as near.
                    if (((dist > FarKm) == farSide)) {
                        double g = Evaluate(xh, t[0], t[1], null, lstH);
                        // Tests that evaluate to NaN are left out of n.
                        if (!double.IsNaN(g)) {
                            n2++; int c = Cls3(g);
                            if (c == (int)t[2]) hit++;
                            // over counts predictions one or more classes above the observed
                            // class.
                            if (c > (int)t[2]) over++;   // too open
                        }
                    }
                }
                // Shows "--" when no test on that side could be evaluated.
                sb.Append(L.T("Treffer ")).Append(n2 > 0 ? (100.0 * hit / n2).ToString("0", inv) : "--")
                  .Append(" % (n = ").Append(n2).Append(L.T("), zu optimistisch ")).Append(over);
            }
            // Restores the caller's FarFix after the four rows were scored with both settings.
            xh.FarFix = prev;
            return sb.ToString();
        }
    }
}
