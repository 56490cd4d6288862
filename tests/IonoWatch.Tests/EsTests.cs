using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so the TestMode that
    /// NewMap sets is cleared after every test.
    /// </summary>
    public class EsTests : IDisposable
    {
        public void Dispose() { MapForm.TestMode = false; }   // the clock does not save in test mode
        static readonly Type MF = typeof(MapForm);
        /// <summary>
        /// Each band gets N × N = 49 spots, which the assertions count as N * N.
        /// </summary>
        const int N = 7;
        static string DataDir { get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data"); } }

        // 7 × 7 Stationen, Pfade von 1420–1660 km, Mittelpunkte um 45,7° N 14,6° O
        static void Fixture(params string[] bands)
        {
            var ls = new List<string> { "# band slat slon rlat rlon snr sender receiver agemin src" };
            // InvariantCulture keeps the decimal point a dot under a German culture. Spot (i, j)
            // runs from 50+0.4i N 8+0.4i E to 41−0.4j N 21−0.4j E, so its midpoint is
            // 45.5+0.2(i−j) N, 14.5+0.2(i−j) E; i = j = 0 gives 45.5 N 14.5 E.
            foreach (string b in bands)
                for (int i = 0; i < N; i++)
                    for (int j = 0; j < N; j++)
                        ls.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} 5 DA{5}{6} 9A{7}{6} 1 0",
                            b, 50 + 0.4 * i, 8 + 0.4 * i, 41 - 0.4 * j, 21 - 0.4 * j, i, b, j));
            // WriteAllLines throws when the folder is missing; each call replaces the previous
            // fixture.
            Directory.CreateDirectory(DataDir);
            File.WriteAllLines(Path.Combine(DataDir, "test-es.txt"), ls);
        }

        static MapForm NewMap(bool headless)
        {
            MapForm.TestMode = true; MapForm.NoDx = true;
            // The settings file is rewritten before every construction, so each test starts from
            // the same settings whatever an earlier test left.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "UtcClockMap.ini"),
                new[] { "LocFromDx=0", "Locator=JO40", "Es=1", "Azimuthal=0" });
            // The assertions match German texts such as "Wolke" and "F2-erklärbar", so the
            // language must be de.
            L.Init(Path.GetDirectoryName(Application.ExecutablePath), "de");
            return new MapForm(headless);
        }

        /// <summary>
        /// S calls a static member with a null instance, Es calls one on the given form; both reach
        /// members by name.
        /// </summary>
        static object S(string n, params object[] a) { return Priv.Call(MF, (object)null, n, a); }
        static object Es(MapForm f, string n, params object[] a) { return Priv.Call(MF, f, n, a); }

        [Fact]
        public void EsSwitchShowsHatchedCloudAtPathMidpoints() { RenderTests.OnOwnUiThread(HatchedCloud); }

        static void HatchedCloud()
        {
            Fixture("6m");
            using (MapForm f = NewMap(false))
            {
                // Reading Handle creates the window handle before the computation starts.
                IntPtr h = f.Handle;
                int v0 = (int)Priv.Get(f, "esVersion");
                Es(f, "EsComputeAsync");
                // Waits for esVersion to change, at most 200 × 25 ms = 5 s, pumping messages
                // meanwhile; if it never changes the loop just ends and the asserts below fail.
                for (int i = 0; i < 200 && (int)Priv.Get(f, "esVersion") == v0; i++) { Application.DoEvents(); Thread.Sleep(25); }
                // All 49 midpoints lie within 2.4° of each other, so they form a single cloud.
                Assert.Equal(1, (int)Priv.Get(f, "esPatches"));
                Assert.StartsWith("1 Wolke, " + N * N + "/" + N * N + " Spots", MapForm.EsNote);
                Assert.Contains(((List<KeyValuePair<string, int>>)Es(f, "StatusLines")), l => l.Key == "Es=1 Wolke");
                Assert.True((double)Es(f, "EsAt", Priv.Get(f, "esGrid"), 45.7, 14.6) >= 3);
                // 10 is the band index of the 6 m spots (10 m is 9 in the next test); −1 means no
                // cloud there.
                Assert.Equal(10, (int)Es(f, "EsBandAt", 45.7, 14.6));
                Assert.True((bool)Es(f, "EsFt8OnlyAt", 45.7, 14.6));
                Assert.Equal(-1, (int)Es(f, "EsBandAt", 20.0, -60.0));
                // Schraffur am Mittelpunkt, leer über dem Atlantik
                float[,] r = (float[,])Es(f, "RenderEsGrid", 900, 520, new double[] { 1, 0, 0 }, false, null, 1);
                var wr = (System.Drawing.Rectangle)Priv.Get(f, "wr");
                // Assumes the map spans 180° W to 180° E left to right and 90° N to 90° S top to
                // bottom: 196 = 16 + 180, 44 = 90 − 46.
                int px = wr.X + (int)(196.0 / 360 * wr.Width), py = wr.Y + (int)(44.0 / 180 * wr.Height);   // 46° N 16° O
                float mx = 0, mn = 1;
                // Within ±7 px the brightest nonzero pixel must reach 0.45 and a lighter nonzero
                // one must exist; a uniform fill fails mn < mx.
                for (int d = -7; d <= 7; d++) if (r[py, px + d] > 0) { mx = Math.Max(mx, r[py, px + d]); mn = Math.Min(mn, r[py, px + d]); }
                Assert.True(r[py, px] > 0 && mx >= 0.45f && mn < mx, "hatched: lines and a light tint between");   // im Winter nur wenige Pixel breit
                // A third of the way across is 60° W, just north of the equator row: open ocean,
                // far from the cloud.
                Assert.Equal(0f, r[wr.Y + wr.Height / 2 - 20, wr.X + wr.Width / 3]);
            }
        }

        [Fact]
        public void SpotsTheF2MufExplainsAreDropped()
        {
            Fixture("15m", "10m");
            using (MapForm f = NewMap(true))
            {
                float[,] eg; int[,] bg; int used, patches, spots; string log;
                // An object[] passed to a params parameter is handed over as the argument array
                // itself, so EsCompute's results are read back from a after each call.
                object[] a = { null, null, 0, 0, 0, null };
                Es(f, "EsCompute", a);                              // ohne MUF-Karte: nur 6 m
                Assert.Equal(0, (int)a[2]);
                // Without a MUF map all 2 × 49 = 98 spots on 15 m and 10 m count as
                // F2-explainable, leaving none used.
                Assert.Contains("F2-erklärbar " + 2 * N * N + " (keine MUF-Karte)", (string)a[5]);
                // Row r is latitude 90 − 2r and column c is longitude −180 + 2c; [22, 97] is
                // therefore 46° N 14° E.
                float[,] muf = new float[91, 180];
                for (int r = 0; r < 91; r++) for (int c = 0; c < 180; c++) muf[r, c] = 25f;
                Priv.Set(f, "muf", muf);                            // 1,3 × F2-MUF ≈ 23 MHz: 15 m erklärt, 10 m nicht
                Es(f, "EsCompute", a);
                eg = (float[,])a[0]; bg = (int[,])a[1]; used = (int)a[2]; patches = (int)a[3]; spots = (int)a[4]; log = (string)a[5];
                // Only the 49 ten-metre spots remain, and they form one patch.
                Assert.Equal(2 * N * N, spots); Assert.Equal(N * N, used); Assert.Equal(1, patches);
                Assert.Contains("F2-erklärbar " + N * N, log);
                Assert.Equal(9, bg[22, 97]);                        // 46° N 14° O: höchstes Band 10 m
                float fo = ((float[,])Priv.Get(f, "esFoNext"))[22, 97];
                Assert.InRange(fo, 5.2, 5.8);                       // 28 MHz / sec φ(1420–1510 km)
            }
        }

        [Fact]
        public void LookupsClampAtPolesAndWrapAtTheDateLine()
        {
            // [45, 179] is 0° N 178° E and [45, 0] is 180°, so they are neighbours across the date
            // line; rows 0 and 90 are the poles.
            float[,] g = new float[91, 180];
            g[45, 179] = 2; g[45, 0] = 4; g[0, 10] = 7; g[90, 10] = 9;
            Assert.Equal(3, (double)S("EsAt", g, 0.0, 179.0), 5);     // zwischen 178° O und 180°
            Assert.Equal(4, (double)S("EsAt", g, 0.0, 180.0), 5);
            Assert.Equal(4, (double)S("EsAt", g, 0.0, -180.0), 5);
            Assert.Equal(3, (double)S("EsAt", g, 0.0, -181.0), 5);
            Assert.Equal(7, (double)S("EsAt", g, 95.0, -160.0), 5);  // 90° N, jenseits geklemmt
            Assert.Equal(9, (double)S("EsAt", g, -90.0, -160.0), 5);
            using (MapForm f = NewMap(true))
            {
                int[,] b = new int[91, 180]; float[,] fo = new float[91, 180];
                // Band and foEs lookups take the nearest cell without interpolation: −89.5° gives
                // row 89.75 → 90, and 179.5° gives column 179.75 → 180, which wraps to 0.
                b[90, 0] = 10; b[45, 179] = 8; fo[0, 0] = 12;
                Priv.Set(f, "esBand", b); Priv.Set(f, "esFo", fo);
                Assert.Equal(10, (int)Es(f, "EsBandAt", -89.5, 179.5));   // nächste Zelle über die Datumsgrenze
                Assert.Equal(8, (int)Es(f, "EsBandAt", 0.5, 178.4));
                Assert.Equal(12.0, (double)Es(f, "EsFoAt", 90.0, -180.0));
                Assert.Equal(12.0, (double)Es(f, "EsFoAt", 89.2, 179.2));
                Assert.False((bool)Es(f, "EsFt8OnlyAt", 0.0, 0.0));
            }
        }

        [Fact]
        public void EsSecGrowsWithDistanceAndSeasonPeaksInLocalSummer()
        {
            Func<double, double> sec = km => (double)S("EsSec", km);
            // Zero distance means vertical incidence, so the factor is 1.
            Assert.Equal(1, sec(0), 6);
            Assert.InRange(sec(1000), 4.0, 4.3);
            Assert.InRange(sec(2000), 5.4, 5.7);                   // 10 MHz foEs trägt 6 m über 2000 km
            Assert.True(sec(500) < sec(1000) && sec(1500) < sec(2000) && sec(2000) < sec(2300));
            Assert.True(sec(1500) > (double)S("SecPhi", 1500.0) * 2);
            Func<double, int, double> ses = (lat, m) => (double)S("EsSeason", lat, new DateTime(2025, m, 1));
            // The season factor is 1 in local summer and 0.5 in local winter, mirrored between the
            // hemispheres, and 1 all year at the equator.
            Assert.Equal(1, ses(50, 7), 2); Assert.Equal(0.5, ses(50, 1), 2);
            Assert.Equal(1, ses(-50, 1), 2); Assert.Equal(0.5, ses(-50, 7), 2);
            Assert.True(ses(30, 5) > ses(30, 11) && ses(-30, 11) > ses(-30, 5));
            Assert.Equal(1, ses(0, 1), 6); Assert.Equal(1, ses(0, 7), 6);
        }
    }
}
