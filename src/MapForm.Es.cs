using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // Sporadic-E: Wolken, Abfragen, Ebene
        void EsComputeAsync() { throw new NotImplementedException(); }
        static double EsAt(float[,] g, double lat, double lon) { throw new NotImplementedException(); }
        int EsBandAt(double lat, double lon) { throw new NotImplementedException(); }
        double EsFoAt(double lat, double lon) { throw new NotImplementedException(); }
        bool EsFt8OnlyAt(double lat, double lon) { throw new NotImplementedException(); }
        static double EsSec(double km) { throw new NotImplementedException(); }
        static double EsSeason(double lat, DateTime t) { throw new NotImplementedException(); }
        float[,] RenderEsGrid(int W, int H, double[] v, bool coarse, Func<bool> cancel, int threads) { throw new NotImplementedException(); }
    }
}
