using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    // Issue 9: live spots (FT8, WSPR, RBN, own skimmer) from the stand-ins into BuildCtx, and the feeds' rules.
    public class LiveTests
    {
        /// <summary>
        /// The program reads UtcClockMap.ini and its data folder beside the running executable, so
        /// the tests write them there.
        /// </summary>
        static string Dir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
        internal static string StubCty { get { return Path.Combine(Dir, "..", "..", "stubs", "DataServer", "data", "cty.dat"); } }
        static IEnumerable<object> Evs(object idx) { return ((IEnumerable)Priv.Call(idx, "All")).Cast<object>(); }
        static string Who(object e) { return (string)Priv.Get(e, "Who"); }

        [Fact]
        public void SpotsFromTheStandInsReachBuildCtx()
        {
            // A fresh folder per run, removed in finally, keeps other runs' files out.
            string data = Path.Combine(Path.GetTempPath(), "iw-live-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.Copy(StubCty, Path.Combine(data, "cty.dat"));
            File.WriteAllLines(Path.Combine(data, "space.txt"), new[] { "kp = 2", "xray = 1e-6" });
            File.WriteAllLines(Path.Combine(data, "ft8.txt"), new[] { "1 20m K1ABC FN42 DL1ABC JO62qm -12", "2 20m DL1ABC JO62qm JA1XYZ PM95 -17",
                "2 20m DK2XY JO52 VK3ABC QF22 -15", "3 20m PY2ABC GG66 ZS6ABC KG44 -9", "1 40m G4ABC IO91 DL1ABC JO62qm -3" });
            File.WriteAllLines(Path.Combine(data, "wspr.txt"), new[] { "3 14 K1JT FN20 DL1ABC JO62qm -18 37", "4 14 DL1ABC JO62qm VK2ABC QF56 -27 30", "40 14 W3XYZ FM19 DL1ABC JO62qm -5 37" });
            File.WriteAllLines(Path.Combine(data, "rbn.txt"), new[] { "skimmer W3LPL-# FM19", "2 W3LPL-# 14025.0 DL1ABC 18 24", "2 DK9IP-# 14012.5 W1AW 15 22" });
            File.WriteAllLines(Path.Combine(data, "skimmer.txt"), new[] { "14025.0 K1ABC 21 26", "7012.3 G4ABC 28 30" });
            // DataServer points at the port StartStandIn opens below, not the 8599 every other
            // test is sent to.
            File.WriteAllLines(Path.Combine(Dir, "UtcClockMap.ini"), new[] { "Call=DL1ABC", "Locator=JO62qm", "CallFromDx=0", "LocFromDx=0", "DataServer=127.0.0.1:8593" });
            string dd = Path.Combine(Dir, "data"); Directory.CreateDirectory(dd);
            foreach (string f in new[] { "cty.dat", "ft8-buffer.tsv", "rbn-buffer.tsv", "skimmer-locs.tsv", "skimmer-bias.tsv" }) File.Delete(Path.Combine(dd, f));
            MapForm.NoDx = true; MapForm.TestMode = false; L.Init(Dir, "de");
            MapForm.ReadPreloadIni();
            Process p = DataTests.StartStandIn(data, 8593);
            try
            {
                using (MapForm m = new MapForm())
                {
                    var h = m.Handle;
                    Priv.Call(m, "StartLive");
                    object ft8 = null, rbn = null, skim = null, live = Priv.Get(m, "live");
                    DataTests.Until(() => (ft8 = Priv.Get(m, "ft8")) != null && (int)Priv.Get(ft8, "Count") >= 4 && (rbn = Priv.Get(m, "rbn")) != null && (long)Priv.Get(rbn, "Kept") >= 2
                        && (bool)Priv.Get(rbn, "Fresh") && (skim = Priv.Get(m, "skim")) != null && (long)Priv.Get(skim, "Lines") >= 2 && Priv.Get(live, "Wspr") != null);
                    Assert.True(File.Exists(Path.Combine(dd, "cty.dat")), "cty.dat comes through the data stand-in");
                    // Band index 5 is 20 m, as BandOfKHz maps 14000..14350 kHz to 5.
                    object x = Priv.Call(m, "BuildCtx", 5, false, false, 1);
                    // FT8: heard near us, and sent from near us; own transmissions are own spots; far-far pairs only in the worldwide field
                    Assert.Equal(new[] { "K1ABC–DL1ABC", "VK3ABC–DK2XY" }, Evs(Priv.Get(x, "Ft8")).Select(Who).OrderBy(s => s));
                    Assert.Equal(-12.0, (double)Priv.Get(Evs(Priv.Get(x, "Ft8")).First(e => Who(e) == "K1ABC–DL1ABC"), "Raw"));
                    // WSPR: the 30-minute window, reports scaled to 100 W: -18 dB at 5 W is -18 + 13 + 7 - 6 dB
                    var ws = Evs(Priv.Get(x, "Wspr")).ToList();
                    // Of the three WSPR lines, the 40-minute-old one falls outside the window and
                    // the one sent from our call goes to OwnList, leaving one.
                    Assert.Equal("K1JT–DL1ABC", Who(ws.Single()));
                    Assert.Equal(-4.0, (double)Priv.Get(ws[0], "Cw"), 3);
                    // RBN: a near skimmer hearing a far station; own spots from telnet and spots.php, located through call_info
                    Assert.Equal("W1AW–DK9IP", Who(Evs(Priv.Get(x, "Rbn")).Single()));
                    Assert.Equal(new[] { "FT8 JA1XYZ", "RBN W3LPL", "WSPR VK2ABC" }, ((IEnumerable)Priv.Get(x, "OwnList")).Cast<object>().Select(Who).OrderBy(s => s));
                    // own skimmer: the stations heard here on this band
                    Assert.Equal("RX K1ABC", Who(((IEnumerable)Priv.Get(x, "RevList")).Cast<object>().Single()));
                    Assert.True((int)Priv.Get(x, "NearRx") >= 1);
                    // the info window reports the feeds and what reached the 20 m page
                    Priv.Call(m, "FusedGrid", 5, false, null);
                    Priv.Call(m, "UpdateInfo");
                    var info = string.Join("\n", (List<string>)Priv.Get(Priv.Get(m, "infoDoc"), "Plain"));
                    // The texts are German, since L.Init was given "de".
                    Assert.Contains("Status: verbunden, 1 Themen", info);
                    Assert.Contains("20 m SP: 2 Paare", info);
                    Assert.Contains("20 m SP: 1 Paare", info);
                    Assert.Matches(@"Status: verbunden, \d+ Spots, davon [1-9]\d* mit Bezug zum QTH", info);
                    Assert.Contains("20 m: 3 eigene Spots in 30 min", info);
                    Assert.Matches(@"Skimmer-Telnet: verbunden, [1-9]\d* Spots", info);
                    // stand-ins stopped: the connections dialog names the sources and why
                    p.Kill(); p.WaitForExit(5000);
                    Priv.Set(live, "WsprTime", DateTime.UtcNow.AddHours(-1));
                    Priv.Call(live, "FetchWspr", 52.5, 13.4);
                    Func<string, string[]> row = n => ((List<string[]>)Priv.Call(m, "NetRows")).First(r => r[0] == n);
                    // The lost MQTT connection is noticed in the background, so the test waits for
                    // its count to drop to 0.
                    DataTests.Until(() => row("PSKReporter (MQTT)")[1] == "0");
                    Assert.StartsWith("getrennt (", row("PSKReporter (MQTT)")[2]);
                    Assert.Equal("0", row("wspr.live")[1]);
                    Assert.Contains("refused", row("wspr.live")[2]);
                }
            }
            finally
            {
                try { p.Kill(); } catch (InvalidOperationException) { }   // already stopped above
                File.Delete(Path.Combine(Dir, "UtcClockMap.ini"));
                Directory.Delete(data, true);
            }
        }

        static object Rbn(string dir)
        {
            // Uses our own position and call, with cty.dat loaded straight from the stub so
            // lookups need no download.
            var rb = Activator.CreateInstance(Priv.T("RbnFeed"), 52.52, 13.375, "DL1ABC", Path.Combine(dir, "cty.dat"));
            Priv.Set(rb, "cty", Priv.Static(Priv.T("Cty"), "Load", StubCty));
            return rb;
        }

        [Fact]
        public void RbnBustedCallsNearAndFarEndsAndMedian15()
        {
            string dir = Path.Combine(Path.GetTempPath(), "iw-rbn-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
            try
            {
                object rb = Rbn(dir); DateTime now = DateTime.UtcNow;
                // Builds a telnet line in the RBN "DX de" layout, all stamped with the same time.
                Action<string, string, string, int> spot = (de, khz, dx, snr) => Priv.Call(rb, "OnLine", "DX de " + de + ":  " + khz + "  " + dx + "  CW  " + snr + " dB  22 WPM  CQ  1200Z", now);
                spot("DK9IP-#", "14012.5", "W1AW", 15);   // near skimmer, far station: kept
                spot("OH6BG-#", "14012.5", "W1AW", 11);   // both ends far: left out
                spot("DK9IP-#", "14012.6", "W1AX", 4);    // one character off a twice-heard call on the same frequency: busted
                spot("DK9IP-#", "14020.0", "W1AX", 6);    // the same call elsewhere in the band is real
                spot("DK9IP-#", "14031.0", "DL2XX", 20);  // both ends near: left out
                spot("W3LPL-#", "14031.0", "DL2XX", 12);  // far skimmer, near station: kept
                spot("W3LPL-#", "14025.0", "DL1ABC", 18); // the own call: we are the near end
                spot("W3LPL-#", "14025.0", "DL1ABC", 18); // the same report again within 90 s counts once
                // Kept holds W1AW and W1AX at DK9IP, and DL2XX and our call at W3LPL. The busted
                // spot, the both-far and both-near spots and the repeat are not kept.
                Assert.Equal(1L, Priv.Get(rb, "BustedN"));
                Assert.Equal(4L, Priv.Get(rb, "Kept"));
                var pairs = ((IEnumerable)Priv.Call(rb, "Snapshot")).Cast<object>().ToList();
                // The skimmer suffix "-#" is dropped in Remote and Near.
                Assert.Equal(new[] { "W1AW|DK9IP", "W1AX|DK9IP", "W3LPL|DL1ABC", "W3LPL|DL2XX" },
                    pairs.Select(q => Priv.Get(q, "Remote") + "|" + Priv.Get(q, "Near")).OrderBy(k => k));
                object w3 = pairs.First(q => (string)Priv.Get(q, "Near") == "DL1ABC");
                Assert.Equal(40.3, (double)Priv.Get(w3, "Lat"), 2);       // W3LPL: US call area 3 from cty.dat
                // median of the last 15 minutes, else of everything kept
                var snrs = (List<int>)Priv.Get(w3, "Snrs"); var ts = (List<DateTime>)Priv.Get(w3, "SnrT");
                // Worked: within 15 minutes are 10, 14 and 12, median 12. Adding 20 now gives 10,
                // 12, 14, 20 → (12 + 14)/2 = 13. Thirty minutes later none is recent, so all five,
                // 10, 12, 14, 20, 30, give 14.
                snrs.Clear(); ts.Clear();
                foreach (var kv in new[] { new[] { 20, 30 }, new[] { 10, 10 }, new[] { 5, 14 }, new[] { 1, 12 } }) { ts.Add(now.AddMinutes(-kv[0])); snrs.Add(kv[1]); }
                Assert.Equal(12.0, Priv.Call(w3, "Median15", now));
                snrs.Add(20); ts.Add(now);
                Assert.Equal(13.0, Priv.Call(w3, "Median15", now));
                Assert.Equal(14.0, Priv.Call(w3, "Median15", now.AddMinutes(30)));
                // the stored skimmer positions count even when the RBN web data cannot be had (nothing answers here)
                File.WriteAllText(Path.Combine(dir, "skimmer-locs.tsv"), "OH0TEST\t60.2\t19.9\n");
                // skLoaded is static and outlives a single feed. Clearing it makes SeedOnce read
                // skimmer-locs.tsv again.
                Priv.Set(Priv.T("RbnFeed"), null, "skLoaded", false);
                Priv.Call(rb, "SeedOnce");
                // SkLoc's latitude and longitude come back in a[1] and a[2], as reflection writes
                // out parameters into the argument array.
                object[] a = { "OH0TEST-#", 0.0, 0.0 };
                Assert.True((bool)Priv.Static(Priv.T("RbnFeed"), "SkLoc", a));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AntennaSectorsLearnedFromOwnRbnSpotsAreKeptWhenTheMapCloses()
        {
            File.WriteAllLines(Path.Combine(Dir, "UtcClockMap.ini"), new[] { "Call=DL1ABC", "Locator=JO62qm", "CallFromDx=0", "LocFromDx=0" });
            string tsv = Path.Combine(Dir, "data", "antenna-sectors.tsv"); File.Delete(tsv);
            MapForm.NoDx = true; MapForm.TestMode = false; L.Init(Dir, "de");
            using (MapForm m = new MapForm())
            {
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Priv.T("RbnPair")));
                // Three spots from the same far skimmer: our call at 20 dB and two near stations
                // at 10 and 12 dB. Their midpoint, 11, puts us 9 dB above.
                foreach (var kv in new[] { new object[] { "DL1ABC", 20 }, new object[] { "DL2XX", 10 }, new object[] { "DL3YY", 12 } })
                {
                    object p = Activator.CreateInstance(Priv.T("RbnPair"));
                    foreach (var f in new Dictionary<string, object> { { "Band", 5 }, { "Remote", "W3LPL-#" }, { "Near", kv[0] }, { "Lat", 39.0 }, { "Lon", -77.0 }, { "T", DateTime.UtcNow.Date } })
                        Priv.Set(p, f.Key, f.Value);
                    ((List<int>)Priv.Get(p, "Snrs")).Add((int)kv[1]);
                    list.Add(p);
                }
                Priv.Call(m, "AntLearn", 5, list);                 // W3LPL hears us 9 dB above the other two
                Priv.Call(m, "OnFormClosed", new FormClosedEventArgs(CloseReason.UserClosing));   // the map closes
                // One row: band 5, one sector digit, 9.00 dB and a count of 1. The file was
                // deleted first, so the row can only come from closing the map.
                Assert.Matches(@"^5\t\d\t9\.00\t1$", File.ReadAllText(tsv).Trim());
            }
            File.Delete(tsv);
        }

        [Fact]
        public void Ft8PairKeysAndRecencyMedian()
        {
            var ft = Activator.CreateInstance(Priv.T("Ft8Feed"), 52.52, 13.375, Path.Combine(Path.GetTempPath(), "iw-none.tsv"));
            // t is one minute ago in Unix seconds, inside the 10-minute recency window.
            long t = (long)(DateTime.UtcNow.AddMinutes(-1) - new DateTime(1970, 1, 1)).TotalSeconds;
            Action<string, string, string, string, string, int> msg = (md, b, sc, sl, rc, rp) => Priv.Call(ft, "Handle",
                "{\"md\":\"" + md + "\",\"rp\":" + rp + ",\"t\":" + t + ",\"sc\":\"" + sc + "\",\"sl\":\"" + sl + "\",\"rc\":\"" + rc + "\",\"rl\":\"" + (rc == "DL1ABC" ? "JO62qm" : "FN42") + "\",\"b\":\"" + b + "\"}");
            msg("FT8", "20m", "K1ABC", "FN42", "DL1ABC", -12);   // heard here
            msg("FT8", "20m", "K1ABC", "FN42", "DL1ABC", -8);    // same pair
            msg("FT8", "20m", "DL1ABC", "JO62qm", "K1ABC", -15); // sent from here: its own pair
            msg("FT8", "40m", "K1ABC", "FN42", "DL1ABC", -3);    // other band: its own pair
            msg("FT4", "20m", "K1ABC", "FN42", "DL1ABC", -1);    // other mode, unknown band, no locator: left out
            msg("FT8", "2m", "K1ABC", "FN42", "DL1ABC", -1);
            msg("FT8", "20m", "K1ABC", "", "DL1ABC", -1);
            msg("FT8", "20m", "K2ABC", "FN42", "W1AW", -5);     // far to far: only the worldwide field
            // All eight messages are counted, even those left out of the pairs.
            Assert.Equal(8L, Priv.Get(ft, "Messages"));
            var pairs = ((IEnumerable)Priv.Call(ft, "Snapshot")).Cast<object>().ToList();
            // Band 3 is 40 m and band 5 is 20 m. Incoming False marks the pair sent from here,
            // with Remote still the far call.
            Assert.Equal(new[] { "3|K1ABC|DL1ABC|True|-3", "5|K1ABC|DL1ABC|False|-15", "5|K1ABC|DL1ABC|True|-12,-8" },
                pairs.Select(q => Priv.Get(q, "Band") + "|" + Priv.Get(q, "Remote") + "|" + Priv.Get(q, "Near") + "|" + Priv.Get(q, "Incoming") + "|" + string.Join(",", (List<int>)Priv.Get(q, "Snrs"))).OrderBy(k => k));
            // recency: the reports of the last 10 minutes, else all
            object p = pairs[0]; var snrs = (List<int>)Priv.Get(p, "Snrs"); var ts = (List<DateTime>)Priv.Get(p, "SnrT");
            DateTime now = DateTime.UtcNow; snrs.Clear(); ts.Clear();
            foreach (var kv in new[] { new[] { 25, -3 }, new[] { 15, -5 }, new[] { 8, -20 }, new[] { 2, -10 } }) { ts.Add(now.AddMinutes(-kv[0])); snrs.Add(kv[1]); }
            object[] a = { now, false };
            // Worked: within 10 minutes are −20 and −10, giving −15 with the flag true. Twenty
            // minutes later none is recent, so all four, −20, −10, −5, −3, give (−10 + −5)/2 =
            // −7.5 with the flag false.
            Assert.Equal(-15.0, Priv.Call(p, "RecentMedian", a)); Assert.True((bool)a[1]);
            a = new object[] { now.AddMinutes(20), false };
            Assert.Equal(-7.5, Priv.Call(p, "RecentMedian", a)); Assert.False((bool)a[1]);
        }

        [Fact]
        public void CtyPrefixesExactCallsAndUsAreas()
        {
            object cty = Priv.Static(Priv.T("Cty"), "Load", StubCty);
            // Find returns null for a call with no prefix in cty.dat, shown as "-".
            Func<string, string> at = c => { object l = Priv.Call(cty, "Find", c); return l == null ? "-" : Priv.Get(l, "Pfx") + " " + Priv.Get(l, "Lat") + " " + Priv.Get(l, "Lon") + " " + Priv.Get(l, "Cont"); };
            Assert.Equal("DL 51 10 EU", at("DK9IP-#"));          // skimmer suffix, west-positive longitude turned round
            Assert.Equal("UA9 55.88 84.08 AS", at("UA9ABC"));    // the longest prefix wins
            Assert.Equal("UA 53.65 41.37 EU", at("UA3ABC"));
            Assert.Equal("K~ 41.71 -72.73 NA", at("W1AW"));      // exact call with its own position
            Assert.Equal("K1 42.5 -71.8 NA", at("W1AX"));        // US call areas by the digit
            Assert.Equal("K6 37 -120 NA", at("AA6XYZ"));
            Assert.Equal("K0 40 -98 NA", at("N0ABC"));
            Assert.Equal("VE3 45 -79 NA", at("VE3ABC"));
            Assert.Equal("VE9 46 -66 NA", at("VE9ABC"));          // New Brunswick
            Assert.Equal("KL 61.4 -148.87 NA", at("KL7XX"));      // Alaska is its own entity, not a call area
            Assert.Equal("K 37.53 -91.67 NA", at("K1ABC/P"));     // portable: the entity, no call area
            Assert.Equal("DL 51 10 EU", at("DL/K1ABC"));
            Assert.Equal("-", at("Q1ABC"));
        }

        [Fact]
        public void WsprReportsScaledTo100WattsAndTheStation()
        {
            // Power=10 is the own power: 10 W is 40 dBm, 10 dB below 100 W.
            File.WriteAllLines(Path.Combine(Dir, "UtcClockMap.ini"), new[] { "Call=DL1ABC", "Locator=JO62qm", "CallFromDx=0", "LocFromDx=0", "Power=10" });
            MapForm.NoDx = true; L.Init(Dir, "de");
            using (MapForm m = new MapForm())
            {
                object live = Priv.Get(m, "live"); Type st = Priv.T("WsprSpot");
                var spots = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(st));
                foreach (var v in new[] { new object[] { "K1JT", 37, 40.5, -75.0 }, new object[] { "W3XYZ", 30, 39.5, -77.0 } })
                {
                    object sp = Activator.CreateInstance(st);
                    foreach (var kv in new Dictionary<string, object> { { "Band", 5 }, { "Snr", -18 }, { "PowerDbm", v[1] }, { "Lat", v[2] }, { "Lon", v[3] },
                        { "T", DateTime.UtcNow }, { "Call", v[0] }, { "Near", "DK2XY" }, { "Incoming", true } }) Priv.Set(sp, kv.Key, kv.Value);
                    spots.Add(sp);
                }
                Priv.Set(live, "Wspr", spots); Priv.Set(live, "WsprTime", DateTime.UtcNow);
                object x = Priv.Call(m, "BuildCtx", 5, false, false, 1);
                // report + (50 dBm − power) + 7 dB (500 Hz) − 6 dB reserve, then −10 dB for 10 W
                var cw = Evs(Priv.Get(x, "Wspr")).ToDictionary(e => (string)Priv.Get(e, "Sta"), e => (double)Priv.Get(e, "Cw"));
                Assert.Equal(-14.0, cw["K1JT"], 3);
                Assert.Equal(-7.0, cw["W3XYZ"], 3);
            }
            File.Delete(Path.Combine(Dir, "UtcClockMap.ini"));
        }
    }
}
