using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // ITU-R P.533 (ITURHFProp): Läufe, Veröffentlichung, SNR-Vorhersage
        string EngDir { get { return Path.Combine(dataDir, "p533"); } }

        // Kenndaten des laufenden Laufs; PublishPending übernimmt sie mit den Rastern
        int runHour, runMonth, runAcc; double runSsn, runLat, runLon; string runSrc, runRuns; DateTime runTime;

        // Ein Lauf von ITURHFProp: Eingabedatei schreiben, Programm starten, Bericht lesen; fertige Bänder in pend
        void RunJob(PJob j, string work, int hour, int month, int year, double la, double lo, double ssn, string src, int step,
            double bLa0, double bLa1, double bLo0, double bLo1, float[][][,] glob, float[][][,] globS, float[][,] box, bool[,] pub,
            List<KeyValuePair<int, float[,]>> pend, object plock, Action<bool, bool> flush, List<string> runTimes, List<string> errs, ref int published)
        {
            var ci = CultureInfo.InvariantCulture;
            Func<double, string> F = v => v.ToString("0.###", ci);
            Stopwatch sw = Stopwatch.StartNew();
            // Empfangsgebiet: Weltraster im gewählten Schritt oder das 5-°-Feld um den Standort
            double inc = j.Box ? 5 : step, top = j.Box ? bLa1 : 90, bot = j.Box ? bLa0 : -90, left = j.Box ? bLo0 : -180, right = j.Box ? bLo1 : 180;
            // Both edges are included. With a 3° step the world grid has 61 rows and 121 columns.
            int rows = (int)Math.Round((top - bot) / inc) + 1, cols = (int)Math.Round((right - left) / inc) + 1;
            string name = string.Join("/", Array.ConvertAll(j.Bands, b => BandNames[b])) + " m " + (j.Box ? L.T("5°-Feld") : (j.Lp ? "LP " : "SP ") + step + "°");
            try
            {
                // The file names use only the kind and the first band, so two concurrent jobs of
                // the same kind need different first bands.
                string id = (j.Box ? "b" : j.Lp ? "l" : "s") + j.Bands[0], inp = Path.Combine(work, id + ".in"), outp = Path.Combine(work, id + ".out");
                File.WriteAllLines(inp, new[] {
                    "PathName \"IonoWatch\"", "PathTXName \"QTH\"", "Path.L_tx.lat " + F(la), "Path.L_tx.lng " + F(lo),
                    "TXAntFilePath \"ISOTROPIC\"", "TXGOS 0", "PathRXName \"Area\"", "RXAntFilePath \"ISOTROPIC\"", "RXGOS 0",
                    "AntennaOrientation \"TX2RX\"", "Path.year " + year, "Path.month " + month, "Path.hour " + hour, "Path.SSN " + F(ssn),
                    "Path.frequency " + string.Join(" ", Array.ConvertAll(j.Bands, b => BandMHz[b].ToString("0.000", ci))),
                    "Path.txpower -10", "Path.BW 500", "Path.SNRr 6", "Path.SNRXXp 90", "Path.ManMadeNoise \"RESIDENTIAL\"",
                    "Path.Modulation \"ANALOG\"", "Path.SorL \"" + (j.Lp ? "LONGPATH" : "SHORTPATH") + "\"",
                    "RptFileFormat \"RPT_RXLOCATION | RPT_SNR | RPT_BCR\"",
                    "LL.lat " + F(bot), "LL.lng " + F(left), "LR.lat " + F(bot), "LR.lng " + F(right),
                    "UL.lat " + F(top), "UL.lng " + F(left), "UR.lat " + F(top), "UR.lng " + F(right),
                    "latinc " + F(inc), "lnginc " + F(inc), "DataFilePath \"" + Path.Combine(EngDir, "Data") + Path.DirectorySeparatorChar + "\"" });
                string bin = Path.Combine(EngDir, "bin64");
                using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(bin, "ITURHFProp.exe"), "-s \"" + inp + "\" \"" + outp + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = bin }))
                {
                    try { p.PriorityClass = ProcessPriorityClass.Idle; } catch { }
                    EcoQoS(p);
                    p.WaitForExit();
                    // A nonzero exit code or missing report throws. The catch below files it under
                    // errs.
                    if (p.ExitCode != 0 || !File.Exists(outp)) throw new Exception("ITURHFProp exit code " + p.ExitCode);
                }
                // Bericht: «MM, HH, freq, rx lat, rx lng, SNR, BCR» je Frequenz und Empfangspunkt
                var bcr = new float[j.Bands.Length][,]; var snr = new float[j.Bands.Length][,];
                for (int k = 0; k < j.Bands.Length; k++)
                {
                    bcr[k] = new float[rows, cols]; snr[k] = new float[rows, cols];
                    for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) bcr[k][r, c] = snr[k][r, c] = float.NaN;
                }
                foreach (string ln in File.ReadLines(outp))
                {
                    string[] f = ln.Split(',');
                    // Only lines whose first field is two digits are data. Headers and other lines
                    // are skipped.
                    if (f.Length < 7 || !Regex.IsMatch(f[0], @"^\s*\d\d$")) continue;
                    double fq = double.Parse(f[2], ci);
                    // The frequency is matched within 10 kHz. Unknown frequencies and points
                    // outside the grid are dropped, and their cells stay NaN.
                    int k = Array.FindIndex(j.Bands, b => Math.Abs(BandMHz[b] - fq) < 0.01);
                    int r = (int)Math.Round((top - double.Parse(f[3], ci)) / inc), c = (int)Math.Round((double.Parse(f[4], ci) - left) / inc);
                    if (k < 0 || r < 0 || r >= rows || c < 0 || c >= cols) continue;
                    snr[k][r, c] = float.Parse(f[5], ci); bcr[k][r, c] = float.Parse(f[6], ci);
                }
                lock (plock)
                {
                    // Each finished job overwrites this run data, so the last job to finish wins.
                    runHour = hour; runMonth = month; runSsn = ssn; runSrc = src; runAcc = step; runLat = la; runLon = lo;
                    for (int k = 0; k < j.Bands.Length; k++)
                        if (j.Box) box[j.Bands[k]] = bcr[k]; else { glob[j.Lp ? 1 : 0][j.Bands[k]] = bcr[k]; globS[j.Lp ? 1 : 0][j.Bands[k]] = snr[k]; }
                    // Band fertig (kurzer Weg bei grobem Raster erst mit dem 5-°-Feld): aufs 3-°-Raster legen
                    foreach (int b in j.Bands)
                        for (int l = 0; l < 2; l++)
                        {
                            // At a step coarser than 5°, the short path waits for the 5° field,
                            // which then replaces values inside the box around the station.
                            bool withBox = l == 0 && step > 5;
                            if (pub[l, b] || glob[l][b] == null || (withBox && box[b] == null)) continue;
                            float[,] g = new float[GRows, GCols], s = new float[GRows, GCols];
                            for (int r = 0; r < GRows; r++)
                                for (int c = 0; c < GCols; c++)
                                {
                                    double lat = 90 - 3 * r, lon = -180 + 3 * c;
                                    double v = withBox && lat >= bLa0 && lat <= bLa1 && lon >= bLo0 && lon <= bLo1
                                        ? BilAt(box[b], bLa1, bLo0, lat, lon) : CubicAt(glob[l][b], step, lat, lon);
                                    // BCR is limited to 0..100. SNR is taken unlimited.
                                    g[r, c] = (float)Math.Max(0, Math.Min(100, v));
                                    s[r, c] = (float)CubicAt(globS[l][b], step, lat, lon);
                                }
                            pub[l, b] = true;
                            published++;
                            // Keys are band + 11 for long path. SNR grids add 22. PublishPending
                            // decodes them the same way.
                            pend.Add(new KeyValuePair<int, float[,]>(b + 11 * l, g));
                            pend.Add(new KeyValuePair<int, float[,]>(b + 11 * l + 22, s));   // SNR-Raster hinter den 22 Seiten
                        }
                    runTimes.Add(name + " " + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0", ci) + " s");
                    runRuns = string.Join("; ", runTimes.ToArray());
                }
            }
            catch (Exception e) { lock (plock) errs.Add(name + ": " + e.Message); }
        }

        // Jobs der Reihe nach auf bis zu procs Threads niedriger Priorität
        void RunJobs(List<PJob> list, int procs, Action<PJob> runJob, Action<PJob> after)
        {
            // Starting at −1, the first Increment returns 0. Each index is handed out exactly
            // once.
            int next = -1;
            var ts = new List<Thread>();
            for (int w = 0; w < Math.Min(procs, list.Count); w++)
            {
                Thread t = new Thread(() => { DedicatedThread(); int i;
                    // CalcAbort only stops new jobs from starting. A running job finishes.
                    while (!CalcAbort && (i = Interlocked.Increment(ref next)) < list.Count) { runJob(list[i]); after(list[i]); } })
                    { IsBackground = true, Priority = ThreadPriority.Lowest };
                ts.Add(t); t.Start();
            }
            foreach (Thread t in ts) t.Join();
        }

        // nach einem Job: fertige Bänder veröffentlichen; Stand der Prognose = Beginn der Läufe
        void AfterJob(PJob j, DateTime now, Action<bool, bool> flush)
        {
            runTime = now;
            flush(j.Prio, false);
        }

        // fertige Raster übernehmen, Cache-Dateien schreiben, Karte neu zeichnen (sofort bei changed/final, sonst höchstens alle 10 s)
        void PublishPending(List<KeyValuePair<int, float[,]>> pend, object plock, ref long lastDc, bool changed, bool final)
        {
            var ci = CultureInfo.InvariantCulture;
            lock (plock)
            {
                bool any = pend.Count > 0;
                if (any)
                {
                    propHour = runHour; propMonth = runMonth; propSsn = runSsn; propSsnSrc = runSrc; propAcc = runAcc; propTime = runTime; propSnr6 = true;
                    if (!firstPublished) { firstMs = (long)(DateTime.UtcNow - engT0).TotalMilliseconds; firstPublished = true; }
                }
                foreach (var kv in pend)
                {
                    int i = kv.Key, b = i % 11;
                    // SNR grids are only stored and are not written to a file.
                    if (i >= 22) { snrG[i - 22] = kv.Value; continue; }
                    if (i >= 11) relLp[b] = kv.Value; else rel[b] = kv.Value;
                    try
                    {
                        var sb = new StringBuilder("month=" + propMonth + " hour=" + propHour + " ssn=" + propSsn.ToString("0.0", ci) + " src=" + propSsnSrc.Replace(' ', '_')
                            + " time=" + propTime.ToString("o", ci) + " lat=" + runLat.ToString("0.0000", ci) + " lon=" + runLon.ToString("0.0000", ci) + " acc=" + propAcc + " snrr=6\r\n");
                        for (int r = 0; r < GRows; r++)
                        {
                            for (int c = 0; c < GCols; c++) sb.Append(c > 0 ? "," : "").Append(kv.Value[r, c].ToString("0.0", ci));
                            sb.Append("\r\n");
                        }
                        File.WriteAllText(Path.Combine(dataDir, (i >= 11 ? "p533lp-" : "p533-") + BandNames[b] + "m.txt"), sb.ToString());
                    }
                    catch { }
                }
                pend.Clear();
                engineRuns = runRuns ?? "";
                if (final)
                {
                    engineMs = (long)(DateTime.UtcNow - engT0).TotalMilliseconds;
                    if (!firstPublished) engineNote = L.T("ITU-R P.533 nicht berechnet (Details in p533-run.log)");
                    engineRunning = false;
                }
                // With nothing new and no final call, no redraw is triggered.
                if (!any && !final) return;
                long t = Environment.TickCount;
                // Outside changed or final calls, redraws happen at most every 10 s.
                if (!changed && !final && t - lastDc < 10000) return;
                lastDc = t;
            }
            try { BeginInvoke(new MethodInvoker(DataChanged)); } catch { }   // Fenster zu oder ohne Handle
        }

        // P.533-SNR (CW 500 Hz) am Ort für Band und Weg der Seite idx, auf die eigene Station umgerechnet
        // und um den aus eigenen RBN-Spots gelernten Versatz korrigiert; NaN ohne Vorhersage
        double ForecastSnr(int idx, double lat, double lon)
        {
            float[,] g = snrG[idx];
            if (g == null) return double.NaN;
            int b = idx % 11;
            // Page indices 11..21 map to the same band's offset. The offset is applied only after
            // 5 learned spots.
            return RelAt(g, lat, lon) + StaDb + (snrN[b] >= 5 ? snrOff[b] : 0);
        }

        // eigener RBN-Spot (kurzer Weg): gleitendes Mittel der Abweichung Spot (−3 dB auf CW 500 Hz) gegen Vorhersage
        void SnrLearn(int bnd, string sk, DateTime t, double lat, double lon, int snr)
        {
            if (bnd < 0 || bnd > 10 || snrG[bnd] == null) return;
            lock (snrSeen)
            {
                // Each band, station and time is counted once. Above 50000 entries the set is
                // cleared, so older spots could be counted again.
                if (!snrSeen.Add(bnd + "|" + sk + "|" + t.Ticks)) return;
                if (snrSeen.Count > 50000) snrSeen.Clear();
                double diff = Math.Max(-20.0, Math.Min(20.0, snr - 3 - (RelAt(snrG[bnd], lat, lon) + StaDb)));
                // Plain mean for the first 50 spots, then a moving average with factor 1/50.
                // Example: the first spot sets the offset to its difference, and the second halves
                // the gap.
                snrOff[bnd] += (diff - snrOff[bnd]) / Math.Min(50.0, snrN[bnd] + 1.0);
                snrN[bnd] += 1.0;
            }
        }
    }
}
