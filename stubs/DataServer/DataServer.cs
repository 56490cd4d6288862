// Stand-in for the internet data sources of IonoWatch, for runs on this machine only (all on 127.0.0.1).
// With DataServer=127.0.0.1:8580 in UtcClockMap.ini the program asks http://127.0.0.1:8580/<host><path>
// instead of https://<host><path>; this program answers in the shapes the program's parsers read:
//   www.hamqsl.com/solarxml.php, services.swpc.noaa.gov (Kp 3 h and 1 min, alerts, scales, RTSW mag/wind,
//   GOES X-rays, D-RAP text grid, OVATION aurora grid), prop.kc2g.com (essn, MUF contours, stations),
//   db1.wspr.live (the three ClickHouse queries, computed from a spot table), beta.reversebeacon.net/spots.php,
//   www.country-files.com/cty/cty.dat, and any file below www/<host>/<path> beside this exe (ITU-R engine stand-in).
// Feeds.cs: RBN telnet (port 7000), PSKReporter MQTT (1883), CW Skimmer telnet (7300).
// The values come from the files in the data folder (stubs/DataServer/data), read again on every request;
// ages there are minutes before now, so every time stamp is relative to the current time.
// Without its data file a source is down (HTTP 503, telnet closes, MQTT refuses).
// Start: mono bin/stubs/DataServer.exe [data folder] [http port]   (defaults: stubs/DataServer/data, 8580)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static partial class DataServer
{
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    static string dataDir, wwwDir;
    static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    static void Main(string[] args)
    {
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(exeDir, "../../stubs/DataServer/data"));
        wwwDir = Path.Combine(exeDir, "www");
        int port = args.Length > 1 ? int.Parse(args[1]) : 8580;
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("DataServer: http://127.0.0.1:" + port + "/, data " + dataDir);
        StartFeeds();
        while (true)
        {
            var ctx = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        int code = 200; byte[] body;
        try
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            var q = Query(ctx.Request.Url.Query);
            string file = path.Contains("..") ? null : Path.Combine(wwwDir, path);
            if (file != null && File.Exists(file)) body = File.ReadAllBytes(file);
            else
            {
                string s = Answer(path, q);
                if (s == null) { code = 404; s = "404 not found: " + path; }
                body = Encoding.UTF8.GetBytes(s);
            }
        }
        catch (FileNotFoundException ex) { code = 503; body = Encoding.UTF8.GetBytes("source down, no data file: " + Path.GetFileName(ex.FileName)); }
        catch (Exception ex) { code = 500; body = Encoding.UTF8.GetBytes(ex.ToString()); }
        try
        {
            ctx.Response.StatusCode = code;
            ctx.Response.KeepAlive = false;   // no idle connection is left behind when the stand-in stops
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
        catch { }
        Console.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss") + " " + code + " " + ctx.Request.Url.PathAndQuery.Substring(0, Math.Min(100, ctx.Request.Url.PathAndQuery.Length)));
    }

    static Dictionary<string, string> Query(string qs)
    {
        var d = new Dictionary<string, string>();
        foreach (string p in qs.TrimStart('?').Split('&'))
        {
            int i = p.IndexOf('='); if (i > 0) d[p.Substring(0, i)] = Uri.UnescapeDataString(p.Substring(i + 1).Replace('+', ' '));
        }
        return d;
    }

    static string Answer(string path, Dictionary<string, string> q)
    {
        switch (path)
        {
            case "www.hamqsl.com/solarxml.php": return Hamqsl();
            case "services.swpc.noaa.gov/products/noaa-planetary-k-index.json": return Kp3h();
            case "services.swpc.noaa.gov/json/planetary_k_index_1m.json": return Kp1m();
            case "services.swpc.noaa.gov/products/alerts.json": return Alerts();
            case "services.swpc.noaa.gov/products/noaa-scales.json": return Scales();
            case "services.swpc.noaa.gov/json/rtsw/rtsw_mag_1m.json": return Rtsw(true);
            case "services.swpc.noaa.gov/json/rtsw/rtsw_wind_1m.json": return Rtsw(false);
            case "services.swpc.noaa.gov/json/goes/primary/xrays-6-hour.json": return Xrays();
            case "services.swpc.noaa.gov/text/drap_global_frequencies.txt": return Drap();
            case "services.swpc.noaa.gov/json/ovation_aurora_latest.json": return Ovation();
            case "prop.kc2g.com/api/essn.json": return Essn();
            case "prop.kc2g.com/api/stations.json": return Stations();
            case "prop.kc2g.com/renders/current/mufd-normal-now.geojson": return MufContours();
            case "db1.wspr.live/": return q.ContainsKey("query") ? Wspr(q["query"]) : null;
            case "beta.reversebeacon.net/spots.php": return RbnSpots(q);
            case "www.country-files.com/cty/cty.dat": return File.ReadAllText(Path.Combine(dataDir, "cty.dat"));
        }
        return null;
    }

    // ---------- data files ----------
    // space.txt: "key = value  # comment"; a key may repeat (alert, warning)
    static List<KeyValuePair<string, string>> Values()
    {
        var r = new List<KeyValuePair<string, string>>();
        foreach (string raw in File.ReadAllLines(Path.Combine(dataDir, "space.txt")))
        {
            string l = Uncomment(raw); int i = l.IndexOf('=');
            if (i > 0) r.Add(new KeyValuePair<string, string>(l.Substring(0, i).Trim().ToLowerInvariant(), l.Substring(i + 1).Trim()));
        }
        return r;
    }
    // "#" at the line start or after a blank starts a comment ("W3LPL-#" is a call)
    static string Uncomment(string l) { return Regex.Replace(l, @"(^|\s)#.*$", ""); }
    static string Val(List<KeyValuePair<string, string>> v, string key, string def = "")
    {
        foreach (var kv in v) if (kv.Key == key) return kv.Value;
        return def;
    }
    static double[] Nums(string s) { return s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, Ci)).ToArray(); }
    static double Num(List<KeyValuePair<string, string>> v, string key, double def) { var a = Nums(Val(v, key)); return a.Length > 0 ? a[0] : def; }
    // spot files: one spot a line, fields separated by blanks, # starts a comment
    internal static List<string[]> Rows(string name)
    {
        var r = new List<string[]>();
        foreach (string raw in File.ReadAllLines(Path.Combine(dataDir, name)))
        {
            var f = Uncomment(raw).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length > 0) r.Add(f);
        }
        return r;
    }
    static string F(double x) { return x.ToString("0.######", Ci); }
    static string Iso(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:ss", Ci); }
    static DateTime Minute(DateTime t) { return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc); }
    static long Unix(DateTime t) { return (long)(t - Epoch).TotalSeconds; }

    // ---------- hamqsl ----------
    static string Hamqsl()
    {
        var v = Values(); var now = DateTime.UtcNow;
        var kp = Nums(Val(v, "kp", "0"));
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<solar>\n<solardata>\n<source url=\"http://www.hamqsl.com/solar.html\">N0NBH</source>\n");
        Action<string, string> tag = (t, x) => sb.Append("<" + t + ">" + x + "</" + t + ">\n");
        tag("updated", " " + now.ToString("dd MMM yyyy HH00", Ci) + " GMT");
        tag("solarflux", Val(v, "solarflux"));
        tag("aindex", " " + Val(v, "aindex"));
        tag("kindex", " " + Math.Round(kp[kp.Length - 1]).ToString(Ci));
        tag("xray", XClass(Flux(v, now)));
        tag("sunspots", Val(v, "sunspots"));
        tag("solarwind", Val(v, "wind"));
        tag("magneticfield", " " + Val(v, "bz"));
        sb.Append("<calculatedconditions>\n");
        foreach (var kv in v)
            if (kv.Key.StartsWith("band "))
            {
                var dn = kv.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string name = kv.Key.Substring(5).Trim();
                sb.Append("<band name=\"" + name + "\" time=\"day\">" + dn[0] + "</band>\n");
                sb.Append("<band name=\"" + name + "\" time=\"night\">" + dn[dn.Length - 1] + "</band>\n");
            }
        sb.Append("</calculatedconditions>\n</solardata>\n</solar>\n");
        return sb.ToString();
    }

    static string XClass(double f)
    {
        string[] cls = { "A", "B", "C", "M", "X" };
        double b = 1e-8; int c = 0;
        while (c < 4 && f >= b * 10) { b *= 10; c++; }
        return cls[c] + (f / b).ToString("0.0", Ci);
    }

    // ---------- NOAA SWPC ----------
    static readonly int[] Ap = { 0, 2, 3, 4, 5, 6, 7, 9, 12, 15, 18, 22, 27, 32, 39, 48, 56, 67, 80, 94, 111, 132, 154, 179, 207, 236, 300, 400 };
    static string Kp3h()
    {
        var v = Values(); var kp = Nums(Val(v, "kp", "0"));
        DateTime now = DateTime.UtcNow, last = now.Date.AddHours(now.Hour / 3 * 3 - 3);
        bool arrays = Val(v, "kp_rows") == "arrays";
        var rows = new List<string>();
        if (arrays) rows.Add("[\"time_tag\",\"Kp\",\"a_running\",\"station_count\"]");
        for (int i = 0; i < kp.Length; i++)
        {
            DateTime t = last.AddHours(-3 * (kp.Length - 1 - i));
            int ap = Ap[Math.Min(27, (int)Math.Round(kp[i] * 3))];
            rows.Add(arrays ? "[\"" + t.ToString("yyyy-MM-dd HH:mm:ss.fff", Ci) + "\",\"" + kp[i].ToString("0.00", Ci) + "\",\"" + ap + "\",\"8\"]"
                : "{\"time_tag\":\"" + Iso(t) + "\",\"Kp\":" + F(kp[i]) + ",\"a_running\":" + ap + ",\"station_count\":8}");
        }
        return "[" + string.Join(",\n", rows) + "]";
    }

    static string Kp1m()
    {
        var v = Values(); DateTime now = Minute(DateTime.UtcNow), slot = now.Date.AddHours(now.Hour / 3 * 3);
        double k = Num(v, "kp1m", 0), before = Num(v, "kp1m_before", k);
        var rows = new List<string>();
        for (int m = 359; m >= 0; m--)
        {
            DateTime t = now.AddMinutes(-m); double x = t >= slot ? k : before;
            int n = (int)Math.Round(x * 3), b = (n + 1) / 3;
            rows.Add("{\"time_tag\":\"" + Iso(t) + "\",\"kp_index\":" + b + ",\"estimated_kp\":" + F(x) + ",\"kp\":\"" + b + (n - 3 * b < 0 ? "M" : n - 3 * b > 0 ? "P" : "Z") + "\"}");
        }
        return "[" + string.Join(",", rows) + "]";
    }

    static string Msg(string s) { return "\"" + s.Replace("\n", "\\r\\n") + "\""; }
    static string Alerts()
    {
        var v = Values(); DateTime now = Minute(DateTime.UtcNow);
        var items = new List<KeyValuePair<DateTime, string>>(); int serial = 1000;
        const string f = "yyyy MMM d HHmm";
        foreach (var kv in v)
        {
            var a = kv.Key == "alert" || kv.Key == "warning" ? Nums(kv.Value) : null;
            if (kv.Key == "alert")
            {
                DateTime thr = now.AddMinutes(-a[1]), iss = thr.AddMinutes(5);
                int h1 = thr.Hour / 3 * 3;
                items.Add(new KeyValuePair<DateTime, string>(iss, "{\"product_id\":\"K0" + a[0] + "A\",\"issue_datetime\":\"" + iss.ToString("yyyy-MM-dd HH:mm:ss.fff", Ci) + "\",\"message\":" + Msg(
                    "Space Weather Message Code: ALTK0" + a[0] + "\nSerial Number: " + serial++ + "\nIssue Time: " + iss.ToString(f, Ci) + " UTC\n\nALERT: Geomagnetic K-index of " + a[0] +
                    "\nThreshold Reached: " + thr.ToString(f, Ci) + " UTC\nSynoptic Period: " + h1.ToString("00") + "00-" + ((h1 + 3) % 24).ToString("00") + "00 UTC\n \nActive Warning: Yes") + "}"));
            }
            else if (kv.Key == "warning")
            {
                DateTime from = now.AddMinutes(-a[1]), to = now.AddMinutes(a[2]), iss = from.AddMinutes(-30);
                items.Add(new KeyValuePair<DateTime, string>(iss, "{\"product_id\":\"K0" + a[0] + "W\",\"issue_datetime\":\"" + iss.ToString("yyyy-MM-dd HH:mm:ss.fff", Ci) + "\",\"message\":" + Msg(
                    "Space Weather Message Code: WARK0" + a[0] + "\nSerial Number: " + serial++ + "\nIssue Time: " + iss.ToString(f, Ci) + " UTC\n\nWARNING: Geomagnetic K-index of " + a[0] + " expected" +
                    "\nValid From: " + from.ToString(f, Ci) + " UTC\nValid To: " + to.ToString(f, Ci) + " UTC\nWarning Condition: Onset") + "}"));
            }
        }
        return "[" + string.Join(",\n", items.OrderByDescending(x => x.Key).Select(x => x.Value)) + "]";
    }

    static string Scales()
    {
        var s = Nums(Val(Values(), "scales", "0 0 0")); var now = DateTime.UtcNow;
        string[] txt = { "none", "minor", "moderate", "strong", "severe", "extreme" };
        Func<string, string> day = k => "\"" + k + "\":{\"DateStamp\":\"" + now.ToString("yyyy-MM-dd", Ci) + "\",\"TimeStamp\":\"" + now.ToString("HH:mm:ss", Ci) + "\"," +
            "\"R\":{\"Scale\":\"" + s[0] + "\",\"Text\":\"" + txt[(int)s[0]] + "\",\"MinorProb\":null,\"MajorProb\":null}," +
            "\"S\":{\"Scale\":\"" + s[1] + "\",\"Text\":\"" + txt[(int)s[1]] + "\",\"Prob\":null},\"G\":{\"Scale\":\"" + s[2] + "\",\"Text\":\"" + txt[(int)s[2]] + "\"}}";
        // Only the entries for the previous day ("-1") and today ("0") are produced, with null
        // probabilities; the SWPC noaa-scales.json also carries forecast days with probabilities.
        return "{" + day("-1") + "," + day("0") + "}";
    }

    // last 60 minutes of the 1-minute real-time solar wind, newest first
    static string Rtsw(bool mag)
    {
        var v = Values(); DateTime now = Minute(DateTime.UtcNow);
        double bz = Num(v, "bz", 0), bt = Math.Max(Math.Abs(bz), Num(v, "bt", Math.Abs(bz))), wind = Num(v, "wind", 400);
        var rows = new List<string>();
        for (int m = 0; m < 60; m++)
            rows.Add("{\"time_tag\":\"" + Iso(now.AddMinutes(-m)) + "\",\"active\":true,\"source\":\"DSCOVR\"," + (mag
                ? "\"bt\":" + F(bt) + ",\"bx_gsm\":0,\"by_gsm\":" + F(Math.Sqrt(bt * bt - bz * bz)) + ",\"bz_gsm\":" + F(bz) + "}"
                : "\"proton_speed\":" + F(wind) + "}"));
        return "[" + string.Join(",\n", rows) + "]";
    }

    // GOES long-channel flux: the background of "xray", plus a flare (peak flux, minutes since its peak)
    // rising over ~5 min and decaying with 20 min
    static double Flux(List<KeyValuePair<string, string>> v, DateTime t)
    {
        double f = Num(v, "xray", 1e-7);
        var fl = Nums(Val(v, "flare"));
        if (fl.Length >= 2)
        {
            double dt = (t - DateTime.UtcNow.AddMinutes(-fl[1])).TotalMinutes;
            f = Math.Max(f, fl[0] * Math.Exp(dt < 0 ? dt / 5 : -dt / 20));
        }
        return f;
    }
    static string Xrays()
    {
        var v = Values(); DateTime now = Minute(DateTime.UtcNow);
        var rows = new List<string>();
        for (int m = 359; m >= 0; m--)
        {
            DateTime t = now.AddMinutes(-m); double f = Flux(v, t);
            foreach (var e in new[] { "0.05-0.4nm", "0.1-0.8nm" })
            {
                double x = e == "0.1-0.8nm" ? f : f / 10;
                rows.Add("{\"time_tag\":\"" + Iso(t) + "Z\",\"satellite\":18,\"flux\":" + x.ToString("0.###e+00", Ci) + ",\"observed_flux\":" + x.ToString("0.###e+00", Ci) +
                    ",\"electron_correction\":0,\"electron_contaminaton\":false,\"energy\":\"" + e + "\"}");
            }
        }
        return "[" + string.Join(",\n", rows) + "]";
    }

    // cosine of the solar zenith angle (declination and hour angle, no equation of time)
    static double CosZen(double lat, double lon, DateTime t)
    {
        double r = Math.PI / 180, dec = -23.44 * Math.Cos(2 * Math.PI * (t.DayOfYear + 10) / 365.0), slon = -15 * (t.TimeOfDay.TotalHours - 12);
        return Math.Sin(lat * r) * Math.Sin(dec * r) + Math.Cos(lat * r) * Math.Cos(dec * r) * Math.Cos((lon - slon) * r);
    }
    // geomagnetic latitude (centred dipole, pole 80.7 N 72.7 W)
    static double MagLat(double lat, double lon)
    {
        double r = Math.PI / 180, pl = 80.7 * r, pn = -72.7 * r;
        return Math.Asin(Math.Sin(lat * r) * Math.Sin(pl) + Math.Cos(lat * r) * Math.Cos(pl) * Math.Cos(lon * r - pn)) / r;
    }

    // D-RAP: highest frequency affected by 1 dB absorption, SWPC's dayside formula HAF = 10 log10(flux) + 65 MHz
    // scaled by cos(zenith)^0.75, plus polar cap absorption ("proton" MHz) poleward of 60° geomagnetic
    static string Drap()
    {
        var v = Values(); DateTime now = Minute(DateTime.UtcNow);
        double f = Flux(v, now), haf = 10 * Math.Log10(f) + 65, pca = Num(v, "proton", 0);
        var sb = new StringBuilder();
        sb.Append("#  Product: Global D-Region Absorption Prediction (D-RAP)\n#  Product Valid At : " + now.ToString("yyyy-MM-dd HH:mm", Ci) + " UTC\n");
        sb.Append("#  Prepared by the stand-in stubs/DataServer from stubs/DataServer/data/space.txt\n#\n");
        sb.Append("#  X-RAY Message : " + (f >= 1e-5 ? "X-ray flux " + XClass(f) + ", flare absorption on the dayside" : "Normal") + "\n");
        sb.Append("#  Proton Message : " + (pca > 0 ? "Proton event in progress, polar cap absorption" : "Normal") + "\n#\n");
        sb.Append("#  Highest Frequency (MHz) affected by 1 dB absorption\n#\n            ");
        for (int lon = -178; lon <= 178; lon += 4) sb.Append(lon.ToString().PadLeft(6));
        sb.Append("\n            " + new string('-', 540) + "\n");
        for (int lat = 89; lat >= -89; lat -= 2)
        {
            sb.Append(lat.ToString().PadLeft(4) + " |");
            for (int lon = -178; lon <= 178; lon += 4)
            {
                double c = CosZen(lat, lon, now), x = c > 0 ? Math.Max(0, haf) * Math.Pow(c, 0.75) : 0;
                if (pca > 0 && Math.Abs(MagLat(lat, lon)) >= 60) x = Math.Max(x, pca);
                sb.Append(x.ToString("0.0", Ci).PadLeft(6));
            }
            sb.Append("\n");
        }
        return sb.ToString();
    }

    // OVATION: probability on the 1° grid, a band around "aurora" = peak %, centre geomagnetic latitude, half width
    static string Ovation()
    {
        var a = Nums(Val(Values(), "aurora", "10 67 4")); DateTime now = Minute(DateTime.UtcNow);
        var sb = new StringBuilder("{\"Observation Time\": \"" + Iso(now.AddMinutes(-5)) + "Z\", \"Forecast Time\": \"" + Iso(now.AddMinutes(30)) +
            "Z\", \"Data Format\": \"[Longitude, Latitude, Aurora]\", \"coordinates\": [");
        for (int lon = 0; lon < 360; lon++)
            for (int lat = -90; lat <= 90; lat++)
            {
                double d = (Math.Abs(MagLat(lat, lon)) - a[1]) / a[2];
                sb.Append(lon == 0 && lat == -90 ? "" : ", ").Append("[" + lon + ", " + lat + ", " + (int)Math.Round(a[0] * Math.Exp(-d * d)) + "]");
            }
        return sb.Append("]}").ToString();
    }

    // ---------- KC2G ----------
    static string Essn()
    {
        var e = Nums(Val(Values(), "essn", "50 100")); DateTime now = Minute(DateTime.UtcNow);
        var rows = new List<string>();
        // Both the 24h and 6h series are the same 96 rows at 15-minute steps, with constant ssn
        // and sfi values; the real KC2G feed reports values that change over time.
        for (int i = 95; i >= 0; i--) rows.Add("{\"time\":" + Unix(now.AddMinutes(-15 * i)) + ",\"ssn\":" + F(e[0]) + ",\"sfi\":" + F(e[e.Length - 1]) + "}");
        string s = "[" + string.Join(",", rows) + "]";
        return "{\"24h\":" + s + ",\"6h\":" + s + ",\"diffusion\":[]}";
    }

    // kc2g.txt: code lat lon mufd fof2 cs age
    static string Stations()
    {
        var rows = new List<string>(); int id = 1;
        foreach (var f in Rows("kc2g.txt"))
        {
            double lon = double.Parse(f[2], Ci);
            rows.Add("{\"id\":" + id + ",\"station\":{\"id\":" + id++ + ",\"code\":\"" + f[0] + "\",\"name\":\"" + f[0] + "\",\"latitude\":\"" + f[1] + "\",\"longitude\":\"" + F(lon < 0 ? lon + 360 : lon) + "\"}," +
                "\"time\":\"" + DateTime.UtcNow.AddMinutes(-double.Parse(f[6], Ci)).ToString("yyyy-MM-dd HH:mm:ss", Ci) + "\",\"cs\":" + f[5] + ",\"fof2\":" + f[4] + ",\"mufd\":" + f[3] +
                ",\"md\":" + F(Math.Round(double.Parse(f[3], Ci) / double.Parse(f[4], Ci), 2)) + "}");
        }
        return "[" + string.Join(",\n", rows) + "]";
    }

    // MUF(3000) field on a 2° grid, inverse-distance weighted from the stations, cut into contour
    // segments every 2 MHz (marching squares); each level is one MultiLineString feature
    static string MufContours()
    {
        var st = Rows("kc2g.txt").Select(f => new[] { double.Parse(f[1], Ci), double.Parse(f[2], Ci), double.Parse(f[3], Ci) }).ToList();
        var g = new double[91, 181];
        for (int r = 0; r < 91; r++)
            for (int c = 0; c < 181; c++)
            {
                double ws = 0, vs = 0;
                foreach (var s in st) { double d = Km(r * 2 - 90, c * 2 - 180, s[0], s[1]) + 100, w = 1 / (d * d); ws += w; vs += w * s[2]; }
                g[r, c] = ws > 0 ? vs / ws : 0;
            }
        var feats = new List<string>();
        for (int level = 2; level <= 40; level += 2)
        {
            var segs = new List<string>();
            for (int r = 0; r < 90; r++)
                for (int c = 0; c < 180; c++)
                {
                    // corners counter-clockwise from bottom left, crossings on the four edges in order
                    double[] la = { r, r, r + 1, r + 1 }, lo = { c, c + 1, c + 1, c };
                    var pts = new List<string>();
                    for (int k = 0; k < 4; k++)
                    {
                        int k2 = (k + 1) % 4; double v1 = g[(int)la[k], (int)lo[k]], v2 = g[(int)la[k2], (int)lo[k2]];
                        if ((v1 < level) == (v2 < level)) continue;
                        double t = (level - v1) / (v2 - v1);
                        pts.Add("[" + F(Math.Round((lo[k] + t * (lo[k2] - lo[k])) * 2 - 180, 3)) + "," + F(Math.Round((la[k] + t * (la[k2] - la[k])) * 2 - 90, 3)) + "]");
                    }
                    for (int k = 0; k + 1 < pts.Count; k += 2) segs.Add("[" + pts[k] + "," + pts[k + 1] + "]");
                }
            if (segs.Count > 0)
                feats.Add("{\"type\":\"Feature\",\"properties\":{\"level-value\":" + level + ",\"title\":\"" + level + ".0\"},\"geometry\":{\"type\":\"MultiLineString\",\"coordinates\":[" + string.Join(",", segs) + "]}}");
        }
        return "{\"type\":\"FeatureCollection\",\"features\":[" + string.Join(",\n", feats) + "]}";
    }

    // ---------- geography ----------
    internal static double Km(double la1, double lo1, double la2, double lo2)
    {
        double a = Math.PI / 180, x = Math.Sin(la1 * a) * Math.Sin(la2 * a) + Math.Cos(la1 * a) * Math.Cos(la2 * a) * Math.Cos((lo2 - lo1) * a);
        return 6371 * Math.Acos(Math.Max(-1, Math.Min(1, x)));
    }
    // Maidenhead locator centre (4 or 6 characters)
    static void Loc(string g, out double lat, out double lon)
    {
        g = g.ToUpperInvariant();
        lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2; lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
        if (g.Length >= 6) { lon += (g[4] - 'A') / 12.0 + 1 / 24.0; lat += (g[5] - 'A') / 24.0 + 1 / 48.0; } else { lon += 1; lat += 0.5; }
    }

    // ---------- wspr.live ----------
    // wspr.txt: age band tx_sign tx_loc rx_sign rx_loc snr power(dBm); band as wspr.live (MHz: 1 3 5 7 10 14 ...)
    class WSpot { public DateTime T; public int Band, Snr, Pwr; public string Tx, TxLoc, Rx, RxLoc; public double TxLat, TxLon, RxLat, RxLon; }
    /// <summary>
    /// No SQL is executed. The query shape is picked by keywords ("uniqExact", then "UNION ALL",
    /// else the near-home query), and the interval, bands, grid step, distances, boxes and LIMIT
    /// are pulled out with regexes. The wspr.live ClickHouse server runs the query text itself. A
    /// query of another shape falls into the last branch, where a failed regex match makes a parse
    /// throw, and Serve answers it with 500.
    /// </summary>
    static string Wspr(string q)
    {
        var m = Regex.Match(q, @"INTERVAL (\d+) MINUTE");
        DateTime cut = DateTime.UtcNow.AddMinutes(-(m.Success ? int.Parse(m.Groups[1].Value) : 30));
        // With no "band IN (...)" clause the set stays empty and every band passes the filter
        // below.
        var bands = new HashSet<int>(Regex.Match(q, @"band IN \(([\d,\s]+)\)").Groups[1].Value.Split(',').Where(x => x.Trim().Length > 0).Select(x => int.Parse(x.Trim())));
        var spots = new List<WSpot>();
        foreach (var f in Rows("wspr.txt"))
        {
            var s = new WSpot { T = DateTime.UtcNow.AddMinutes(-double.Parse(f[0], Ci)), Band = int.Parse(f[1]), Tx = f[2], TxLoc = f[3], Rx = f[4], RxLoc = f[5], Snr = int.Parse(f[6]), Pwr = int.Parse(f[7]) };
            Loc(s.TxLoc, out s.TxLat, out s.TxLon); Loc(s.RxLoc, out s.RxLat, out s.RxLon);
            if (s.T > cut && (bands.Count == 0 || bands.Contains(s.Band))) spots.Add(s);
        }
        var sb = new StringBuilder();
        Func<IEnumerable<double>, double> median = xs => { var a = xs.OrderBy(x => x).ToArray(); int n = a.Length; return n % 2 == 1 ? a[n / 2] : (a[n / 2 - 1] + a[n / 2]) / 2; };
        Func<double, double, double> grid = (x, st) => Math.Round(x / st) * st;
        if (q.Contains("uniqExact"))
        {
            // worldwide paths: band, 2° ends, median(snr + 50 - power), distinct pairs, newest time
            double st = double.Parse(Regex.Match(q, @"round\(tx_lat/(\d+)\)").Groups[1].Value, Ci);
            var d = Regex.Match(q, @"distance BETWEEN (\d+) AND (\d+)");
            double d1 = double.Parse(d.Groups[1].Value, Ci), d2 = double.Parse(d.Groups[2].Value, Ci);
            foreach (var gr in spots.Where(s => { double km = Math.Round(Km(s.TxLat, s.TxLon, s.RxLat, s.RxLon)); return km >= d1 && km <= d2; })
                .GroupBy(s => new { s.Band, A = grid(s.TxLat, st), B = grid(s.TxLon, st), C = grid(s.RxLat, st), D = grid(s.RxLon, st) }))
                sb.Append(gr.Key.Band + "\t" + F(gr.Key.A) + "\t" + F(gr.Key.B) + "\t" + F(gr.Key.C) + "\t" + F(gr.Key.D) + "\t" + (int)Math.Round(median(gr.Select(s => (double)(s.Snr + 50 - s.Pwr)))) +
                    "\t" + gr.Select(s => s.Tx + "|" + s.Rx).Distinct().Count() + "\t" + Unix(gr.Max(s => s.T)) + "\n");
        }
        else if (q.Contains("UNION ALL"))
        {
            // activity: reports per band on the grid, counting both ends
            double st = double.Parse(Regex.Match(q, @"round\(tx_lat/(\d+)\)").Groups[1].Value, Ci);
            foreach (var gr in spots.SelectMany(s => new[] { new { s.Band, La = grid(s.TxLat, st), Lo = grid(s.TxLon, st) }, new { s.Band, La = grid(s.RxLat, st), Lo = grid(s.RxLon, st) } }).GroupBy(x => x))
                sb.Append(gr.Key.Band + "\t" + F(gr.Key.La) + "\t" + F(gr.Key.Lo) + "\t" + gr.Count() + "\n");
        }
        else
        {
            // spots with exactly one end near home, grouped per band, far station and near station
            var h = Regex.Match(q, @"greatCircleDistance\(rx_lon, rx_lat, (-?[\d.]+), (-?[\d.]+)\) < (\d+)");
            double hLon = double.Parse(h.Groups[1].Value, Ci), hLat = double.Parse(h.Groups[2].Value, Ci), near = double.Parse(h.Groups[3].Value, Ci) / 1000;
            Func<string, WSpot, bool> inBox = (p, s) =>
            {
                var b = Regex.Match(q, p + @"_lat BETWEEN (-?[\d.]+) AND (-?[\d.]+) AND " + p + @"_lon BETWEEN (-?[\d.]+) AND (-?[\d.]+)");
                double la = p == "rx" ? s.RxLat : s.TxLat, lo = p == "rx" ? s.RxLon : s.TxLon;
                return la >= double.Parse(b.Groups[1].Value, Ci) && la <= double.Parse(b.Groups[2].Value, Ci) && lo >= double.Parse(b.Groups[3].Value, Ci) && lo <= double.Parse(b.Groups[4].Value, Ci);
            };
            int limit = int.Parse(Regex.Match(q, @"LIMIT (\d+)").Groups[1].Value);
            var rows = from s in spots
                       where inBox("rx", s) || inBox("tx", s)
                       let nr = Km(s.RxLat, s.RxLon, hLat, hLon) < near
                       let nt = Km(s.TxLat, s.TxLon, hLat, hLon) < near
                       where (nr || nt) && !(nr && nt)
                       group s by new { s.Band, C = nr ? s.Tx : s.Rx, L = nr ? s.TxLoc : s.RxLoc, La = nr ? s.TxLat : s.RxLat, Lo = nr ? s.TxLon : s.RxLon, Nr = nr, Nc = nr ? s.Rx : s.Tx };
            foreach (var gr in rows.Take(limit))
                sb.Append(gr.Key.Band + "\t" + gr.Key.C + "\t" + gr.Key.L + "\t" + F(gr.Key.La) + "\t" + F(gr.Key.Lo) + "\t" + (gr.Key.Nr ? 1 : 0) + "\t" + gr.Key.Nc + "\t" + Unix(gr.Max(s => s.T)) +
                    "\t" + (int)Math.Round(median(gr.Select(s => (double)s.Snr))) + "\t" + gr.First().Pwr + "\t" + gr.Count() + "\n");
        }
        return sb.ToString();
    }

    // ---------- RBN web spots ----------
    // rbn.txt: "age spotter freq dx snr wpm" spot lines, "skimmer <call> <grid>" where a skimmer is.
    // spots.php?cdx=<call>&ma=<max age s>&r=<rows>&h=<ver_h>: the spots of cdx; without the right h an error with ver_h.
    static string RbnSpots(Dictionary<string, string> q)
    {
        string ver = "v" + DateTime.UtcNow.ToString("yyyyMMdd", Ci), h;
        if (!q.TryGetValue("h", out h) || h != ver) return "{\"error\":\"version mismatch\",\"ver_h\":\"" + ver + "\"}";
        string cdx = q.ContainsKey("cdx") ? q["cdx"].ToUpperInvariant() : "";
        double ma = q.ContainsKey("ma") ? double.Parse(q["ma"], Ci) : 3600; int max = q.ContainsKey("r") ? int.Parse(q["r"]) : 400;
        var spots = new List<string>(); var grids = new Dictionary<string, string>(); var used = new HashSet<string>();
        foreach (var f in Rows("rbn.txt"))
        {
            if (f[0] == "skimmer") { grids[f[1].ToUpperInvariant()] = f[2]; continue; }
            double age = double.Parse(f[0], Ci);
            if (f[3].ToUpperInvariant() != cdx || age * 60 > ma || spots.Count >= max) continue;
            double khz = double.Parse(f[2], Ci);
            spots.Add("[\"" + f[1] + "\",\"" + khz.ToString("0.0", Ci) + "\",\"" + f[3] + "\"," + f[4] + "," + (f.Length > 5 ? f[5] : "20") + ",\"CQ\"," + (int)Math.Round(300000 / khz) + ",0,0,1," + Unix(DateTime.UtcNow.AddMinutes(-age)) + "]");
            used.Add(f[1].ToUpperInvariant());
        }
        var info = grids.Where(kv => used.Contains(kv.Key)).Select(kv => "\"" + kv.Key + "\":[\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"" + kv.Value + "\",\"skimmer\"]");
        return "{\"spots\":[" + string.Join(",", spots) + "],\"call_info\":{" + string.Join(",", info) + "},\"ver_h\":\"" + ver + "\"}";
    }
}
