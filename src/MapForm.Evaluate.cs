using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        /// <summary>
        /// Returns reliability 0–100 for the path from the QTH to lat/lon. The model value is
        /// corrected for absorption, aurora, storm, distance and own station, then biased and
        /// blended with FT8/WSPR, simulation, RBN and own reports. pv, when not null, receives the
        /// breakdown.
        /// </summary>
        private double Evaluate(FCtx x, double lat, double lon, Prov pv, List<KeyValuePair<Ev, double>> tmp)
        {
            if (pv != null)
            {
                // Diagnostics are reset first so that every early return leaves defined values.
                pv.Model = pv.Solar = pv.Final = pv.Ft8Med = pv.WsprMed = pv.Obs = pv.BiasStratum = double.NaN;
                pv.Ft8N = pv.WsprN = pv.Excluded = pv.Pairs = 0; pv.Corr = ""; pv.Used = "keine Daten";
                pv.Conf = 0; pv.BiasApplied = 0; pv.NoModel = x.Model == null;
            }
            bool noModel = x.Model == null;
            if (noModel && x.Ft8.N == 0 && x.Wspr.N == 0)
            {
                if (pv != null) pv.Final = 0;
                return 0;
            }
            double Rmodel = noModel ? 0 : RelAt(x.Model, lat, lon);
            // A NaN model returns here with pv.Final still NaN.
            if (double.IsNaN(Rmodel)) return double.NaN;
            double c = lat * D2R, d = lon * D2R;
            double D, Az;
            DistAz(x.La1, x.Lo1, c, d, out D, out Az);
            // Long path takes the complementary arc, heading the opposite way.
            if (x.Lp) { D = 2 * Math.PI - D; Az = Az + Math.PI; }
            // Sonne und Geomagnetik am Mittelpunkt der Strecke
            double MLat, MLon;
            Dest(x.La1, x.Lo1, Az, D / 2, out MLat, out MLon);
            // This is the sine of the sun elevation at the path midpoint; a positive value means
            // daylight.
            double Se = Math.Sin(MLat) * x.SinDecl + Math.Cos(MLat) * x.CosDecl * Math.Cos(MLon - x.SsLon);
            double MagLat = GeomagLat(MLat, MLon);
            // Stratum runs 0–3: bit 0 is night at the midpoint and bit 1 is geomagnetic latitude
            // above 55°. It indexes x.Bias.
            int strat = (Se > 0 ? 0 : 1) + (Math.Abs(MagLat) > 55 ? 2 : 0);
            double dmm = D * Re;
            bool drapH = false, aurH = false, stormH = false;
            // There is one segment per started 4000 km. D-RAP is checked at 2·nd+1 points
            // including both ends and stops at the first value reaching x.F.
            int nd = Math.Max(1, (int)Math.Ceiling(dmm / 4000)), i;
            if (x.DrapOn) for (i = 0; i <= 2 * nd && !drapH; i++)
            {
                double la, lo; Dest(x.La1, x.Lo1, Az, D * i / (2 * nd), out la, out lo);
                if (live.DrapAt(la / D2R, lo / D2R) >= x.F) drapH = true;
            }
            double farStorm = 0, aMax = 0;
            if (x.AurOn)
            {
                // Aurora is sampled every 400 km at no fewer than three points. Points below 28°
                // geomagnetic are ignored, and 28–32° ramp in.
                int na = Math.Max(2, (int)Math.Ceiling(dmm / 400));
                for (i = 0; i <= na; i++)
                {
                    double la, lo; Dest(x.La1, x.Lo1, Az, D * i / na, out la, out lo);
                    double ma = Math.Abs(GeomagLat(la, lo));
                    if (ma < 28) continue;
                    double a = live.AurAt(la / D2R, lo / D2R) * Smooth(28, 32, ma); if (a > aMax) aMax = a;
                }
                // The oval strength feeds two half-weight ramps, 5–15 % and 35–60 %. The product
                // is capped at two classes.
                farStorm = Math.Min(2.0, (0.5 * Smooth(5, 15, aMax) + 0.5 * Smooth(35, 60, aMax)) * x.AurStorm * x.AurFreq);
                aurH = farStorm >= 0.25;
            }
            // Odd indices are segment midpoints, giving one control point per 4000-km hop.
            if (x.Storm) for (i = 1; i < 2 * nd && !stormH; i += 2)
            {
                double la, lo; Dest(x.La1, x.Lo1, Az, D * i / (2 * nd), out la, out lo);
                if (Math.Abs(GeomagLat(la, lo)) > 55) stormH = true;
            }
            double R = Rmodel;
            string corr = "";
            if (drapH) { R = Down(R); corr += "D-RAP-Absorption; "; }
            double weatherE = Math.Max(farStorm, stormH ? 1.0 : 0.0);
            if (weatherE > 0.05)
            {
                double Rw = R;
                // Whole classes step down first, and the fraction blends with one more step.
                // Example: 1.4 takes one step, then 40 % of a second.
                for (int k = 0; k < (int)Math.Floor(weatherE); k++) Rw = Down(Rw);
                double frac = weatherE - Math.Floor(weatherE);
                if (frac > 0) Rw = Rw * (1 - frac) + Down(Rw) * frac;
                R = Rw;
                corr += (farStorm > 0.05 ? "Aurora-Oval max " + aMax.ToString("0") + " %" : "") + (farStorm > 0.05 && stormH ? " + " : "") + (stormH ? "Sturm, Kontrollpunkt > 55° geomagn." : "") + " → −" + weatherE.ToString("0.0", L.Ci) + " Klassen; ";
            }
            if (x.StormGlobal) { R *= 0.85; corr += "Sturm: −15 % (≥ 14 MHz); "; }
            if (noModel) { R = 0; corr = ""; }
            double farW = x.FarFix ? FarRamp(dmm) : 0.0;
            // Above 5 the loss is applied in dB. At or below 5 it scales linearly, so 12 dB brings
            // the value to zero.
            if (x.FarFix && !noModel && dmm > FarKm && R > 0) { double lossDb = FarLossDb(dmm); double Rn = R > 5 ? Math.Min(R, RelExt(RelToCw(R) - lossDb)) : R * (1 - lossDb / 12.0); if (R - Rn >= 1) corr += "Weitstrecke: −" + lossDb.ToString("0.0", L.Ci) + " dB Mehrsprungverlust; "; R = Rn; }
            if (!noModel && Math.Abs(x.StaDb) >= 0.1 && R > 0)
            {
                // A positive station offset leaves values of 5 or less unchanged.
                double Rs = R > 5 ? RelExt(RelToCw(R) + x.StaDb) : x.StaDb < 0 ? R * Math.Max(0, 1 + x.StaDb / 12.0) : R;
                corr += "eigene Station " + x.StaDb.ToString("+0.0;−0.0", L.Ci) + " dB; ";
                R = Rs;
            }
            if (x.ModelOnly)
            {
                if (pv != null)
                {
                    pv.Model = noModel ? double.NaN : Rmodel; pv.Solar = R; pv.Final = R; pv.Corr = corr;
                    pv.Used = noModel ? "keine Daten (kein Modell)" : "Modell";
                    pv.Strat = strat; pv.Se = Se; pv.MagLat = MagLat; pv.D = dmm; pv.Az = Az; pv.Drap = drapH; pv.Aur = aurH;
                }
                return noModel ? 0 : R;
            }

            // Stratum- und globale Bias-Korrektur
            double Rb = R, biasApplied = 0, biasStratum = double.NaN, globalB = double.NaN, globalApplied = 0;
            bool capped = false;
            if (x.BiasReady && !noModel)
            {
                biasStratum = x.Bias[strat];
                double local = double.IsNaN(biasStratum) ? 0 : 0.5 * biasStratum;
                double glob = 0;
                if (x.GB != null && x.GW > 0)
                {
                    double sum = 0, hits = 0;
                    // Global bias is sampled at segment midpoints. Dividing by nb rather than hits
                    // counts bins without data as zero. Longitude is folded into −180..180 before
                    // binning.
                    int nb = Math.Max(1, (int)Math.Ceiling(dmm / 4000));
                    for (int k = 0; k < nb; k++)
                    {
                        double la, lo; Dest(x.La1, x.Lo1, Az, D * (k + 0.5) / nb, out la, out lo);
                        int bin = Ft8Feed.Bin5(la / D2R, (lo / D2R + 540) % 360 - 180);
                        float gb = x.GB[bin / 100, bin % 100];
                        if (!float.IsNaN(gb))
                        {
                            double gc = x.GConf[bin / 100, bin % 100];
                            sum += gb * gc;
                            hits++;
                        }
                    }
                    if (hits > 0) { globalB = sum / nb; glob = x.GW * globalB; }
                }
                double bias = local + glob, raw = bias;
                if (bias > 0)
                {
                    // A positive bias can at most double R. It is dropped at night from 21 MHz up
                    // and fades with the far-path ramp.
                    bias = Math.Min(bias, Math.Max(0, R));
                    if (x.F >= 21 && (strat & 1) == 1) bias = 0;
                    bias *= 1 - farW;
                }
                bias = Math.Max(-20, Math.Min(20, bias));
                // This flags when the limits removed at least 3 points.
                capped = raw - bias >= 3;
                Rb = Math.Max(0, Math.Min(100, R + bias));
                biasApplied = Rb - R;
                globalApplied = raw != 0 ? biasApplied * (glob / raw) : 0;
                if (Math.Abs(raw) < 1e-9) globalApplied = 0;
            }

            // Beobachtungen FT8 (0) und WSPR (1)
            double obs = double.NaN, conf = 0;
            string used = "Modell" + (corr.Length > 0 ? " + Sonne/Geomagnetik" : "");
            int excluded = 0;
            double ft8M = double.NaN, wsM = double.NaN;
            int ft8N = 0, wsN = 0, ft8R = 0;
            double dist = 1e9;
            bool ft8Hit = false;
            double[] med = { double.NaN, double.NaN };
            double[] gain = new double[2];
            int[] cnt = new int[2];
            double[] near = { 1e9, 1e9 };
            int ft8S = 0, wsS = 0;
            for (int src = 0; src < 2; src++)
            {
                EvIndex idx = src == 0 ? x.Ft8 : x.Wspr;
                if (idx.N == 0) continue;
                idx.Query(lat, lon, EvRadius, tmp);
                if (tmp.Count == 0) continue;
                if (src == 0) ft8Hit = true;
                Dictionary<string, double[]> best = new Dictionary<string, double[]>();
                Dictionary<string, List<double>> all = new Dictionary<string, List<double>>();
                Dictionary<string, List<double>> recent = new Dictionary<string, List<double>>();
                HashSet<string> seen = new HashSet<string>();
                int nEv = 0;
                foreach (KeyValuePair<Ev, double> kv in tmp)
                {
                    Ev e = kv.Key;
                    if (drapH && x.Flare && e.T < x.FlareStart) { excluded++; continue; }
                    // The quartic kernel (1−q²)² falls to 0 at EvRadius. The age weight is 1 up to
                    // 10 min, then falls linearly to 0.25 at 30 min; 20 min gives 0.625.
                    double q = kv.Value / EvRadius; double w = 1 - q * q; w *= w;
                    double ageMin = Math.Max(0, (x.Now - e.T).TotalMinutes);
                    w *= ageMin <= 10 ? 1 : Math.Max(0.25, 1 - 0.75 * (ageMin - 10) / 20);
                    // Repeat reports with the same Who are ignored after the first. Flare
                    // exclusions above are counted before this check.
                    if (!seen.Add(e.Who)) continue;
                    nEv++;
                    double[] cur;
                    if (!best.TryGetValue(e.Sta, out cur)) { best[e.Sta] = cur = new double[1]; all[e.Sta] = new List<double>(); recent[e.Sta] = new List<double>(); }
                    if (w > cur[0]) cur[0] = w;
                    all[e.Sta].Add(e.Cw);
                    if (e.Recent) recent[e.Sta].Add(e.Cw);
                    if (kv.Value < near[src]) near[src] = kv.Value;
                }
                int full = 0; foreach (string s in best.Keys) if (recent[s].Count > 0) full++;
                // When at least three stations have recent reports, stations without any are left
                // out.
                bool pref = full >= 3;
                List<double> meds = new List<double>();
                double gSum = 0;
                foreach (string s in best.Keys)
                {
                    if (pref && recent[s].Count == 0) continue;
                    meds.Add(Median(recent[s].Count > 0 ? recent[s] : all[s]));
                    gSum += best[s][0];
                }
                if (src == 0) { ft8N = nEv; ft8S = meds.Count; ft8R = full; }
                else { wsN = nEv; wsS = meds.Count; }
                if (meds.Count == 0) continue;
                med[src] = TrimmedMedian(meds);
                gain[src] = gSum;
                cnt[src] = meds.Count;
                // ft8M is only reported in pv; the blend below uses med.
                if (src == 0) ft8M = med[0] - x.Ft8Off - 7;
                else wsM = med[1];
            }
            // FT8 is used unless WSPR has at least twice as many stations. Against 2 FT8 stations,
            // 4 WSPR stations pick WSPR and 3 keep FT8.
            int pick = cnt[0] > 0 && cnt[1] < 2 * cnt[0] ? 0 : cnt[1] > 0 ? 1 : -1;
            int stations = 0;
            if (pick >= 0)
            {
                double sg = gain[pick];
                // A station gain of 3 gives weight 0.5, and far paths need more gain for the same
                // weight.
                double sw = sg / (sg + 3 + 2 * farW);
                double rel = CwToRel(med[pick]);
                // A weak model is not raised by an observation with little station gain.
                if (R < YellowRel && sg < 2 && rel > R) sw = 0;
                if (sw > 0.01) { obs = rel; conf = sw; dist = near[pick]; used = pick == 0 ? "FT8" : "WSPR"; stations = cnt[pick]; }
            }

            // ähnliche Strecken aus der Simulation, nur ohne eigene Beobachtung
            double Rf = Rb;
            double simT = double.NaN, simW = 0;
            int simN = 0;
            // Simulated paths are used only without an own observation and with a model.
            if (double.IsNaN(obs) && x.Sims != null && x.SW > 0 && !noModel)
            {
                int mc = MagClass(MagLat);
                int hops = Math.Max(1, (int)Math.Ceiling(dmm / 4000));
                double wSum = 0, sSum = 0;
                foreach (SimEv s in x.Sims)
                {
                    if ((s.Se > 0) != (Se > 0) || s.Mag != mc || s.Drap != drapH || s.Aur != aurH) continue;
                    double dAz = Math.Abs(s.Az - Az);
                    // The azimuth difference is folded to 0–180°, so 350° against 10° gives 20°.
                    dAz = Math.Abs((dAz + Math.PI) % (2 * Math.PI) - Math.PI) / D2R;
                    if (dAz > 75) continue;
                    double dD = Math.Abs(s.D - dmm);
                    if (dD > 4500 || Ft8Feed.Km(lat, lon, s.Lat, s.Lon) < 400) continue;
                    double sw = s.N / (s.N + 3.0) * Math.Exp(-0.5 * Sq((s.Se - Se) / 0.25)) * Math.Exp(-0.5 * Sq((s.MagLat - MagLat) / 10)) * Math.Exp(-0.5 * Sq(dD / 1500)) * Math.Exp(-0.5 * Sq(dAz / 30)) * (s.Hops == hops ? 1 : 0.5);
                    if (sw < 0.02) continue;
                    wSum += sw; sSum += sw * s.Score; simN += s.N;
                }
                if (wSum > 0)
                {
                    simT = sSum / wSum;
                    simW = x.SW * Smooth(0.3, 2, wSum);
                    double Rs = Lerp(Rb, simT, simW);
                    if (Rs > Rb && farW > 0) Rs = Rb + (Rs - Rb) * (1 - farW * (simN >= 3 ? 0.5 : 1));
                    if (Rs > Rb)
                    {
                        // The lift is capped at 30 points above R. With R below 5, or at night
                        // from 21 MHz up, the cap is Rb, so there is no lift.
                        double cap = R >= 5 && !(x.F >= 21 && Se <= 0) ? R + 30 : Rb;
                        if (Rs > cap) Rs = Math.Max(Rb, cap);
                    }
                    Rf = Rs;
                }
            }
            if (!double.IsNaN(obs))
            {
                Rf = Lerp(Rb, obs, conf);
                if (stations < 2 && Rf > Rb + 20) { Rf = Rb + 20; corr += "Einzelstation: max. +½ Klasse; "; }
                double lim = Rb + 20 * (1 - 0.5 * farW);
                if (farW > 0 && stations < 3 && Rf > lim) { Rf = Math.Max(Rb, lim); corr += "Weitstrecke: < 3 Stationen, Anhebung begrenzt; "; }
            }
            else if (!ft8Hit && x.FtAct != null && x.NearRx >= 20 && dmm > 1000)
            {
                int act;
                x.FtAct.TryGetValue(Ft8Feed.Bin5(lat, lon), out act);
                // The pull toward 20 ramps in with 30–150 messages in the target bin and 20–100
                // nearby receivers.
                double aw = Smooth(30, 150, act) * Smooth(20, 100, x.NearRx);
                if (aw > 0.05 && Rf > 20)
                {
                    Rf = Lerp(Rf, 20, aw);
                    corr += "FT8-Aktivität dort (" + act + " Msg/10 min) ohne Empfang am QTH; ";
                }
            }
            else if (x.Act != null && Rmodel >= GreenRel)
            {
                // Each entry holds band, lat, lon and count. Within a 500-km radius on a
                // flat-earth approximation, the kernel is (1−q²/500²)², compared in squared km.
                double aSum = 0, cosLat = Math.Cos(c);
                foreach (double[] a in x.Act)
                {
                    if ((int)a[0] != x.Bnd) continue;
                    double dy = (a[1] - lat) * 111.2;
                    if (dy > 500 || dy < -500) continue;
                    double dx = a[2] - lon;
                    if (dx > 180) dx -= 360; else if (dx < -180) dx += 360;
                    dx *= 111.2 * cosLat;
                    double q2 = dy * dy + dx * dx;
                    if (q2 >= 250000) continue;
                    double k = 1 - q2 / 250000;
                    aSum += k * k * a[3];
                }
                double ak = Smooth(15, 60, aSum);
                if (ak > 0 && x.Wspr.N > 0) { Rf = Lerp(Rf, Math.Min(Rf, 55), 0.6 * ak); corr += "WSPR-Aktivität ohne Empfang; "; }
            }

            // RBN-Skimmer
            int rbnS = 0, rbnFull = 0;
            double rbnMed = double.NaN, rbnGain = 0;
            bool rbnCorr = false;
            if (x.Rbn.N > 0 && x.RW > 0)
            {
                x.Rbn.Query(lat, lon, EvRadius, tmp);
                if (tmp.Count > 0)
                {
                    rbnCorr = !double.IsNaN(obs) && Cls3(obs) >= 1;
                    Dictionary<string, double[]> rm = new Dictionary<string, double[]>();
                    Dictionary<string, List<double>> rcw = new Dictionary<string, List<double>>();
                    foreach (KeyValuePair<Ev, double> kv in tmp)
                    {
                        Ev e = kv.Key;
                        if (drapH && x.Flare && e.T < x.FlareStart) continue;
                        double q = kv.Value / EvRadius; double w = 1 - q * q; w *= w;
                        double ageMin = Math.Max(0, (x.Now - e.T).TotalMinutes);
                        w *= ageMin <= 10 ? 1 : Math.Max(0.25, 1 - 0.75 * (ageMin - 10) / 20);
                        // Skimmers outside EuNa count 4/7 unless the observation already reached
                        // class 1.
                        double trust = e.EuNa || rbnCorr ? 1 : 4.0 / 7.0;
                        double[] cur;
                        if (!rm.TryGetValue(e.Sta, out cur)) { rm[e.Sta] = cur = new double[2]; rcw[e.Sta] = new List<double>(); }
                        if (w * trust > cur[0]) cur[0] = w * trust;
                        if (e.EuNa || rbnCorr) cur[1] = 1;
                        rcw[e.Sta].Add(e.Cw);
                    }
                    List<double> rMeds = new List<double>();
                    double rGain = 0;
                    foreach (string rk in rm.Keys)
                    {
                        rMeds.Add(Median(rcw[rk]));
                        rGain += rm[rk][0];
                        if (rm[rk][1] > 0) rbnFull++;
                    }
                    rbnS = rMeds.Count;
                    rbnMed = TrimmedMedian(rMeds);
                    // A missing RBN median maps to −99, which cannot lift.
                    double rbnRel = CwToRel(double.IsNaN(rbnMed) ? -99.0 : rbnMed);
                    double rbnStep = x.RW * rGain / (rGain + 3);
                    // With a confirming observation the two weights combine as 1−(1−a)(1−b), so
                    // 0.4 and 0.5 give 0.7.
                    if (rbnCorr) rbnStep = 1 - (1 - rbnStep) * (1 - conf);
                    if (rbnRel > Rf && rbnStep > 0.01)
                    {
                        double rn = Lerp(Rf, rbnRel, Math.Min(1.0, rbnStep));
                        int sup = rbnFull + stations;
                        // Support counts skimmers at full trust plus observation stations.
                        if (R < YellowRel && sup < 2) rn = Rf;
                        if (sup < 2 && rn > Rb + 20) rn = Math.Max(Rf, Rb + 20);
                        if (farW > 0 && sup < 3)
                        {
                            double lim = Rb + 20 * (1 - 0.5 * farW);
                            if (rn > lim) rn = Math.Max(Rf, lim);
                        }
                        rbnGain = rn - Rf;
                        Rf = rn;
                    }
                }
            }

            // eigene Empfangsberichte
            int ownS = 0;
            double ownMed = double.NaN, ownGain = 0;
            if (OwnFix && x.UseOwn && x.Own.N > 0)
            {
                double liftW, liftRel, liftX, liftMed; bool liftFlag; int liftN;
                if (OwnLift(x, lat, lon, tmp, out liftW, out liftRel, out liftX, out liftFlag, out liftN, out liftMed))
                {
                    ownS = liftN;
                    ownMed = liftMed;
                    double lifted = Math.Max(Rf, Lerp(Rf, liftRel, liftW));
                    if (lifted > Rf) { ownGain = lifted - Rf; Rf = lifted; }
                }
            }
            else if (x.UseOwn && x.Own.N > 0)
            {
                x.Own.Query(lat, lon, OwnFix ? 1200 : EvRadius, tmp);
                if (tmp.Count > 0)
                {
                    Dictionary<string, double> best = new Dictionary<string, double>();
                    Dictionary<string, List<double>> cws = new Dictionary<string, List<double>>();
                    foreach (KeyValuePair<Ev, double> kv in tmp)
                    {
                        Ev e = kv.Key;
                        double reach = OwnFix ? OwnReach(e) : EvRadius;
                        if (kv.Value >= reach) continue;
                        double q = kv.Value / reach; double w = 1 - q * q; w *= w;
                        double ageMin = Math.Max(0, (x.Now - e.T).TotalMinutes);
                        w *= ageMin <= 10 ? 1 : Math.Max(0.25, 1 - 0.75 * (ageMin - 10) / 20);
                        double prev;
                        if (!best.TryGetValue(e.Sta, out prev)) { best[e.Sta] = 0; cws[e.Sta] = new List<double>(); }
                        if (w > best[e.Sta]) best[e.Sta] = w;
                        cws[e.Sta].Add(e.Cw);
                    }
                    List<double> meds = new List<double>();
                    double oSum = 0;
                    foreach (string s in best.Keys) { meds.Add(Median(cws[s])); oSum += best[s]; }
                    ownS = meds.Count;
                    ownMed = double.NaN;
                    double oRel = 0, oW = 0;
                    // Own reports weigh oSum/(oSum+1), so a summed weight of 1 gives 0.5.
                    if (meds.Count > 0) { ownMed = Median(meds); oRel = CwToRel(ownMed); oW = oSum / (oSum + 1); }
                    if (OwnFix && meds.Count > 0)
                    {
                        double wMax = 0;
                        foreach (string s in best.Keys) wMax = Math.Max(wMax, best[s]);
                        double minDk = 1e9; bool anyBk = false;
                        foreach (KeyValuePair<Ev, double> kv in tmp)
                        {
                            Ev e = kv.Key;
                            OwnReach(e);
                            if (e.Dk < minDk) minDk = e.Dk;
                            if (e.Bk) anyBk = true;
                        }
                        bool lone = meds.Count < 2 && minDk > FarKm;
                        double target = lone ? CwToRel(ownMed - (anyBk ? 0 : 6)) : oRel;
                        oW = oSum / (oSum + 0.25);
                        double floor = Math.Max(target, 45);
                        if (lone) floor = Math.Min(floor, 55);
                        double byW = Lerp(Rf, floor, Math.Min(1.0, wMax * 1.25));
                        double lifted = Math.Max(lone ? Rf : Lerp(Rf, Math.Max(target, Rf), oW), byW);
                        if (lifted > Rf) { ownGain = lifted - Rf; Rf = lifted; }
                    }
                    else if (oRel > Rf && oW > 0.01)
                    {
                        double lifted = Lerp(Rf, oRel, oW);
                        ownGain = lifted - Rf;
                        Rf = lifted;
                    }
                }
            }
            if (x.NegSk != null && x.NegSk.Count > 0 && ownS == 0 && Rf > 45)
            {
                double prox = 0;
                foreach (double[] sk in x.NegSk)
                {
                    // 7° of latitude (about 780 km) screens entries cheaply before the 700-km
                    // distance. A skimmer at the target pulls halfway to 45.
                    if (Math.Abs(sk[0] - lat) > 7) continue;
                    double km = Ft8Feed.Km(lat, lon, sk[0], sk[1]);
                    if (km < 700) prox = Math.Max(prox, 1 - km / 700);
                }
                if (prox > 0) { Rf = Lerp(Rf, 45, 0.5 * prox); corr += "Skimmer aktiv, eigenes Signal nicht gehört; "; }
            }
            // Long-path or far results at green or above need three supporting reports in all;
            // otherwise they are set to 68.
            if (x.Lp || dmm > FarKm) { if (Rf >= GreenRel && ownS + stations + rbnFull < 3) Rf = 68; }
            if (pv != null)
            {
                pv.OwnS = ownS; pv.OwnMed = ownMed; pv.OwnGain = ownGain;
                pv.RbnS = rbnS; pv.RbnFull = rbnFull; pv.RbnMed = rbnMed; pv.RbnGain = rbnGain; pv.RbnCorr = rbnCorr;
                pv.Model = noModel ? double.NaN : Rmodel; pv.Solar = R; pv.Final = Rf; pv.Corr = corr;
                pv.Used = noModel && double.IsNaN(obs) ? "keine Daten (kein Modell)" : used;
                pv.Conf = conf; pv.Ft8Med = ft8M; pv.Ft8N = ft8N; pv.WsprMed = wsM; pv.WsprN = wsN; pv.Excluded = excluded;
                // The observation value is only reported with three or more stations.
                pv.DistKm = dist; pv.Obs = stations >= 3 ? obs : double.NaN; pv.Stations = stations;
                pv.Ft8S = ft8S; pv.WsprS = wsS; pv.Strat = strat; pv.BiasApplied = biasApplied; pv.BiasStratum = biasStratum;
                pv.Pairs = stations; pv.Se = Se; pv.MagLat = MagLat; pv.D = dmm; pv.Az = Az; pv.Drap = drapH; pv.Aur = aurH;
                pv.SimT = simT; pv.SimW = simW; pv.SimN = simN; pv.GlobalB = globalB; pv.GlobalApplied = globalApplied;
                pv.PhysCap = capped; pv.Ft8Recent = ft8R;
            }
            return Rf;
        }

        private static double NormInv(double p)
        {
            // The clamp keeps Log finite at 0 and 1.
            p = Math.Max(1e-6, Math.Min(0.999999, p));
            double q = p < 0.5 ? p : 1 - p;
            double t = Math.Sqrt(-2 * Math.Log(q));
            double z = t - (2.515517 + 0.802853 * t + 0.010328 * t * t) /
                       (1 + 1.432788 * t + 0.189269 * t * t + 0.001308 * t * t * t);
            return p < 0.5 ? -z : z;
        }
        private static double NormCdf(double z)
        {
            double k = 1.0 / (1.0 + 0.2316419 * Math.Abs(z));
            double d = 0.3989423 * Math.Exp(-z * z / 2);
            double p = d * k * (0.3193815 + k * (-0.3565638 + k * (1.781478 + k * (-1.821256 + k * 1.330274))));
            return z > 0 ? 1 - p : p;
        }
        /// <summary>Mittelkorrektur dDb (dB im 7-dB-Raster/Klasse).</summary>
        private static double ApplyCorr(double R, double dDb)
        {
            if (double.IsNaN(R) || double.IsNaN(dDb) || Math.Abs(dDb) < 0.05) return R;
            // This shifts the percentage in z-space at 7 dB per standard deviation, so R 50 with
            // +7 dB gives about 84. R is clamped to 0.5–99.5 first so that 0 and 100 can still
            // move.
            double z = NormInv(Math.Max(0.5, Math.Min(99.5, R)) / 100) + dDb / 7.0;
            return 100.0 * NormCdf(z);
        }
        private double PredSnr(int ix, float[,] bas, double lat, double lon, double D)
        {
            double snr = ForecastSnr(ix, lat, lon);
            // A forecast value still gets the far-path multi-hop loss.
            if (!double.IsNaN(snr)) return snr - FarLossDb(D);
            double rel = RelAtFine(bas, lat, lon);
            if (double.IsNaN(rel)) return double.NaN;
            // This uses the same 7-dB scale centred on 6 dB: 50 % maps to 6 dB and 84 % to about
            // 13 dB.
            return 6 + 7 * NormInv(Math.Max(0.5, Math.Min(99.5, rel)) / 100);
        }
    }
}
