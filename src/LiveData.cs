using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace UtcPropClock
{
    // ------------------------------------------------------------------
    // Live data: D-RAP, aurora, WSPR, SFI/Kp
    // ------------------------------------------------------------------
    // D-RAP grid at 2° lat × 4° lon: latitude index 0..89 from +89 downwards,
    // longitude index 0..89 from -178..+178.
    class LiveData
    {
        /// <summary>
        /// Lifts the serializer's default length limit so large feed responses are not rejected.
        /// </summary>
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public float[,] Drap;           // [lat index 0..89, lon index 0..89]
        public DateTime DrapValid;
        public string DrapX = "", DrapP = "";
        public float DrapMax;
        /// <summary>
        /// &amp;&amp; binds tighter than ||. This is disturbed when either message is non-empty and
        /// does not start with "Normal".
        /// </summary>
        public bool DrapDisturbed { get { return Drap != null && (DrapX.Length > 0 && !DrapX.StartsWith("Normal", StringComparison.OrdinalIgnoreCase) || DrapP.Length > 0 && !DrapP.StartsWith("Normal", StringComparison.OrdinalIgnoreCase)); } }
        public float DrapAt(double lat, double lon)
        {
            if (Drap == null) return 0;
            // Row 0 is +89° and column 0 is -178°. Example: lat 50, lon 10 gives i = round(19.5) =
            // 20 (Math.Round rounds halves to even) and j = 188/4 = 47.
            int i = (int)Math.Round((89 - lat) / 2), j = (int)Math.Round((lon + 178) / 4);
            if (i < 0) i = 0; if (i > 89) i = 89;
            // Longitude wraps instead of clamping. Lon 180 gives round(89.5) = 90, which wraps to
            // column 0 (-178°).
            j = ((j % 90) + 90) % 90;
            return Drap[i, j];
        }

        public byte[,] Aurora;          // [lat 0..180, lon 0..359], 0..100 % OVATION probability
        public DateTime AuroraTime;
        public int AurAt(double lat, double lon)
        {
            if (Aurora == null) return 0;
            int i = (int)Math.Round(lat + 90), j = (int)Math.Round(lon);
            if (i < 0) i = 0; if (i > 180) i = 180;
            j = ((j % 360) + 360) % 360;
            return Aurora[i, j];
        }

        // bilinear over the 1° grid, faded in smoothly between 25° and 32° latitude
        public static double AurAtF(byte[,] a, double lat, double lon)
        {
            if (a == null) return 0;
            double y = lat + 90; if (y < 0) y = 0; if (y > 180) y = 180;
            double x = ((lon % 360) + 360) % 360;
            int i0 = (int)Math.Floor(y), j0 = (int)Math.Floor(x);
            // The upper row clamps at the pole (180), and the next column wraps from 359 to 0.
            int i1 = Math.Min(180, i0 + 1), j1 = (j0 + 1) % 360;
            // Keeps j0 within 0..359 should x land on 360.
            j0 %= 360;
            double fy = y - Math.Floor(y), fx = x - Math.Floor(x);
            double v = (a[i0, j0] * (1 - fx) + a[i0, j1] * fx) * (1 - fy) + (a[i1, j0] * (1 - fx) + a[i1, j1] * fx) * fy;
            // Smoothstep fade on |lat|: g is 0 at 25° and 1 at 32°. At 27°, g = 2/7 ≈ 0.286, so
            // the factor is 0.0816 × 2.43 ≈ 0.20.
            double g = (Math.Abs(lat) - 25) / 7; g = g < 0 ? 0 : g > 1 ? 1 : g; return v * g * g * (3 - 2 * g);
        }

        public DateTime KpTime, Kp1mTime, Kp3hTime, SwTime, SfiTime, XTime, EssnTime, BzTime;
        public double Kp = double.NaN, Kp1m = double.NaN, Kp3h = double.NaN, KpAlert = double.NaN, SwSpeed = double.NaN, Sfi = double.NaN, XFlux = double.NaN, Essn = double.NaN, Bz = double.NaN;
        public string KpSrc = "";
        // which source is behind the actual Bz value: NOAA RTSW (1-min) or the hamqsl fallback
        public string BzSrc = "";
        public List<WsprSpot> Wspr;
        public List<double[]> Activity;
        public DateTime WsprTime;
        public List<double[]> WsprGlobal;
        public DateTime WsprGlobalTime;
        public long WsprGlobalMs;
        public string WsprState = L.T("lädt …");
        public string WsprGlobalState = L.T("lädt …");
        public string KpAlertNote = "";
        public DateTime DrapFetched;
        public DateTime FlareStart = DateTime.MinValue; public bool FlareActive; public double FlarePeak;
        public string Errors = "";

        // GOES X-ray class letter with its multiplier
        public static string XClass(double f)
        {
            if (double.IsNaN(f) || f <= 0) return "--";
            string[] cls = { "A", "B", "C", "M", "X" };
            double b = 1e-8; int c = 0;
            // Each class is one decade above the one before, starting at A = 1e-8. Example: 3.2e-5
            // gives M3.2. Values above the X decade keep the X letter, so 2e-3 gives X200.0.
            while (c < 4 && f >= b * 10) { b *= 10; c++; }
            return cls[c] + (f / b).ToString("0.0", CultureInfo.InvariantCulture);
        }

        static WebClient Wc() { return new WebClient { Headers = { { "User-Agent", "IonoWatch/1.0" } }, Encoding = Encoding.UTF8 }; }

        public void FetchDrap()
        {
            try
            {
                string txt; using (var wc = Wc()) txt = wc.DownloadString("https://services.swpc.noaa.gov/text/drap_global_frequencies.txt");
                var grid = new float[90, 90]; int rows = 0; float max = 0; bool header = false;
                foreach (string raw in txt.Split('\n'))
                {
                    string line = raw.TrimEnd('\r'); Match m;
                    if ((m = Regex.Match(line, @"Product Valid At\s*:\s*(\d{4}-\d\d-\d\d \d\d:\d\d)")).Success)
                        DrapValid = DateTime.SpecifyKind(DateTime.ParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                    else if ((m = Regex.Match(line, @"X-RAY Message\s*:\s*(.*)$")).Success) DrapX = m.Groups[1].Value.Trim();
                    else if ((m = Regex.Match(line, @"Proton Message\s*:\s*(.*)$")).Success) DrapP = m.Groups[1].Value.Trim();
                    else if (!header && Regex.IsMatch(line, @"^\s+-178\s+-174")) header = true;   // longitude header row
                    else if ((m = Regex.Match(line, @"^\s*(-?\d+)\s*\|(.*)$")).Success)
                    {
                        // Row labels map to index (89 - lat) / 2 with integer division. Rows
                        // outside 0..89 are skipped.
                        int lat = int.Parse(m.Groups[1].Value), i = (89 - lat) / 2;
                        if (i >= 0 && i <= 89)
                        {
                            string[] cells = m.Groups[2].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Cells past 90 are ignored, and missing cells stay 0. A parse error
                            // aborts the whole fetch.
                            for (int j = 0; j < Math.Min(90, cells.Length); j++) { float v = float.Parse(cells[j], CultureInfo.InvariantCulture); grid[i, j] = v; if (v > max) max = v; }
                            rows++;
                        }
                    }
                }
                // Fewer than 80 rows keeps the previous grid. DrapValid, DrapX and DrapP are
                // already updated by this point.
                if (rows >= 80) { Drap = grid; DrapMax = max; DrapFetched = DateTime.UtcNow; }
            }
            catch (Exception ex) { Errors = L.T("D-RAP: ") + ex.Message; Net.Fail("D-RAP", ex); }
        }

        public void FetchAurora()
        {
            try
            {
                string j; using (var wc = Wc()) j = wc.DownloadString("https://services.swpc.noaa.gov/json/ovation_aurora_latest.json");
                var grid = new byte[181, 360]; int n = 0;
                var mt = Regex.Match(j, "\"Observation Time\"\\s*:\\s*\"([^\"]+)\"");
                // coordinates as [lon, lat, probability]
                foreach (Match m in Regex.Matches(j, @"\[(\d+),\s*(-?\d+),\s*(\d+)\]"))
                {
                    int lon = int.Parse(m.Groups[1].Value), lat = int.Parse(m.Groups[2].Value), p = int.Parse(m.Groups[3].Value);
                    // Probability is capped at 100 to fit a byte. A repeated coordinate overwrites
                    // the earlier one.
                    if (lon >= 0 && lon <= 359 && lat >= -90 && lat <= 90) { grid[lat + 90, lon] = (byte)Math.Min(100, p); n++; }
                }
                // A full grid has 181 × 360 = 65160 points. Requiring more than 60000 rejects
                // short responses and keeps the previous grid.
                if (n > 60000) { Aurora = grid; if (mt.Success) AuroraTime = DateTime.Parse(mt.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal); }
            }
            catch (Exception ex) { Errors = L.T("OVATION: ") + ex.Message; Net.Fail("OVATION", ex); }
        }

        // WSPR spots of the last 30 min with exactly one end within 1000 km of the home position,
        // plus the spot activity per band on a 5° grid
        public void FetchWspr(double qLat, double qLon)
        {
            try
            {
                var ci = CultureInfo.InvariantCulture;
                string lat = qLat.ToString("0.000", ci), lon = qLon.ToString("0.000", ci);
                // Longitude half-width of the prefilter box for 1000 km. At 50°, cos is 0.643,
                // giving 1000 / 71.5 + 0.5 ≈ 14.5°. Max(0.2) caps it near the poles at about
                // 45.5°. The latitude half-width of 9.5° is about 1056 km. The exact 1000 km test
                // is greatCircleDistance in metres.
                double dLon = 1000 / (111.2 * Math.Max(0.2, Math.Cos(qLat * Math.PI / 180))) + 0.5;
                Func<string, string> box = p => "(" + p + "_lat BETWEEN " + (qLat - 9.5).ToString("0.0", ci) + " AND " + (qLat + 9.5).ToString("0.0", ci) + " AND " + p + "_lon BETWEEN " + (qLon - dLon).ToString("0.0", ci) + " AND " + (qLon + dLon).ToString("0.0", ci) + ")";
                // nr is true when the receiver is within 1000 km of home. The if(nr, …) columns
                // then describe the far station, and nc names the near one. NOT (nr AND nt) drops
                // paths with both ends local. Incoming (f[5]) is therefore nr: the home area heard
                // the far station.
                string q = "SELECT band, if(nr, tx_sign, rx_sign) AS c, if(nr, tx_loc, rx_loc) AS l, if(nr, tx_lat, rx_lat) AS la, if(nr, tx_lon, rx_lon) AS lo, nr, if(nr, rx_sign, tx_sign) AS nc, toUnixTimestamp(max(time)) AS t, toInt32(round(median(snr))) AS s, any(power) AS p, count() AS n FROM (SELECT band, time, rx_sign, rx_loc, rx_lat, rx_lon, tx_sign, tx_loc, tx_lat, tx_lon, snr, power, greatCircleDistance(rx_lon, rx_lat, " + lon + ", " + lat + ") < 1000000 AS nr, greatCircleDistance(tx_lon, tx_lat, " + lon + ", " + lat + ") < 1000000 AS nt FROM wspr.rx WHERE time > now() - INTERVAL 30 MINUTE AND band IN (1,3,5,7,10,14,18,21,24,28,50) AND (" + box("rx") + " OR " + box("tx") + ")) WHERE (nr OR nt) AND NOT (nr AND nt) GROUP BY band, c, l, la, lo, nr, nc LIMIT 30000 FORMAT TSV";
                string tsv; using (var wc = Wc()) tsv = wc.DownloadString("https://db1.wspr.live/?query=" + Uri.EscapeDataString(q));
                var spots = new List<WsprSpot>();
                int[] bands = { 1, 3, 5, 7, 10, 14, 18, 21, 24, 28, 50 };
                foreach (string raw in tsv.Split('\n'))
                {
                    string[] f = raw.TrimEnd('\r').Split('\t');
                    // Short lines, including the trailing empty one, are skipped.
                    if (f.Length < 11) continue;
                    // Band is stored as an index into bands, not as MHz.
                    int b = Array.IndexOf(bands, int.Parse(f[0], ci));
                    if (b < 0) continue;
                    spots.Add(new WsprSpot
                    {
                        Band = b, Call = f[1], Loc = f[2],
                        Lat = double.Parse(f[3], ci), Lon = double.Parse(f[4], ci),
                        Incoming = f[5] == "1", Near = f[6],
                        T = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(f[7], ci)),
                        Snr = int.Parse(f[8], ci), PowerDbm = int.Parse(f[9], ci), Count = int.Parse(f[10], ci)
                    });
                }
                string cond = "time > now() - INTERVAL 30 MINUTE AND band IN (1,3,5,7,10,14,18,21,24,28,50)";
                // Each spot is counted twice, once at its transmitter cell and once at its
                // receiver cell.
                string q2 = "SELECT band, la, lo, sum(c) AS n FROM (SELECT band, round(tx_lat/5)*5 AS la, round(tx_lon/5)*5 AS lo, count() AS c FROM wspr.rx WHERE " + cond + " GROUP BY band, la, lo UNION ALL SELECT band, round(rx_lat/5)*5 AS la, round(rx_lon/5)*5 AS lo, count() AS c FROM wspr.rx WHERE " + cond + " GROUP BY band, la, lo) GROUP BY band, la, lo FORMAT TSV";
                string tsv2; using (var wc = Wc()) tsv2 = wc.DownloadString("https://db1.wspr.live/?query=" + Uri.EscapeDataString(q2));
                var act = new List<double[]>();
                foreach (string raw in tsv2.Split('\n'))
                {
                    string[] f = raw.TrimEnd('\r').Split('\t');
                    if (f.Length < 4) continue;
                    int b = Array.IndexOf(bands, int.Parse(f[0], ci));
                    // Entry layout: band index, lat, lon, count.
                    if (b >= 0) act.Add(new double[] { b, double.Parse(f[1], ci), double.Parse(f[2], ci), double.Parse(f[3], ci) });
                }
                // Assigned only after both queries succeed, so a failure keeps the previous spots
                // and activity.
                Wspr = spots; Activity = act; WsprTime = DateTime.UtcNow; WsprState = "ok";
            }
            catch (Exception ex) { WsprState = L.T("nicht erreichbar (") + ex.Message + ")"; Net.Fail("WSPR", ex); }
        }

        // worldwide WSPR paths of the last 30 min (1000..20000 km) on a 2° grid
        public void FetchWsprGlobal()
        {
            try
            {
                var ci = CultureInfo.InvariantCulture;
                var sw = Stopwatch.StartNew();
                // snr + 50 - power references SNR to a 50 dBm transmitter: snr -10 at 37 dBm gives
                // 3. uniqExact counts distinct transmitter/receiver pairs per 2° cell pair.
                string q = "SELECT band, round(tx_lat/2)*2 AS a, round(tx_lon/2)*2 AS b, round(rx_lat/2)*2 AS c, round(rx_lon/2)*2 AS d, toInt32(round(median(snr + 50 - power))) AS s, uniqExact(tx_sign, rx_sign) AS n, toUnixTimestamp(max(time)) AS t FROM wspr.rx WHERE time > now() - INTERVAL 30 MINUTE AND band IN (1,3,5,7,10,14,18,21,24,28,50) AND distance BETWEEN 1000 AND 20000 GROUP BY band, a, b, c, d FORMAT TSV";
                string tsv; using (var wc = Wc()) tsv = wc.DownloadString("https://db1.wspr.live/?query=" + Uri.EscapeDataString(q));
                int[] bands = { 1, 3, 5, 7, 10, 14, 18, 21, 24, 28, 50 };
                var paths = new List<double[]>();
                foreach (string raw in tsv.Split('\n'))
                {
                    string[] f = raw.TrimEnd('\r').Split('\t');
                    if (f.Length < 8) continue;
                    int b = Array.IndexOf(bands, int.Parse(f[0], ci));
                    // Entry layout: band index, tx lat, tx lon, rx lat, rx lon, SNR, pairs, unix
                    // time.
                    if (b >= 0) paths.Add(new double[] { b, double.Parse(f[1], ci), double.Parse(f[2], ci), double.Parse(f[3], ci), double.Parse(f[4], ci), double.Parse(f[5], ci), double.Parse(f[6], ci), double.Parse(f[7], ci) });
                }
                WsprGlobal = paths; WsprGlobalTime = DateTime.UtcNow; WsprGlobalMs = sw.ElapsedMilliseconds; WsprGlobalState = "ok";
            }
            catch (Exception ex) { WsprGlobalState = L.T("nicht erreichbar (") + ex.Message + ")"; }
        }

        /// <summary>
        /// Forces exactly one trailing Z, so timestamps without a zone are read as UTC.
        /// </summary>
        static DateTime Utc(string t) { return DateTime.Parse(t.Replace(" ", "T").TrimEnd('Z') + "Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal); }
        /// <summary>
        /// Accepts boxed numbers and numeric strings. Null or unparsable input gives NaN.
        /// </summary>
        static double D(object o)
        {
            if (o == null) return double.NaN;
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { double v; return double.TryParse(o.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN; }
        }

        // Planetary K-index 1-min from NOAA SWPC: latest value and its timestamp,
        // plus the value carried over from just before the current 3-h slot
        public static bool Kp1mParse(string json, out double latest, out DateTime latestT, out double carry, out string carryNote)
        {
            latest = carry = double.NaN; latestT = DateTime.MinValue; carryNote = "";
            var raw = new System.Collections.Generic.List<KeyValuePair<DateTime, double>>();
            foreach (Dictionary<string, object> o in (object[])Js.DeserializeObject(json))
            {
                double k = D(o["estimated_kp"]); if (!double.IsNaN(k)) raw.Add(new KeyValuePair<DateTime, double>(Utc((string)o["time_tag"]), k));
            }
            if (raw.Count == 0) return false;
            // The last element is taken as the latest, so the feed order is relied on.
            latestT = raw[raw.Count - 1].Key; latest = raw[raw.Count - 1].Value;
            // in the first hour of the current 3-h slot, the last value of the 30 min before it is carried over
            DateTime slot = new DateTime(latestT.Year, latestT.Month, latestT.Day, latestT.Hour / 3 * 3, 0, 0, DateTimeKind.Utc);
            // Carry-over only applies in the first hour of a slot. At latest 12:40, entries with
            // 11:30 ≤ t < 12:00 qualify, and the last of them in feed order wins.
            if ((latestT - slot).TotalMinutes < 60)
                foreach (var kv in raw)
                    if (kv.Key < slot && kv.Key >= slot.AddMinutes(-30)) { carry = kv.Value; carryNote = "1-min (vor " + slot.ToString("HH:mm", CultureInfo.InvariantCulture) + " UTC)"; }
            return true;
        }

        public void FetchKpX()
        {
            DateTime now = DateTime.UtcNow;
            // Kp is the largest of the 1-min value, the carried-over value,
            // a recent 3-h value and the active NOAA alerts, warnings and G scale.
            var src = new List<string>(); double best = double.NaN;
            // A candidate replaces the best only if it is higher by more than 1e-9. Ties keep the
            // source tried first, so src always holds exactly one name and the order of tryV calls
            // matters.
            Action<double, string> tryV = delegate(double v, string n) {
                if (double.IsNaN(v)) return;
                if (double.IsNaN(best) || v > best + 1e-9) { best = v; src.Clear(); src.Add(n); }
            };
            try
            {
                string j; using (var wc = Wc()) j = wc.DownloadString("https://services.swpc.noaa.gov/json/planetary_k_index_1m.json");
                double k1; DateTime tt; double carry; string note;
                if (Kp1mParse(j, out k1, out tt, out carry, out note))
                {
                    Kp1m = k1; Kp1mTime = tt;
                    tryV(k1, "1-min");
                    if (carry > k1) tryV(carry, note);
                }
            }
            catch (Exception ex) { Errors = L.T("Kp: ") + ex.Message; Net.Fail("Kp", ex); }
            try
            {
                string j; using (var wc = Wc()) j = wc.DownloadString("https://services.swpc.noaa.gov/products/noaa-planetary-k-index.json");
                // rows are either dicts or arrays
                double kp3 = double.NaN; DateTime t3 = DateTime.MinValue;
                foreach (var row in (object[])Js.DeserializeObject(j))
                {
                    // Later rows overwrite earlier ones, leaving the newest 3-h value.
                    if (row is Dictionary<string, object>) { var d = (Dictionary<string, object>)row; kp3 = D(d["Kp"]); t3 = Utc((string)d["time_tag"]); }
                    else
                    {
                        // array rows: time in [0], Kp in [1]
                        var a = (object[])row; if (a.Length >= 2) { double v = D(a[1]); if (!double.IsNaN(v)) { kp3 = v; t3 = Utc((string)a[0]); } }
                    }
                }
                if (!double.IsNaN(kp3))
                {
                    Kp3h = kp3; Kp3hTime = t3;
                    // The 3-h value counts only if its slot began at most 4.5 h ago.
                    if ((now - t3).TotalHours <= 4.5)
                        tryV(kp3, "3-h " + t3.ToString("HH", CultureInfo.InvariantCulture) + "-" + t3.AddHours(3).ToString("HH", CultureInfo.InvariantCulture) + " UTC");
                }
            }
            catch { }
            // active NOAA K-index alerts and warnings
            try
            {
                double kpAlert = double.NaN; string kpAlertNote = "";
                string j; using (var wc = Wc()) j = wc.DownloadString("https://services.swpc.noaa.gov/products/alerts.json");
                foreach (Dictionary<string, object> a in (object[])Js.DeserializeObject(j))
                {
                    string msg = (a.ContainsKey("message") ? a["message"] as string : "") ?? "";
                    var m = Regex.Match(msg, @"(ALERT|WARNING): Geomagnetic K-index of (\d)");
                    if (!m.Success) continue;
                    double k = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    bool active = false;
                    if (m.Groups[1].Value == "ALERT")
                    {
                        // an alert holds from the threshold time to the end of its synoptic period
                        var mt = Regex.Match(msg, @"Threshold Reached: (\d{4} \w{3} \d{1,2}) (\d{2})(\d{2}) UTC");
                        if (mt.Success)
                        {
                            DateTime thr; if (DateTime.TryParseExact(mt.Groups[1].Value + " " + mt.Groups[2].Value + ":" + mt.Groups[3].Value, "yyyy MMM d HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out thr))
                            {
                                DateTime end = thr.AddHours(3);
                                var ms = Regex.Match(msg, @"Synoptic Period: (\d{2})\d{2}-(\d{2})\d{2}");
                                // The alert holds until the end of its synoptic period, which
                                // starts at hour h1 on or before the threshold day. With threshold
                                // 23:10 and period 2100-0000, d is 21:00 and the span is (0 - 21 +
                                // 24) % 24 = 3 h, so it ends at 00:00 the next day. With threshold
                                // 00:30, d (21:00 that day) is later than the threshold and moves
                                // back a day. A zero-length span counts as 3 h. Without a period
                                // line, end stays at threshold + 3 h.
                                if (ms.Success) { int h1 = int.Parse(ms.Groups[1].Value), h2 = int.Parse(ms.Groups[2].Value); DateTime d = thr.Date.AddHours(h1); if (d > thr) d = d.AddDays(-1); end = d.AddHours((h2 - h1 + 24) % 24 == 0 ? 3 : (h2 - h1 + 24) % 24); }
                                active = now >= thr && now < end;
                            }
                        }
                    }
                    else
                    {
                        // warning: holds from Valid From to Valid To (an extended warning: to Now Valid Until)
                        var mf = Regex.Match(msg, @"Valid From: (\d{4} \w{3} \d{1,2}) (\d{2})(\d{2}) UTC");
                        var mo = Regex.Match(msg, @"(?:Valid To|Now Valid Until): (\d{4} \w{3} \d{1,2}) (\d{2})(\d{2}) UTC");
                        var ic = CultureInfo.InvariantCulture; var ds = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
                        if (mf.Success && mo.Success)
                        {
                            DateTime t1; DateTime t2;
                            if (DateTime.TryParseExact(mf.Groups[1].Value + " " + mf.Groups[2].Value + ":" + mf.Groups[3].Value, "yyyy MMM d HH:mm", ic, ds, out t1)
                                && DateTime.TryParseExact(mo.Groups[1].Value + " " + mo.Groups[2].Value + ":" + mo.Groups[3].Value, "yyyy MMM d HH:mm", ic, ds, out t2))
                                active = now >= t1 && now <= t2;
                        }
                    }
                    // A warning of K5 is ranked as 4. The note below shows both figures.
                    if (m.Groups[1].Value == "WARNING") k -= 1;   // a warning counts one step lower
                    if (active && (double.IsNaN(kpAlert) || k > kpAlert)) { kpAlert = k; kpAlertNote = m.Groups[1].Value == "ALERT" ? ("Alarm K" + k.ToString("0", CultureInfo.InvariantCulture)) : ("Warnung K" + (k + 1).ToString("0", CultureInfo.InvariantCulture) + " (gewertet " + k.ToString("0", CultureInfo.InvariantCulture) + ")"); }
                }
                // current NOAA G scale counts as Kp 4 + G
                try
                {
                    string j3; using (var wc = Wc()) j3 = wc.DownloadString("https://services.swpc.noaa.gov/products/noaa-scales.json");
                    // Takes the G scale inside the "0" entry. Singleline lets .*? span lines, and
                    // laziness stops at the first G.
                    var mg = Regex.Match(j3, "\"0\"\\s*:\\s*\\{.*?\"G\"\\s*:\\s*\\{\\s*\"Scale\"\\s*:\\s*\"(\\d)\"", RegexOptions.Singleline);
                    // G1 maps to 5 and G3 to 7. It replaces an alert value only if higher, and G0
                    // is ignored.
                    if (mg.Success) { int g = int.Parse(mg.Groups[1].Value); if (g > 0 && (double.IsNaN(kpAlert) || g + 4 > kpAlert)) { kpAlert = 4 + g; kpAlertNote = "G" + g; } }
                }
                catch { }
                // Set to NaN when nothing is active, but left unchanged if the alerts fetch fails.
                KpAlert = kpAlert; KpAlertNote = kpAlertNote;
                tryV(kpAlert, "NOAA " + kpAlertNote);
            }
            catch { }
            // If every source failed, Kp, KpTime and KpSrc keep their previous values.
            if (!double.IsNaN(best)) { Kp = best; KpTime = now; KpSrc = string.Join(", ", src.ToArray()); }
            // Bz: mean of the last 20 min of the 1-min RTSW source (hamqsl only as a fallback)
            bool rtswBz = false;
            try
            {
                string j; using (var wc = Wc()) j = wc.DownloadString("https://services.swpc.noaa.gov/json/rtsw/rtsw_mag_1m.json");
                double sum = 0; int n = 0; DateTime last = DateTime.MinValue;
                var vals = new System.Collections.Generic.List<KeyValuePair<DateTime, double>>();
                foreach (Dictionary<string, object> o in (object[])Js.DeserializeObject(j))
                {
                    // Records carrying an "active" key that is not true are skipped. Records
                    // without the key are kept.
                    if (o.ContainsKey("active") && !(o["active"] is bool && (bool)o["active"])) continue;   // only the active spacecraft
                    double v = D(o["bz_gsm"]); if (double.IsNaN(v)) continue;
                    DateTime t = Utc((string)o["time_tag"]); vals.Add(new KeyValuePair<DateTime, double>(t, v));
                    if (t > last) last = t;
                }
                // The 20-min window is measured back from the newest sample, not from now.
                foreach (var kv in vals) if (kv.Key > last.AddMinutes(-20)) { sum += kv.Value; n++; }
                // Needs at least 5 samples and a newest sample younger than 30 min. Otherwise Bz
                // keeps its previous value.
                if (n >= 5) { var age = now - last; if (age.TotalMinutes < 30) { Bz = sum / n; BzTime = last; BzSrc = "NOAA RTSW, Mittel 20 min (" + n + " Werte)"; rtswBz = true; } }
            }
            catch { }
            // solar wind speed: mean of the last 20 min of the 1-min RTSW stream
            try
            {
                string j; using (var wc = Wc()) j = wc.DownloadString("https://services.swpc.noaa.gov/json/rtsw/rtsw_wind_1m.json");
                double sum = 0; int n = 0; DateTime last = DateTime.MinValue;
                var vals = new System.Collections.Generic.List<KeyValuePair<DateTime, double>>();
                foreach (Dictionary<string, object> o in (object[])Js.DeserializeObject(j))
                {
                    if (o.ContainsKey("active") && !(o["active"] is bool && (bool)o["active"])) continue;
                    double v = D(o.ContainsKey("proton_speed") ? o["proton_speed"] : null); if (double.IsNaN(v)) continue;
                    DateTime t = Utc((string)o["time_tag"]); vals.Add(new KeyValuePair<DateTime, double>(t, v));
                    if (t > last) last = t;
                }
                foreach (var kv in vals) if (kv.Key > last.AddMinutes(-20)) { sum += kv.Value; n++; }
                if (n >= 5) { SwSpeed = sum / n; SwTime = last; }
            }
            catch { }
            try
            {
                // hamqsl: Bz fallback without a fresh RTSW value, and SFI; at most every 55 min
                if ((!rtswBz && (DateTime.UtcNow - BzTime).TotalMinutes >= 55) || double.IsNaN(Sfi) || (DateTime.UtcNow - SfiTime).TotalMinutes >= 55)
                {
                    string xml; using (var wc = Wc()) xml = wc.DownloadString("https://www.hamqsl.com/solarxml.php");
                    var m = Regex.Match(xml, @"<magneticfield>\s*(-?[\d.]+)");
                    // The hamqsl Bz is used only when RTSW gave no value in this pass.
                    if (!rtswBz && m.Success) { Bz = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); BzTime = DateTime.UtcNow; BzSrc = "hamqsl (Ersatz)"; }
                    var m2 = Regex.Match(xml, @"<solarflux>\s*([\d.]+)");
                    if (m2.Success) { Sfi = double.Parse(m2.Groups[1].Value, CultureInfo.InvariantCulture); SfiTime = DateTime.UtcNow; }
                }
            }
            catch (Exception ex) { Errors = L.T("Bz: ") + ex.Message; Net.Fail("Bz", ex); }
            // Soft X-ray (0.1–0.8 nm), GOES
            try
            {
                string j; using (var wc = Wc()) j = wc.DownloadString("https://services.swpc.noaa.gov/json/goes/primary/xrays-6-hour.json");
                // Relies on time_tag, flux and energy appearing in that order within one flat
                // object, and keeps only the 0.1-0.8 nm channel.
                var ms = Regex.Matches(j, "\\{\"time_tag\":\\s*\"([^\"]+)\"[^}]*?\"flux\":\\s*([\\d.eE+-]+)[^}]*?\"energy\":\\s*\"0\\.1-0\\.8nm\"");
                if (ms.Count > 0)
                {
                    var m = ms[ms.Count - 1];
                    XFlux = double.Parse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                    XTime = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    // event = run above the flare threshold; more than an hour below ends the event
                    DateTime evStart = DateTime.MinValue, evLast = DateTime.MinValue; double evMax = 0; bool prevStrong = false;
                    foreach (Match mm in ms)
                    {
                        double f = double.Parse(mm.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                        DateTime t = DateTime.Parse(mm.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                        // 1e-5 W/m² is the start of class M (XClass gives "M1.0").
                        bool strong = f >= 1e-5;
                        // A new run above the threshold starts a new event only if more than 60
                        // min have passed since the last strong sample. Otherwise it continues the
                        // previous event's start and peak.
                        if (strong && !prevStrong) { if (evLast == DateTime.MinValue || (t - evLast).TotalMinutes > 60) { evStart = t; evMax = 0; } }
                        if (strong) { evLast = t; if (f > evMax) evMax = f; }
                        prevStrong = strong;
                    }
                    // The flare counts as active while the newest strong sample is within 60 min
                    // of the latest reading.
                    FlareActive = evLast != DateTime.MinValue && (XTime - evLast).TotalMinutes <= 60;
                    FlareStart = FlareActive ? evStart : DateTime.MinValue;
                    FlarePeak = FlareActive ? evMax : 0;
                }
            }
            catch (Exception ex) { Errors = "X-ray: " + ex.Message; Net.Fail("X-ray", ex); }
        }
    }
}
