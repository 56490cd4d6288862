using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    public class EngineTests
    {
        static string Dir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
        const double La = 50.145833, Lo = 8.625;   // JO40hd, centre

        /// <summary>
        /// Each call rewrites the map ini, so the QTH never leaks between tests. NoDx is static and
        /// stays set afterwards.
        /// </summary>
        static MapForm Open(string loc = "JO40hd")
        {
            File.WriteAllLines(Path.Combine(Dir, "UtcClockMap.ini"), new[] { "Call=DL1ABC", "Locator=" + loc, "CallFromDx=0", "LocFromDx=0" });
            MapForm.NoDx = true;
            L.Init(Dir, "de");
            return new MapForm();
        }

        // the engine as EnsureEngine/EnsureMonthData leave it after a download from the data stand-in
        static string PlaceEngine(MapForm m)
        {
            // The stub tree mirrors the download paths, so the files placed here are the ones a
            // download would bring.
            string eng = (string)Priv.Get(m, "EngDir"), www = Path.Combine(Dir, "..", "stubs", "www");
            string rel = Path.Combine(www, "github.com/ITU-R-Study-Group-3/ITU-R-HF/releases/download/v14.3");
            string dat = Path.Combine(www, "raw.githubusercontent.com/ITU-R-Study-Group-3/ITU-R-HF/master/ITURHFProp/Data");
            Directory.CreateDirectory(Path.Combine(eng, "bin64")); Directory.CreateDirectory(Path.Combine(eng, "Data"));
            // The copies drop the _x64 suffix.
            foreach (string f in new[] { "ITURHFProp", "P533", "P372" })
                File.Copy(Path.Combine(rel, f + "_x64" + (f == "ITURHFProp" ? ".exe" : ".dll")), Path.Combine(eng, "bin64", f + (f == "ITURHFProp" ? ".exe" : ".dll")), true);
            foreach (string f in Directory.GetFiles(dat)) File.Copy(f, Path.Combine(eng, "Data", Path.GetFileName(f)), true);
            return eng;
        }

        /// <summary>
        /// Removes the p533 cache files and the p533 folder. Tests call it to start without cache
        /// and without engine.
        /// </summary>
        static void Clean()
        {
            string data = Path.Combine(Dir, "data");
            if (!Directory.Exists(data)) return;
            foreach (string f in Directory.GetFiles(data, "p533*")) File.Delete(f);
            if (Directory.Exists(Path.Combine(data, "p533"))) Directory.Delete(Path.Combine(data, "p533"), true);
        }

        /// <summary>
        /// Bands are band indices. In RunJobWritesInputAndReadsReport, bands 3 and 5 give "7.030
        /// 14.050" and "40/20 m".
        /// </summary>
        static object Job(bool lp, bool box, params int[] bands)
        {
            object j = Activator.CreateInstance(Priv.T("MapForm+PJob"), true);
            Priv.Set(j, "Lp", lp); Priv.Set(j, "Box", box); Priv.Set(j, "Bands", bands);
            return j;
        }

        // RunJob as EngineRun calls it (hour 24, month 12, SSN 77.5, box as EngineRun sets it for JO40)
        class Run
        {
            /// <summary>
            /// The outer index is the path: 0 is short and 1 is long, as the short and long path
            /// jobs below read them. There are 10 bands.
            /// </summary>
            public float[][][,] Glob = { new float[10][,], new float[10][,] }, GlobS = { new float[10][,], new float[10][,] };
            public float[][,] Box = new float[10][,]; public bool[,] Pub = new bool[2, 10];
            public List<KeyValuePair<int, float[,]>> Pend = new List<KeyValuePair<int, float[,]>>();
            public List<string> Errs = new List<string>(), Times = new List<string>(); public int Published;
            public string Work = Path.Combine(Path.GetTempPath(), "iw-eng-" + Guid.NewGuid().ToString("N"));
            public void Do(MapForm m, object job, int step)
            {
                Directory.CreateDirectory(Work);
                // The order must match RunJob's parameters. Published sits at index 23 and is read
                // back after the call.
                object[] a = { job, Work, 24, 12, 2025, La, Lo, 77.5, "KC2G", step, 5.0, 90.0, -65.0, 80.0,
                    Glob, GlobS, Box, Pub, Pend, new object(), (Action<bool, bool>)((c, f) => { }), Times, Errs, Published };
                Priv.Call(m, "RunJob", a);
                Published = (int)a[23];
            }
            public float[,] Grid(int key) { return Pend.Single(kv => kv.Key == key).Value; }
        }

        [Fact]
        public void EngineRunPublishesForecastCacheAndInfo()
        {
            // Requests go to an unused port, so they fail. DefaultWebProxy is process-wide and is
            // restored in finally.
            IWebProxy px = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:8596");   // GetEssn finds no server: SSN 50
            int month = DateTime.UtcNow.Month;
            try
            {
                Clean();
                using (MapForm m = Open())
                {
                    string log = Path.Combine((string)Priv.Get(m, "dataDir"), "p533-run.log");
                    PlaceEngine(m);
                    MapForm.AccStep = 15;
                    Priv.Set(m, "engineRunning", true); Priv.Set(m, "engT0", DateTime.UtcNow);   // as MaybeRun
                    Priv.Call(m, "EngineRun", 12, month, 2025, La, Lo, 5, false);
                    Assert.Contains("hour=12 ssn=50.0 raster=15+5", File.ReadAllText(log));
                    // 20/20 is the count of single runs, as the log's "raster=15+5" and the 20
                    // runs in the info text show.
                    Assert.Contains(" ok 20/20 [", File.ReadAllText(log));
                    Assert.False((bool)Priv.Get(m, "engineRunning"));
                    Assert.True((bool)Priv.Get(m, "firstPublished"));
                    Assert.True((long)Priv.Get(m, "firstMs") >= 0);
                    var rel = (float[][,])Priv.Get(m, "rel"); var relLp = (float[][,])Priv.Get(m, "relLp");
                    // 61 × 121 is a 3° grid: 180 / 3 + 1 rows and 360 / 3 + 1 columns.
                    for (int b = 0; b < 10; b++) { Assert.Equal(61 * 121, rel[b].Length); Assert.Equal(61 * 121, relLp[b].Length); }
                    string[] c = File.ReadAllLines(Path.Combine(Dir, "data", "p533lp-40m.txt"));
                    // One header line plus the 61 grid rows.
                    Assert.Equal(62, c.Length);
                    Assert.Matches("^month=" + month + " hour=12 ssn=50.0 src=Standardwert time=\\S+Z lat=50.1458 lon=8.6250 acc=15 snrr=6$", c[0]);
                    Assert.False(double.IsNaN((double)Priv.Call(m, "ForecastSnr", 5, 40.0, -74.0)));
                    Priv.Call(m, "UpdateInfo");
                    string info = string.Join("\n", (List<string>)Priv.Get(Priv.Get(m, "infoDoc"), "Plain"));
                    Assert.Contains("Modell (ITU-R P.533, stündlich)\nProgramm: ITURHFProp 14.3", info);
                    Assert.Contains("eSSN: 50 (Standardwert)\nStunde: 12 UTC", info);
                    Assert.Contains("Genauigkeit: Schnell (15°, Standard)\nEinzelläufe: 20 m", info);

                    // engine missing and not downloadable: logged, note shown, the old forecast stays
                    Directory.Delete((string)Priv.Get(m, "EngDir"), true);
                    Priv.Set(m, "engineRunning", true); Priv.Set(m, "firstPublished", false); Priv.Set(m, "engT0", DateTime.UtcNow);
                    Priv.Call(m, "EngineRun", 13, month, 2025, La, Lo, 5, false);
                    Assert.Matches(" hour=13 .* Fehler \\(.+\\)", File.ReadAllLines(log).Last());
                    Assert.False((bool)Priv.Get(m, "engineRunning"));
                    Assert.Contains("p533-run.log", (string)Priv.Get(m, "engineNote"));
                    // The failed run for hour 13 leaves hour 12's forecast in place.
                    Assert.Equal(12, Priv.Get(m, "propHour"));
                    Assert.Same(rel[5], ((float[][,])Priv.Get(m, "rel"))[5]);
                }
            }
            finally { WebRequest.DefaultWebProxy = px; Clean(); }
        }

        [Fact]
        public void RunForAQthThatMovedMeanwhileIsFollowedByARunForTheNewOne()
        {
            Clean();   // no engine: each run ends at once
            RenderTests.OnOwnUiThread(() =>
            {
                using (MapForm m = Open())
                {
                    // Reading Handle creates the window on this thread before the run starts.
                    var h = m.Handle;
                    DateTime t0 = DateTime.UtcNow;
                    Priv.Set(m, "engineRunning", true); Priv.Set(m, "engT0", t0);   // as MaybeRun
                    // 10° north of the stored QTH, so this run's QTH no longer matches.
                    Priv.Call(m, "EngineRun", 13, DateTime.UtcNow.Month, 2025, La + 10, Lo, 5, false);
                    // Pumps messages for at most 100 × 50 ms = 5 s. It stops once engT0 has
                    // changed and no run is active.
                    for (int i = 0; i < 100 && ((DateTime)Priv.Get(m, "engT0") == t0 || (bool)Priv.Get(m, "engineRunning")); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                    Assert.NotEqual(t0, (DateTime)Priv.Get(m, "engT0"));
                }
            });
        }

        [Fact]
        public void RunJobWritesInputAndReadsReport()
        {
            Clean();
            using (MapForm m = Open())
            {
                var r = new Run();
                r.Do(m, Job(true, false, 3, 5), 15);          // engine not there yet
                Assert.StartsWith("40/20 m LP 15°: ", Assert.Single(r.Errs));
                Assert.Empty(r.Pend);
                string[] inp = File.ReadAllLines(Path.Combine(r.Work, "l3.in"));
                foreach (string k in new[] { "Path.L_tx.lat 50.146", "Path.L_tx.lng 8.625", "TXGOS 0", "RXGOS 0", "Path.year 2025", "Path.month 12",
                    "Path.hour 24", "Path.SSN 77.5", "Path.frequency 7.030 14.050", "Path.txpower -10", "Path.BW 500", "Path.SNRr 6",
                    "Path.ManMadeNoise \"RESIDENTIAL\"", "Path.SorL \"LONGPATH\"", "RptFileFormat \"RPT_RXLOCATION | RPT_SNR | RPT_BCR\"",
                    "LL.lat -90", "LL.lng -180", "UR.lat 90", "UR.lng 180", "latinc 15", "lnginc 15" })
                    Assert.Contains(k, inp);
                Assert.Contains("DataFilePath \"" + Path.Combine((string)Priv.Get(m, "EngDir"), "Data") + Path.DirectorySeparatorChar + "\"", inp);

                PlaceEngine(m);
                r.Errs.Clear();
                r.Do(m, Job(true, false, 3, 5), 15);
                Assert.Empty(r.Errs);
                int n = 0;
                // Only rows for month 12 and hour 24 are read. The fields after those two are
                // frequency, latitude, longitude and the two values compared below.
                foreach (string ln in File.ReadLines(Path.Combine(r.Work, "l3.out")).Where(l => l.StartsWith("12, 24,")))
                {
                    double[] v = ln.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    // A 15° grid starting at 90°N and 180°W: for example, 60°N, 30°W gives row 2,
                    // column 10.
                    int b = v[2] == 7.03 ? 3 : 5, row = (int)((90 - v[3]) / 15), col = (int)((v[4] + 180) / 15);
                    Assert.Equal(v[5], r.GlobS[1][b][row, col], 2);
                    Assert.Equal(v[6], r.Glob[1][b][row, col], 2);
                    n++;
                }
                // 2 frequencies × 13 latitudes (−90..90) × 25 longitudes (−180..180).
                Assert.Equal(2 * 13 * 25, n);
                Assert.Equal(2, r.Published);
                // Long path keys are band + 11 and long path SNR keys are band + 33. Band 5 gives
                // 16 and 38, band 3 gives 14 and 36.
                Assert.Equal(new[] { 14, 16, 36, 38 }, r.Pend.Select(kv => kv.Key).OrderBy(k => k));
                Directory.Delete(r.Work, true);
            }
            Clean();
        }

        [Fact]
        public void GridsAreInterpolatedTo3DegreesWithTheBoxOnTop()
        {
            Clean();
            using (MapForm m = Open())
            {
                PlaceEngine(m);
                var r = new Run();
                r.Do(m, Job(false, false, 5), 15);
                Assert.Empty(r.Pend);                        // short path waits for its 5° box
                r.Do(m, Job(false, true, 5), 15);
                r.Do(m, Job(true, false, 5), 15);
                Assert.Empty(r.Errs);
                float[,] sp = r.Grid(5), lp = r.Grid(16), lpS = r.Grid(38);
                // on a 15° node the spline gives the engine's value; 3° row/col = 5 x 15° row/col
                for (int i = 0; i < 13; i++)
                    for (int k = 0; k < 24; k++)
                    {
                        // The long path reliability is clamped to 0..100.
                        Assert.Equal(Math.Max(0, Math.Min(100, r.Glob[1][5][i, k])), lp[5 * i, 5 * k], 3);
                        Assert.Equal(r.GlobS[1][5][i, k], lpS[5 * i, 5 * k], 3);
                    }
                foreach (float v in lp) Assert.InRange(v, 0f, 100f);
                // inside the box (5..90°N, 65°W..80°E) the box's value, outside the world grid's
                Assert.Equal(r.Box[5][(90 - 45) / 5, (15 + 65) / 5], sp[(90 - 45) / 3, (15 + 180) / 3], 3);
                Assert.Equal(0.8 * r.Box[5][1, 1] + 0.2 * r.Box[5][2, 1], sp[(90 - 84) / 3, (-60 + 180) / 3], 3);   // 84°N 60°W: 1.2 rows, 1 col
                // 60°S 150°W lies outside the box, so the short path world grid applies: 15° row
                // 10, column 2.
                Assert.Equal(r.Glob[0][5][(90 + 60) / 15, (-150 + 180) / 15], sp[(90 + 60) / 3, (-150 + 180) / 3], 3);
                Directory.Delete(r.Work, true);
            }
            Clean();
        }

        [Fact]
        public void CacheFilesRoundTripThroughLoadPropCache()
        {
            Clean();
            var t = new DateTime(2025, 3, 1, 10, 30, 0, DateTimeKind.Utc);
            float[,] g = new float[61, 121], gl = new float[61, 121];
            // g runs from 0 to 99.9 and gl mirrors it, so the two files cannot be mixed up
            // unnoticed.
            for (int r = 0; r < 61; r++) for (int c = 0; c < 121; c++) { g[r, c] = (r * 7 + c * 3) % 1000 / 10f; gl[r, c] = 100 - g[r, c]; }
            using (MapForm m = Open())
            {
                foreach (var kv in new Dictionary<string, object> { { "runHour", 24 }, { "runMonth", 3 }, { "runSsn", 88.4 }, { "runSrc", "hamqsl SSN" },
                    { "runAcc", 10 }, { "runLat", La }, { "runLon", Lo }, { "runTime", t }, { "engineRunning", true }, { "engT0", t } })
                    Priv.Set(m, kv.Key, kv.Value);
                var pend = new List<KeyValuePair<int, float[,]>> { new KeyValuePair<int, float[,]>(5, g), new KeyValuePair<int, float[,]>(16, gl) };
                Priv.Call(m, "PublishPending", pend, new object(), 0L, true, true);
                Assert.False((bool)Priv.Get(m, "engineRunning"));
            }
            using (MapForm m = Open())
            {
                Priv.Set(m, "propSnr6", false);
                Priv.Call(m, "LoadPropCache");
                float[,] a = ((float[][,])Priv.Get(m, "rel"))[5], b = ((float[][,])Priv.Get(m, "relLp"))[5];
                for (int r = 0; r < 61; r++) for (int c = 0; c < 121; c++) { Assert.Equal(g[r, c], a[r, c], 3); Assert.Equal(gl[r, c], b[r, c], 3); }
                Assert.Equal(24, Priv.Get(m, "propHour")); Assert.Equal(3, Priv.Get(m, "propMonth")); Assert.Equal(10, Priv.Get(m, "propAcc"));
                // The space in "hamqsl SSN" comes back as an underscore. The cache header is a
                // line of blank-separated key=value fields.
                Assert.Equal(88.4, (double)Priv.Get(m, "propSsn"), 6); Assert.Equal("hamqsl_SSN", Priv.Get(m, "propSsnSrc"));
                Assert.Equal(t, Priv.Get(m, "propTime"));
                Assert.False((bool)Priv.Get(m, "propSnr6"));   // LoadPropCache only ever clears it
            }
            using (MapForm m = Open("JO31le"))                   // another QTH: the files don't fit
            {
                Priv.Call(m, "LoadPropCache");
                Assert.Null(((float[][,])Priv.Get(m, "rel"))[5]);
            }
            Clean();
        }

        [Fact]
        public void ForecastSnrScalesToStationAndLearnsFromOwnSpots()
        {
            using (MapForm m = Open())
            {
                var snrG = (float[][,])Priv.Get(m, "snrG");
                Assert.True(double.IsNaN((double)Priv.Call(m, "ForecastSnr", 5, 40.0, 10.0)));
                Priv.Call(m, "SnrLearn", 5, "W1AW-#", DateTime.UtcNow, 40.0, 10.0, 30);   // no forecast: nothing learnt
                Assert.Equal(0.0, ((double[])Priv.Get(m, "snrN"))[5]);
                snrG[5] = new float[61, 121]; snrG[16] = new float[61, 121];
                // Band 16 is 2 only on row 16, which is 42°N (90 − 16 × 3), and 0 elsewhere. So
                // 40.5°N, halfway to row 17 at 39°N, gives 1.0.
                for (int r = 0; r < 61; r++) for (int c = 0; c < 121; c++) { snrG[5][r, c] = 10; snrG[16][r, c] = r == 16 ? 2 : 0; }
                Assert.Equal(10.0, (double)Priv.Call(m, "ForecastSnr", 5, 40.0, 10.0), 6);        // 100 W, 0 dBi
                Assert.Equal(1.0, (double)Priv.Call(m, "ForecastSnr", 16, 40.5, 10.0), 6);        // halfway to the 42° row
                Priv.Set(m, "ownPower", 1500.0); Priv.Set(m, "ownGainDbi", 5.0);
                // 1500 W is 15 × 100 W, +11.76 dB, plus 5 dBi: about 26.76.
                double sta = 10 + 10 * Math.Log10(15) + 5;
                Assert.Equal(sta, (double)Priv.Call(m, "ForecastSnr", 5, 40.0, 10.0), 6);
                Assert.True(double.IsNaN((double)Priv.Call(m, "ForecastSnr", 10, 40.0, 10.0)));     // 6 m: no P.533 run
                DateTime t = DateTime.UtcNow;
                // The reports are round(sta + 9) = 36 from four distinct stations. Learning needs
                // five.
                for (int i = 0; i < 4; i++) Priv.Call(m, "SnrLearn", 5, "SK" + i, t, 40.0, 10.0, (int)Math.Round(sta + 3 + 6));
                Priv.Call(m, "SnrLearn", 5, "SK0", t, 40.0, 10.0, 0);                              // seen already
                Assert.Equal(4.0, ((double[])Priv.Get(m, "snrN"))[5]);
                Assert.Equal(sta, (double)Priv.Call(m, "ForecastSnr", 5, 40.0, 10.0), 6);          // learnt from 5 spots on
                Priv.Call(m, "SnrLearn", 5, "SK4", t, 40.0, 10.0, (int)Math.Round(sta + 3 + 6));
                // The offset is report − 3 − forecast: 36 − 3 − 26.76 = 6.24.
                double off = Math.Round(sta + 9) - 3 - sta;
                Assert.Equal(sta + off, (double)Priv.Call(m, "ForecastSnr", 5, 40.0, 10.0), 6);
                // The long path base of 2 gets the same station gain (sta − 10) and the offset
                // learnt on band 5.
                Assert.Equal(2 + sta - 10 + off, (double)Priv.Call(m, "ForecastSnr", 16, 42.0, 10.0), 6);   // long path too
            }
        }
    }
}
