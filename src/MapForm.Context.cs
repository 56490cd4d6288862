using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Web;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        FCtx BuildCtx(int bnd, bool lp, bool hold, int hmode)
        {
            // Statistics slot: 0..10 for short path, 11..21 for long path.
            int k = bnd + (lp ? 11 : 0);
            var b = new FCtx
            {
                Bnd = bnd, Lp = lp, F = BandMHz[bnd], La1 = qLat * D2R, Lo1 = qLon * D2R,
                Model = bnd == 10 ? null : (lp ? relLp[bnd] : rel[bnd]),
                Now = DateTime.UtcNow
            };
            double decl, ssLon;
            SubSolar(b.Now, out decl, out ssLon);
            b.SinDecl = Math.Sin(decl); b.CosDecl = Math.Cos(decl); b.SsLon = ssLon;
            // Stale Kp or Bz become NaN.
            double kp = KpFresh ? live.Kp : double.NaN;
            double bz = BzFresh ? live.Bz : double.NaN;
            b.Flare = XFresh && live.FlareActive; b.FlareStart = live.FlareStart;
            b.DrapOn = DrapFresh && live.DrapDisturbed && live.DrapMax >= b.F;
            b.AurOn = AurFresh && live.Aurora != null;
            // Unknown Kp gives 0.8; otherwise the value runs 0.5..1 via Smooth between Kp 2 and 6.
            b.AurStorm = double.IsNaN(kp) ? 0.8 : 0.5 + 0.5 * Smooth(2, 6, kp);
            // 0.5+0.5·(14/F)², clamped to 0.6..2. For example, 7 MHz gives 2.5, clamped to 2.0,
            // and 28 MHz gives 0.625.
            b.AurFreq = Math.Max(0.6, Math.Min(2.0, 0.5 + 0.5 * (14.0 / b.F) * (14.0 / b.F)));
            // A storm is Kp ≥5, or Bz ≤ −10 with Kp ≥4. It is global only from 14 MHz up.
            b.Storm = kp >= 5 || (bz <= -10 && kp >= 4);
            b.StormGlobal = b.Storm && b.F >= 14;

            var relBand = rel[bnd];
            var wsprSpots = new List<WsprSpot>();
            if (WsprFresh)
                foreach (var sp in live.Wspr)
                    if (sp.Band == bnd)
                    {
                        // On long path, spots are kept only where both grids exist, the short-path
                        // value is below 5 and the long-path value exceeds it by more than 10. Own
                        // outgoing spots with OwnFix are exempt from this rule.
                        if (lp && (!OwnFix || !string.Equals(sp.Near, OwnCall, StringComparison.OrdinalIgnoreCase) || sp.Incoming))
                            if (relBand == null || b.Model == null || !(RelAt(relBand, sp.Lat, sp.Lon) < 5) || !(RelAt(b.Model, sp.Lat, sp.Lon) > RelAt(relBand, sp.Lat, sp.Lon) + 10)) continue;
                        wsprSpots.Add(sp);
                        // Power is normalised to 50 dBm, e.g. a 37 dBm spot gains 13 dB.
                        var wev = new Ev { Lat = sp.Lat, Lon = sp.Lon, Raw = sp.Snr, Cw = sp.Snr + (50 - sp.PowerDbm) + 7 - 6,
                                           T = sp.T, Who = sp.Call + "–" + sp.Near, Sta = sp.Call, Recent = (b.Now - sp.T).TotalMinutes <= 10, Src = 1 };
                        // Own outgoing spots become own events with the own antenna gain toward
                        // the receiver removed. On hold builds, one in five 5° bins (picked by
                        // hash) goes to Held: any age in mode 1, otherwise only spots up to 8 min
                        // old. Mode 2 also drops the remaining spots up to 8 min old.
                        if (string.Equals(sp.Near, OwnCall, StringComparison.OrdinalIgnoreCase) && !sp.Incoming)
                        {
                            if (OwnFix && !OwnPath(bnd, lp, sp.Lat, sp.Lon)) continue;
                            var o = new Ev { Lat = sp.Lat, Lon = sp.Lon, Raw = sp.Snr, Cw = sp.Snr + (50 - sp.PowerDbm) + 7 - OwnGain(Bearing(sp.Lat, sp.Lon), bnd),
                                             T = sp.T, Who = "WSPR " + sp.Call, Sta = "WSPR " + sp.Call, Recent = wev.Recent, Src = 1, Own = true };
                            b.Own.Add(o); b.OwnList.Add(o);
                        }
                        else if (hold && (Fnv("bin" + Ft8Feed.Bin5(sp.Lat, sp.Lon)) % 5 == 0 && (hmode == 1 || (b.Now - sp.T).TotalMinutes <= 8))) b.Held.Add(wev);
                        else if (hold && hmode == 2 && (b.Now - sp.T).TotalMinutes <= 8) continue;
                        else b.Wspr.Add(wev);
                    }
            var ft8Snap = ft8 != null ? ft8.Snapshot() : new List<Ft8Pair>();
            double off = 17;
            string offNote = L.T("Ersatzwert +17 dB (WSPR-Vergleich 10.10.: 17–20 dB) −2 dB Antenne");
            {
                var h = new Dictionary<int, List<double>>();
                var wct = new Dictionary<int, List<double>>();
                foreach (var p in ft8Snap)
                    if (p.Band == bnd)
                    {
                        // The key is lat index ×100 + lon index on 5° cells. For example, 52 N, 13
                        // E gives 28·100 + 38 = 2838.
                        int k2 = ((int)Math.Floor((p.Lat + 90) / 5) * 100) + (int)Math.Floor((p.Lon + 180) / 5);
                        List<double> lst; if (!h.TryGetValue(k2, out lst)) h[k2] = lst = new List<double>();
                        lst.Add(p.MedianSnr);
                    }
                foreach (var sp in wsprSpots)
                {
                    int k2 = ((int)Math.Floor((sp.Lat + 90) / 5) * 100) + (int)Math.Floor((sp.Lon + 180) / 5);
                    List<double> lst; if (!wct.TryGetValue(k2, out lst)) wct[k2] = lst = new List<double>();
                    lst.Add(sp.Snr100);
                }
                var deltas = new List<double>();
                // A cell counts only with at least 3 values from each source. Copies are passed
                // because TrimmedMedian sorts.
                foreach (var kv in h)
                    if (kv.Value.Count >= 3 && wct.ContainsKey(kv.Key) && wct[kv.Key].Count >= 3)
                        deltas.Add(TrimmedMedian(new List<double>(wct[kv.Key])) - TrimmedMedian(new List<double>(kv.Value)));
                if (deltas.Count >= 5)
                {
                    double cand = TrimmedMedian(new List<double>(deltas));
                    double spr = TrimmedMedian(deltas.Select(d => Math.Abs(d - cand)).ToList());
                    // Accepted only with a spread ≤4 dB and an offset of 0..25 dB; otherwise 17
                    // stays.
                    if (spr <= 4 && cand >= 0 && cand <= 25)
                    { off = cand; offNote = L.T("WSPR-kalibriert: ") + off.ToString("+0.0;-0.0", L.Ci) + L.T(" dB (") + deltas.Count + L.T(" Regionen, Streuung ") + spr.ToString("0.0", L.Ci) + L.T(" dB) −2 dB Antenne"); }
                    else offNote += L.T(" (WSPR-Kalibrierung inkonsistent: ") + deltas.Count + L.T(" Regionen, Abw. ") + cand.ToString("0.0", CultureInfo.InvariantCulture) + " ± " + spr.ToString("0.0", CultureInfo.InvariantCulture) + L.T(" dB)");
                }
                else offNote += L.T(" (zu wenige Vergleichsregionen: ") + deltas.Count + L.T(", min. 5)");
            }
            // The applied offset is 2 dB below the measured one.
            b.Ft8Off = off - 2;
            stOffsetVal[k] = off;
            int ft8Count = 0;
            foreach (var p in ft8Snap)
                if (p.Band == bnd)
                {
                    if (lp && (!OwnFix || !string.Equals(p.Near, OwnCall, StringComparison.OrdinalIgnoreCase) || p.Incoming)
                        && (relBand == null || b.Model == null || !(RelAt(relBand, p.Lat, p.Lon) < 5) || !(RelAt(b.Model, p.Lat, p.Lon) > RelAt(relBand, p.Lat, p.Lon) + 10))) continue;
                    if (Ft8Feed.Km(qLat, qLon, p.Lat, p.Lon) < 100) continue;    // nur weiter als die Bodenwelle je trägt
                    double med = p.RecentMedian(b.Now, out bool rec);
                    if (string.Equals(p.Near, OwnCall, StringComparison.OrdinalIgnoreCase) && !p.Incoming)
                    {
                        if (OwnFix && !OwnPath(bnd, lp, p.Lat, p.Lon)) continue;
                        // Own FT8 events use the own corrections instead of Ft8Off.
                        var o = new Ev { Lat = p.Lat, Lon = p.Lon, Raw = med, Cw = med + 7 + OwnCorr(p.Lat, p.Lon, bnd),
                                         T = p.T, Who = "FT8 " + p.Remote, Sta = "FT8 " + p.Remote, Recent = rec, Src = 0, Own = true };
                        b.Own.Add(o); b.OwnList.Add(o);
                    }
                    else
                    {
                        var f = new Ev { Lat = p.Lat, Lon = p.Lon, Raw = med, Cw = med + b.Ft8Off + 7, T = p.T,
                                         Who = p.Remote + "–" + p.Near, Sta = p.Remote, Recent = rec, Src = 0 };
                        if (hold && (Fnv("bin" + Ft8Feed.Bin5(p.Lat, p.Lon)) % 5 == 0 && (hmode == 1 || (b.Now - p.T).TotalMinutes <= 8))) { b.Held.Add(f); continue; }
                        if (hold && hmode == 2 && (b.Now - p.T).TotalMinutes <= 8) continue;
                        b.Ft8.Add(f); ft8Count++;
                    }
                }
            // RBN is used on short path, and on long path only with OwnFix.
            if (!lp || OwnFix)
            {
                if (rbn != null && rbn.Fresh)
                {
                    var snap = rbn.Snapshot();
                    var eigene = new List<Ev>();
                    var sta = new HashSet<string>();
                    // Learning happens only on live short-path builds.
                    if (!hold && !lp) AntLearn(bnd, snap);
                    // Empfänger-Breite je Einstrahler: Anzahl der Stationen, die genau diesen hören
                    var breite = new Dictionary<string, HashSet<string>>();
                    foreach (var r in snap)
                        if (r.Band == bnd && !string.Equals(r.Near, OwnCall, StringComparison.OrdinalIgnoreCase))
                        { HashSet<string> s2; if (!breite.TryGetValue(r.Remote, out s2)) breite[r.Remote] = s2 = new HashSet<string>(); s2.Add(r.Near); }
                    if (!hold && !lp && OwnCall.Length > 0)
                    {
                        // Negativ-Raster: eigene Station aktiv, aber Einstrahler, die im Netz breit gehört werden, hier nicht.
                        // Ausschluss: eigene Zeile, Einstrahler in 800 km Umkreis.
                        bool own = false;
                        var rTx = new HashSet<string>();
                        var allTx = new Dictionary<string, RbnPair>();
                        var heard = new Dictionary<string, HashSet<string>>();
                        foreach (var r in snap)
                        {
                            if (r.Band != bnd) continue;
                            if (string.Equals(r.Near, OwnCall, StringComparison.OrdinalIgnoreCase))
                            { if ((b.Now - r.T).TotalMinutes <= 15) { own = true; rTx.Add(r.Remote); } }
                            else if ((b.Now - r.T).TotalMinutes <= 10)
                            {
                                HashSet<string> s3; if (!heard.TryGetValue(r.Remote, out s3)) { heard[r.Remote] = s3 = new HashSet<string>(); allTx[r.Remote] = r; }
                                s3.Add(r.Near);
                            }
                        }
                        // Negative spots are transmitters heard by ≥3 others within 10 min, not
                        // heard here within 15 min, and over 800 km away. They are collected only
                        // when the own station was active within 15 min. Position comes from the
                        // first pair seen.
                        if (own) { b.NegSk = new List<double[]>(); foreach (var kv in heard) if (kv.Value.Count >= 3 && !rTx.Contains(kv.Key) && Ft8Feed.Km(qLat, qLon, allTx[kv.Key].Lat, allTx[kv.Key].Lon) > 800) b.NegSk.Add(new double[] { allTx[kv.Key].Lat, allTx[kv.Key].Lon }); }
                    }
                    foreach (var r in snap)
                    {
                        if (r.Band != bnd) continue;
                        double raw = r.Median15(b.Now);
                        if (double.IsNaN(raw)) continue;           // nichts in den letzten 15 Min
                        // Einzelmeldung: −3 dB, eigene Antenne ausgenommen.
                        if (r.Snrs.Count < 2 && !string.Equals(r.Near, OwnCall, StringComparison.OrdinalIgnoreCase)) raw -= 3.0;
                        bool skimZeile = rbn.SkimBias(r.Remote, out double skimAbzug);
                        if (skimZeile) raw -= skimAbzug;
                        // An own row without a known skimmer location is dropped.
                        if (string.Equals(r.Near, OwnCall, StringComparison.OrdinalIgnoreCase))
                        {
                            if (RbnFeed.SkLoc(r.Remote, out double lat, out double lon))
                            {
                                if (!hold && !lp && r.Snrs.Count > 0) SnrLearn(bnd, r.Remote, r.T, lat, lon, r.Snrs[r.Snrs.Count-1]);
                                if (OwnFix && !OwnPath(bnd, lp, lat, lon)) continue;
                                // Co counts the other receivers hearing this transmitter.
                                var e = new Ev { Lat = lat, Lon = lon, Raw = raw, Cw = raw - 3 + OwnCorr(lat, lon, bnd),
                                                 T = r.T, Who = "RBN " + r.Remote, Sta = "RBN " + r.Remote, Recent = (b.Now - r.T).TotalMinutes <= 10,
                                                 Src = 2, Own = true, Bk = skimZeile, Co = breite.ContainsKey(r.Remote) ? breite[r.Remote].Count : 0 };
                                b.Own.Add(e); b.OwnList.Add(e);
                            }
                            continue;
                        }
                        // Other RBN rows are not used on long path.
                        if (lp) continue;
                        eigene.Add(new Ev { Lat = r.Lat, Lon = r.Lon, Raw = raw, T = r.T,
                                            Who = r.Remote + "–" + r.Near, Sta = r.Remote, Recent = (b.Now - r.T).TotalMinutes <= 10, EuNa = r.EuNa, Src = 2 });
                        sta.Add(r.Remote);
                    }
                    var pro = new Dictionary<int, Dictionary<string, List<double>>>();       // RBN je Bin + Rufzeichen
                    var pft = new Dictionary<int, Dictionary<string, List<double>>>();       // FT8/WSPR je Bin + Rufzeichen
                    // Values are gathered per bin and station so each call later counts as one
                    // median.
                    Action<Dictionary<int, Dictionary<string, List<double>>>, Ev, double> add = (d, e, v) =>
                    {
                        int bin = Ft8Feed.Bin5(e.Lat, e.Lon);
                        Dictionary<string, List<double>> perSta;
                        if (!d.TryGetValue(bin, out perSta)) d[bin] = perSta = new Dictionary<string, List<double>>();
                        List<double> lst; if (!perSta.TryGetValue(e.Sta, out lst)) perSta[e.Sta] = lst = new List<double>(); lst.Add(v);
                    };
                    foreach (var e in eigene) add(pro, e, e.Raw);
                    // The FT8/WSPR side uses Cw, which already includes their offsets, so the
                    // delta maps RBN raw values onto that scale.
                    foreach (var idx in new[] { b.Ft8, b.Wspr })
                        foreach (var e in idx.All()) add(pft, e, e.Cw);
                    // Gemeinsame Bins mit Mindestzahl an Rufzeichen je Quelle
                    var deltas = new List<double>();
                    // A bin needs at least 2 RBN stations and 3 FT8/WSPR stations.
                    foreach (var kv in pro)
                        if (kv.Value.Count >= 2 && pft.ContainsKey(kv.Key) && pft[kv.Key].Count >= 3)
                        {
                            var a = new List<double>();
                            foreach (var lst in kv.Value.Values) a.Add(Median(lst));
                            var b2 = new List<double>();
                            foreach (var lst in pft[kv.Key].Values) b2.Add(Median(lst));
                            deltas.Add(TrimmedMedian(b2) - TrimmedMedian(a));
                        }
                    double cand = -8, spread = 0;
                    string candNote = L.T("Ersatzwert −8 dB (zu wenige Überlappungs-Regionen: ") + deltas.Count + L.T(", min. 4)");
                    if (deltas.Count >= 4)
                    {
                        double o = TrimmedMedian(new List<double>(deltas));
                        var spr = new List<double>();
                        foreach (var d in deltas) spr.Add(Math.Abs(d - o));
                        spread = TrimmedMedian(spr);
                        // Accepted with a spread ≤5 dB and an offset of −25..5 dB; otherwise −8
                        // stays.
                        if (spread <= 5 && o >= -25 && o <= 5) { cand = o; candNote = L.T("gemessen ") + o.ToString("+0.0;−0.0", L.Ci) + L.T(" dB (") + deltas.Count + L.T(" Regionen, Streuung ") + spread.ToString("0.0", L.Ci) + L.T(" dB)"); }
                        else candNote = L.T("Ersatzwert −8 dB (Messung uneinheitlich: ") + deltas.Count + L.T(" Regionen, ") + o.ToString("0.0", CultureInfo.InvariantCulture) + " ± " + spread.ToString("0.0", CultureInfo.InvariantCulture) + L.T(" dB)");
                    }
                    b.RbnOff = cand;
                    foreach (var e in eigene) { e.Cw = e.Raw + cand; b.Rbn.Add(e); }
                    if (!hold) { stRbnOff[k] = cand; stRbnNote[k] = candNote; stRbnSta[k] = sta.Count; stRbnPairs[k] = eigene.Count; }
                }
            }
            b.StaDb = StaDb;
            if (Math.Abs(b.StaDb) >= 0.1)
            {
                // Own events sit in both Own and OwnList, and the set makes sure StaDb is added
                // once per event.
                var adjusted = new HashSet<Ev>();
                foreach (var e in b.Ft8.All()) if (adjusted.Add(e)) e.Cw += b.StaDb;
                foreach (var e in b.Wspr.All()) if (adjusted.Add(e)) e.Cw += b.StaDb;
                foreach (var e in b.Rbn.All()) if (adjusted.Add(e)) e.Cw += b.StaDb;
                foreach (var e in b.Own.All()) if (adjusted.Add(e)) e.Cw += b.StaDb;
                foreach (var e in b.Held) if (adjusted.Add(e)) e.Cw += b.StaDb;
                foreach (var e in b.OwnList) if (adjusted.Add(e)) e.Cw += b.StaDb;
            }
            if (!lp && !hold && skim != null && rbn != null && rbn.CtyDb != null)
            {
                var gruppe = new Dictionary<string, List<SkimHeard>>();
                // Skimmer reports on this band within 30 min, grouped by call.
                foreach (var h in skim.Snapshot())
                    if (RbnFeed.BandOfKHz(h.KHz) == bnd && (b.Now - h.T).TotalMinutes <= 30)
                    { List<SkimHeard> lst2; if (!gruppe.TryGetValue(h.Call, out lst2)) gruppe[h.Call] = lst2 = new List<SkimHeard>(); lst2.Add(h); }
                foreach (var kv in gruppe)
                {
                    string kont = "";
                    // Calls without a country entry are skipped.
                    var sl = rbn.CtyDb.Find(kv.Key);
                    if (sl != null)
                    {
                        kont = sl.Cont;
                        double rlat, rlon;
                        // A skimmer location is used only within 6000 km of the country entry;
                        // without one, the country position is used.
                        if (RbnFeed.SkLoc(kv.Key, out rlat, out rlon))
                        { if (Ft8Feed.Km(rlat, rlon, sl.Lat, sl.Lon) > 6000) continue; }
                        else { rlat = sl.Lat; rlon = sl.Lon; }
                        if (Ft8Feed.Km(qLat, qLon, rlat, rlon) < 300) continue;   // Bodenwelle
                        var sns = new List<double>(); DateTime newest = DateTime.MinValue;
                        foreach (var h in kv.Value) { sns.Add(h.Snr); if (h.T > newest) newest = h.T; }
                        sns.Sort();
                        // The 75th percentile sits at index round(0.75·(n−1)), so n=5 gives index
                        // 3.
                        double p75 = sns[Math.Min(sns.Count - 1, (int)Math.Floor(0.75 * (sns.Count - 1) + 0.5))];   // 75-Perzentil
                        // StaDb is added here because the adjustment pass above ran before these
                        // events existed.
                        b.RevList.Add(new Ev { Lat = rlat, Lon = rlon, Raw = p75, Cw = p75 - 6 + b.StaDb, T = newest, Who = "RX " + kv.Key, Sta = "RX " + kv.Key + "|" + kont, Src = 3 });
                    }
                }
            }
            b.RW = rbnW[bnd];
            b.Act = lp ? null : live.Activity;
            if (!lp && ft8 != null && Ft8Fresh)
            {
                b.FtAct = ft8.Activity(bnd);
                b.NearRx = ft8.NearRx(bnd);
                if (hold)
                {
                    var drop = new List<int>();
                    // Cells with activity ≥30 whose hash picks one in five are held out.
                    foreach (var kv in b.FtAct)
                        if (kv.Value >= 30 && Fnv("bin" + kv.Key) % 5 == 0) drop.Add(kv.Key);
                    // The cell centre is recovered from lat index·100 + lon index on 5° cells.
                    foreach (var cell in drop) { b.FtAct.Remove(cell); b.HeldNeg.Add(new double[] { cell/100*5-87.5, cell%100*5-177.5 }); }
                }
            }
            // Hold builds return before the statistics so they do not overwrite them.
            if (hold) return b;
            stFt8Pairs[k] = ft8Count; stWsprPairs[k] = b.Wspr.N; stOffset[k] = offNote;
            return b;
        }
    }
}
