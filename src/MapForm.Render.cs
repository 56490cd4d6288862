using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // Bandseite zeichnen, Zoom, Vektoren, Ebenen, Überlagerungen
        int CurIdx { get { return band + (longPath ? 11 : 0); } }
        bool Busy { get { throw new NotImplementedException(); } }
        float Dpi { get { throw new NotImplementedException(); } }
        int StatusTop { get { throw new NotImplementedException(); } }
        int InfoW { get { return 760; } }
        Bitmap RenderCore(int idx, int W, int H, bool azi, double zoom, double tx, double ty, bool cur, bool coarse, int threads, Func<bool> cancel) { throw new NotImplementedException(); }
        void DeliverZoom(int slot, int idx, string key, double[] v, Bitmap bmp, Bitmap bcoarse, float[,] esg, int W, int H, bool azi, bool layers) { throw new NotImplementedException(); }
        Func<bool> ShortCancel(Func<bool> cancel) { throw new NotImplementedException(); }
        List<double[]> Contour(Func<double, double, double> f, double level) { throw new NotImplementedException(); }
        void Collect(List<PointF[]> dst, double[] lonLat, bool closed, RectangleF globe) { throw new NotImplementedException(); }
        void ProjSegs(List<PointF[]> dst, List<double[]> segs, RectangleF globe) { throw new NotImplementedException(); }
        void RingArcs(List<PointF[]> dst, double rp, RectangleF globe) { throw new NotImplementedException(); }
        void LayerWorker() { throw new NotImplementedException(); }
        void UpdateCanvasLayers() { throw new NotImplementedException(); }
        void RefreshActiveLayers() { throw new NotImplementedException(); }
        void UpdateLayerWait() { throw new NotImplementedException(); }
        void DrawSkimmers(Graphics g) { throw new NotImplementedException(); }
        RbnPair SkimmerAt(int x, int y) { throw new NotImplementedException(); }
        string NearSkimText(string call) { throw new NotImplementedException(); }
        void DrawGc(Graphics g, double lat, double lon) { throw new NotImplementedException(); }
    }
}
