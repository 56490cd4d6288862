using System;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        /// <summary>
        /// Two caches: isolines are rebuilt only when the aurora or Es data change, and projected
        /// polylines only when vecKey changes. The slowest run is recorded in VecMax.
        /// </summary>
        void DrawVectors(Graphics g, bool zoomed)
        {
            Stopwatch sw = Stopwatch.StartNew();

            DateTime now = DateTime.UtcNow;
            CultureInfo ci = CultureInfo.InvariantCulture;
            double dSubLat, dSubLon; SubSolar(now, out dSubLat, out dSubLon);
            RectangleF globe = pAzi ? new RectangleF((float)(bcx - brp), (float)(bcy - brp), (float)(2 * brp), (float)(2 * brp)) : bwr;

            // Isolinien nur bei neuen Daten neu berechnen
            var aurLocal = live.Aurora; var esLocal = esGrid;
            // Isoline key: aurora timestamp and Es version, or "-" when the data are absent.
            string newSegKey = (aurLocal == null ? "-" : live.AuroraTime.Ticks.ToString(ci))
                       + "|" + (esLocal == null ? "-" : esVersion.ToString(ci));
            if (newSegKey != segKey)
            {
                segKey = newSegKey;
                segAur10 = aurLocal == null ? new List<double[]>() : Contour(delegate(double la, double lo){ return LiveData.AurAtF(aurLocal, la, lo); }, 10);
                segAur50 = aurLocal == null ? new List<double[]>() : Contour(delegate(double la, double lo){ return LiveData.AurAtF(aurLocal, la, lo); }, 50);
                segEs = esLocal == null ? new List<double[]>() : Contour(delegate(double la, double lo){ return EsAt(esLocal, la, lo); }, 3);
                // Clearing vecKey forces the new isolines to be projected below.
                vecKey = "";
            }

            // Includes the minute, so terminator and grid are reprojected at most once a minute
            // even when nothing else changes.
            string newKey = canvas.ClientSize.Width + "x" + canvas.ClientSize.Height + (pAzi ? "A" : "W")
                + cxp + "," + cyp + "," + rpx.ToString("0.###", ci) + "," + wr + "|"
                + qLat + "," + qLon + "|" + now.ToString("yyyyMMddHHmm", ci) + "|"
                + (landRings == null ? 0 : landRings.Count) + "|" + segKey;
            if (newKey != vecKey)
            {
                vecKey = newKey;
                vecRings.Clear(); vecSpokes.Clear(); ringLab.Clear(); vecGrid.Clear();

                // Entfernungsringe + Richtungsstrahlen (nur azimutal)
                if (pAzi)
                {
                    for (int rk = 5000; rk < 20000; rk += 5000)
                    {
                        // 20015.09 km is half the Earth's circumference, the distance the radius
                        // rpx stands for; e.g. 5000 km lies at about 0.25·rpx.
                        double rp2 = rk / 20015.086796020572 * rpx;
                        RingArcs(vecRings, rp2, globe);
                        PointF lab = new PointF(cxp + 3, (float)(cyp - rp2 + 1));
                        // Labels far outside the globe are dropped.
                        if (RectangleF.Inflate(globe, 40, 10).Contains(lab)) ringLab.Add(new KeyValuePair<PointF, string>(lab, rk.ToString("#,0", L.Ci) + L.T(" km")));
                    }
                    for (int br = 0; br < 360; br += 30)
                    {
                        double bb = br * D2R;
                        List<PointF> sp = new List<PointF>();
                        // About one sample per 8 px of radius, limited to 2..400; e.g. rpx 800
                        // gives 100 steps.
                        int ns = (int)Math.Max(2, Math.Min(400, rpx / 8.0));
                        for (int i = 0; i <= ns; i++) sp.Add(new PointF((float)(cxp + rpx * i / ns * Math.Sin(bb)), (float)(cyp - rpx * i / ns * Math.Cos(bb))));
                        List<PointF> cur = new List<PointF>(); RectangleF padded = RectangleF.Inflate(globe, 4, 4);
                        for (int i = 0; i < sp.Count; i++)
                        {
                            // Points just outside are kept next to inside points so spokes reach
                            // the edge, where the clip trims them. Runs that leave the area become
                            // separate polylines.
                            bool keep = padded.Contains(sp[i]) || (i > 0 && padded.Contains(sp[i - 1])) || (i + 1 < sp.Count && padded.Contains(sp[i + 1]));
                            if (keep) cur.Add(sp[i]); else { if (cur.Count > 1) vecSpokes.Add(cur.ToArray()); cur.Clear(); }
                        }
                        if (cur.Count > 1) vecSpokes.Add(cur.ToArray());
                    }
                }
                vecCoast.Clear(); vecTerm.Clear(); vecAur10.Clear(); vecAur50.Clear(); vecEs.Clear();
                // Gitter
                for (int lo = -180; lo < 180; lo += 30)
                {
                    // Meridians every 30°, sampled in 2° steps from −90 to +90 so they curve in
                    // the azimuthal view.
                    double[] seg = new double[(90 + 1) * 2];
                    for (int i = 0; i <= 90; i++) { seg[2 * i] = lo; seg[2 * i + 1] = -90 + i * 2; }
                    Collect(vecGrid, seg, false, globe);
                }
                for (int la = -60; la <= 60; la += 30)
                {
                    double[] seg = new double[(180 + 1) * 2];
                    for (int i = 0; i <= 180; i++) { seg[2 * i] = -180 + i * 2; seg[2 * i + 1] = la; }
                    Collect(vecGrid, seg, false, globe);
                }
                // Küsten (gespeicherte Ringe, dynamisch geclippt)
                if (landRings != null) foreach (double[] r in landRings) Collect(vecCoast, r, true, globe);
                // Terminator (Großkreis 90° um den Subsolarpunkt)
                double[] term = new double[(180 + 1) * 2];
                for (int i = 0; i <= 180; i++)
                {
                    double sLat, sLon; Dest(dSubLat, dSubLon, i * 2 * D2R, Math.PI / 2, out sLat, out sLon);
                    // Normalises longitude to −180..180; e.g. 200° becomes −160°.
                    term[2 * i] = (((sLon / D2R + 540) % 360) - 180); term[2 * i + 1] = sLat / D2R;
                }
                Collect(vecTerm, term, false, globe);
                // Aurora/Es-Isolinien (aus Rasteroberfläche)
                ProjSegs(vecAur10, segAur10, globe);
                ProjSegs(vecAur50, segAur50, globe);
                ProjSegs(vecEs, segEs, globe);
            }

            // The clip keeps grid, coast, isolines and the sun mark inside the disk or rectangle.
            // It is reset before the border is drawn.
            using (GraphicsPath clip = new GraphicsPath())
            {
                if (pAzi) clip.AddEllipse(globe); else clip.AddRectangle(globe);
                g.SetClip(clip);
                using (Pen gp = new Pen(Color.FromArgb(150, 128, 128, 128), 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                    foreach (PointF[] pl in vecGrid) g.DrawLines(gp, pl);
                using (Pen cp = new Pen(Color.FromArgb(80, 80, 80), 1)) foreach (PointF[] pl in vecCoast) g.DrawLines(cp, pl);
                using (Pen tn = new Pen(Color.FromArgb(140, 40, 40, 96), 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    foreach (PointF[] pl in vecTerm) g.DrawLines(tn, pl);
                if (showAurora)
                {
                    using (Pen au1 = new Pen(Color.FromArgb(150, 168, 60, 216), 1)) foreach (PointF[] pl in vecAur10) g.DrawLines(au1, pl);
                    using (Pen au5 = new Pen(Color.FromArgb(200, 138, 32, 192), 1.5f)) foreach (PointF[] pl in vecAur50) g.DrawLines(au5, pl);
                }
                if (showEs) using (Pen esPen = new Pen(Color.FromArgb(230, 240, 120, 0), 1.6f)) foreach (PointF[] pl in vecEs) g.DrawLines(esPen, pl);
                using (Font rf = new Font(L.UiFont, 8.5f))
                using (SolidBrush rb = new SolidBrush(Color.FromArgb(32, 32, 32)))
                {
                    if (pAzi)
                    {
                        using (Pen rp = new Pen(Color.FromArgb(170, 96, 96, 96)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                            foreach (PointF[] pl in vecRings) g.DrawLines(rp, pl);
                        foreach (KeyValuePair<PointF, string> lb in ringLab) g.DrawString(lb.Value, rf, rb, lb.Key);
                        using (Pen sk = new Pen(Color.FromArgb(120, 96, 96, 96)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                            foreach (PointF[] pl in vecSpokes) g.DrawLines(sk, pl);
                    }
                }
                PointF ss; double sc;
                // The sun mark is drawn only when the subsolar point projects into view.
                if (Project(dSubLat / D2R, dSubLon / D2R, out ss, out sc))
                {
                    // Subsolarpunkt (Sonnenzenit): gelber Kreis mit Rand, 8 Strahlen
                    float sr = 3.5f * Dpi, st = 4.8f * Dpi, se = 6.8f * Dpi;
                    using (Pen rp = new Pen(Color.FromArgb(90, 64, 0), 1.3f * Dpi))
                        for (int i = 0; i < 8; i++)
                        {
                            double a = i * Math.PI / 4;
                            g.DrawLine(rp, ss.X + (float)(st * Math.Cos(a)), ss.Y + (float)(st * Math.Sin(a)), ss.X + (float)(se * Math.Cos(a)), ss.Y + (float)(se * Math.Sin(a)));
                        }
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(255, 216, 0))) g.FillEllipse(sb, ss.X - sr, ss.Y - sr, 2 * sr, 2 * sr);
                    using (Pen dp = new Pen(Color.FromArgb(90, 64, 0), 1.2f)) g.DrawEllipse(dp, ss.X - sr, ss.Y - sr, 2 * sr, 2 * sr);
                }
                g.ResetClip();
            }

            using (Pen borderPen = new Pen(Color.FromArgb(112, 112, 112), 1.2f))
            {
                if (pAzi) g.DrawEllipse(borderPen, globe); else g.DrawRectangle(borderPen, bwr);
            }
            // Compass labels sit 13 px outside the rim and are left out when zoomed.
            if (pAzi && !zoomed)
                using (Font gFont = new Font(L.UiSemi, 9.5f))
                using (SolidBrush gBrush = new SolidBrush(Color.FromArgb(32, 32, 32)))
                    for (int lk = 0; lk < 360; lk += 30)
                    {
                        double a = lk * D2R;
                        string s = lk == 0 ? L.T("N") : lk == 90 ? L.T("O") : lk == 180 ? L.T("S") : lk == 270 ? L.T("W") : lk + "°";
                        SizeF ssz = g.MeasureString(s, gFont);
                        g.DrawString(s, gFont, gBrush, (float)(bcx + (brp + 13) * Math.Sin(a)) - ssz.Width / 2, (float)(bcy - (brp + 13) * Math.Cos(a)) - ssz.Height / 2);
                    }
            long vecMs = sw.ElapsedMilliseconds;
            if (vecMs > VecMax) VecMax = vecMs;
        }

        void CanvasWheel(object sender, MouseEventArgs e)
        {
            // Ignored while a computation or projection wait is shown.
            if (waiting || projWait || e.Delta == 0) return;
            UiView();
            if (!InClip(e.X, e.Y)) return;
            // Each 120-unit wheel step zooms by 1.25, limited to 1..16; e.g. two steps give
            // 1.5625.
            double nz = Math.Max(1, Math.Min(16, zoomZ * Math.Pow(1.25, e.Delta / 120.0)));
            if (Math.Abs(nz - zoomZ) < 1e-9) return;
            // Map point under the cursor before zooming; the new offset keeps it under the cursor.
            double cx = (e.X - zoomTx) / zoomZ, cy = (e.Y - zoomTy) / zoomZ;
            zoomZ = nz;
            zoomTx = e.X - cx * nz;
            zoomTy = e.Y - cy * nz;
            ZoomChanged();
        }
        void CanvasDown(object sender, MouseEventArgs e)
        {
            // Panning is possible only while zoomed in.
            if (e.Button != MouseButtons.Left || zoomZ <= 1.0001 || waiting || projWait) return;
            UiView();
            if (!InClip(e.X, e.Y)) return;
            dragging = true; dragP = e.Location; dragTx = zoomTx; dragTy = zoomTy;
            canvas.Cursor = Cursors.SizeAll;
            mapTip.Hide(canvas); tipKey = "";
        }
        void CanvasDrag(MouseEventArgs e)
        {
            // A move without the left button means the release was missed, so the drag ends.
            if ((e.Button & MouseButtons.Left) == 0) { dragging = false; canvas.Cursor = Cursors.Default; return; }
            zoomTx = dragTx + e.X - dragP.X;
            zoomTy = dragTy + e.Y - dragP.Y;
            ZoomChanged();
        }
        // Verschiebung auf den Kartenbereich begrenzen
        void ClampZoom()
        {
            int W = canvas.ClientSize.Width, H = canvas.ClientSize.Height;
            // Near 1 the zoom snaps to exactly 1 with no offset.
            if (zoomZ <= 1.0001) { zoomZ = 1; zoomTx = zoomTy = 0; return; }
            double[] l = BaseLayout(W, H, azimuthal);
            double z = zoomZ;
            if (azimuthal)
            {
                // The base centre may move at most r·(z−1) from its place, so the zoomed disk
                // still covers the whole base disk.
                double dx = l[0] * z + zoomTx - l[0], dy = l[1] * z + zoomTy - l[1];
                double d = Math.Sqrt(dx * dx + dy * dy), dmax = l[2] * (z - 1) - 1;
                if (d > dmax && d > 0) { dx *= dmax / d; dy *= dmax / d; zoomTx = l[0] + dx - l[0] * z; zoomTy = l[1] + dy - l[1] * z; }
            }
            else
            {
                // Keeps the zoomed world rectangle covering the base rectangle: left edge x·z+Tx ≤
                // x and right edge (x+w)·z+Tx ≥ x+w.
                zoomTx = Math.Max((l[3] + l[5]) * (1 - z), Math.Min(l[3] * (1 - z), zoomTx));
                zoomTy = Math.Max((l[4] + l[6]) * (1 - z), Math.Min(l[4] * (1 - z), zoomTy));
            }
        }
        void ZoomChanged()
        {
            // Clamping first, so the canvas and the render see the final view.
            ClampZoom();
            canvas.CurView = new[] { zoomZ, zoomTx, zoomTy };
            canvas.Interacting = true;
            if (zoomBtn != null) zoomBtn.Enabled = zoomZ > 1.0001;
            mapTip.Hide(canvas); tipKey = "";
            lastInputMs = zsw.ElapsedMilliseconds;
            canvas.Invalidate();
            zoomTimer.Stop();
            // Restarting the timer pushes its tick back while input continues.
            zoomTimer.Start();
            // Low-latency GC during interaction; failures to set it are ignored.
            try { System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency; } catch { }
            if (!waiting && !projWait) StartZoomRender(false, true);
        }
        void ResetZoom()
        {
            // Already unzoomed: no reset, no rerender.
            if (zoomZ == 1 && zoomTx == 0 && zoomTy == 0) return;
            zoomZ = 1; zoomTx = zoomTy = 0;
            ZoomChanged();
        }
        // Messung unter Last (test-zoom.on): schreibt aktuellen Zustand + gemessene Neuzeichnungszeit
        void ZoomTestLog(long rms)
        {
            // Runs only in test mode with test-zoom.on present in the data folder.
            if (!TestMode) return;
            if (!System.IO.File.Exists(System.IO.Path.Combine(dataDir, "test-zoom.on"))) return;
            try
            {
                UiView();
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff") + " " + (azimuthal ? "azi" : "welt")
                    + " z=" + zoomZ.ToString("0.###", ci) + " t=" + zoomTx.ToString("0", ci) + "/" + zoomTy.ToString("0", ci)
                    + " scharf=" + (bandKey[CurSlot] == SlotKey(CurSlot, canvas.ClientSize.Width, canvas.ClientSize.Height) ? "ja" : "nein")
                    + " Neuzeichnung " + rms + " ms basis " + (pAzi ? (bcx.ToString("0", ci) + "," + bcy.ToString("0", ci) + "," + brp.ToString("0", ci)) : (bwr.X + "," + bwr.Y + "," + bwr.Width + "," + bwr.Height))
                    + " paintMax " + MapCanvas.PaintMax + " vecMax " + VecMax + " renderUi " + RenderUiMax);
                // Testorte: Hin- und Rückprojektion
                double[][] pts = { new double[]{ qLat, qLon }, new double[]{ 40.7, -74.0 }, new double[]{ 35.7, 139.7 }, new double[]{ -33.9, 18.4 } };
                foreach (double[] pt in pts)
                {
                    PointF p; double sp;
                    bool ok = Project(pt[0], pt[1], out p, out sp);
                    bool vis = ok && p.X >= 0 && p.Y >= 0 && p.X < canvas.ClientSize.Width && p.Y < canvas.ClientSize.Height;
                    double ql, qo;
                    // Projects and unprojects each test point and logs the error in km.
                    if (vis && Unproject((int)Math.Round(p.X), (int)Math.Round(p.Y), out ql, out qo))
                        sb.Append(" | " + pt[0].ToString("0.0", ci) + "/" + pt[1].ToString("0.0", ci) + " @" + p.X.ToString("0", ci) + "," + p.Y.ToString("0", ci) + " zurück " + ql.ToString("0.00", ci) + "/" + qo.ToString("0.00", ci) + " Fehler " + Ft8Feed.Km(pt[0], pt[1], ql, qo).ToString("0", ci) + " km");
                    else
                        sb.Append(" | " + pt[0].ToString("0.0", ci) + "/" + pt[1].ToString("0.0", ci) + " außerhalb");
                }
                System.IO.File.AppendAllText(System.IO.Path.Combine(dataDir, "zoom.log"), sb + "\r\n");
            }
            catch { }
        }
        void SwitchProjection()
        {
            // sofortige Umschaltung: gecachtes Kartenbild, falls vorhanden, sonst Warteanzeige
            Stopwatch ui = Stopwatch.StartNew();
            double keepZ = zoomZ;
            double clat = double.NaN, clon = double.NaN;
            UiView();
            // Map point at the canvas centre, kept so the new projection can be centred on it.
            if (keepZ > 1.0001) { double a, b; if (Unproject(canvas.ClientSize.Width / 2, canvas.ClientSize.Height / 2, out a, out b)) { clat = a; clon = b; } }
            bool wasAzi = azimuthal;   // bisherige Richtung: dort liegen die vorberechneten Ansichten
            azimuthal = !azimuthal;
            zoomZ = 1; zoomTx = zoomTy = 0;
            canvas.CurView = new[] { 1.0, 0.0, 0.0 };
            if (zoomBtn != null) zoomBtn.Enabled = false;
            projButton.Text = azimuthal ? L.T("Weltkarte") : L.T("Azimutal");
            mapTip.Hide(canvas); tipKey = "";
            // Checked before Render, for the log only.
            bool cached = bandBmp[CurSlot] != null && bandKey[CurSlot] == SlotKey(CurSlot, canvas.ClientSize.Width, canvas.ClientSize.Height);
            Render();
            // Nachbarn hüben wie drüben behalten, was nicht wieder im Bild steht, freigeben
            int off = wasAzi ? 0 : 22;
            int cur = CurIdx, alt = cur < 11 ? cur + 11 : cur - 11;
            for (int i = 0; i < 22; i++)
                if (i != cur && i != alt)
                {
                    Bitmap b = bandBmp[i + off];
                    if (b != null && !ReferenceEquals(canvas.Image, b)) { b.Dispose(); bandBmp[i + off] = null; bandKey[i + off] = null; }
                }
            UpdateCanvasLayers();
            UpdateLayerWait();
            SaveIni();
            if (TestMode)
            {
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(dataDir, "proj.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " -> " + (azimuthal ? "azi" : "welt") + " " + BandNames[band] + " m: " + (cached ? "sofort (vorberechnet)" : "Warteanzeige") + ", UI " + ui.ElapsedMilliseconds + " ms\r\n"); }
                catch { }
            }
            // Restores the old zoom with the remembered point at the canvas centre; ZoomChanged
            // then clamps the offset.
            if (!double.IsNaN(clat))
            {
                UiView();
                PointF pc; double d;
                if (Project(clat, clon, out pc, out d))
                {
                    zoomZ = keepZ;
                    zoomTx = canvas.ClientSize.Width / 2.0 - pc.X * keepZ;
                    zoomTy = canvas.ClientSize.Height / 2.0 - pc.Y * keepZ;
                    ZoomChanged();
                }
            }
        }
        void DrawProjWait(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            int W = canvas.ClientSize.Width, H = canvas.ClientSize.Height;
            // 100L avoids int overflow, and Max(1, rcH) avoids division by zero.
            int pct = (int)Math.Min(100, rcRows * 100L / Math.Max(1, rcH));   // Fortschritt: fertige Zeilen
            using (Font f = new Font(L.UiSemi, 16))
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(80, 80, 80)))
            {
                string s = L.T("Bitte warten …"); SizeF sz = g.MeasureString(s, f);
                g.DrawString(s, f, sb, (W - sz.Width) / 2, H / 2f - sz.Height - 8);
            }
            int bw = Math.Min(240, W - 60), bh = 10, bx = (W - bw) / 2, by = H / 2;
            using (SolidBrush back = new SolidBrush(Color.FromArgb(220, 220, 220))) g.FillRectangle(back, bx, by, bw, bh);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(0, 80, 200))) g.FillRectangle(fill, bx, by, (int)(bw * pct / 100.0), bh);
            using (Pen p = new Pen(Color.FromArgb(160, 160, 160))) g.DrawRectangle(p, bx, by, bw, bh);
            using (Font f2 = new Font(L.UiFont, 9))
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(48, 48, 48)))
            {
                string s = pct + " %  ·  " + L.T("Zeichne ") + (azimuthal ? L.T("Azimutalkarte") : L.T("Weltkarte")) + " " + BandNames[band] + " m …";
                SizeF sz = g.MeasureString(s, f2);
                g.DrawString(s, f2, sb, (W - sz.Width) / 2, by + bh + 6);
            }
        }
        /// <summary>
        /// Cache key of an aurora or Es layer: size, projection, view of that projection and data
        /// version.
        /// </summary>
        string LayerKey(int kind, bool azi, int W, int H)
        {
            double[] v = ViewOf(azi ? 0 : 22);
            CultureInfo ci = CultureInfo.InvariantCulture;
            return kind + ":" + W + "x" + H + (azi ? "A" : "W") + "z" + v[0].ToString("0.####", ci) + "," + v[1].ToString("0", ci) + "," + v[2].ToString("0", ci) + "#"
                 + (kind == 0 ? live.AuroraTime.Ticks : esVersion);
        }
        void EnsureLayers()
        {
            // Nothing is queued without a handle, when headless, while waiting, or below 50 px.
            if (!IsHandleCreated || Headless || waiting) return;
            int W = canvas.ClientSize.Width, H = canvas.ClientSize.Height;
            if (W < 50 || H < 50) return;
            for (int kind = 0; kind < 2; kind++)
            {
                if (kind == 0 && live.Aurora == null) continue;
                if (kind == 1 && esGrid == null) continue;
                // Current projection first, so its layer is queued before the other one.
                foreach (bool azi in new[] { azimuthal, !azimuthal })
                {
                    int idx = azi ? 0 : 1;
                    string key = LayerKey(kind, azi, W, H);
                    string have = kind == 0 ? aurKey[idx] : esKey[idx];
                    // Items: 0 aurora azimuthal, 1 aurora world, 2 Es azimuthal, 3 Es world.
                    if (have != key) QueueLayer(kind * 2 + idx);
                }
            }
            UpdateCanvasLayers();
        }
        void QueueLayer(int item)
        {
            // Duplicates are skipped. layerBusy, set under the lock, means only one worker thread
            // is started here.
            lock (layerQueue) { if (layerQueue.Contains(item)) return; layerQueue.Enqueue(item); if (layerBusy) return; layerBusy = true; }
            new Thread(LayerWorker) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "map layers" }.Start();   // Hintergrundthread, niedrigste Priorität
        }
    }
}
