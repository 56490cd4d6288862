using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using UtcPropClock;
using Xunit;

namespace IonoWatch.Tests
{
    public class RenderTests
    {
        static readonly Type M = typeof(MapForm);

        /// <summary>
        /// Band=5 makes the map start on slot 5, which RenderedPage checks.
        /// </summary>
        static MapForm Open()
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            File.WriteAllLines(Path.Combine(dir, "UtcClockMap.ini"), new[] { "Call=DL1ABC", "Locator=JO31le", "CallFromDx=0", "LocFromDx=0", "Band=5" });
            MapForm.NoDx = true;
            L.Init(dir, "de");
            return new MapForm(true);
        }

        static void View(MapForm m, bool azi, double z, double tx, double ty)
        {
            Priv.Call(m, "SetView", 900, 700, azi, z, tx, ty);
        }

        /// <summary>
        /// Great-circle distance by the spherical law of cosines on a 6371 km sphere. The clamp
        /// stops rounding just past ±1 from giving NaN. One degree is 6371·π/180 ≈ 111.195 km, the
        /// divisor used in ContourOfKnownSurface.
        /// </summary>
        static double Km(double a1, double o1, double a2, double o2)
        {
            const double D = Math.PI / 180;
            double x = Math.Sin(a1 * D) * Math.Sin(a2 * D) + Math.Cos(a1 * D) * Math.Cos(a2 * D) * Math.Cos((o2 - o1) * D);
            return 6371.0 * Math.Acos(Math.Max(-1, Math.Min(1, x)));
        }

        /// <summary>
        /// Drops the alpha byte so colours compare as 0xRRGGBB.
        /// </summary>
        static int Rgb(Color c) { return c.ToArgb() & 0xFFFFFF; }

        // on an own UI thread: pumping messages here must not wake timers of other tests' forms
        internal static void OnOwnUiThread(Action a)
        {
            Exception err = null;
            var t = new System.Threading.Thread(() => { try { a(); } catch (Exception e) { err = e; } });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start(); t.Join();
            if (err != null) throw new Exception(err.Message, err);
        }

        [Fact]
        public void RenderWorkerDrawsColouredPage() { OnOwnUiThread(RenderedPage); }

        static void RenderedPage()
        {
            using (MapForm m = Open())
            {
                m.ClientSize = new Size(900, 760);
                IntPtr h = m.Handle;
                var canvas = (Control)Priv.Get(m, "canvas");
                // field: ≥ 70 % north of 20° N, 30..70 % south of it; no night shading
                float[,] g = new float[181, 361];
                // Row r is latitude 90 − r and column c one degree of longitude. Row 70, at 20° N,
                // is the last row at 85 %.
                for (int r = 0; r < 181; r++) for (int c = 0; c < 361; c++) g[r, c] = 90 - r >= 20 ? 85f : 50f;
                int idx = 5, slot = (int)Priv.Get(m, "CurSlot");
                Assert.Equal(idx, slot);
                ((float[][,])Priv.Get(m, "fused"))[idx] = g;
                ((int[])Priv.Get(m, "fusedVer"))[idx] = (int)Priv.Get(m, "dataVersion");
                ((bool[])Priv.Get(m, "fromCache"))[idx] = true;
                Priv.Set(m, "nightAlpha", 0);
                Priv.Set(m, "waiting", false);
                Priv.Call(m, "QueueBand", slot, true);
                int W = canvas.ClientSize.Width, H = canvas.ClientSize.Height;
                string key = (string)Priv.Call(m, "SlotKey", slot, W, H);
                var keys = (string[])Priv.Get(m, "bandKey");
                DateTime end = DateTime.UtcNow.AddSeconds(60);
                // The render worker is done when bandKey for the slot equals the key for this
                // canvas size. Messages are pumped while waiting, up to 60 s.
                while (keys[slot] != key && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Equal(key, keys[slot]);
                Assert.Equal(H, (int)Priv.Get(m, "rcRows"));
                Bitmap bmp = ((Bitmap[])Priv.Get(m, "bandBmp"))[slot];
                Priv.Call(m, "UiView");
                Func<double, double, Color> at = (la, lo) =>
                {
                    // Project returns the pixel through a[2], the out parameter written back by
                    // reflection.
                    object[] a = { la, lo, PointF.Empty, 0.0 };
                    Assert.True((bool)Priv.Call(m, "Project", a));
                    PointF p = (PointF)a[2];
                    return bmp.GetPixel((int)Math.Round(p.X), (int)Math.Round(p.Y));
                };
                Assert.Equal(0x1E9E3A, Rgb(at(52.0, 20.0)));    // green
                Assert.Equal(0xE0A000, Rgb(at(0.0, 20.0)));     // yellow
                Assert.Equal(0xECE6D2, Rgb(at(-42.0, -170.0)));  // beyond 17,000 km: hidden, base colour
                Assert.Equal(Rgb(SystemColors.Control), Rgb(bmp.GetPixel(2, H - 2)));   // outside the globe
            }
        }

        [Fact]
        public void ProjectionAndBackProjection()
        {
            using (MapForm m = Open())
            {
                foreach (bool azi in new[] { true, false })
                    foreach (double[] z in new[] { new double[] { 1, 0, 0 }, new double[] { 3, -600, -500 } })
                    {
                        View(m, azi, z[0], z[1], z[2]);
                        foreach (double[] ll in new[] { new[] { 51.2, 7.0 }, new[] { 40.7, -74.0 }, new[] { 35.7, 139.7 }, new[] { -33.9, 18.4 } })
                        {
                            object[] a = { ll[0], ll[1], PointF.Empty, 0.0 };
                            Assert.True((bool)Priv.Call(m, "Project", a));
                            PointF p = (PointF)a[2];
                            object[] b = { (int)Math.Round(p.X), (int)Math.Round(p.Y), 0.0, 0.0 };
                            if (!(bool)Priv.Call(m, "Unproject", b)) { Assert.True(z[0] > 1); continue; }   // outside the zoomed view
                            // Pixel rounding limits the round trip: within 150 km at zoom 1, 60 km
                            // at zoom 3.
                            Assert.InRange(Km(ll[0], ll[1], (double)b[2], (double)b[3]), 0, z[0] > 1 ? 60 : 150);
                        }
                    }
                View(m, true, 1, 0, 0);
                // The antipode of the JO31le square's centre, about 51.2° N 6.96° E.
                object[] anti = { -51.2, -173.0, PointF.Empty, 0.0 };
                Assert.False((bool)Priv.Call(m, "Project", anti));                 // next to the antipode
                Assert.False((bool)Priv.Call(m, "Unproject", 1, 1, 0.0, 0.0));     // corner outside the disc
            }
        }

        [Fact]
        public void ColourThresholdsAndNight()
        {
            Func<double, double, int, int> shade = (r, n, na) => (int)Priv.Static(M, "Shade", r, n, na) & 0xFFFFFF;
            Assert.Equal(0x1E9E3A, shade(70, 0, 58));
            Assert.Equal(0x1E9E3A, shade(99, 0, 58));
            Assert.Equal(0xE0A000, shade(30, 0, 58));
            Assert.Equal(0xE0A000, shade(55, 0, 58));
            int mid = shade(65, 0, 58);                          // flowing from yellow into green below 70 %
            Assert.True(mid != 0xE0A000 && mid != 0x1E9E3A);
            Assert.Equal(0xECE6D2, shade(29.9, 0, 58));
            Assert.Equal(0xECE6D2, shade(double.NaN, 0, 58));
            // Worked: 1 − 58/255 ≈ 0.7725 turns the base 236, 230, 210 into 182, 177, 162 after
            // truncation to int.
            double nd = 1 - 58 / 255.0;                           // the legend's night colour
            Assert.Equal(((int)(236 * nd) << 16) | ((int)(230 * nd) << 8) | (int)(210 * nd), shade(10, 1, 58));
        }

        [Fact]
        public void SegmentsClippedAtMapEdge()
        {
            using (MapForm m = Open())
            {
                // world map zoomed: the meridian through 0° leaves the window rectangle at top and bottom
                View(m, false, 2.5, -700, -500);
                Rectangle bwr = (Rectangle)Priv.Get(M, null, "bwr");
                var dst = new List<PointF[]>();
                double[] mer = new double[182];
                // The meridian as lon, lat pairs: 91 points from 90° S to 90° N in 2° steps, 182
                // values.
                for (int i = 0; i <= 90; i++) { mer[2 * i] = 0; mer[2 * i + 1] = -90 + 2 * i; }
                Priv.Call(m, "Collect", dst, mer, false, (RectangleF)bwr);
                Assert.Single(dst);
                foreach (PointF p in dst[0]) Assert.True(p.Y >= bwr.Top - 0.01 && p.Y <= bwr.Bottom + 0.01);
                // South comes first, so the clipped piece starts on the bottom edge and ends on
                // the top.
                Assert.Equal(bwr.Bottom, dst[0][0].Y, 2); Assert.Equal(bwr.Top, dst[0][dst[0].Length - 1].Y, 2);
                // the date line splits a parallel
                View(m, false, 1, 0, 0);
                dst.Clear();
                // The step from 179° to −179° crosses the date line, which splits these four
                // points into two pieces.
                Priv.Call(m, "Collect", dst, new double[] { 170, 10, 179, 10, -179, 10, -170, 10 }, false, (RectangleF)bwr);
                Assert.Equal(2, dst.Count);
                // azimuthal zoomed off-centre: a range ring larger than the disc is cut into arcs ending on its edge
                View(m, true, 1, 0, 0);
                double bcx = (double)Priv.Get(M, null, "bcx"), bcy = (double)Priv.Get(M, null, "bcy"), brp = (double)Priv.Get(M, null, "brp");
                View(m, true, 2, 0.5 * brp - bcx, -bcy);
                RectangleF globe = new RectangleF((float)(bcx - brp), (float)(bcy - brp), (float)(2 * brp), (float)(2 * brp));
                dst.Clear();
                Priv.Call(m, "RingArcs", dst, 1.3 * brp, globe);
                Assert.NotEmpty(dst);
                foreach (PointF[] arc in dst)
                {
                    foreach (PointF p in arc) Assert.True(Math.Sqrt((p.X - bcx) * (p.X - bcx) + (p.Y - bcy) * (p.Y - bcy)) <= brp + 0.05);
                    PointF e = arc[0];
                    // Precision 1 accepts arc ends within about 0.05 px of the disc edge.
                    Assert.Equal(brp, Math.Sqrt((e.X - bcx) * (e.X - bcx) + (e.Y - bcy) * (e.Y - bcy)), 1);
                }
            }
        }

        [Fact]
        public void ContourOfKnownSurface()
        {
            using (MapForm m = Open())
            {
                // distance from 50° N 10° E in degrees: the 30° line is one closed ring
                Func<double, double, double> dist = (la, lo) => Km(50, 10, la, lo) / 111.195;
                var rings = (List<double[]>)Priv.Call(m, "Contour", dist, 30.0);
                Assert.Single(rings);
                double[] r = rings[0];
                Assert.True(r.Length > 200);
                // A closed ring repeats its first point at the end. Points are stored as lon, lat,
                // so dist takes r[i + 1] as latitude.
                Assert.Equal(r[0], r[r.Length - 2], 9); Assert.Equal(r[1], r[r.Length - 1], 9);
                for (int i = 0; i < r.Length; i += 2) Assert.InRange(dist(r[i + 1], r[i]), 29.8, 30.2);
                // a parallel: one line once round the globe at 45.5°
                Func<double, double, double> lat = (la, lo) => la;
                var lines = (List<double[]>)Priv.Call(m, "Contour", lat, 45.5);
                Assert.Single(lines);
                // 722 values are 361 points, one per degree of longitude across the whole globe.
                Assert.Equal(722, lines[0].Length);
                for (int i = 1; i < lines[0].Length; i += 2) Assert.Equal(45.5, lines[0][i], 9);
            }
        }
    }
}
