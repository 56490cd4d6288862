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
    // 지도 + TEC 를 자체(더블버퍼) 캔버스에 그린다.
    internal class MapCanvas : Panel {
        public Bitmap Image;
        public Action<Graphics> Overlay;
        public bool Waiting; public Action<Graphics> WaitDraw;
        // 렌더 상태: 이미지↔캔버스 아핀 m = (scale,dx,dy), x'=scale·x+dx.
        // 래스터는 아핀 변환으로 그린다(Overlay 는 렌즈 대역 클립 밖).
        public double[] ImgView, CurView;
        public Bitmap AurImg, EsImg;
        public double[] AurView, EsView;
        public bool ShowAur, ShowEs;
        public bool Interacting;
        public static long PaintMax; // 최대 렌더 시간(ms)
        public Func<System.Drawing.Drawing2D.GraphicsPath> ClipFn; // 렌즈 대역 클립
        // 합성 캐시: 각 레이어를 자기 뷰의 아핀으로 캔버스 픽셀에 최근접 샘플링해 비트맵
        // 하나로 합친다. 크기·뷰·레이어가 같으면 캐시된 합성을 그대로 쓴다.
        private Bitmap comp; private string compKey = ""; private int[] dstBuf;
        public int[] ImgPix, AurPix, EsPix; // 합성 샘플용 픽셀 배열(GetPixel 대신)
        public Bitmap ImgPixOf; // ImgPix 가 어느 Image 비트맵의 픽셀인가(지도스왑 원본 교체 감지)
        private int[] Pix(Bitmap b) { // 레이어 비트맵의 픽셀 배열(없거나 어긋나면 null)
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
        private void DrawL(Graphics g, Bitmap img, double[] v, bool stretch) {
            double[] c = CurView ?? Ident; v = v ?? Ident;
            double k = c[0] / v[0];          // 이미지 px → 캔버스 px
            double tx = c[1] - v[1] * k;
            double ty = c[2] - v[2] * k;
            // 항등 뷰면 그대로(또는 클라이언트 크기로) 그리고, 아니면 소스 사각형을 잘라
            // 최근접 보간으로 캔버스 전체에 그린다.
            if (Math.Abs(k - 1) < 1e-6 && Math.Abs(tx) < 0.5 && Math.Abs(ty) < 0.5) {
                if (img.Width == ClientSize.Width && img.Height == ClientSize.Height)
                    g.DrawImageUnscaled(img, 0, 0);
                else { g.InterpolationMode = InterpolationMode.Bilinear; g.DrawImage(img, stretch ? new Rectangle(0, 0, ClientSize.Width, ClientSize.Height) : new Rectangle(0, 0, img.Width, img.Height)); }
                return;
            }
            float sx = (float)(-tx / k), sy = (float)(-ty / k), cw = (float)(ClientSize.Width / k), ch = (float)(ClientSize.Height / k);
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
            var lays = new List<KeyValuePair<Bitmap, double[]>>(); // (비트맵, 표시상태) — 아래부터
            lays.Add(new KeyValuePair<Bitmap, double[]>(Image, ImgView ?? Ident));
            if (ShowAur && AurImg != null) lays.Add(new KeyValuePair<Bitmap, double[]>(AurImg, AurView ?? Ident));
            if (ShowEs && EsImg != null) lays.Add(new KeyValuePair<Bitmap, double[]>(EsImg, EsView ?? Ident));
            var sb = new StringBuilder(W + "x" + H + "|" + c[0] + "," + c[1] + "," + c[2]);
            foreach (var L in lays)
                sb.Append("|" + RuntimeHelpers.GetHashCode(L.Key) + ":" + L.Value[0] + "," + L.Value[1] + "," + L.Value[2]);
            string key = sb.ToString();
            if (comp != null && key == compKey) return comp;
            if (dstBuf == null || dstBuf.Length != W * H) dstBuf = new int[W * H];
            int[] dst = dstBuf;
            int bg = SystemColors.Control.ToArgb();
            for (int i = 0; i < dst.Length; i++) dst[i] = bg;
            var srcOf = new int[W]; // 열별 소스 x 인덱스(범위 밖이면 -1)
            bool first = true;
            if (Pix(Image) == null) return null;
            foreach (var L in lays) {
                Bitmap M = L.Key; int[] src = Pix(M);
                if (src == null) continue; // 픽셀 없음 — 그 층은 건너뜀
                int mw = M.Width, mh = M.Height;
                // 캔버스 픽셀 중심 → 소스 픽셀(역아핀)
                double sc = c[0] / L.Value[0];
                double ix = c[1] - L.Value[1] * sc, iy = c[2] - L.Value[2] * sc;
                for (int x = 0; x < W; x++) { int s = (int)Math.Floor((x + 0.5 - ix) / sc); srcOf[x] = (s >= 0 && s < mw) ? s : -1; }
                for (int y = 0; y < H; y++) {
                    int s = (int)Math.Floor((y + 0.5 - iy) / sc); if (s < 0 || s >= mh) continue;
                    int sr = s * mw, dr = y * W;
                    if (first) {
                        for (int x = 0; x < W; x++) if (srcOf[x] >= 0) dst[dr + x] = src[sr + srcOf[x]]; // 첫 층(불투명) 직복사
                    } else {
                        for (int x = 0; x < W; x++) {
                            if (srcOf[x] < 0) continue;
                            int sp = src[sr + srcOf[x]]; int a = (sp >> 24) & 0xFF; if (a == 0) continue;
                            int dp = dst[dr + x], m = 255 - a;
                            int r = ((sp >> 16) & 0xFF) + (((dp >> 16) & 0xFF) * m >> 8);
                            int g = ((sp >> 8) & 0xFF) + (((dp >> 8) & 0xFF) * m >> 8);
                            int b2 = (sp & 0xFF) + (((dp & 0xFF) * m) >> 8);
                            dst[dr + x] = unchecked((int)0xFF000000) | (Math.Min(255, r) << 16) | (Math.Min(255, g) << 8) | Math.Min(255, b2);
                        }
                    }
                }
                first = false;
            }
            if (comp == null || comp.Width != W || comp.Height != H) {
                if (comp != null) comp.Dispose();
                comp = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            }
            BitmapData bd = comp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            Marshal.Copy(dst, 0, bd.Scan0, dst.Length); comp.UnlockBits(bd);
            compKey = key; // 생성 성공 시에만(예외면 옛 조건·옛 캐시 유지)
            return comp;
        }
        public void ReleaseComposite() {
            if (comp != null) comp.Dispose();
            comp = null; compKey = ""; dstBuf = null;
        }
        protected override void OnPaint(PaintEventArgs e) { // 렌더 시간 계측
            var sw = Stopwatch.StartNew();
            try { Paint0(e); } finally { long ms = sw.ElapsedMilliseconds; if (ms > PaintMax) PaintMax = ms; }
        }
        private void Paint0(PaintEventArgs e) {
            e.Graphics.Clear(SystemColors.Control);
            if (Waiting) {
                if (WaitDraw != null) { try { WaitDraw(e.Graphics); } catch { } }
                return;
            }
            GraphicsPath path = null; // 렌즈 대역 클립
            try { if (ClipFn != null) { path = ClipFn(); if (path != null) e.Graphics.SetClip(path); } } catch { }
            try {
                Bitmap cb = (Image != null && !SameView(ImgView)) ? Composite() : null; // 뷰가 다르면 합성(캐시)
                if (cb != null) e.Graphics.DrawImageUnscaled(cb, 0, 0);
                else {
                    if (comp != null && Image != null && SameView(ImgView)) ReleaseComposite(); // 항등 뷰면 합성 캐시 해제
                    if (Image != null) DrawL(e.Graphics, Image, ImgView, true);
                    if (ShowAur && AurImg != null) DrawL(e.Graphics, AurImg, AurView, false);
                    if (ShowEs && EsImg != null) DrawL(e.Graphics, EsImg, EsView, false);
                }
            } catch { }
            e.Graphics.ResetClip();
            if (path != null) path.Dispose();
            if (Overlay != null) { try { Overlay(e.Graphics); } catch { } }
        }
    }
}
