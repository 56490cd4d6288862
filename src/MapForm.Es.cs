using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // Sporadic-E: Wolken, Abfragen, Ebene
        int[,] esBand; float[,] esFo; bool[,] esFt8Only;   // höchstes Band, foEs (MHz), nur FT8 je 2°-Zelle
        bool esBusy;

        // EsCompute im Hintergrund, Ergebnis im UI-Thread veröffentlichen und neu zeichnen
        void EsComputeAsync()
        {
            if (esBusy || IsDisposed) return;
            esBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                float[,] eg = null; int[,] bg = null; int used = 0, patches = 0, spots = 0; string log = ""; Exception err = null;
                try { EsCompute(out eg, out bg, out used, out patches, out spots, out log); }
                catch (Exception ex) { err = ex; }
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        esBusy = false;
                        if (err != null) { ErrLog("Sporadic-E", err); return; }
                        esGrid = eg; esBand = bg; esFo = esFoNext; esFt8Only = esFt8OnlyNext;
                        esPatches = patches; esTime = DateTime.UtcNow;
                        EsNote = patches + (patches == 1 ? L.T(" Wolke") : L.T(" Wolken")) + ", " + used + "/" + spots + L.T(" Spots")
                            + ", " + Hm(esTime) + "\n" + log.Replace("\r", "").TrimEnd();   // verwendet/alle
                        esVersion++;
                        if (showEs) Render(); else UpdateInfo();
                    }));
                }
                catch { esBusy = false; }
            });
        }

        // Zeile/Spalte im 2°-Raster [91,180]: Zeile 0 = 90° N, Spalte 0 = 180° W, über die Datumsgrenze herum
        static void EsCell(double lat, double lon, out double r, out double c)
        {
            r = Math.Max(0, Math.Min(90, (90 - lat) / 2));
            c = ((lon + 180) / 2 % 180 + 180) % 180;
        }

        // Stationsgewicht, bilinear
        static double EsAt(float[,] g, double lat, double lon)
        {
            double y, x; EsCell(lat, lon, out y, out x);
            int r0 = Math.Min(89, (int)y), c0 = (int)x, c1 = (c0 + 1) % 180;
            double dy = y - r0, dx = x - c0;
            return (g[r0, c0] * (1 - dx) + g[r0, c1] * dx) * (1 - dy) + (g[r0 + 1, c0] * (1 - dx) + g[r0 + 1, c1] * dx) * dy;
        }

        // höchstes bestätigtes Band der nächsten Zelle, −1 ohne
        int EsBandAt(double lat, double lon)
        {
            int[,] g = esBand; if (g == null) return -1;
            double y, x; EsCell(lat, lon, out y, out x);
            return g[(int)Math.Round(y), (int)Math.Round(x) % 180];
        }

        // foEs der nächsten Zelle (MHz), 0 ohne
        double EsFoAt(double lat, double lon)
        {
            float[,] g = esFo; if (g == null) return 0;
            double y, x; EsCell(lat, lon, out y, out x);
            return g[(int)Math.Round(y), (int)Math.Round(x) % 180];
        }

        // Wolke nur aus FT8-Spots (nächste Zelle)
        bool EsFt8OnlyAt(double lat, double lon)
        {
            bool[,] g = esFt8Only; if (g == null) return false;
            double y, x; EsCell(lat, lon, out y, out x);
            return g[(int)Math.Round(y), (int)Math.Round(x) % 180];
        }

        // sec φ am Es-Spiegelpunkt eines Sprunges der Länge km (Schichthöhe 105 km)
        static double EsSec(double km)
        {
            double cc = km / (2 * Re), h = 105.0;
            double sv = Re * Math.Sin(cc), sh = Re + h - Re * Math.Cos(cc);
            return Math.Sqrt(sv * sv + sh * sh) / sh;
        }

        // Jahreszeit: 1 im Sommer der jeweiligen Halbkugel (Anfang Juli bzw. Anfang Januar),
        // im Winter bis 0,5; am Äquator ganzjährig 1
        static double EsSeason(double lat, DateTime t)
        {
            double s = Math.Cos(2 * Math.PI * (t.DayOfYear - 182) / 365.25);
            if (lat < 0) s = -s;
            return 1 - 0.25 * Smooth(0, 20, Math.Abs(lat)) * (1 - s);
        }

        // Es-Ebene der angezeigten Projektion in der Ansicht v = {Zoom, tx, ty}: Deckkraft 0..1 der orangen Schraffur je Pixel [y, x],
        // 0 außerhalb der Wolken (ab 3 Stationen); coarse: je 4×4 Pixel ein Punkt; null bei Abbruch
        float[,] RenderEsGrid(int W, int H, double[] v, bool coarse, Func<bool> cancel, int threads)
        {
            float[,] g = esGrid;
            bool az = azimuthal;
            float[,] res = new float[H, W];
            if (g == null) return res;
            int st = coarse ? 4 : 1, rows = (H + st - 1) / st;
            Action<int> row = delegate(int ry)
            {
                SetView(W, H, az, v[0], v[1], v[2]);
                int y = ry * st;
                for (int x = 0; x < W; x += st)
                {
                    double la, lo;
                    if (!Unproject(Math.Min(W - 1, x + st / 2), Math.Min(H - 1, y + st / 2), out la, out lo)) continue;
                    double es = EsAt(g, la, lo);
                    if (es < 3) continue;
                    float a = (float)(0.6 + 0.3 * Smooth(3, 10, es));
                    for (int yy = y; yy < Math.Min(H, y + st); yy++)
                        for (int xx = x; xx < Math.Min(W, x + st); xx++)
                            res[yy, xx] = (xx + yy) % 7 < 2 ? a : a * 0.25f;   // Diagonalen, dazwischen leicht getönt
                }
            };
            if (threads > 1) RunRows(rows, true, cancel, row);
            else for (int r = 0; r < rows && !(cancel != null && cancel()); r++) row(r);
            return cancel != null && cancel() ? null : res;
        }
    }
}
