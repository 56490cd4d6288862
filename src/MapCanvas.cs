using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace UtcPropClock {
    // Draws the map and its aurora and Es layers on its own (double-buffered) canvas.
    internal class MapCanvas : Panel {
        public Bitmap Image;
        public Action<Graphics> Overlay;
        public bool Waiting; public Action<Graphics> WaitDraw;
        // Render state: image↔canvas affine m = (scale,dx,dy), x'=scale·x+dx.
        // Rasters are drawn through the affine transform (Overlay lies outside the map-area clip).
        public double[] ImgView, CurView;
        public Bitmap AurImg, EsImg;
        public double[] AurView, EsView;
        public bool ShowAur, ShowEs;
        public bool Interacting;
        public static long PaintMax; // longest paint time (ms)
        public Func<System.Drawing.Drawing2D.GraphicsPath> ClipFn; // map-area clip (globe disc or world-map rectangle)
        // Composite cache: each layer is sampled nearest-neighbour onto the canvas pixels through its
        // own view's affine and merged into one bitmap. Same size, view and layers reuse the cached composite.
        private Bitmap comp; private string compKey = ""; private int[] dstBuf;
        public int[] ImgPix, AurPix, EsPix; // pixel arrays for composite sampling (instead of GetPixel)
        public Bitmap ImgPixOf; // which Image bitmap ImgPix holds the pixels of (detects a swapped source on a map swap)
        private int[] Pix(Bitmap b) { // pixel array of a layer bitmap (null if missing or not matching)
            // Image's pixel array is used only if ImgPixOf confirms it belongs to the current
            // Image. Otherwise null makes Composite fall back.
            if (b == Image) return ImgPixOf == Image ? ImgPix : null;
            if (b == AurImg) return AurPix;
            if (b == EsImg) return EsPix;
            return null;
        }
        public MapCanvas() {
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        private static readonly double[] Ident = { 1, 0, 0 };
        private void DrawLayer(Graphics g, Bitmap img, double[] v, bool stretch) {
            double[] c = CurView ?? Ident; v = v ?? Ident;
            // Example: canvas scale 2 and layer scale 1 give k=2, and the offsets follow as tx =
            // c1 − v1·k.
            double k = c[0] / v[0];          // image px → canvas px
            double tx = c[1] - v[1] * k;
            double ty = c[2] - v[2] * k;
            // An identity view is drawn as is (or at client size); otherwise the source rectangle is cut out
            // and drawn over the whole canvas with nearest-neighbour interpolation.
            if (Math.Abs(k - 1) < 1e-6 && Math.Abs(tx) < 0.5 && Math.Abs(ty) < 0.5) {
                if (img.Width == ClientSize.Width && img.Height == ClientSize.Height)
                    g.DrawImageUnscaled(img, 0, 0);
                else { g.InterpolationMode = InterpolationMode.Bilinear; g.DrawImage(img, stretch ? new Rectangle(0, 0, ClientSize.Width, ClientSize.Height) : new Rectangle(0, 0, img.Width, img.Height)); }
                return;
            }
            // The canvas rectangle is mapped back into image pixels. For example, k=2 and tx=−100
            // give sx=50 and a source width of ClientWidth/2.
            float sx = (float)(-tx / k), sy = (float)(-ty / k), cw = (float)(ClientSize.Width / k), ch = (float)(ClientSize.Height / k);
            // Half-pixel offset aligns nearest-neighbour samples with pixel centres. It is reset
            // so that later drawing is not shifted.
            g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(img, new RectangleF(0,0,ClientSize.Width,ClientSize.Height), new RectangleF(sx,sy,cw,ch), GraphicsUnit.Pixel);
            g.PixelOffsetMode = PixelOffsetMode.Default;
        }
        private bool SameView(double[] v) {
            double[] c = CurView ?? Ident; v = v ?? Ident;
            return Math.Abs(c[0] / v[0] - 1) < 1e-6 && Math.Abs(c[1] - v[1] * c[0] / v[0]) < 0.5 && Math.Abs(c[2] - v[2] * c[0] / v[0]) < 0.5;
        }
        private Bitmap Composite() {
            int W = ClientSize.Width, H = ClientSize.Height;
            double[] c = CurView ?? Ident;
            var lays = new List<KeyValuePair<Bitmap, double[]>>(); // (bitmap, view state) — from the bottom up
            lays.Add(new KeyValuePair<Bitmap, double[]>(Image, ImgView ?? Ident));
            if (ShowAur && AurImg != null) lays.Add(new KeyValuePair<Bitmap, double[]>(AurImg, AurView ?? Ident));
            if (ShowEs && EsImg != null) lays.Add(new KeyValuePair<Bitmap, double[]>(EsImg, EsView ?? Ident));
            // The cache key covers the size, the current view, and each layer's reference identity
            // and view. A new bitmap object therefore rebuilds the composite even with the same
            // content.
            var sb = new StringBuilder(W + "x" + H + "|" + c[0] + "," + c[1] + "," + c[2]);
            foreach (var lay in lays)
                sb.Append("|" + RuntimeHelpers.GetHashCode(lay.Key) + ":" + lay.Value[0] + "," + lay.Value[1] + "," + lay.Value[2]);
            string key = sb.ToString();
            if (comp != null && key == compKey) return comp;
            if (dstBuf == null || dstBuf.Length != W * H) dstBuf = new int[W * H];
            int[] dst = dstBuf;
            int bg = SystemColors.Control.ToArgb();
            // Canvas pixels covered by no layer keep the control background colour.
            for (int i = 0; i < dst.Length; i++) dst[i] = bg;
            var srcOf = new int[W]; // source x index per column (-1 if out of range)
            bool first = true;
            // The base layer must have a pixel array, so the first layer that is drawn is always
            // the opaque map.
            if (Pix(Image) == null) return null;
            foreach (var lay in lays) {
                Bitmap M = lay.Key; int[] src = Pix(M);
                if (src == null) continue; // no pixels — skip that layer
                int mw = M.Width, mh = M.Height;
                // canvas pixel centre → source pixel (inverse affine)
                double sc = c[0] / lay.Value[0];
                double ix = c[1] - lay.Value[1] * sc, iy = c[2] - lay.Value[2] * sc;
                // Example: sc=2, ix=10, x=15 → floor((15.5−10)/2) = 2.
                for (int x = 0; x < W; x++) { int s = (int)Math.Floor((x + 0.5 - ix) / sc); srcOf[x] = (s >= 0 && s < mw) ? s : -1; }
                for (int y = 0; y < H; y++) {
                    int s = (int)Math.Floor((y + 0.5 - iy) / sc); if (s < 0 || s >= mh) continue;
                    int sr = s * mw, dr = y * W;
                    if (first) {
                        for (int x = 0; x < W; x++) if (srcOf[x] >= 0) dst[dr + x] = src[sr + srcOf[x]]; // first layer (opaque): straight copy
                    } else {
                        for (int x = 0; x < W; x++) {
                            if (srcOf[x] < 0) continue;
                            // The blend treats layer pixels as premultiplied: src +
                            // dst·(255−a)/256. For example, a=128, src red 64, dst red 200 gives
                            // 64 + (200·127>>8) = 64+99 = 163.
                            int sp = src[sr + srcOf[x]]; int a = (sp >> 24) & 0xFF; if (a == 0) continue;
                            int dp = dst[dr + x], m = 255 - a;
                            int r = ((sp >> 16) & 0xFF) + (((dp >> 16) & 0xFF) * m >> 8);
                            int g = ((sp >> 8) & 0xFF) + (((dp >> 8) & 0xFF) * m >> 8);
                            int b = (sp & 0xFF) + (((dp & 0xFF) * m) >> 8);
                            // Every composited pixel comes out fully opaque.
                            dst[dr + x] = unchecked((int)0xFF000000) | (Math.Min(255, r) << 16) | (Math.Min(255, g) << 8) | Math.Min(255, b);
                        }
                    }
                }
                first = false;
            }
            if (comp == null || comp.Width != W || comp.Height != H) {
                if (comp != null) comp.Dispose();
                // The bitmap is reallocated only when the client size changes.
                comp = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            }
            BitmapData bd = comp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            Marshal.Copy(dst, 0, bd.Scan0, dst.Length); comp.UnlockBits(bd);
            compKey = key; // only on success (on an exception the old key and old cache stay)
            return comp;
        }
        public void ReleaseComposite() {
            if (comp != null) comp.Dispose();
            comp = null; compKey = ""; dstBuf = null;
        }
        protected override void OnPaint(PaintEventArgs e) { // measures the paint time
            var sw = Stopwatch.StartNew();
            // PaintMax is updated even when painting throws.
            try { DoPaint(e); } finally { long ms = sw.ElapsedMilliseconds; if (ms > PaintMax) PaintMax = ms; }
        }
        private void DoPaint(PaintEventArgs e) {
            e.Graphics.Clear(SystemColors.Control);
            if (Waiting) {
                if (WaitDraw != null) { try { WaitDraw(e.Graphics); } catch { } }
                return;
            }
            GraphicsPath path = null; // map-area clip (globe disc or world-map rectangle)
            // Clip errors are swallowed, and the map is then drawn unclipped.
            try { if (ClipFn != null) { path = ClipFn(); if (path != null) e.Graphics.SetClip(path); } } catch { }
            try {
                // A non-identity view uses the cached composite. A null composite, which happens
                // when there are no pixels, falls back to drawing each layer.
                Bitmap cb = (Image != null && !SameView(ImgView)) ? Composite() : null; // another view: composite (cached)
                if (cb != null) e.Graphics.DrawImageUnscaled(cb, 0, 0);
                else {
                    // Returning to the identity view frees the composite bitmap and buffer.
                    if (comp != null && Image != null && SameView(ImgView)) ReleaseComposite(); // identity view: release the composite cache
                    if (Image != null) DrawLayer(e.Graphics, Image, ImgView, true);
                    if (ShowAur && AurImg != null) DrawLayer(e.Graphics, AurImg, AurView, false);
                    if (ShowEs && EsImg != null) DrawLayer(e.Graphics, EsImg, EsView, false);
                }
            } catch { }
            // The clip is reset before Overlay, so the overlay can draw outside the map area.
            e.Graphics.ResetClip();
            if (path != null) path.Dispose();
            if (Overlay != null) { try { Overlay(e.Graphics); } catch { } }
        }
    }
}
