using System; using System.IO; using System.IO.Compression; using System.Threading;
namespace UtcPropClock {
  // ------------------------------------------------------------------
  // Diskcache der fusionierten Karten.
  // Persistiert cGrid/cTime/cVal/cT/cSig/cLat/cLon in mapcache.bin im Datenverzeichnis
  // (gzip + Binary); cHour wird beim Laden aus cTime abgeleitet.
  // ------------------------------------------------------------------
  public partial class MapForm {
    private string CachePath { get { return Path.Combine(dataDir, "mapcache.bin"); } }

    private void SaveCache() {
      try {
        // 22 grids of 181×361 = 65341 bytes each.
        byte[][] copy = new byte[22][];
        int have = 0;
        for (int i = 0; i < 22; i++) {
          float[,] f = fused[i];
          if (f == null) continue;
          byte[] arr = new byte[65341];
          int o = 0;
          for (int r = 0; r < 181; r++) for (int c = 0; c < 361; c++) {
            float v = f[r, c];
            // Values are clamped to 0..100 and stored in half steps (×2, so 0..200); 255 marks
            // NaN. For example, 37.3 is stored as 75.
            arr[o++] = float.IsNaN(v) ? (byte)255 : (byte)Math.Round(Math.Max(0f, Math.Min(100f, v)) * 2f);
          }
          copy[i] = arr;
          have++;
        }
        // Nothing is saved unless all 22 grids exist.
        if (have < 22) return;
        DateTime oldest = DateTime.UtcNow;
        // The cache time is the oldest fused time, ignoring unset entries.
        foreach (DateTime t in fusedAt) if (t != DateTime.MinValue && t < oldest) oldest = t;
        cGrid = copy;
        cTime = oldest;
        cHour = oldest.Hour;
        cLat = qLat; cLon = qLon;
        cVal = new double[] { live.Kp, live.XFlux, live.Bz, live.Sfi, live.Essn, live.DrapMax };
        cT = new long[] { live.KpTime.Ticks, live.XTime.Ticks, live.BzTime.Ticks, live.SfiTime.Ticks,
                          live.EssnTime.Ticks, live.DrapFetched.Ticks, live.AuroraTime.Ticks };
        cSig = StaSig;
        // The worker writes from these locals, not from the fields.
        string sig = cSig, file = CachePath;
        byte[][] gg = cGrid;
        double[] vv = cVal;
        long[] tt = cT;
        DateTime ct = cTime;
        double la = cLat, lo = cLon;
        ThreadPool.QueueUserWorkItem(_ => {
          ApplyPrio();
          try {
            // The file is written to .tmp and then moved over the old one, so an interrupted write
            // keeps the previous cache.
            using (FileStream fs = File.Create(file + ".tmp")) {
              using (GZipStream gz = new GZipStream(fs, CompressionLevel.Fastest)) {
                using (BinaryWriter bw = new BinaryWriter(gz)) {
                  // The order below must match LoadCacheFile: tag, signature, time, position, 6
                  // values, 7 times, count, then grids.
                  bw.Write("UTCMAPC2");
                  bw.Write(sig);
                  bw.Write(ct.Ticks);
                  bw.Write(la); bw.Write(lo);
                  foreach (double vv2 in vv) bw.Write(vv2);
                  foreach (long tt2 in tt) bw.Write(tt2);
                  bw.Write(22);
                  foreach (byte[] arr in gg) { bw.Write(arr.Length); bw.Write(arr); }
                }
              }
            }
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
          } catch {
            // Cache ist nur Komfort beim Neustart; Fehler werden ignoriert.
          }
        });
      } catch {
      }
    }

    private bool LoadCacheFile() {
      try {
        if (!File.Exists(CachePath)) return false;
        using (FileStream fs = File.OpenRead(CachePath))
        using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
        using (BinaryReader br = new BinaryReader(gz)) {
          if (br.ReadString() != "UTCMAPC2") return false;
          string sig = br.ReadString();
          DateTime ct = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
          double lat = br.ReadDouble(), lon = br.ReadDouble();
          double[] vv = new double[6];
          for (int i=0;i<6;i++) vv[i]=br.ReadDouble();
          long[] tt = new long[7];
          for (int i=0;i<7;i++) tt[i]=br.ReadInt64();
          int n = br.ReadInt32();
          // Any other grid count means a different layout.
          if (n != 22) return false;
          byte[][] gg = new byte[22][];
          for (int i = 0; i < 22; i++) { int len = br.ReadInt32(); gg[i]=br.ReadBytes(len);
            // abgeschnittene Datei -> Cache verwerfen
            if (gg[i].Length != 65341) return false; }
          cGrid = gg; cTime = ct; cHour = ct.Hour; cLat = lat; cLon = lon;
          cVal = vv; cT = tt; cSig = sig;
          return true;
        }
      } catch {
        return false;
      }
    }
  }
}
