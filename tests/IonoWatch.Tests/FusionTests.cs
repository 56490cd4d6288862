using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    // FusedGrid with the parts it joins: worldwide field, hold-out, far-range diagnosis
    public class FusionTests
    {
        static string Dir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }

        static MapForm Open()
        {
            // The own spots below carry this call as Near, so the two must match.
            File.WriteAllLines(Path.Combine(Dir, "UtcClockMap.ini"), new[] { "Call=DL1ABC", "Locator=JO31le", "CallFromDx=0", "LocFromDx=0" });
            MapForm.NoDx = true; L.Init(Dir, "de");
            return new MapForm();
        }

        static float[,] Fuse(MapForm m, int bnd)
        {
            return (float[,])Priv.Call(m, "FusedGrid", bnd, false, null);
        }

        [Fact]
        public void FusedGridFeedsWorldFieldHoldoutAndFarDiag()
        {
            using (MapForm m = Open())
            {
                string data = (string)Priv.Get(m, "dataDir");
                // File.Delete ignores a missing file but throws for a missing folder, hence the
                // CreateDirectory. Leftover logs or the marker would let the file checks below
                // pass or fail on an earlier run.
                Directory.CreateDirectory(data);
                foreach (string f in new[] { "fardiag.on", "far-20m-sp.log", "far-15m-sp.log", "calib-regime.tsv" }) File.Delete(Path.Combine(data, f));
                // Before any spot is loaded, every cell is zero, yet the hit-rate entry for this
                // band already exists.
                foreach (float v in Fuse(m, 10)) Assert.Equal(0f, v);      // no data at all
                Assert.NotNull(((double[][])Priv.Get(m, "hitRate"))[10]);
                object live = Priv.Get(m, "live");
                // Unix seconds, used as the time stamp of the one worldwide path.
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                Priv.Set(live, "WsprGlobal", new List<double[]> { new double[] { 5, 40, -100, 35, 140, 10, 5, now } });
                Priv.Set(live, "WsprGlobalTime", DateTime.UtcNow);
                Type st = Priv.T("WsprSpot");                              // 20 m: three stations per 5° field, and own spots
                var spots = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(st));
                // 21 latitudes × 28 longitudes × 4 stations = 2352 spots. Station k sits k degrees
                // north-east of its grid point, and k = 3 carries the own call. With integer
                // division the SNR falls from −1 at 40° S to −11 at 60° N.
                for (int la = -40; la <= 60; la += 5)
                    for (int lo = -120; lo <= 150; lo += 10)
                        for (int k = 0; k < 4; k++)
                        {
                            object sp = Activator.CreateInstance(st);
                            foreach (var kv in new Dictionary<string, object> { { "Band", 5 }, { "Snr", -5 - la / 10 }, { "PowerDbm", 37 }, { "Lat", la + k + 0.0 },
                                { "Lon", lo + k + 0.0 }, { "T", DateTime.UtcNow }, { "Call", "T" + k + la + "_" + lo }, { "Near", k == 3 ? "DL1ABC" : "DK" + k } })
                                Priv.Set(sp, kv.Key, kv.Value);
                            spots.Add(sp);
                        }
                Priv.Set(live, "Wspr", spots);
                Priv.Set(live, "WsprTime", DateTime.UtcNow);

                // Order matters: 15 m is fused before the marker file exists and 20 m after it,
                // which the log checks below rely on.
                Fuse(m, 7);                                // no worldwide paths on 15 m, no fardiag.on
                File.WriteAllText(Path.Combine(data, "fardiag.on"), "");
                Fuse(m, 5);

                // worldwide field only where paths were seen; the hold-out scores 20 m's held-back spots and sets the weights (no model: 0)
                var bins = (int[])Priv.Get(m, "gObsBins"); var meanB = (double[])Priv.Get(m, "gMeanB");
                Assert.True(bins[5] > 0); Assert.False(double.IsNaN(meanB[5]));
                Assert.Equal(0, bins[7]);
                var gw = (double[])Priv.Get(m, "gWeight");
                Assert.Equal(0.0, gw[5]); Assert.Equal(0.0, ((double[])Priv.Get(m, "sWeight"))[5]);
                Assert.NotNull(((double[][])Priv.Get(m, "hitRate"))[5]);
                Assert.True(((int[])Priv.Get(m, "hitN"))[5] >= 10);
                Assert.Equal("zeitlich getrennt", ((string[])Priv.Get(m, "holdModeS"))[5]);
                Assert.Equal("keine (zu wenige Tests)", ((string[])Priv.Get(m, "holdConf"))[7]);
                // far-range diagnosis only with fardiag.on
                Assert.False(File.Exists(Path.Combine(data, "far-15m-sp.log")));
                Assert.Contains("Evidenz-Regionen", File.ReadAllText(Path.Combine(data, "far-20m-sp.log")));
                File.Delete(Path.Combine(data, "fardiag.on"));
            }
        }

        [Fact]
        public void ReversePathSpotsAreCheckedAgainstOwnSpotsOfTheirContinent()
        {
            using (MapForm m = Open())
            {
                object rbn = Activator.CreateInstance(Priv.T("RbnFeed"), 50.5, 7.0, "DL1ABC", Path.Combine(Dir, "cty.dat"));
                Priv.Set(rbn, "cty", Priv.Static(Priv.T("Cty"), "Load", LiveTests.StubCty));
                Priv.Set(m, "rbn", rbn);
                // The true argument lets Activator use a non-public parameterless constructor.
                object x = Activator.CreateInstance(Priv.T("MapForm+FCtx"), true);
                Priv.Set(x, "Bnd", 5); Priv.Set(x, "Now", DateTime.UtcNow);
                Func<string, double, double, object> ev = (sta, la, lo) =>
                {
                    object e = Activator.CreateInstance(Priv.T("MapForm+Ev"), true);
                    // Who is the part of Sta before '|'; on the reverse spot, the part after it
                    // (AS) is the continent that the stats line reports.
                    foreach (var kv in new Dictionary<string, object> { { "Lat", la }, { "Lon", lo }, { "Cw", 16.0 }, { "T", DateTime.UtcNow }, { "Who", sta.Split('|')[0] }, { "Sta", sta } })
                        Priv.Set(e, kv.Key, kv.Value);
                    return e;
                };
                ((System.Collections.IList)Priv.Get(x, "OwnList")).Add(ev("FT8 JA1XYZ", 35.7, 139.7));     // own FT8 spot heard in Japan
                ((System.Collections.IList)Priv.Get(x, "RevList")).Add(ev("RX JA2ABC|AS", 35.0, 137.0));    // the skimmer hears Japan alike
                // The base field is a 1° grid, 181 × 361, unlike the 2° Es grids, and is filled
                // with a constant 50.
                var bas = new float[181, 361];
                for (int r = 0; r < 181; r++) for (int c = 0; c < 361; c++) bas[r, c] = 50f;
                Priv.Call(m, "CorrField", x, 5, bas);
                Assert.Matches(@"^AS\t1\t[-\d.]+\t1$", ((List<string>)Priv.Get(x, "RevStats"))[0]);   // used: the own spot agrees
            }
        }
    }
}
