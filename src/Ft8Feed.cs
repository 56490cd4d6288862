using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UtcPropClock {
  /// <summary>
  /// Reads FT8 spots from an MQTT feed on a background thread. It keeps three stores: near-station
  /// pairs under the pairs lock, global bins and counters under glock, and short-skip spots under
  /// the esl lock.
  /// </summary>
  internal class Ft8Feed {
    public const double NearKm = 400;   // callsign grid square within 400 km counts as "near"
    static readonly string[] Bands = new string[]{"160m","80m","60m","40m","30m","20m","17m","15m","12m","10m","6m"};
    readonly double qLat, qLon;
    readonly string cachePath;
    volatile bool stop;
    Thread thread;
    TcpClient tc;
    public volatile bool Connected;
    public DateTime LastMsg = DateTime.MinValue;
    public DateTime ConnectedSince = DateTime.MinValue;
    public long Messages; public int Topics; public string State = L.T("nicht verbunden");
    readonly Dictionary<string,Ft8Pair> pairs = new Dictionary<string,Ft8Pair>();

    // Global spot aggregation.
    // gbins: band*10000+lat5*100+lon5 -> last 16 (snr, ticksUtc) path control points (35 min retention)
    // gact:  slot-id + count ring per sending endpoint (for Activity)
    readonly Dictionary<int, GBin> gbins = new Dictionary<int, GBin>();
    readonly Dictionary<int, int[]> gact = new Dictionary<int, int[]>();
    readonly int[,] nearRx = new int[11,6];
    readonly object glock = new object();
    public long GlobalMsgs, GlobalCps;
    public DateTime RateT0 = DateTime.UtcNow; public long RateM0;
    readonly List<EsSpot> esl = new List<EsSpot>();

    public Ft8Feed(double lat, double lon, string cache) {
      qLat = lat; qLon = lon; cachePath = cache; Load(); }

    sealed class GBin { public int[] Snr = new int[16]; public long[] T = new long[16];
      public int Next, Count; }
    /// <summary>
    /// Packs a 5° cell as row*100+col, with the row clamped to 0..35 and the column to 0..71. The
    /// value fits four digits, so band*10000 can prefix it. Example: lat 52, lon 13 gives 28*100+38
    /// = 2838.
    /// </summary>
    public static int Bin5(double lat, double lon) { int a = Math.Max(0, Math.Min(35, (int)((lat + 90) / 5))), b = Math.Max(0, Math.Min(71, (int)((lon + 180) / 5))); return a * 100 + b; }
    /// <summary>
    /// Counts 10-minute periods since DateTime.MinValue, so consecutive slots differ by 1.
    /// </summary>
    static int Slot(DateTime t) { return (int)(t.Ticks / TimeSpan.TicksPerMinute / 10); }

    /// <summary>
    /// The array holds three (slot, count) pairs. A matching slot is incremented; otherwise the
    /// pair with the smallest slot is replaced and starts at 1. A zeroed array has slot 0
    /// everywhere, so new slots fill it first.
    /// </summary>
    static void Bump(int[] a, int slot) {
      for (int i = 0; i < 6; i += 2) if (a[i] == slot) { a[i + 1]++; return; }
      int k = 0; for (int i = 2; i < 6; i += 2) if (a[i] < a[k]) k = i;
      a[k] = slot; a[k + 1] = 1;
    }
    /// <summary>
    /// Both slot bounds are inclusive.
    /// </summary>
    static int Sum(int[] a, int s0, int s1) { int n = 0; for (int i = 0; i < 6; i += 2) if (a[i] >= s0 && a[i] <= s1) n += a[i + 1]; return n; }

    /// <summary>
    /// Returns the centres of k equal great-circle segments, where k = ceil(km/4000). Example: 9000
    /// km gives k=3 at fractions 1/6, 1/2 and 5/6. Coincident points return an empty list, because
    /// Sin(d) would be zero.
    /// </summary>
    public static List<double[]> ControlPoints(double la1, double lo1, double la2, double lo2) {
      double r = Math.PI / 180, p1 = la1 * r, p2 = la2 * r, dl = (lo2 - lo1) * r;
      // Rounding can push the cosine just outside [-1,1], where Acos returns NaN.
      double d = Math.Acos(Math.Max(-1, Math.Min(1, Math.Sin(p1) * Math.Sin(p2) + Math.Cos(p1) * Math.Cos(p2) * Math.Cos(dl))));
      var res = new List<double[]>();
      if (d < 1e-6) return res;
      int k = Math.Max(1, (int)Math.Ceiling(d * 6371 / 4000.0));
      for (int i = 0; i < k; i++) {
        double f = (i + 0.5) / k;
        double A = Math.Sin((1 - f) * d) / Math.Sin(d), B = Math.Sin(f * d) / Math.Sin(d);
        double x = A * Math.Cos(p1) * Math.Cos(lo1 * r) + B * Math.Cos(p2) * Math.Cos(lo2 * r);
        double y = A * Math.Cos(p1) * Math.Sin(lo1 * r) + B * Math.Cos(p2) * Math.Sin(lo2 * r);
        double z = A * Math.Sin(p1) + B * Math.Sin(p2);
        res.Add(new double[] { Math.Atan2(z, Math.Sqrt(x * x + y * y)) / r, Math.Atan2(y, x) / r });
      }
      return res;
    }

    /// <summary>
    /// Every spot counts toward activity at the sender's cell. Only paths of 1000–20000 km add
    /// control points.
    /// </summary>
    void GlobalAdd(int bi, double sla, double slo, double rla, double rlo, int snr, DateTime ts) {
      int slot=Slot(ts);
      bool l=false;
      try {
      Monitor.Enter(glock, ref l);
      GlobalMsgs++;
      int actKey = bi*10000 + Bin5(sla, slo);
      int[] a0; if (!gact.TryGetValue(actKey, out a0)) { gact[actKey] = a0 = new int[6]; }
      Bump(a0, slot);
      double dist=Km(sla,slo,rla,rlo);
      // This return sits inside the try, so finally still releases glock.
      if (dist < 1000 || dist > 20000) return;
      foreach (double[] cp in ControlPoints(sla, slo, rla, rlo)) {
        int bin = bi * 10000 + Bin5(cp[0], cp[1]);
        GBin e; if (!gbins.TryGetValue(bin, out e)) { gbins[bin] = e = new GBin(); }
        e.Snr[e.Next] = snr; e.T[e.Next] = ts.Ticks;
        // Ring of 16 entries: once full, each new point overwrites the oldest.
        e.Next = (e.Next + 1) % 16; if (e.Count < 16) e.Count++;
        GlobalCps++;
      }
      } finally { if(l)Monitor.Exit(glock); }
    }

    // Per-band snapshot of the last 30 min of control points: (lat, lon, snr, age_min).
    public List<double[]> GlobalSnapshot(int band) {
      var r = new List<double[]>(); DateTime now=DateTime.UtcNow; var cut=now.AddMinutes(-30);
      long cutT=cut.Ticks; bool l=false;
      try { Monitor.Enter(glock,ref l);
        foreach (var kv in gbins) {
          if (kv.Key/10000 != band) continue;
          // Decodes a key back to its cell centre. Example: 2838 gives lat 52.5, lon 12.5.
          int k=kv.Key%10000; double lat=(k/100)*5-87.5, lon=(k%100)*5-177.5; var e=kv.Value;
          // Next wraps only after Count reaches 16, so while Count < 16 the filled entries are
          // exactly 0..Count-1.
          for(int i=0;i<e.Count;i++){
            if (e.T[i]>cutT) r.Add(new double[]{lat,lon,e.Snr[i],(now.Ticks-e.T[i])/(double)TimeSpan.TicksPerMinute});
          }
        }
      } finally { if(l)Monitor.Exit(glock); }
      return r;
    }
    // Per-band activity: endpoint bin -> report count over the last ~20 min (two 10-min slots).
    public Dictionary<int,int> Activity(int band) {
      // The current and previous slots cover between 10 and 20 minutes, depending on where now
      // falls in the slot.
      var r = new Dictionary<int, int>(); int cur = Slot(DateTime.UtcNow), s0 = cur - 1;
      bool l=false;
      try { Monitor.Enter(glock,ref l);
        foreach (var kv in gact) { if (kv.Key/10000 != band) continue;
          int n = Sum(kv.Value, s0, cur); if (n > 0) r[kv.Key % 10000] = n; }
      } finally { if(l)Monitor.Exit(glock); }
      return r;
    }
    public int NearRx(int band) { int s = Slot(DateTime.UtcNow), n = 0; bool l=false;
      // Uses the same two-slot window as Activity.
      try { Monitor.Enter(glock,ref l); for (int i = 0; i < 6; i += 2) if (nearRx[band, i] >= s - 1) n += nearRx[band, i + 1]; } finally { if(l)Monitor.Exit(glock); } return n; }
    public int GlobalBins { get { bool l=false; try { Monitor.Enter(glock,ref l); return gbins.Count; } finally { if(l)Monitor.Exit(glock); } } }

    /// <summary>
    /// Runs every 30 s from the keepalive timer. A bin goes once none of its 16 times is newer than
    /// 35 min; unused entries hold tick 0 and count as old. An activity ring goes once all three
    /// slots are older than three slots back.
    /// </summary>
    void Prune() {
      long cut = DateTime.UtcNow.AddMinutes(-35).Ticks;
      int old = Slot(DateTime.UtcNow) - 3;     // activity ring is three 10-min slots
      bool l=false;
      try { Monitor.Enter(glock,ref l);
        var k = new List<int>();
        foreach (var kv in gbins) { var e=kv.Value; bool any=false;
          foreach(long t in e.T)if(t>cut){any=true;break;}
          if(!any)k.Add(kv.Key); }
        foreach (var x in k) gbins.Remove(x);
        k.Clear(); foreach (var kv in gact)
          if (kv.Value[0]<old && kv.Value[2]<old && kv.Value[4]<old) k.Add(kv.Key);
        foreach (var x in k) gact.Remove(x);
      } finally { if(l)Monitor.Exit(glock); }
    }

    public void Start() { if (thread != null) return;
      // Returns early while a thread object exists. The lowest-priority background thread does not
      // keep the process alive.
      stop=false; thread=new Thread(delegate(){ MapForm.DedicatedThread(); Run(); }) { IsBackground=true, Priority=ThreadPriority.Lowest, Name="FT8 MQTT" }; thread.Start(); }
    /// <summary>
    /// Closing the client makes a blocked read throw, so Session ends and Run sees stop.
    /// </summary>
    public void Stop() { stop = true; try { if(tc!=null) tc.Close(); } catch {} Save(); }
    public bool Fresh { get { return Connected && (DateTime.UtcNow - LastMsg).TotalMinutes < 5; } }

    /// <summary>
    /// Drops pairs older than 30 min as a side effect, and returns copies that are safe to read
    /// without the lock.
    /// </summary>
    public List<Ft8Pair> Snapshot() { var cut = DateTime.UtcNow.AddMinutes(-30); var r = new List<Ft8Pair>();
      bool l=false;
      try { Monitor.Enter(pairs,ref l);
        var dead=new List<string>(); foreach(var kv in pairs) { var p = kv.Value; if (p.T<cut) { dead.Add(kv.Key); continue; }
          var c = new Ft8Pair { Band=p.Band, Remote=p.Remote, Near=p.Near, Loc=p.Loc, Lat=p.Lat, Lon=p.Lon, Incoming=p.Incoming, T=p.T, First=p.First };   // copy: the feed thread keeps adding to p
          c.Snrs.AddRange(p.Snrs); c.SnrT.AddRange(p.SnrT); r.Add(c); }
        foreach(var k in dead) pairs.Remove(k); }
      finally { if(l)Monitor.Exit(pairs); } return r; }
    public int Count { get { bool l=false; try { Monitor.Enter(pairs,ref l); return pairs.Count; } finally { if(l)Monitor.Exit(pairs); } } }

    /// <summary>
    /// Grid-square centres within NearKm plus a 60 km margin of the home position.
    /// </summary>
    List<string> NearSquares() { var r = new List<string>();
      // 4-char grid squares within reach
      for (double la = Math.Floor(qLat) - 5; la <= qLat + 5; la += 1)
        for (double lo = Math.Floor(qLon / 2) * 2 - 10; lo <= qLon + 10; lo += 2) {
          double clat = la + 0.5, clon = lo + 1; if (Km(qLat, qLon, clat, clon) > NearKm + 60) continue; r.Add(Square(clat, clon)); }
      return r; }
    /// <summary>
    /// A field letter covers 20° lon by 10° lat, a digit 2° by 1°. Example: lat 52.5, lon 13 gives
    /// "JO62".
    /// </summary>
    static string Square(double lat, double lon) {
      double l = lon + 180, t = lat + 90;
      char f1 = (char)('A' + (int)(l / 20)), f2 = (char)('A' + (int)(t / 10));
      char f3 = (char)('0' + (int)((l % 20) / 2)), f4 = (char)('0' + (int)(t % 10));
      return new string(new char[] { f1, f2, f3, f4 }); }
    /// <summary>
    /// Returns the square or subsquare centre. Example: "JO62" gives lon 12+1 = 13, lat 52+0.5 =
    /// 52.5. A subsquare is 1/12° lon by 1/24° lat.
    /// </summary>
    public static bool Locator(string loc, out double lat, out double lon) { lat = lon = 0;
      if (string.IsNullOrEmpty(loc) || loc.Length < 4) return false;
      loc=loc.ToUpperInvariant();
      // Only field letters A–R pass. Anything shorter than 4 chars or malformed returns false with
      // 0,0.
      if (loc[0]<'A'||loc[0]>'R'||loc[1]<'A'||loc[1]>'R'||!Char.IsDigit(loc[2])||!Char.IsDigit(loc[3])) return false;
      lon = (loc[0] - 'A') * 20 - 180 + (loc[2] - '0') * 2;
      lat = (loc[1] - 'A') * 10 - 90 + (loc[3] - '0');
      if (loc.Length >= 6 && loc[4]>='A'&&loc[4]<='X'&&loc[5]>='A'&&loc[5]<='X') {   // subsquare centre
        lon += (loc[4] - 'A') / 12.0 + 0.5/12; lat += (loc[5] - 'A') / 24.0 + 0.5/24; }
      else { lon += 1; lat += 0.5; }      // 4-char grid midpoint, to the square centre
      return true; }

    // great-circle distance (km) between two lat/lon points
    public static double Km(double la1, double lo1, double la2, double lo2) {
      // Spherical law of cosines on a 6371 km sphere, with a clamp so Acos never sees values
      // beyond ±1.
      double a = Math.PI / 180; double x = Math.Sin(la1 * a) * Math.Sin(la2 * a) + Math.Cos(la1 * a) * Math.Cos(la2 * a) * Math.Cos((lo2 - lo1) * a);
      return 6371 * Math.Acos(Math.Max(-1, Math.Min(1, x))); }
    // great-circle midpoint of two lat/lon points, degrees
    public static void Mid(double la1, double lo1, double la2, double lo2, out double lat, out double lon) {
      const double DEG = Math.PI / 180;
      double a = la1*DEG, b = la2*DEG, c = lo1*DEG, d = (lo2-lo1)*DEG;
      double e = Math.Cos(b)*Math.Cos(d), f = Math.Cos(b)*Math.Sin(d);
      lat = Math.Atan2(Math.Sin(a)+Math.Sin(b), Math.Sqrt((Math.Cos(a)+e)*(Math.Cos(a)+e)+f*f)) / DEG;
      lon = ((c + Math.Atan2(f, Math.Cos(a)+e))/DEG + 540) % 360 - 180;
    }

    /// <summary>
    /// Backoff starts at 30 s and doubles to a 300 s cap. It resets only after a session that ends
    /// without an exception. Sleeping in 1 s steps lets Stop take effect within a second.
    /// </summary>
    void Run() { int backoff = 30;
      while (!stop) { try { Session(); backoff = 30; } catch (Exception ex) { State = L.T("getrennt (") + ex.Message + ")"; try { tc.Close(); } catch { } }
        Connected = false; if (stop) break;
        for (int i = 0; i < backoff && !stop; i++) Thread.Sleep(1000);
        backoff = Math.Min(300, backoff * 2); }
      Connected = false; State = L.T("beendet"); }

    /// <summary>
    /// Writes an MQTT fixed header with a 7-bit variable length, high bit meaning more bytes
    /// follow. Example: 300 bytes is encoded as 0xAC 0x02. The lock keeps timer pings from
    /// interleaving with other writes.
    /// </summary>
    static void Pkt(Stream s, byte h, byte[] b) { var m = new MemoryStream(); m.WriteByte(h); int n = b.Length;
      do { int d = n % 128; n /= 128; if (n > 0) d |= 0x80; m.WriteByte((byte)d); } while (n > 0);
      m.Write(b, 0, b.Length); byte[] o = m.ToArray(); lock (s) s.Write(o, 0, o.Length); }
    /// <summary>
    /// Two-byte big-endian length prefix, then the UTF-8 bytes.
    /// </summary>
    static void Str(Stream o, string x) { var b = Encoding.UTF8.GetBytes(x); o.WriteByte((byte)(b.Length >> 8)); o.WriteByte((byte)b.Length); o.Write(b, 0, b.Length); }
    static int Rb(Stream s) { int x = s.ReadByte(); if (x < 0) throw new EndOfStreamException(L.T("Verbindung geschlossen")); return x; }

    void Session() {
      State = L.T("verbinde …"); tc = new TcpClient(); tc.Connect(Net.Host("mqtt.pskreporter.info"), 1883);
      // Pings every 30 s draw replies, so 90 s of silence makes the read throw and Run reconnects.
      tc.ReceiveTimeout = 90000;
      var s = tc.GetStream();
      // CONNECT, clean session, version 4
      var v = new MemoryStream(); Str(v, "MQTT"); v.WriteByte(4); v.WriteByte(2); v.WriteByte(0); v.WriteByte(60); Str(v, "ionowatch-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Pkt(s, 0x10, v.ToArray());
      // one wildcard subscription for everything on FT8
      var u = new MemoryStream(); u.WriteByte(0); u.WriteByte(1); Str(u, "pskr/filter/v2/+/FT8/#"); u.WriteByte(0); Topics = 1; Pkt(s, 0x82, u.ToArray());
      RateT0 = DateTime.UtcNow; RateM0 = Messages;
      // PINGREQ every 30 s stays inside the 60 s keepalive sent in CONNECT. Errors are swallowed
      // because they would otherwise surface on a timer thread.
      var keep = new Timer(delegate { try { Pkt(s, 0xC0, new byte[0]); Prune(); } catch { } }, null, 30000, 30000);
      try { var body=new byte[4096];
      while (!stop) { int h = Rb(s); int len = 0, mul = 1, b, nb = 0; do { if (++nb > 4) throw new InvalidDataException(L.T("Ungültige Paketlänge")); b = Rb(s); len += (b & 127) * mul; mul *= 128; } while ((b & 128) != 0);
        // The buffer only grows and is reused across packets.
        if (len > body.Length) body = new byte[len]; int got = 0; while (got < len) { int x = s.Read(body, got, len - got); if (x <= 0) throw new EndOfStreamException(L.T("Verbindung geschlossen")); got += x; }
        // Type 2 is CONNACK and type 3 is PUBLISH; other types are read and ignored. A PUBLISH
        // with nonzero QoS bits has a 2-byte packet id before the payload.
        int type = h >> 4;
        // Byte 1 is the return code, where 0 means accepted; any other value ends the session.
        if (type == 2) { if (len < 2) throw new InvalidDataException(L.T("Ungültige Paketlänge")); Connected = body[1] == 0; ConnectedSince = DateTime.UtcNow; State = Connected ? L.T("verbunden") : L.T("abgelehnt (") + body[1] + ")"; if (!Connected) break; }
        else if (type == 3) { if (len < 2) continue; int tl = body[0] << 8 | body[1]; int q = 2 + tl + (((h>>1)&3)>0 ? 2:0); if (q > len) continue; Handle(Encoding.UTF8.GetString(body, q, len - q)); }
      } } finally { keep.Dispose(); try { tc.Close(); } catch { } } }

    /// <summary>
    /// Minimal lookup of the first "key": match anywhere in the text. Quoted values end at the next
    /// quote with no unescaping. Other values end at ',' or '}'. Returns null if the key is absent.
    /// </summary>
    static string J(string js, string key) {
      int p = js.IndexOf("\"" + key + "\":", StringComparison.Ordinal); if (p < 0) return null;
      // Skips the key, its two quotes and the colon.
      p += key.Length + 3; while (p < js.Length && js[p] == ' ') p++;
      if (p < js.Length && js[p] == '"') { int e = js.IndexOf('"', p + 1); return e < 0 ? null : js.Substring(p + 1, e - p - 1); }
      int q = p; while (q < js.Length && js[q] != ',' && js[q] != '}') q++; return js.Substring(p, q - p).Trim(); }

    /// <summary>
    /// Removes spots older than cut, then returns a copy.
    /// </summary>
    public List<EsSpot> EsSnapshot(DateTime cut) {
      bool l=false;
      try { Monitor.Enter(esl, ref l); esl.RemoveAll(x => x.T < cut); return new List<EsSpot>(esl); }
      finally { if(l)Monitor.Exit(esl); } }

    /// <summary>
    /// Messages counts every payload, even ones dropped by the checks below. A wrong mode, unknown
    /// band, non-integer report, missing call or time, or unparsable locator drops the spot
    /// silently.
    /// </summary>
    void Handle(string js) {
      Messages++; LastMsg = DateTime.UtcNow;
      string md = J(js, "md"); if (md != "FT8") return;
      int bi = Array.IndexOf(Bands, J(js, "b")); if (bi < 0) return;
      int snr; if (!int.TryParse(J(js, "rp"), NumberStyles.Integer, CultureInfo.InvariantCulture, out snr)) return;
      string call = J(js, "sc"), rcall = J(js, "rc"); string loc = J(js, "sl"), rloc = J(js, "rl");
      long tt; if (call == null || rcall == null || !long.TryParse(J(js, "t"), NumberStyles.Integer, CultureInfo.InvariantCulture, out tt)) return;
      double slat, slon, rlat, rlon; if (!Locator(loc, out slat, out slon) || !Locator(rloc, out rlat, out rlon)) return;
      // Band indexes 7 and up are 15m, 12m, 10m and 6m.
      if (bi >= 7) {   // 15m and up: short-skip midpoints
        double gd = Km(slat, slon, rlat, rlon);
        if (gd >= 300 && gd <= 2300) { double gmla, gmlo;
          Mid(slat, slon, rlat, rlon, out gmla, out gmlo);
          long gt; DateTime gts = DateTime.UtcNow;
          if (long.TryParse(J(js, "t"), NumberStyles.Integer, CultureInfo.InvariantCulture, out gt)) {
            gts=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(gt);
            // Times more than 2 min ahead or over 30 min old are replaced by now.
            if (gts>DateTime.UtcNow.AddMinutes(2)||gts<DateTime.UtcNow.AddMinutes(-30)) gts=DateTime.UtcNow;
          }
          bool le=false;
          try { Monitor.Enter(esl, ref le);
            esl.Add(new EsSpot { Band=bi, Snr=snr, MLat=gmla, MLon=gmlo, Km=gd, A=call, B=rcall, T=gts });
            // Spots are appended in arrival order, so this drops the oldest 10000 once the list
            // exceeds 40000.
            if (esl.Count > 40000) esl.RemoveRange(0, 10000);
          } finally { if(le)Monitor.Exit(esl); }
        }
      }
      bool nearR = Km(qLat, qLon, rlat, rlon) <= NearKm, nearS = Km(qLat, qLon, slat, slon) <= NearKm;
      DateTime ts = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(tt);
      if (ts>DateTime.UtcNow.AddMinutes(2)||ts<DateTime.UtcNow.AddMinutes(-30)) ts=DateTime.UtcNow;
      if (nearR) {   // receiver within NearKm
        bool l=false;
        try { Monitor.Enter(glock, ref l);
          int slot = Slot(ts);
          // Same three-slot ring as Bump, but a reused pair is reset to 0 before the increment.
          int gs=-1; for (int a=0;a<6;a+=2) if (nearRx[bi,a]==slot) gs=a;
          if (gs<0) { gs=0; for (int a = 2; a < 6; a += 2) if (nearRx[bi, a] < nearRx[bi, gs]) gs = a; nearRx[bi, gs] = slot; nearRx[bi, gs + 1] = 0; }
          nearRx[bi, gs + 1]++;
        } finally { if(l)Monitor.Exit(glock); }
      }
      // Only spots with neither end near reach the global map; near spots never do.
      if (!nearS && !nearR) { GlobalAdd(bi, slat, slon, rlat, rlon, snr, ts); return; }
      // When both ends are near, the spot is filed as incoming.
      bool incoming = nearR;   // heard by a station near us
      string other = incoming ? call : rcall, near = incoming ? rcall : call;
      string oloc = incoming ? loc : rloc;
      double orlat = incoming ? slat : rlat, orlon = incoming ? slon : rlon;
      // Load rebuilds keys in this same format.
      string key = bi + "|" + other + "|" + near + "|" + (incoming ? "i" : "o");
      bool lp=false; try { Monitor.Enter(pairs, ref lp);
        Ft8Pair ep;
        if (!pairs.TryGetValue(key, out ep)) { ep = new Ft8Pair { Band=bi, Remote=other, Near=near, Incoming=incoming, First=ts }; pairs[key] = ep; }
        ep.Loc = oloc; ep.Lat = orlat; ep.Lon = orlon;
        if (ts > ep.T) ep.T = ts;
        // Snrs and SnrT stay parallel and keep the last 8 reports.
        ep.Snrs.Add(snr); ep.SnrT.Add(ts); if (ep.Snrs.Count > 8) { ep.Snrs.RemoveAt(0); if (ep.SnrT.Count>0){ep.SnrT.RemoveAt(0);} }
      } finally { if(lp)Monitor.Exit(pairs); }
    }

    /// <summary>
    /// Writes 8 tab-separated fields per pair. SnrT is not written, and I/O errors are ignored.
    /// </summary>
    void Save() {
      try { var sb = new StringBuilder();
        foreach (var p in Snapshot())
          sb.AppendLine(string.Join("\t", new string[] { p.Band.ToString(CultureInfo.InvariantCulture), p.Remote, p.Near, p.Loc, p.Incoming ? "1" : "0",
            p.T.Ticks.ToString(CultureInfo.InvariantCulture), p.First.Ticks.ToString(CultureInfo.InvariantCulture),
            string.Join(",", p.Snrs.ConvertAll(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()) }));
        File.WriteAllText(cachePath, sb.ToString());
      } catch { } }

    /// <summary>
    /// Skips short lines, pairs older than 30 min and bad locators. A Parse failure ends the whole
    /// load through the catch. Every restored SNR is stamped with First.
    /// </summary>
    void Load() {
      try { if (!File.Exists(cachePath)) return;
        var cut = DateTime.UtcNow.AddMinutes(-30);
        foreach (string line in File.ReadAllLines(cachePath)) {
          string[] c = line.Split('\t'); if (c.Length < 8) continue;
          var p = new Ft8Pair { Band = int.Parse(c[0], CultureInfo.InvariantCulture), Remote = c[1], Near = c[2], Loc = c[3], Incoming = c[4] == "1",
            T = new DateTime(long.Parse(c[5], CultureInfo.InvariantCulture), DateTimeKind.Utc),
            First = new DateTime(long.Parse(c[6], CultureInfo.InvariantCulture), DateTimeKind.Utc) };
          if (p.T < cut || !Locator(p.Loc, out p.Lat, out p.Lon)) continue;
          foreach (string x in c[7].Split(',')) { int v;
            if (int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) { p.Snrs.Add(v); p.SnrT.Add(p.First); } }
          if (p.Snrs.Count > 0) pairs[p.Band + "|" + p.Remote + "|" + p.Near + "|" + (p.Incoming ? "i" : "o")] = p;
        }
      } catch { } }
  }
}
