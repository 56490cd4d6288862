// Stand-in for ITURHFProp (the ITU-R P.533 HF prediction program of ITU-R Study Group 3), used only for runs here.
// Called as the map calls the engine: ITURHFProp [-s] input-file [output-file]. It reads the area-run input
// file (shared/notes.md keys), needs the month's data files in DataFilePath like the engine, and writes the report
// in the engine's form: a text header, then "MM, HH, freq, rx lat, rx lng, SNR, BCR" per frequency and receive point.
// The numbers come from a simple model, not from P.533: MUF from SSN and the sun at the path's control points,
// spreading loss, day-time D-layer absorption, residential man-made noise (P.372 line), day-to-day spread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

static class ITURHFProp
{
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    const double R = 6371.0, D2R = Math.PI / 180;

    static int Main(string[] args)
    {
        string[] files = args.Where(a => !a.StartsWith("-")).ToArray();
        if (files.Length < 1) { Console.Error.WriteLine("usage: ITURHFProp [-s] input-file [output-file]"); return 1; }
        var kv = new Dictionary<string, string>();
        foreach (string raw in File.ReadAllLines(files[0]))
        {
            string l = raw.Trim();
            int sp = l.IndexOfAny(new[] { ' ', '\t' });
            if (sp > 0 && !l.StartsWith("//")) kv[l.Substring(0, sp)] = l.Substring(sp + 1).Trim().Trim('"');
        }
        Func<string, double> D = k => double.Parse(kv[k], Ci);
        int month = (int)D("Path.month"), hour = (int)D("Path.hour");
        string data = kv["DataFilePath"], mm = month.ToString("00");
        foreach (string f in new[] { "P1239-3 Decile Factors.txt", "ionos" + mm + ".bin", "COEFF" + mm + "W.BIN" })
            if (!File.Exists(Path.Combine(data, f))) { Console.Error.WriteLine("ITURHFProp: data file missing: " + Path.Combine(data, f)); return 2; }
        double txLat = D("Path.L_tx.lat"), txLng = D("Path.L_tx.lng"), ssn = D("Path.SSN");
        double pDbw = D("Path.txpower") + 30 + D("TXGOS") + D("RXGOS"), bw = D("Path.BW"), snrR = D("Path.SNRr");
        bool lp = kv["Path.SorL"] == "LONGPATH";
        // P.372 man-made noise Fam = c - d log10(f)
        var noise = new Dictionary<string, double[]> { { "CITY", new[] { 76.8, 27.7 } }, { "RESIDENTIAL", new[] { 72.5, 27.7 } },
            { "RURAL", new[] { 67.2, 27.7 } }, { "QUIETRURAL", new[] { 53.6, 28.6 } } };
        double[] nc = noise[kv["Path.ManMadeNoise"]];
        double[] freqs = kv["Path.frequency"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, Ci)).ToArray();
        double decl = -23.44 * Math.Cos(2 * Math.PI * (30.4 * (month - 1) + 25) / 365) * D2R;
        var sb = new StringBuilder();
        sb.Append("---------------------------------------------------------------------------\r\n")
          .Append(" International Telecommunications Union - Radiocommunication Sector (ITU-R)\r\n")
          .Append("     ITURHFProp stand-in (IonoWatch stubs/iturhfprop: simple model, not P.533)\r\n")
          .Append("     Analysis Prepared  " + DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", Ci) + "\r\n")
          .Append("---------------------------------------------------------------------------\r\n")
          .Append("\tMonth " + month + ", hour " + hour + " UTC, SSN " + ssn.ToString("0.0", Ci) + ", " + (lp ? "long" : "short") + " path\r\n")
          .Append("\tColumns: month, hour, frequency (MHz), rx lat, rx lng (deg), median SNR (dB), BCR (%)\r\n")
          .Append("*******************************************************************************\r\n")
          .Append("\t\t\t\tCalculated Parameters\r\n")
          .Append("*******************************************************************************\r\n");
        double la0 = D("LL.lat"), la1 = D("UL.lat"), lo0 = D("LL.lng"), lo1 = D("LR.lng"), dla = D("latinc"), dlo = D("lnginc");
        foreach (double f in freqs)
            for (int i = 0; la0 + i * dla <= la1 + 1e-9; i++)
                for (int k = 0; lo0 + k * dlo <= lo1 + 1e-9; k++)
                {
                    double rxLat = la0 + i * dla, rxLng = lo0 + k * dlo;
                    // Entfernung und Richtung; langer Weg: um die andere Seite der Erde
                    double p1 = txLat * D2R, p2 = rxLat * D2R, dl = (rxLng - txLng) * D2R;
                    double c = Math.Sin(p1) * Math.Sin(p2) + Math.Cos(p1) * Math.Cos(p2) * Math.Cos(dl);
                    double d = R * Math.Acos(Math.Max(-1, Math.Min(1, c)));
                    double az = Math.Atan2(Math.Sin(dl) * Math.Cos(p2), Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl));
                    if (lp) { d = 2 * Math.PI * R - d; az += Math.PI; }
                    d = Math.Max(50, d);
                    int hops = (int)Math.Ceiling(d / 4000);
                    double dh = d / hops;
                    // Kontrollpunkte: Mitte, bei langen Wegen 2000 km von beiden Enden; MUF = kleinster Wert
                    double[] at = d <= 4000 ? new[] { d / 2 } : new[] { 2000, d - 2000 };
                    double muf = double.MaxValue, day = 0;
                    foreach (double s in at)
                    {
                        double a = s / R, pl = Math.Asin(Math.Sin(p1) * Math.Cos(a) + Math.Cos(p1) * Math.Sin(a) * Math.Cos(az));
                        double lg = txLng * D2R + Math.Atan2(Math.Sin(az) * Math.Sin(a) * Math.Cos(p1), Math.Cos(a) - Math.Sin(p1) * Math.Sin(pl));
                        double cosZ = Math.Sin(pl) * Math.Sin(decl) + Math.Cos(pl) * Math.Cos(decl) * Math.Cos((hour * 15 - 180) * D2R + lg);
                        double x = Math.Max(0, cosZ + 0.1) / 1.1;   // Daemmerung weich
                        double foF2 = 2.5 + 0.025 * ssn + (3.5 + 0.035 * ssn) * Math.Sqrt(x);
                        double m = 1 + 2.3 * Math.Sin(Math.Min(dh, 3000) / 3000 * Math.PI / 2) + 0.3 * Math.Max(0, (dh - 3000) / 1000);
                        muf = Math.Min(muf, foF2 * m);
                        day += x / at.Length;
                    }
                    double slant = hops * 2 * Math.Sqrt(dh * dh / 4 + 300 * 300);
                    double loss = 32.45 + 20 * Math.Log10(f) + 20 * Math.Log10(slant)
                        + hops * (1 + 0.0037 * ssn) * 677.2 * Math.Pow(day, 1.3) / (Math.Pow(f + 1.4, 1.98) + 10.2)
                        + 2 * (hops - 1);
                    double noiseDbw = nc[0] - nc[1] * Math.Log10(f) - 204 + 10 * Math.Log10(bw);
                    double snr0 = pDbw - loss - noiseDbw;
                    double over = f > muf ? Math.Min(80, 130 * Math.Pow(f / muf - 1, 2)) : 0;   // ueber der MUF
                    double bcr = 100 * Phi((muf - f) / (0.12 * muf)) * Phi((snr0 - snrR) / 7);
                    sb.Append(string.Format(Ci, "{0:00}, {1:00}, {2,7:0.000}, {3,7:0.00}, {4,7:0.00}, {5,7:0.00}, {6,7:0.00}\r\n",
                        month, hour, f, rxLat, rxLng, snr0 - over, bcr));
                }
        File.WriteAllText(files.Length > 1 ? files[1] : Path.ChangeExtension(files[0], ".out"), sb.ToString());
        return 0;
    }

    // Normalverteilung (Abramowitz/Stegun 26.2.17)
    static double Phi(double z)
    {
        double t = 1 / (1 + 0.2316419 * Math.Abs(z));
        double p = 0.3989423 * Math.Exp(-z * z / 2) * t * (0.3193815 + t * (-0.3565638 + t * (1.781478 + t * (-1.821256 + t * 1.330274))));
        return z > 0 ? 1 - p : p;
    }
}
