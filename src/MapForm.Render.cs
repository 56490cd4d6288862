using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // Bandseite zeichnen, Zoom, Vektoren, Ebenen, Überlagerungen
        int CurIdx { get { return band + (longPath ? 11 : 0); } }
        bool Busy { get { return renderWorkerBusy || zoomBusyKey != null || layerBusy || engineRunning; } }
        /// <summary>
        /// 0 means not yet measured; the value is cached, e.g. 144 dpi gives 1.5.
        /// </summary>
        float Dpi { get { if (dpiF == 0) using (Graphics g = CreateGraphics()) dpiF = g.DpiX / 96f; return dpiF; } }
        int StatusTop { get { return 46; } }   // erste Statuszeile unter Bandanzeige und Tag/Nacht-Zeile
        int InfoW { get { return 760; } }
        float dpiF;
        int lyRows, lyItem = -1;               // Fortschritt der laufenden Ebene (Zeilen von lyH)

        // Farbe eines Kartenpunkts: Grün ab GreenRel, Gelb ab YellowRel (oben fließend ins Grün),
        // sonst Grundton; Nacht (0..1) mit nightAlpha abgedunkelt wie in der Legende
        static int Shade(double rel, double night, int na)
        {
            double r = 236, g = 230, b = 210;
            if (rel >= YellowRel)
            {
                // Between GreenRel−10 and GreenRel the yellow blends smoothly into green.
                double t = rel >= GreenRel ? 1 : Smooth(GreenRel - 10, GreenRel, rel);
                r = Lerp(224, 30, t); g = Lerp(160, 158, t); b = Lerp(0, 58, t);
            }
            // Darkening factor, e.g. na = 128 at full night gives k ≈ 0.50; na = 255 gives black.
            double k = 1 - na / 255.0 * night;
            // Alpha is always 255, so these values are valid premultiplied pixels too.
            return unchecked((int)0xFF000000) | ((int)(r * k) << 16) | ((int)(g * k) << 8) | (int)(b * k);
        }

        static Bitmap ToBitmap(int[] px, int W, int H)
        {
            Bitmap bm = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            BitmapData bd = bm.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            // One block copy relies on the stride being exactly W*4, which holds for 32-bit
            // pixels; px must hold W*H premultiplied values.
            Marshal.Copy(px, 0, bd.Scan0, px.Length);
            bm.UnlockBits(bd);
            return bm;
        }

        // Bild einer Bandseite: Fusionsfeld je Bildpunkt über die Rückprojektion gefärbt, Nacht vom
        // Subsolarpunkt; auf Wunsch erst ein grober Durchgang (4×4), der gleich gezeigt wird
        Bitmap RenderCore(int idx, int W, int H, bool azi, double zoom, double tx, double ty, bool cur, bool coarse, int threads, Func<bool> cancel)
        {
            // Azimuthal pages use slots 0..21 and flat ones 22..43; idx already holds band plus 11
            // for long path.
            int ver = dataVersion, slot = idx + (azi ? 0 : 22);
            if (cur) { rcH = H; rcRows = 0; }   // Fortschritt für Wartebalken und Watchdog
            FCtx ctx;
            float[,] g = FusedGrid(idx % 11, idx >= 11, out ctx);
            if (showEs) g = EsApplied(idx, g);
            bool lp = idx >= 11, inter = threads > 1;
            // Only rows that finished are counted, so a cancelled row leaves done below the row
            // count.
            int done = 0;                       // fertige Zeilen; fehlt eine, gilt das Bild als abgebrochen
            double decl, ssLon; SubSolar(DateTime.UtcNow, out decl, out ssLon);
            double sD = Math.Sin(decl), cD = Math.Cos(decl);
            int na = nightAlpha, bg = SystemColors.Control.ToArgb();
            Func<bool> stop = delegate { return CalcAbort || (cancel != null && cancel()); };
            Func<int, int, int> pix = delegate(int x, int y)
            {
                double la, lo;
                if (!Unproject(x, y, out la, out lo)) return bg;
                // ausgeblendet: Ziele jenseits 17.000 km (Gegenpunkt), LP-Ziele unter 5000 km
                double km = Ft8Feed.Km(qLat, qLon, la, lo);
                // NaN fails every threshold in Shade and so gives the base tone.
                double rel = km > 17000 || (lp && km < 5000) ? double.NaN : RelAtFine(g, la, lo);
                // Cosine of the solar zenith angle; the night factor fades over cosz −0.06..0.06,
                // roughly ±3.4° about the horizon.
                double cosz = Math.Sin(la * D2R) * sD + Math.Cos(la * D2R) * cD * Math.Cos(lo * D2R - ssLon);
                return Shade(rel, 1 - Smooth(-0.06, 0.06, cosz), na);
            };
            if (coarse)
            {
                int[] cp = new int[W * H];
                RunRows((H + 3) / 4, inter, stop, delegate(int r)
                {
                    if (stop()) return;
                    SetView(W, H, azi, zoom, tx, ty);
                    for (int x0 = 0; x0 < W; x0 += 4)
                    {
                        // One sample from the middle of each 4×4 block, clamped at the edges: with
                        // W = 10 the last block samples x = 9.
                        int c = pix(Math.Min(W - 1, x0 + 2), Math.Min(H - 1, r * 4 + 2));
                        for (int y = r * 4; y < Math.Min(H, r * 4 + 4); y++)
                            for (int x = x0; x < Math.Min(W, x0 + 4); x++) cp[y * W + x] = c;
                    }
                    Interlocked.Increment(ref done);
                });
                // A missing row means cancellation; then neither the coarse nor the fine image is
                // produced.
                if (done < (H + 3) / 4 || stop()) return null;
                // The counter is reused for the fine pass.
                done = 0;
                Bitmap cb = ToBitmap(cp, W, H);
                double[] view = { zoom, tx, ty };
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        string key = SlotKey(slot, W, H);
                        // The coarse image is dropped when data, canvas size or view changed
                        // meanwhile, or when the fine image already sits under the same key.
                        if (IsDisposed || waiting || ver != dataVersion || canvas.ClientSize.Width != W || canvas.ClientSize.Height != H
                            || !SameV(ViewOf(slot), view) || bandKey[slot] == key) { cb.Dispose(); return; }
                        // The "~c" suffix keeps the coarse key unequal to the fine one, so the
                        // later fine image still replaces it.
                        Store(slot, cb, key + "~c");
                        if (slot == CurSlot) { EndProjWait(); ShowBand(slot); }
                    }));
                }
                catch { cb.Dispose(); }
            }
            int[] px = new int[W * H];
            RunRows(H, inter, stop, delegate(int y)
            {
                if (stop()) return;
                SetView(W, H, azi, zoom, tx, ty);
                for (int x = 0; x < W; x++) px[y * W + x] = pix(x, y);
                Interlocked.Increment(ref done);
                if (cur) Interlocked.Increment(ref rcRows);
            });
            if (done < H || stop()) return null;
            return ToBitmap(px, W, H);
        }

        // Ergebnis der Zoom-Rechnung auf die Leinwand: Seite (grob/genau), Es-Ebene aus dem Raster,
        // die Aurora-Ebene über den Ebenen-Thread
        void DeliverZoom(int slot, int idx, string key, double[] v, Bitmap bmp, Bitmap bcoarse, float[,] esg, int W, int H, bool azi, bool layers)
        {
            // Size and key must still match the canvas, otherwise the images are discarded.
            bool same = !IsDisposed && canvas.ClientSize.Width == W && canvas.ClientSize.Height == H && SlotKey(slot, W, H) == key;
            if (bcoarse != null)
            {
                // A coarse image is stored only while no fine image holds the slot.
                if (same && bandKey[slot] != key) { Store(slot, bcoarse, key + "~c"); if (slot == CurSlot && !waiting) ShowBand(slot); }
                else bcoarse.Dispose();
            }
            if (bmp != null)
            {
                if (same)
                {
                    Store(slot, bmp, key);
                    if (slot == CurSlot && !waiting) { curFail = 0; EndProjWait(); ShowBand(slot); UpdateInfo(); }
                }
                else bmp.Dispose();
            }
            if (!layers || IsDisposed) return;
            int pi = azi ? 0 : 1;
            // The Es grid is used only if the view of its projection is unchanged.
            if (esg != null && canvas.ClientSize.Width == W && canvas.ClientSize.Height == H && SameV(v, ViewOf(azi ? 0 : 22)))
            {
                int[] px = EsPixels(esg, W, H);
                SetLayer(1, pi, ToBitmap(px, W, H), px, LayerKey(1, azi, W, H), v);
            }
            if (live.Aurora != null && aurKey[pi] != LayerKey(0, azi, W, H)) QueueLayer(pi);
            RefreshActiveLayers();
        }

        // billiger Abbruchtest der Ebenen-Rechnung: neuer Zoom-Auftrag, neue Eingabe oder Programmende;
        // eine inzwischen fertige Bandseite bricht die Ebene nicht ab
        Func<bool> ShortCancel(Func<bool> cancel)
        {
            // No cancel function stays no cancel function.
            if (cancel == null) return null;
            // Generation and input time are captured now; any later change cancels.
            int gen = zoomGen; long t0 = lastInputMs;
            return delegate { return CalcAbort || zoomGen != gen || lastInputMs != t0; };
        }

        // Isolinien einer Fläche f(Breite, Länge) auf dem 1°-Raster (Marching Squares), zu Linienzügen
        // (Länge, Breite, Länge, Breite …) verkettet; geschlossene Linien enden auf ihrem Anfang
        List<double[]> Contour(Func<double, double, double> f, double level)
        {
            const int R = 181, C = 361;
            double[,] v = new double[R, C];
            for (int r = 0; r < R; r++) for (int c = 0; c < C; c++) v[r, c] = f(90 - r, -180 + c);
            Dictionary<int, double[]> at = new Dictionary<int, double[]>();
            Dictionary<int, List<int>> adj = new Dictionary<int, List<int>>();
            // Schnittpunkt auf einer Kante: waagrecht (r,c)-(r,c+1) oder senkrecht (r,c)-(r+1,c); Länge 180 = −180
            Func<int, int, bool, int> edge = delegate(int r, int c, bool vert)
            {
                // A vertical edge on the last column (longitude 180) is filed under column 0
                // (longitude −180), so both seam cells share one crossing point and the line joins
                // across the date line.
                if (vert && c == C - 1) c = 0;
                // Edge ids are unique: (r*C+c)*2 plus 1 for vertical, e.g. r=1, c=2, vertical
                // gives (361+2)*2+1 = 727.
                int id = (r * C + c) * 2 + (vert ? 1 : 0);
                if (!at.ContainsKey(id))
                {
                    // Only edges whose ends lie on opposite sides of the level reach here, so b ≠
                    // a and t falls in [0,1).
                    double a = v[r, c], b = vert ? v[r + 1, c] : v[r, c + 1], t = (level - a) / (b - a);
                    at[id] = vert ? new double[] { -180 + c, 90 - r - t } : new double[] { -180 + c + t, 90 - r };
                }
                return id;
            };
            Action<int, int> link = delegate(int p, int q)
            {
                List<int> l;
                if (!adj.TryGetValue(p, out l)) adj[p] = l = new List<int>(); l.Add(q);
                if (!adj.TryGetValue(q, out l)) adj[q] = l = new List<int>(); l.Add(p);
            };
            for (int r = 0; r < R - 1; r++)
                for (int c = 0; c < C - 1; c++)
                {
                    double a = v[r, c], b = v[r, c + 1], d = v[r + 1, c + 1], e = v[r + 1, c];
                    // A cell with any NaN corner gets no segment, so lines break around missing
                    // data.
                    if (double.IsNaN(a) || double.IsNaN(b) || double.IsNaN(d) || double.IsNaN(e)) continue;
                    bool sa = a >= level, sb = b >= level, sd = d >= level, se = e >= level;
                    List<int> cr = new List<int>();   // geschnittene Kanten: oben, rechts, unten, links
                    if (sa != sb) cr.Add(edge(r, c, false));
                    if (sb != sd) cr.Add(edge(r, c + 1, true));
                    if (se != sd) cr.Add(edge(r + 1, c, false));
                    if (sa != se) cr.Add(edge(r, c, true));
                    if (cr.Count == 2) link(cr[0], cr[1]);
                    else if (cr.Count == 4)
                    {
                        // Sattel: der Mittelwert entscheidet, welche Ecken verbunden sind
                        if (((a + b + d + e) / 4 >= level) == sa) { link(cr[0], cr[1]); link(cr[2], cr[3]); }
                        else { link(cr[0], cr[3]); link(cr[1], cr[2]); }
                    }
                }
            List<double[]> res = new List<double[]>();
            List<int> starts = new List<int>();
            // A node of degree 1 is the end of an open line; tracing from there keeps the line
            // whole instead of splitting it where the walk started.
            foreach (KeyValuePair<int, List<int>> kv in adj) if (kv.Value.Count == 1) starts.Add(kv.Key);   // offene Linien zuerst
            // All keys follow so closed loops are traced as well; keys already used up have no
            // links left and are skipped by the loop below.
            starts.AddRange(adj.Keys);
            foreach (int s in starts)
                while (adj[s].Count > 0)
                {
                    List<double> line = new List<double>(at[s]);
                    int cur = s;
                    while (adj[cur].Count > 0)
                    {
                        int nx = adj[cur][0];
                        // Each link is stored in both directions and is removed from both, so no
                        // link is walked twice.
                        adj[cur].RemoveAt(0); adj[nx].Remove(cur);
                        line.AddRange(at[nx]);
                        cur = nx;
                    }
                    res.Add(line.ToArray());
                }
            return res;
        }

        // Strecke a-b auf die Karte beschnitten (Kreis der Azimutalkarte, Rechteck der Weltkarte)
        static bool ClipSeg(ref PointF a, ref PointF b, RectangleF globe)
        {
            double ax = a.X, ay = a.Y, dx = b.X - a.X, dy = b.Y - a.Y, t0 = 0, t1 = 1;
            if (pAzi)
            {
                double rr = globe.Width / 2.0, fx = ax - (globe.X + rr), fy = ay - (globe.Y + globe.Height / 2.0);
                double A = dx * dx + dy * dy, B = 2 * (fx * dx + fy * dy), Cc = fx * fx + fy * fy - rr * rr;
                // A zero-length segment is kept only if its point lies inside the circle.
                if (A < 1e-12) return Cc <= 0;
                double D = B * B - 4 * A * Cc;
                if (D < 0) return false;
                // Roots of |a + t·d − centre|² = r², clamped to the segment's 0..1.
                t0 = Math.Max(0, (-B - Math.Sqrt(D)) / (2 * A)); t1 = Math.Min(1, (-B + Math.Sqrt(D)) / (2 * A));
            }
            else
            {
                double[] p = { -dx, dx, -dy, dy }, q = { ax - globe.Left, globe.Right - ax, ay - globe.Top, globe.Bottom - ay };
                for (int i = 0; i < 4; i++)
                {
                    // Parallel to this edge: either wholly outside, or the edge sets no limit.
                    if (p[i] == 0) { if (q[i] < 0) return false; continue; }
                    double t = q[i] / p[i];
                    if (p[i] < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
                }
            }
            // An empty parameter range means the segment misses the map.
            if (t0 > t1) return false;
            if (t1 < 1) b = new PointF((float)(ax + t1 * dx), (float)(ay + t1 * dy));
            if (t0 > 0) a = new PointF((float)(ax + t0 * dx), (float)(ay + t0 * dy));
            return true;
        }

        // beschnittenes Stück an den laufenden Linienzug; eine Lücke beginnt einen neuen
        static void AddSeg(List<PointF[]> dst, List<PointF> cur, PointF a, PointF b, RectangleF globe)
        {
            if (!ClipSeg(ref a, ref b, globe)) { EndLine(dst, cur); return; }
            // After clipping, a start point that differs from the last point means a gap, so a new
            // polyline begins.
            if (cur.Count == 0 || cur[cur.Count - 1] != a) { EndLine(dst, cur); cur.Add(a); }
            cur.Add(b);
        }
        static void EndLine(List<PointF[]> dst, List<PointF> cur)
        {
            if (cur.Count > 1) dst.Add(cur.ToArray());
            cur.Clear();
        }

        // Längen/Breiten-Linienzug projiziert, am Kartenrand beschnitten; Sprünge über Datumsgrenze
        // oder Gegenpunkt unterbrechen ihn
        void Collect(List<PointF[]> dst, double[] lonLat, bool closed, RectangleF globe)
        {
            int n = lonLat.Length / 2;
            if (n < 2) return;
            List<PointF> cur = new List<PointF>();
            PointF prev = PointF.Empty; bool prevOk = false; double prevLon = 0;
            // A closed line runs to i = n, where k wraps to 0 and draws the closing segment.
            for (int i = 0; i <= (closed ? n : n - 1); i++)
            {
                int k = i % n;
                double lon = lonLat[2 * k], lat = lonLat[2 * k + 1];
                PointF p; double c;
                bool ok = Project(lat, lon, out p, out c);
                // 0.09 is 0.3², so a jump longer than 0.3·rpx breaks the line, e.g. 120 px at rpx
                // 400; on the flat map a longitude jump over 180° marks the date line.
                bool brk = pAzi ? (p.X - prev.X) * (p.X - prev.X) + (p.Y - prev.Y) * (p.Y - prev.Y) > rpx * rpx * 0.09
                                : Math.Abs(lon - prevLon) > 180;
                if (ok && prevOk && !brk) AddSeg(dst, cur, prev, p, globe); else EndLine(dst, cur);
                prev = p; prevOk = ok; prevLon = lon;
            }
            EndLine(dst, cur);
        }

        void ProjSegs(List<PointF[]> dst, List<double[]> segs, RectangleF globe)
        {
            foreach (double[] s in segs) Collect(dst, s, false, globe);
        }

        // Entfernungsring mit rp Pixeln um das QTH, am Kartenkreis beschnitten
        void RingArcs(List<PointF[]> dst, double rp, RectangleF globe)
        {
            // About one segment per 2 px of radius, clamped to 90..2000, e.g. rp = 1000 gives 500.
            int n = (int)Math.Max(90, Math.Min(2000, rp / 2));
            List<PointF> cur = new List<PointF>();
            // The ring starts at the top; i runs to n, so the last point returns there and closes
            // it.
            PointF prev = new PointF(cxp, (float)(cyp - rp));
            for (int i = 1; i <= n; i++)
            {
                double a = 2 * Math.PI * i / n;
                PointF p = new PointF((float)(cxp + rp * Math.Sin(a)), (float)(cyp - rp * Math.Cos(a)));
                AddSeg(dst, cur, prev, p, globe);
                prev = p;
            }
            EndLine(dst, cur);
        }

        // Aurora-Ebene: OVATION-Oval violett, ab 10 % hell, ab 50 % kräftiger (vormultipliziert)
        static int AurPixel(double a)
        {
            // Below 10 the pixel stays fully transparent.
            if (a < 10) return 0;
            int al = a >= 50 ? 150 : 80;
            // Premultiplied: each channel is scaled by al/255, e.g. al = 150 gives R 117, G 82, B
            // 135.
            return (al << 24) | ((200 * al / 255) << 16) | ((140 * al / 255) << 8) | (230 * al / 255);
        }

        // Es-Ebene aus dem Raster der Ansicht (RenderEsGrid: Deckkraft 0..1 je Bildpunkt, schon schraffiert): orange
        static int[] EsPixels(float[,] esg, int W, int H)
        {
            int rows = esg.GetLength(0), cols = esg.GetLength(1);
            int[] px = new int[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Nearest-neighbour scaling of the grid to W×H; the long product avoids
                    // overflow on large canvases.
                    float v = esg[(int)((long)y * rows / H), (int)((long)x * cols / W)];
                    // Also skips NaN, which fails every comparison.
                    if (!(v > 0)) continue;
                    int al = (int)(Math.Min(1f, v) * 255);
                    // Premultiplied orange with blue 0; full opacity gives 240, 120, 0.
                    px[y * W + x] = (al << 24) | ((240 * al / 255) << 16) | ((120 * al / 255) << 8);
                }
            return px;
        }

        // Ebenen-Bild (0 = Aurora, 1 = Es) je Projektion ablegen und der Leinwand geben
        void SetLayer(int kind, int pi, Bitmap bmp, int[] px, string key, double[] v)
        {
            if (IsDisposed) { bmp.Dispose(); return; }
            Bitmap[] bs = kind == 0 ? aurBmp : esBmp;
            Bitmap old = bs[pi];
            bs[pi] = bmp;
            if (kind == 0) { aurPx[pi] = px; aurKey[pi] = key; aurView[pi] = v; }
            else { esPx[pi] = px; esKey[pi] = key; esView[pi] = v; }
            RefreshActiveLayers();
            // The old bitmap is disposed only after the canvas has been handed the new one; the
            // identity check keeps the same image from being disposed on a repeat call.
            if (old != null && old != bmp) old.Dispose();
        }

        // Hintergrundthread der Ebenen: rechnet, was QueueLayer bestellt (Eintrag = Art * 2 + Projektion)
        void LayerWorker()
        {
            DedicatedThread();
            while (true)
            {
                int item;
                lock (layerQueue)
                {
                    // The thread ends when the queue is empty or the form is gone, clearing the
                    // busy flag and the progress item.
                    if (layerQueue.Count == 0 || IsDisposed) { layerBusy = false; lyItem = -1; return; }
                    item = layerQueue.Dequeue();
                }
                // Inverse of the queue entry, e.g. 3 is the Es layer of the flat map.
                int kind = item / 2, pi = item % 2;
                bool azi = pi == 0;
                int W = 0, H = 0; string key = null; double[] v = null;
                try
                {
                    // Canvas size and view are read on the UI thread.
                    Invoke(new MethodInvoker(delegate
                    {
                        W = canvas.ClientSize.Width; H = canvas.ClientSize.Height;
                        v = ViewOf(azi ? 0 : 22); key = LayerKey(kind, azi, W, H);
                    }));
                }
                catch { lock (layerQueue) { layerBusy = false; lyItem = -1; } return; }
                byte[,] aur = live.Aurora;
                // Skipped when the canvas is too small, the layer already matches this key, or its
                // data are absent.
                if (W < 50 || H < 50 || key == (kind == 0 ? aurKey[pi] : esKey[pi]) || (kind == 0 ? aur == null : esGrid == null)) continue;
                if (kind == 1 && azi != azimuthal) continue;   // RenderEsGrid rechnet in der angezeigten Projektion
                // Cancelled when the view of this projection moves away from the one captured.
                Func<bool> cancel = delegate { return CalcAbort || IsDisposed || !SameV(ViewOf(azi ? 0 : 22), v); };
                lyRows = 0; lyH = H; lyItem = item;
                int[] px = null;
                try
                {
                    if (kind == 0)
                    {
                        int[] ap = new int[W * H]; int done = 0;
                        RunRows(H, false, cancel, delegate(int y)
                        {
                            if (cancel()) return;
                            SetView(W, H, azi, v[0], v[1], v[2]);
                            double la, lo;
                            for (int x = 0; x < W; x++)
                                if (Unproject(x, y, out la, out lo)) ap[y * W + x] = AurPixel(LiveData.AurAtF(aur, la, lo));
                            Interlocked.Increment(ref done); Interlocked.Increment(ref lyRows);
                        });
                        // Only a complete image is used.
                        if (done == H) px = ap;
                    }
                    else
                    {
                        float[,] esg = RenderEsGrid(W, H, v, false, cancel, 1);
                        if (esg != null && !cancel()) px = EsPixels(esg, W, H);
                        // The Es grid reports no row progress, so the bar jumps to full.
                        lyRows = H;
                    }
                }
                catch (Exception ex) { if (!CalcAbort) ErrLog("Ebene", ex); }
                if (px == null) continue;
                Bitmap bmp = ToBitmap(px, W, H);
                try { BeginInvoke(new MethodInvoker(delegate { SetLayer(kind, pi, bmp, px, key, v); })); }
                catch { bmp.Dispose(); }
            }
        }

        // Ebenen der angezeigten Projektion an die Leinwand (nur solche in der aktuellen Fenstergröße)
        void UpdateCanvasLayers()
        {
            int pi = azimuthal ? 0 : 1, W = canvas.ClientSize.Width, H = canvas.ClientSize.Height;
            Bitmap a = aurBmp[pi], e = esBmp[pi];
            bool aOk = a != null && a.Width == W && a.Height == H, eOk = e != null && e.Width == W && e.Height == H;
            canvas.AurImg = aOk ? a : null; canvas.AurPix = aOk ? aurPx[pi] : null; canvas.AurView = aurView[pi];
            canvas.EsImg = eOk ? e : null; canvas.EsPix = eOk ? esPx[pi] : null; canvas.EsView = esView[pi];
            UpdateLayerWait();
        }

        void RefreshActiveLayers()
        {
            UpdateCanvasLayers();
            canvas.Invalidate();
        }

        // kleine Warteanzeige neben den Schaltern, solange eine eingeschaltete Ebene aussteht
        void UpdateLayerWait()
        {
            if (IsDisposed) return;
            int W = canvas.ClientSize.Width, H = canvas.ClientSize.Height, pi = azimuthal ? 0 : 1;
            bool due = !waiting && CurBitmap() != null && W >= 50 && H >= 50
                && ((canvas.ShowAur && live.Aurora != null && aurKey[pi] != LayerKey(0, azimuthal, W, H))
                 || (canvas.ShowEs && esGrid != null && esKey[pi] != LayerKey(1, azimuthal, W, H)));
            layWaitLbl.Visible = layWaitBar.Visible = due;
            if (!due) { layWaitTimer.Stop(); return; }
            int it = lyItem;
            // Progress counts only when the running item belongs to the shown projection, e.g. 150
            // of 600 rows gives 25.
            layWaitBar.Value = it >= 0 && it % 2 == pi ? (int)Math.Min(100, lyRows * 100L / Math.Max(1, lyH)) : 0;
            if (!layWaitTimer.Enabled) layWaitTimer.Start();
        }

        // Skimmer, die das eigene Rufzeichen auf dem Band in den letzten CqMin Minuten hörten;
        // Snrs[0] = bester Wert; nahe Skimmer (unter 2000 km) auf Wunsch erst beim Hineinzoomen
        List<RbnPair> OwnSkimmers(bool all)
        {
            List<RbnPair> res = new List<RbnPair>();
            RbnFeed rf = rbn;
            string me = OwnCall;
            if (rf == null || me.Length == 0) return res;
            DateTime cut = DateTime.UtcNow.AddMinutes(-CqMin);
            foreach (RbnPair p in rf.Snapshot())
            {
                if (p.Band != band || !string.Equals(p.Near, me, StringComparison.OrdinalIgnoreCase)) continue;
                // At zoom 1, skimmers within 2000 km are left out unless all are asked for.
                if (!all && SkimNearZoom && zoomZ <= 1.0001 && Ft8Feed.Km(qLat, qLon, p.Lat, p.Lon) < 2000) continue;
                int best = int.MinValue;
                // Best SNR among entries inside the time window; both lists bound the index.
                try { for (int i = 0; i < p.Snrs.Count && i < p.SnrT.Count; i++) if (p.SnrT[i] >= cut && p.Snrs[i] > best) best = p.Snrs[i]; }
                catch { continue; }   // Liste wird gerade vom RBN-Thread ergänzt
                if (best == int.MinValue) continue;
                // The copy holds only the best value, so Snrs[0] is the best SNR.
                RbnPair d = new RbnPair { Band = p.Band, Remote = p.Remote, Near = p.Near, Lat = p.Lat, Lon = p.Lon, EuNa = p.EuNa, T = p.T };
                d.Snrs.Add(best);
                res.Add(d);
            }
            return res;
        }

        /// <summary>
        /// Radius 2.5 to 5.5 px by SNR, scaled by Dpi, e.g. 20 dB gives 4.5; negative SNR gives
        /// 2.5.
        /// </summary>
        float SkimR(RbnPair p) { return (2.5f + Math.Min(3, Math.Max(0, p.Snrs[0]) / 10f)) * Dpi; }

        void DrawSkimmers(Graphics g)
        {
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(0, 140, 170)))
            using (Pen rim = new Pen(Color.White, 1f))
                foreach (RbnPair p in OwnSkimmers(false))
                {
                    PointF sp; double c;
                    if (!Project(p.Lat, p.Lon, out sp, out c)) continue;
                    float r = SkimR(p);
                    g.FillEllipse(sb, sp.X - r, sp.Y - r, 2 * r, 2 * r);
                    g.DrawEllipse(rim, sp.X - r, sp.Y - r, 2 * r, 2 * r);
                }
        }

        RbnPair SkimmerAt(int x, int y)
        {
            RbnPair hit = null; double bd = double.MaxValue;
            foreach (RbnPair p in OwnSkimmers(false))
            {
                PointF sp; double c;
                if (!Project(p.Lat, p.Lon, out sp, out c)) continue;
                // 2 px of slack around each dot; the nearest centre wins.
                double d2 = (x - sp.X) * (x - sp.X) + (y - sp.Y) * (y - sp.Y), r = SkimR(p) + 2;
                if (d2 <= r * r && d2 < bd) { bd = d2; hit = p; }
            }
            return hit;
        }

        // Skimmer bis RbnFeed.NearKm um die WinWarbler-Station, die das eigene Rufzeichen hörten
        string NearSkimText(string call)
        {
            if (rbn == null || OwnCall.Length == 0 || double.IsNaN(wwLat)) return "";
            List<KeyValuePair<double, string>> near = new List<KeyValuePair<double, string>>();
            foreach (RbnPair p in OwnSkimmers(true))
            {
                double km = Ft8Feed.Km(wwLat, wwLon, p.Lat, p.Lon);
                if (km <= RbnFeed.NearKm) near.Add(new KeyValuePair<double, string>(km, p.Remote + " " + p.Snrs[0] + " dB (" + km.ToString("#,0", L.Ci) + L.T(" km)")));
            }
            if (near.Count == 0) return L.T("Kein Skimmer nahe ") + call + L.T(" hörte ") + OwnCall + L.T(" (letzte ") + CqMin + L.T(" min)") + "\n";
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            List<string> t = new List<string>();
            // At most the three nearest.
            for (int i = 0; i < near.Count && i < 3; i++) t.Add(near[i].Value);
            return L.T("Skimmer nahe ") + call + L.T(" hörten ") + OwnCall + ": " + string.Join(", ", t.ToArray()) + "\n";
        }

        // Großkreis vom QTH zur WinWarbler-Station (bei LP der lange Weg)
        void DrawGc(Graphics g, double lat, double lon)
        {
            double c, az;
            DistAz(qLat * D2R, qLon * D2R, lat * D2R, lon * D2R, out c, out az);
            // The long path is the complementary arc, travelled in the opposite direction.
            if (longPath) { c = 2 * Math.PI - c; az += Math.PI; }
            // One point per degree, at least two segments, e.g. 90° gives 90.
            int n = Math.Max(2, (int)(c / D2R));   // etwa 1°-Schritte
            double[] ll = new double[2 * (n + 1)];
            for (int i = 0; i <= n; i++)
            {
                double la, lo; Dest(qLat * D2R, qLon * D2R, az, c * i / n, out la, out lo);
                // Longitude folded into −180..180, e.g. 190 → −170 and −190 → 170.
                ll[2 * i] = ((lo / D2R + 540) % 360) - 180; ll[2 * i + 1] = la / D2R;
            }
            using (Pen p = new Pen(Color.FromArgb(200, 0, 90, 230), 1.5f * Dpi)) Polyline(g, p, ll, false);
        }
    }
}
