using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    // Issue 3: the data stand-in, the DataServer setting and the parsers of the fetched data.
    public class DataTests
    {
        static string Dir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        // serves fixed pages to the program through the DataServer redirect (port 8592)
        internal sealed class Web : IDisposable
        {
            readonly HttpListener h = new HttpListener();
            public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
            public Web()
            {
                // Pages are looked up by the request path without its leading slash. The keys used
                // below begin with a host name, so the redirect carries the original host in the
                // path.
                h.Prefixes.Add("http://127.0.0.1:8592/"); h.Start(); Net.UseServer("127.0.0.1:8592");
                new Thread(() =>
                {
                    try
                    {
                        // The loop ends only when Dispose closes the listener and GetContext
                        // throws, which the empty catch swallows. Because the thread is a
                        // background thread, it cannot keep the test process alive.
                        while (true)
                        {
                            var c = h.GetContext(); string s;
                            // The lock is needed because the indexer fills Pages from the test
                            // thread while this thread reads it.
                            lock (Pages) Pages.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out s);
                            // An unknown path gets a 404 with an empty body. KeepAlive is off, so
                            // every response closes its connection.
                            var b = Encoding.UTF8.GetBytes(s ?? ""); c.Response.StatusCode = s == null ? 404 : 200; c.Response.KeepAlive = false;
                            c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }
            public string this[string path] { set { lock (Pages) Pages[path] = value; } }
            public void Dispose() { h.Close(); }
        }

        internal static Process StartStandIn(string data, int port)
        {
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "..", "stubs", "DataServer.exe") + "\" \"" + data + "\" " + port)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; } });
            Assert.False(p.HasExited, "stand-in did not start (port " + port + " in use?)");
            return p;
        }
        /// <summary>
        /// Calls ok at most 150 times with 100 ms pauses, about 15 s. It does not report a timeout,
        /// so callers must assert afterwards.
        /// </summary>
        internal static void Until(Func<bool> ok)
        {
            for (int i = 0; i < 150 && !ok(); i++) Thread.Sleep(100);
        }
        /// <summary>
        /// The true argument allows the non-public constructor. L.Init comes first, so notes such
        /// as BzSrc are in German.
        /// </summary>
        static object Live() { L.Init(Dir, "de"); return Activator.CreateInstance(Priv.T("LiveData"), true); }
        // a clock without its own hourly fetch, so that the test's fetches are the only ones
        internal static ClockForm Clock()
        {
            L.Init(Dir, "de");
            var f = new ClockForm(); ((System.Threading.Timer)Priv.Get(f, "solarTimer")).Dispose(); return f;
        }

        [Fact]
        public void ClockSolarLineFollowsTheDataStandIn()
        {
            // A unique folder per run keeps runs from sharing one space.txt.
            string data = Path.Combine(Path.GetTempPath(), "iw-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // Only the SFI changes between writes, so the second refresh can be told apart by SFI
            // alone. The expected lines below show kp "2.00 3.33" as Kp=3.33 and K=3, and xray
            // 2.1e-6 as X=C2.1.
            Action<int> write = sfi => File.WriteAllLines(Path.Combine(data, "space.txt"), new[] { "solarflux = " + sfi, "sunspots = 118", "aindex = 7",
                "kp = 2.00 3.33", "xray = 2.1e-6", "bz = -5.5", "band 80m-40m = Good Fair", "band 12m-10m = Poor Poor" });
            write(142);
            // This is a different port from the Web class's 8592. The map ini is deleted in the
            // finally block.
            File.WriteAllLines(Path.Combine(Dir, "UtcClockMap.ini"), new[] { "DataServer=127.0.0.1:8591" });
            File.WriteAllLines(Path.Combine(Dir, "UtcClock.ini"), new[] { "DisclaimerAccepted=1" });
            Process p = null;
            try
            {
                using (ClockForm f = Clock())
                {
                    Priv.Call(f, "FetchSolar");   // stand-in not running yet: nothing changes
                    Assert.Equal("SFI=--  SSN=--  K=--  A=--  Kp=--  X=--  Bz=--", Priv.Call(f, "SolarPlain"));
                    p = StartStandIn(data, 8591);
                    var refresh = f.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.Contains("Refresh solar data"));
                    refresh.PerformClick();
                    // The menu refresh is awaited by polling lastOk rather than by asserting at
                    // once.
                    Until(() => (string)Priv.Get(f, "lastOk") != "--");
                    Assert.Equal("SFI=142  SSN=118  K=3  A=7  Kp=3.33  X=C2.1  Bz=-5.5", Priv.Call(f, "SolarPlain"));
                    // Bands missing from space.txt show "--". Good, Fair and Poor appear in German
                    // because L was set to "de".
                    Assert.Equal("80-40 T:gut N:mittel | 30-20 T:-- N:-- | 17-15 T:-- N:-- | 12-10 T:schlecht N:schlecht", Priv.Call(f, "BandPlain"));
                    write(150);
                    refresh.PerformClick();
                    // The wait is on SFI=150, because lastOk already left "--" after the first
                    // refresh.
                    Until(() => ((string)Priv.Call(f, "SolarPlain")).StartsWith("SFI=150"));
                    Assert.StartsWith("SFI=150  SSN=118", (string)Priv.Call(f, "SolarPlain"));
                    // The bounded wait lets the process end, so the next fetch finds the port
                    // closed.
                    p.Kill(); p.WaitForExit(5000);
                    Priv.Call(f, "FetchSolar");   // stand-in gone: the last values stay
                    Assert.StartsWith("SFI=150  SSN=118", (string)Priv.Call(f, "SolarPlain"));
                }
            }
            finally
            {
                if (p != null) try { p.Kill(); } catch (InvalidOperationException) { }   // already stopped above
                File.Delete(Path.Combine(Dir, "UtcClockMap.ini"));
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void HamqslTagsAndBandConditions()
        {
            using (var w = new Web())
            using (ClockForm f = Clock())
            {
                w["www.hamqsl.com/solarxml.php"] = "<solar><solardata><solarflux> 95 </solarflux><sunspots></sunspots><kindex> 4</kindex><magneticfield> -7.2</magneticfield>" +
                    "<calculatedconditions><band name=\"30m-20m\" time=\"day\"> Fair </band><band name=\"30m-20m\"  time=\"night\">Poor</band><band name=\"17m-15m\" time=\"dusk\">Good</band>" +
                    "</calculatedconditions></solardata></solar>";
                Priv.Call(f, "FetchSolar");
                // an empty tag keeps "--", blanks around values and attributes are allowed, unknown times are left out
                Assert.Equal("SFI=95  SSN=--  K=4  A=--  Kp=--  X=--  Bz=-7.2", Priv.Call(f, "SolarPlain"));
                Assert.Equal("80-40 T:-- N:-- | 30-20 T:mittel N:schlecht | 17-15 T:-- N:-- | 12-10 T:-- N:--", Priv.Call(f, "BandPlain"));
                // LiveData: without RTSW values the hamqsl field is the Bz fallback
                var ld = Live(); Priv.Call(ld, "FetchKpX");
                Assert.Equal(-7.2, (double)Priv.Get(ld, "Bz"));
                Assert.Equal("hamqsl (Ersatz)", Priv.Get(ld, "BzSrc"));
                Assert.Equal(95.0, (double)Priv.Get(ld, "Sfi"));
            }
        }

        [Fact]
        public void KpRowsAsArraysOrObjects()
        {
            // slot is the start of the current 3-hour UTC block. For example, at 14:40 it is
            // 12:00, since 14 / 3 * 3 = 12.
            DateTime now = DateTime.UtcNow, slot = now.Date.AddHours(now.Hour / 3 * 3);
            using (var w = new Web())
            using (ClockForm f = Clock())
            {
                // array rows with a header row and strings; the last row is 6 h old and so not counted as Kp now
                DateTime old = slot.AddHours(-6);
                // These array rows use "yyyy-MM-dd HH:mm:ss.fff" times. The object rows below use
                // the sortable "s" form, so both time formats are parsed.
                w["services.swpc.noaa.gov/products/noaa-planetary-k-index.json"] = "[[\"time_tag\",\"Kp\",\"a_running\",\"station_count\"],[\"" + old.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss.fff", Ci) +
                    "\",\"1.67\",\"6\",\"8\"],[\"" + old.ToString("yyyy-MM-dd HH:mm:ss.fff", Ci) + "\",\"4.33\",\"32\",\"8\"]]";
                var ld = Live(); Priv.Call(ld, "FetchKpX"); Priv.Call(f, "FetchSolar");
                Assert.Equal(4.33, (double)Priv.Get(ld, "Kp3h"));
                Assert.Equal(old, (DateTime)Priv.Get(ld, "Kp3hTime"));
                Assert.True(double.IsNaN((double)Priv.Get(ld, "Kp")));
                Assert.Contains("Kp=4.33", (string)Priv.Call(f, "SolarPlain"));
                // kpTime is the row's hour followed by Z, for example "09Z".
                Assert.Equal(old.ToString("HH", Ci) + "Z", Priv.Get(f, "kpTime"));
                // object rows, recent: the 3-h value is Kp now
                w["services.swpc.noaa.gov/products/noaa-planetary-k-index.json"] = "[{\"time_tag\":\"" + slot.AddHours(-3).ToString("s", Ci) + "\",\"Kp\":2.0,\"a_running\":7},{\"time_tag\":\"" +
                    slot.ToString("s", Ci) + "\",\"Kp\":3.67,\"a_running\":22}]";
                Priv.Call(ld, "FetchKpX"); Priv.Call(f, "FetchSolar");
                Assert.Equal(3.67, (double)Priv.Get(ld, "Kp"));
                Assert.StartsWith("3-h " + slot.ToString("HH", Ci), (string)Priv.Get(ld, "KpSrc"));
                Assert.Contains("Kp=3.67", (string)Priv.Call(f, "SolarPlain"));
            }
        }

        [Fact]
        public void ActiveAndExpiredKAlerts()
        {
            DateTime now = DateTime.UtcNow;
            // The invariant culture gives English month abbreviations in "year Mon day HHmm UTC".
            Func<DateTime, string> t = d => d.ToString("yyyy MMM d HHmm", Ci) + " UTC";
            // The doubled backslashes put the JSON escapes \r\n into the message text.
            Func<string, string> msg = m => "{\"product_id\":\"K\",\"message\":\"" + m + "\"}";
            // thr lies halfway between the slot start and now, inside the current 3-hour block.
            // For example, at 14:40 it is 12:00 + 160 / 2 min = 13:20. old is 7 h back.
            DateTime slot = now.Date.AddHours(now.Hour / 3 * 3), thr = slot.AddMinutes((int)(now - slot).TotalMinutes / 2), old = now.AddHours(-7);
            using (var w = new Web())
            {
                // The synoptic period end wraps at 24, so a block starting at 21 reads 2100-0000.
                w["services.swpc.noaa.gov/products/alerts.json"] = "[" + string.Join(",",
                    msg("ALERT: Geomagnetic K-index of 7\\r\\nThreshold Reached: " + t(old) + "\\r\\nSynoptic Period: " + (old.Hour / 3 * 3).ToString("00") + "00-" + ((old.Hour / 3 * 3 + 3) % 24).ToString("00") + "00 UTC"),
                    msg("ALERT: Geomagnetic K-index of 4\\r\\nThreshold Reached: " + t(thr) + "\\r\\nSynoptic Period: " + (thr.Hour / 3 * 3).ToString("00") + "00-" + ((thr.Hour / 3 * 3 + 3) % 24).ToString("00") + "00 UTC"),
                    msg("WARNING: Geomagnetic K-index of 6 expected\\r\\nValid From: " + t(now.AddHours(-1)) + "\\r\\nValid To: " + t(now.AddHours(2))),
                    msg("WARNING: Geomagnetic K-index of 8 expected\\r\\nValid From: " + t(now.AddHours(-9)) + "\\r\\nValid To: " + t(now.AddHours(-6)))) + "]";
                var ld = Live(); Priv.Call(ld, "FetchKpX");
                // the expired K7 alert and K8 warning are left out; the active K6 warning counts one lower, above the K4 alert
                Assert.Equal(5.0, (double)Priv.Get(ld, "KpAlert"));
                Assert.Equal("Warnung K6 (gewertet 5)", Priv.Get(ld, "KpAlertNote"));
                Assert.Equal(5.0, (double)Priv.Get(ld, "Kp"));
                // an extended warning holds until "Now Valid Until"
                w["services.swpc.noaa.gov/products/alerts.json"] = "[" + msg("EXTENDED WARNING: Geomagnetic K-index of 7 expected\\r\\nExtension to Serial Number: 1\\r\\nValid From: " + t(now.AddHours(-9)) + "\\r\\nNow Valid Until: " + t(now.AddHours(2))) + "]";
                Priv.Call(ld, "FetchKpX");
                Assert.Equal("Warnung K7 (gewertet 6)", Priv.Get(ld, "KpAlertNote"));
            }
        }

        [Fact]
        public void FlareRunInTheXraySeries()
        {
            // now is cut to the whole minute, so the series times equal the FlareStart values
            // expected below.
            DateTime now = DateTime.UtcNow; now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMinute));
            // There are 121 one-minute samples, oldest first (m = 120 down to 0). Minutes where
            // strong(m) holds get 2.5e-05, all others 1.0e-06. "Z" is appended because "s" has no
            // zone.
            Func<Func<int, bool>, string> series = strong => "[" + string.Join(",", Enumerable.Range(0, 121).Reverse().Select(m =>
                "{\"time_tag\":\"" + now.AddMinutes(-m).ToString("s", Ci) + "Z\",\"satellite\":18,\"flux\":" + (strong(m) ? "2.5e-05" : "1.0e-06") + ",\"energy\":\"0.1-0.8nm\"}")) + "]";
            using (var w = new Web())
            {
                var ld = Live(); string path = "services.swpc.noaa.gov/json/goes/primary/xrays-6-hour.json";
                // two runs 50 min apart are one event
                w[path] = series(m => m >= 100 && m <= 110 || m >= 45 && m <= 50); Priv.Call(ld, "FetchKpX");
                Assert.True((bool)Priv.Get(ld, "FlareActive"));
                Assert.Equal(now.AddMinutes(-110), (DateTime)Priv.Get(ld, "FlareStart"));
                Assert.Equal(2.5e-5, (double)Priv.Get(ld, "FlarePeak"));
                // XClass is static, hence the null target. The expected C1.0 matches the 1.0e-06
                // background rather than the 2.5e-05 peak.
                Assert.Equal("C1.0", Priv.Call(Priv.T("LiveData"), (object)null, "XClass", Priv.Get(ld, "XFlux")));
                // more than an hour below the threshold starts a new event
                w[path] = series(m => m >= 115 || m >= 35 && m <= 40); Priv.Call(ld, "FetchKpX");
                Assert.Equal(now.AddMinutes(-40), (DateTime)Priv.Get(ld, "FlareStart"));
                // the last run more than an hour ago: no flare
                w[path] = series(m => m >= 110); Priv.Call(ld, "FetchKpX");
                Assert.False((bool)Priv.Get(ld, "FlareActive"));
                Assert.Equal(DateTime.MinValue, (DateTime)Priv.Get(ld, "FlareStart"));
            }
        }

        [Fact]
        public void DrapAndAuroraGridsTooSmallAreNotKept()
        {
            // The text has two comment lines, a longitude header, and rows labelled 89, 87, ...
            // with 90 values each. 90 rows make a full grid.
            Func<int, string, string> drap = (rows, v) => "#  Product Valid At : 2026-01-02 03:04 UTC\n#  X-RAY Message : Normal\n              -178  -174  -170\n" +
                string.Concat(Enumerable.Range(0, rows).Select(i => (89 - 2 * i).ToString().PadLeft(4) + " |" + string.Concat(Enumerable.Repeat(" " + v, 90)) + "\n"));
            // Each point is [i / 181, i % 181 - 90, p]. 65160 = 360 × 181 points is the full grid.
            Func<int, int, string> aur = (n, p) => "{\"Observation Time\": \"2026-01-02T03:04:00Z\", \"coordinates\": [" +
                string.Join(", ", Enumerable.Range(0, n).Select(i => "[" + i / 181 + ", " + (i % 181 - 90) + ", " + p + "]")) + "]}";
            using (var w = new Web())
            {
                var ld = Live();
                w["services.swpc.noaa.gov/text/drap_global_frequencies.txt"] = drap(90, "3.5");
                w["services.swpc.noaa.gov/json/ovation_aurora_latest.json"] = aur(65160, 5);
                Priv.Call(ld, "FetchDrap"); Priv.Call(ld, "FetchAurora");
                object d = Priv.Get(ld, "Drap"), a = Priv.Get(ld, "Aurora");
                Assert.Equal(3.5f, (float)Priv.Get(ld, "DrapMax"));
                Assert.Equal(5, (int)Priv.Call(ld, "AurAt", 60.0, 10.0));
                // 40 rows and 1000 points: the grids kept are the last full ones
                w["services.swpc.noaa.gov/text/drap_global_frequencies.txt"] = drap(40, "9.0");
                w["services.swpc.noaa.gov/json/ovation_aurora_latest.json"] = aur(1000, 50);
                Priv.Call(ld, "FetchDrap"); Priv.Call(ld, "FetchAurora");
                // Assert.Same shows that the earlier array objects are still the ones held.
                Assert.Same(d, Priv.Get(ld, "Drap")); Assert.Same(a, Priv.Get(ld, "Aurora"));
                Assert.Equal(3.5f, (float)Priv.Get(ld, "DrapMax"));
            }
        }
    }
}
