using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WinTimer = System.Windows.Forms.Timer;

namespace UtcPropClock
{
    // Weltweite Bandkarte: Layout, Projektion, Pfadbewertung, Wartebalken und Vorladen
    public partial class MapForm : Form
    {
        // ---------- Rendern ----------
        void DoLayout(int W, int H)
        {
            // Textbereiche der Ecken: links oben Status, links unten Legende
            int ulW = 8 + TextRenderer.MeasureText(L.T("D-RAP=88,8 MHz gestört"), StatusFont).Width + 6; // Breiteste Statuszeile, konstant
            ulW = Math.Max(ulW, 8 + TextRenderer.MeasureText(L.T("Tag/Nacht Stand 00:00 UTC"), StatusFont).Width + 6);
            int y0 = StatusTop + 8 * StatusLineH + 4;
            int lrW = 8 + TextRenderer.MeasureText(L.T("≥ 50 %    10–50 %    Nacht    Gesamtbewertung · Details: ⓘ Info"), StatusFont).Width + 70;
            int y1 = H - 26;
            if (pAzi)
            {
                // größter Kreis, der die Textbereiche freilässt; Suche von der Mitte nach außen
                double maxR = Math.Min(W, H) / 2.0 - 30;
                // Radii are tried from the largest down in 2 px steps, so the first radius that
                // fits is the largest fitting circle to within 2 px. If none above 40 px fits, the
                // fallback below applies.
                for (double rr = maxR; rr > 40; rr -= 2)
                {
                    double cyd = H / 2.0;
                    double? best = null;
                    // Keeps the circle plus a 30 px margin inside the window horizontally. A
                    // window narrower than 2·(rr+30) skips this radius.
                    double xmin = rr + 30, xmax = W - rr - 30;
                    if (xmax >= xmin)
                    {
                        double cxd = W / 2.0;
                        // Centre candidates alternate right and left of the middle in 2 px steps,
                        // so the most central clear position wins.
                        for (double d = 0; d <= W; d += 2)
                        {
                            double[] ts = { cxd + d, cxd - d };
                            foreach (double t in ts)
                            {
                                if (t < xmin || t > xmax) continue;
                                // The circle plus margin must not reach the status box at the top
                                // left. The legend box at the bottom left allows 8 px less margin.
                                if (Clear(t, cyd, rr + 30, 0, 0, ulW, y0)
                                 && Clear(t, cyd, rr + 30 - 8, 0, y1, lrW, H))
                                { best = t; break; }
                            }
                            // Stops once both candidates lie outside the allowed range on both
                            // sides.
                            if (best != null || (cxd + d > xmax && cxd - d < xmin)) break;
                        }
                        if (best != null)
                        {
                            cxp = (int)best; cyp = (int)cyd; rpx = rr;
                            return;
                        }
                    }
                }
                // Fallback: a centred 40 px circle, even if it overlaps the text areas.
                cxp = W / 2; cyp = H / 2; rpx = 40; // Mindestradius 40 px
                return;
            }
            Func<int, int, int, int, Rectangle> fit = (left, top, right, bottom) =>
            {
                // The largest 2:1 rectangle that fits the box, at least 20 px wide, centred in it.
                // Example: a 800×300 box gives 600×300 with 100 px left offset.
                int wp = Math.Max(20, Math.Min(right - left, (bottom - top) * 2));
                int hp = wp / 2;
                return new Rectangle(left + (right - left - wp) / 2, top + (bottom - top - hp) / 2, wp, hp);
            };
            // die größere der beiden Varianten (neben bzw. unter dem Status)
            Rectangle rL = fit(ulW + 6, 10, W - 10, y1 - 4), rR = fit(10, y0 + 4, W - 10, y1 - 4);
            wr = rL.Width >= rR.Width ? rL : rR;
        }
        static bool Clear(double cx, double cy, double r, double x0, double y0, double x1, double y1)
        {
            // dx and dy are 0 while the centre lies within the rectangle's span, so a centre
            // inside the rectangle never counts as clear for r > 0.
            double dx = Math.Max(Math.Max(x0 - cx, 0), cx - x1), dy = Math.Max(Math.Max(y0 - cy, 0), cy - y1);
            return dx * dx + dy * dy >= r * r;
        }

        /// <summary>
        /// All angles are in radians. c is the angular distance along the great circle and az is
        /// the bearing from north.
        /// </summary>
        static void Dest(double la1, double lo1, double az, double c, out double la2, out double lo2)
        {
            double s1 = Math.Sin(la1), c1 = Math.Cos(la1), s2 = Math.Sin(c), c2 = Math.Cos(c);
            double x = s1 * c2 + c1 * s2 * Math.Cos(az);
            // Rounding can push x slightly past ±1, and Asin would then return NaN.
            if (x > 1) x = 1; if (x < -1) x = -1;
            la2 = Math.Asin(x);
            lo2 = lo1 + Math.Atan2(Math.Sin(az) * s2 * c1, c2 - s1 * x);
        }
        static void DistAz(double la1, double lo1, double la2, double lo2, out double c, out double az)
        {
            double dLon = lo2 - lo1;
            double x = Math.Sin(la1) * Math.Sin(la2) + Math.Cos(la1) * Math.Cos(la2) * Math.Cos(dLon);
            if (x > 1) x = 1; if (x < -1) x = -1;
            c = Math.Acos(x);
            // The bearing is clockwise from north, in the range −π..π.
            az = Math.Atan2(Math.Sin(dLon) * Math.Cos(la2), Math.Cos(la1) * Math.Sin(la2) - Math.Sin(la1) * Math.Cos(la2) * Math.Cos(dLon));
        }
        static void SubSolar(DateTime utc, out double decl, out double ssLon)
        {
            // Converts the OLE Automation day count to a Julian date, then to days from the J2000
            // epoch that the solar terms below use.
            double d = utc.ToOADate() + 2415018.5 - 2451545.0;
            double L = (280.460 + 0.9856474 * d) % 360;
            double g = ((357.528 + 0.9856003 * d) % 360) * D2R;
            double lam = (L + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g)) * D2R;
            double eps = (23.439 - 0.0000004 * d) * D2R;
            decl = Math.Asin(Math.Sin(eps) * Math.Sin(lam));
            // Subsonnenlängengrad = α (Rektaszension) − GMST
            double ra = Math.Atan2(Math.Cos(eps) * Math.Sin(lam), Math.Cos(lam)) / D2R;
            double gmst = (280.46061837 + 360.98564736629 * d) % 360;
            ssLon = ra - gmst;
            // Folds the longitude into −180..180, e.g. −200 → (340 % 360) − 180 = 160.
            ssLon = ((ssLon + 540) % 360) - 180;
            ssLon = ssLon * D2R;
        }
        // sec φ am Mittelpunkt eines Sprunges der Länge dKm (Reflexionshöhe 300 km)
        static double SecPhi(double dKm)
        {
            // The distance is halved because the reflection sits at the midpoint of the hop.
            double cc = dKm / (2 * Re);    // halber Zentriwinkel
            double reflH = 300.0;          // Reflexionshöhe 300 km
            double across = Re * Math.Sin(cc);
            double up = Re + reflH - Re * Math.Cos(cc);
            double slant = Math.Sqrt(across * across + up * up);
            // Ratio of slant path to vertical height at the 300 km layer. A zero-length hop gives
            // 1, and longer hops give larger values.
            return slant / up;
        }
        static double Lerp(double a, double b, double t)
        {
            // t is clamped to 0..1, so callers can pass unbounded ratios such as (Dist − 900) /
            // 300.
            return a + (b - a) * (t < 0 ? 0 : t > 1 ? 1 : t);
        }
        static double Smooth(double e0, double e1, double x)
        {
            double t = (x - e0) / (e1 - e0);
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            // Returns 0 below e0 and 1 above e1. e0 equal to e1 would divide by zero.
            return t * t * (3 - 2 * t);
        }

        // MUF entlang des Pfades: n Stützproben, Rückgabe = kleinste MUF über die Proben,
        // dazu der höchste Sonnenstand (cos z) auf dem Pfad
        double PathMuf(double la1, double lo1, double c, double az, int n,
                       double sD, double cD, double ssLon, out double maxCosZ)
        {
            double Dist = c * Re;
            // Hop length is capped at 4000 km, and the MUF scale is relative to the 3000 km
            // reference Sec3000.
            double kt = SecPhi(Math.Min(4000.0, Dist / n)) / Sec3000;
            double minm = double.MaxValue;
            maxCosZ = -1.0;
            for (int i = 0; i < n; i++)
            {
                double la, lo;
                // Samples sit at the centres of n equal segments; the endpoints themselves are
                // never sampled.
                Dest(la1, lo1, az, c * (i + 0.5) / n, out la, out lo);
                double m = MufAt(la / D2R, lo / D2R) * kt;
                if (m < minm) minm = m;
                double coszP = Math.Sin(la) * sD + Math.Cos(la) * cD * Math.Cos(lo - ssLon);
                if (coszP > maxCosZ) maxCosZ = coszP;
            }
            // The weakest sample limits the path. n must be at least 1, otherwise double.MaxValue
            // is returned.
            return minm;
        }

        // Güte des QTH→Punkt-Pfades, 0.5..1.3:
        //  160/80 m: höchster Sonnenstand entlang des Pfades
        //  höhere Bänder: f / MUF entlang des Pfades, abends angehoben
        double PathScore(double la1, double lo1, double c, double az, double f,
                         double sD, double cD, double ssLon)
        {
            // 1.3 means full, 0.5 means none, and 0.92 is the knee between the two.
            const double PFull = 1.3, PZero = 0.5, PElbow = 0.92;
            double Dist = c * Re;
            if (Dist < 30.0) return PFull; // Nahbereich voll
            if (band <= 1)
            {
                // Between 2 and 14 segments. Example: 2000 km gives 4 segments, 5 points including
                // both ends.
                int sk = Math.Max(2, Math.Min(14, (int)(Dist / 900.0) + 2));
                double maxEl = -90.0;
                for (int i = 0; i <= sk; i++)
                {
                    double la, lo;
                    Dest(la1, lo1, az, c * i / sk, out la, out lo);
                    double cosz = Math.Sin(la) * sD + Math.Cos(la) * cD * Math.Cos(lo - ssLon);
                    double el = Math.Asin(Math.Max(-1.0, Math.Min(1.0, cosz))) / D2R;
                    if (el > maxEl) maxEl = el;
                }
                // Elevation ≤ −8° gives 0.5. From −8° to −4° it ramps to 0.92, which holds up to
                // 0°. It then rises to 1.3 at 3°, and Lerp clamps anything beyond.
                double v = maxEl <= -8.0 ? PZero
                         : maxEl <= -4.0 ? Lerp(PZero, PElbow, (maxEl + 8.0) / 4.0)
                         : maxEl <= 0.0  ? PElbow
                         : Lerp(PElbow, PFull, maxEl / 3.0);
                // 80 m unter 1200 km: MUF am Pfadmittelpunkt begrenzt
                if (muf != null && band == 1 && Dist < 1200.0)
                {
                    double la, lo;
                    Dest(la1, lo1, az, c / 2.0, out la, out lo);
                    double mm = MufAt(la / D2R, lo / D2R) * SecPhi(Dist) / Sec3000;
                    // Up to 900 km the cap is f / MUF, at 1200 km it reaches PFull, and it blends
                    // linearly in between.
                    double mufCap = Lerp(f / mm, PFull, (Dist - 900.0) / 300.0);
                    v = Math.Min(v, mufCap);
                }
                // 160 m bis 400 km begrenzt
                if (band == 0 && Dist < 400.0) v = Math.Min(v, Lerp(PElbow, PFull, (Dist - 250.0) / 150.0));
                return Math.Min(PFull, v);
            }
            // Without MUF data the upper bands always score full.
            if (muf == null) return PFull;
            {
                // Pfadproben je 4000 km
                int ns = Math.Max(1, (int)Math.Ceiling(Dist / 4000.0));
                double maxCosZ;
                double mFull = PathMuf(la1, lo1, c, az, ns, sD, cD, ssLon, out maxCosZ);
                // Distance beyond the last complete 4000 km block. Example: 9000 km gives ns = 3
                // and rem = 1000.
                double rem = Dist - 4000.0 * (ns - 1);
                // Blending with one sample fewer removes a step in the score where ns changes at
                // each multiple of 4000 km.
                if (ns > 1 && rem < EvRadius)
                {
                    // Übergang zur nächsten Probenzahl: linear über EvRadius
                    double czr;
                    double m = PathMuf(la1, lo1, c, az, ns - 1, sD, cD, ssLon, out czr);
                    double t = rem / EvRadius;
                    mFull = Lerp(m, mFull, t);
                    maxCosZ = Lerp(czr, maxCosZ, t);
                }
                // An mFull of 0 makes f / mFull infinite, which Math.Min caps at PFull.
                double v = Math.Min(PFull, f / mFull);
                double eve = 0.0;
                // Bands 2 and 3 get the full lift from cos z ≥ 0.6. Band 4 is lifted at most 60 %
                // of the way toward the knee.
                if (band == 2 || band == 3) eve = Smooth(0.35, 0.6, maxCosZ);
                else if (band == 4) eve = 0.6 * Smooth(0.7, 0.85, maxCosZ);
                // Only scores below the knee are raised.
                if (eve > 0 && v < PElbow) v = Lerp(v, PElbow, eve);
                return v;
            }
        }

        // Karten-Geometrie in Cache-Basis (ohne Zoom) + View-Wechsel
        double[] BaseLayout(int W, int H, bool azi)
        {
            // The key holds window size and projection but not zoom; SetView applies the zoom
            // afterwards.
            string key = W + "x" + H + (azi ? "A" : "W");
            double[] b;
            // The lookup and the store lock separately, so two callers may compute the same key,
            // with the same result.
            lock (layoutCache) layoutCache.TryGetValue(key, out b);
            if (b == null)
            {
                // DoLayout reads pAzi and writes cxp, cyp, rpx and wr; SetView overwrites these
                // fields afterwards.
                pAzi = azi;
                DoLayout(W, H);
                b = new double[] { cxp, cyp, rpx, wr.X, wr.Y, wr.Width, wr.Height }; // cx,cy,rp,Rechteck
                lock (layoutCache) layoutCache[key] = b;
            }
            return b;
        }
        static bool InClip(double X, double Y)
        {
            // Tests against the unzoomed base geometry, not the zoomed view fields.
            if (pAzi)
            {
                double dx = X - bcx, dy = Y - bcy;
                return dx * dx + dy * dy <= brp * brp;
            }
            return X >= bwr.Left && X < bwr.Right && Y >= bwr.Top && Y < bwr.Bottom;
        }
        GraphicsPath ClipPath()
        {
            // Null while waiting or while the canvas is below 50 px in either direction.
            if (canvas.Waiting || canvas.ClientSize.Width < 50 || canvas.ClientSize.Height < 50) return null;
            // Refreshes the view fields before the path is built from them.
            UiView();
            var p = new GraphicsPath();
            if (pAzi) p.AddEllipse((float)(bcx - brp), (float)(bcy - brp), (float)(2 * brp), (float)(2 * brp));
            else p.AddRectangle(bwr);
            return p;
        }
        void SetView(int W, int H, bool azi, double z, double tx, double ty)
        {
            double[] b = BaseLayout(W, H, azi);
            pAzi = azi;
            bcx = b[0]; bcy = b[1]; brp = b[2];
            bwr = new Rectangle((int)b[3], (int)b[4], (int)b[5], (int)b[6]);
            // Screen coordinate = base coordinate · z + translation.
            cxp = (int)Math.Round(b[0] * z + tx);
            cyp = (int)Math.Round(b[1] * z + ty);
            rpx = b[2] * z;
            wr = new Rectangle((int)Math.Round(b[3] * z + tx), (int)Math.Round(b[4] * z + ty), (int)Math.Round(b[5] * z), (int)Math.Round(b[6] * z));
        }
        void UiView()
        {
            SetView(canvas.ClientSize.Width, canvas.ClientSize.Height, azimuthal, zoomZ, zoomTx, zoomTy);
        }
        // Projektion: azimutal äquidistant um das QTH bzw. plattkarte
        bool Project(double latDeg, double lonDeg, out PointF p, out double c)
        {
            if (pAzi)
            {
                double az;
                DistAz(qLat * D2R, qLon * D2R, latDeg * D2R, lonDeg * D2R, out c, out az);
                // Radius is linear in angular distance, so the antipode lands on the rim at rpx.
                double r = c / Math.PI * rpx;
                p = new PointF((float)(cxp + r * Math.Sin(az)), (float)(cyp - r * Math.Cos(az)));
                // Points within 2.7° of the antipode are hidden, since there the bearing swings
                // wildly with tiny moves.
                return c < 177.3 * D2R; // Antipodennähe ausblenden
            }
            c = 0;
            // Equirectangular: longitude −180..180 spans the width and latitude 90..−90 spans the
            // height.
            p = new PointF((float)(wr.X + (lonDeg + 180) / 360 * wr.Width), (float)(wr.Y + (90 - latDeg) / 180 * wr.Height));
            return true;
        }
        void Polyline(Graphics g, Pen pen, double[] lonlat, bool closed)
        {
            var pts = new List<PointF>();
            int n = lonlat.Length / 2;
            PointF prev = PointF.Empty;
            bool prevOk = false;
            double prevLon = 0;
            // For closed lines, i % n repeats the first point at the end.
            for (int i = 0; i <= (closed ? n : n - 1); i++)
            {
                int k = i % n;
                double lon = lonlat[2 * k], lat = lonlat[2 * k + 1];
                PointF p; double c;
                bool ok = Project(lat, lon, out p, out c);
                bool brk = !ok;
                if (prevOk && ok)
                {
                    // Sprünge über den Kartenrand unterbrechen die Linie
                    if (pAzi)
                    {
                        double dx = p.X - prev.X, dy = p.Y - prev.Y;
                        // A jump longer than 0.3·rpx (0.09 = 0.3²) counts as a wrap across the
                        // rim.
                        if (dx * dx + dy * dy > rpx * rpx * 0.09) brk = true;
                    }
                    else if (Math.Abs(lon - prevLon) > 180) brk = true;
                }
                if (brk)
                {
                    if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
                    pts.Clear();
                }
                // Hidden points are dropped but still update prev, so the next visible point
                // starts a new run.
                if (ok) pts.Add(p);
                prev = p; prevOk = ok; prevLon = lon;
            }
            if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
        }

        /// <summary>
        /// Slots 0..21 are azimuthal and 22..43 are the world map. Each group holds 11 bands × 2
        /// path variants.
        /// </summary>
        int CurSlot { get { return CurIdx + (azimuthal ? 0 : 22); } }
        double[] ViewOf(int slot)
        {
            // The projection not on screen is rendered without zoom.
            if ((slot < 22) != azimuthal) return new double[] { 1, 0, 0 }; // nicht angezeigte Projektion: ohne Zoom
            return new double[] { zoomZ, zoomTx, zoomTy };
        }
        string SlotKey(int slot, int W, int H)
        {
            double[] vw = ViewOf(slot);
            double z = vw[0], tx = vw[1], ty = vw[2];
            var inv = CultureInfo.InvariantCulture;
            // The key holds everything the bitmap depends on. The Es version applies only to slots
            // with slot % 11 ≥ 7.
            return W + "x" + H + (slot < 22 ? "A" : "W") + "#" + dataVersion
                 + "n" + nightAlpha + "z" + z.ToString("0.####", inv) + "," + tx.ToString("0", inv) + "," + ty.ToString("0", inv) + (showEs && slot % 11 >= 7 ? "e" + esVersion : "");
        }

        // ---------- Wartebalken (jede erneute Prognoseaktualisierung) ----------
        void BeginWait(bool refresh)
        {
            waiting = true; FgMode = true; bandsPhase = false;
            pendingData = false;
            stLive = false; stWspr = false;
            // On a refresh the FT8 and RBN feeds are not waited for.
            waitFt8 = !refresh; waitRbn = !refresh;
            waitT0 = DateTime.UtcNow; lastPct = -1;
            canvas.Waiting = true;
            mapTip.Hide(canvas); tipKey = "";
            blinkTimer.Start();
            canvas.Invalidate();
        }
        bool EngineReady
        {
            get
            {
                bool hasCurve = rel[5] != null && relLp[5] != null
                                && (DateTime.UtcNow - propTime).TotalHours < 2.0;
                // A running engine counts as ready after its first publish, otherwise only with a
                // curve younger than 2 h.
                if (engineRunning) return firstPublished ? true : hasCurve;
                // An engine start within the last 2 h also counts as ready.
                if (engT0 != DateTime.MinValue && (DateTime.UtcNow - engT0).TotalHours < 2.0) return true;
                return hasCurve;
            }
        }
        /// <summary>
        /// After 10 s the wait ends regardless of feed state.
        /// </summary>
        bool Ft8Ready     { get { return !waitFt8 || ft8 == null || ft8.Fresh || ft8.Messages > 0 || (DateTime.UtcNow - waitT0).TotalSeconds > 10; } }
        bool RbnReady     { get { return !waitRbn || (rbn == null || rbn.OwnSeed != "--") || (DateTime.UtcNow - waitT0).TotalSeconds > 10; } }
        int BandsDone()
        {
            if (!IsHandleCreated) return 0;
            int c = 0, b = azimuthal ? 0 : 22;
            for (int i = 0; i < 22; i++)
                if (bandBmp[i + b] != null && bandKey[i + b] == SlotKey(i + b, canvas.ClientSize.Width, canvas.ClientSize.Height)) c++;
            return c;
        }
        int WaitPct()
        {
            // The weights add to 100: 15 + 15 + 10 + 5 + 25 for the engine + 30 for the bands.
            double p = (stLive ? 15 : 0) + (stWspr ? 15 : 0) + (Ft8Ready ? 10 : 0) + (RbnReady ? 5 : 0);
            if (EngineReady) p += 25;
            else if (engineRunning && engT0 != DateTime.MinValue)
            {
                double f = firstMs > 0 ? firstMs : 3000.0;
                // The estimated engine share stops at 95 % of its 25 points until the engine is
                // ready.
                p += 25 * Math.Min(0.95, (DateTime.UtcNow - engT0).TotalMilliseconds / f);
            }
            if (bandsPhase) p += 30.0 * BandsDone() / 22.0;
            return (int)Math.Min(100, Math.Floor(p));
        }

        string WaitStep()
        {
            if (!stLive) return L.T("Lade Weltraumwetter (NOAA, hamqsl, KC2G) …");
            if (!stWspr) return L.T("Lade WSPR-Spots (wspr.live) …");
            if (!Ft8Ready) return L.T("Verbinde FT8 (PSKReporter) …");
            if (!RbnReady) return L.T("Verbinde RBN …");
            if (!EngineReady) return L.T("Berechne ITU-R P.533 …");
            if (!bandsPhase) return "";
            int r = renderingIdx;
            return r >= 0 ? L.T("Berechne ") + BandNames[r % 11] + " m " + (r >= 11 ? "LP" : "SP") + " …" : L.T("Berechne Bänder …");
        }
        void CheckWait()
        {
            if (!waiting) { blinkTimer.Stop(); return; }
            if (!bandsPhase)
            {
                if (!engineRunning && !EngineReady) MaybeRun(true);
                if (!stLive || !stWspr || !Ft8Ready || !RbnReady || !EngineReady) return;
                bandsPhase = true;
                // Bumping the version invalidates every cached slot key.
                dataVersion++; // frische, ungecachte Rechnung
                lock (renderQueue) renderQueue.Clear();
                // The visible slot is queued first, then all others.
                QueueBand(CurSlot, true);
                QueueAllBands();
                return;
            }
            int done = BandsDone(), sel = CurSlot;
            bool selOk = bandBmp[sel] != null && bandKey[sel] == SlotKey(sel, canvas.ClientSize.Width, canvas.ClientSize.Height);
            // The wait ends when all 22 maps are done or the selected one is current.
            if (done < 22 && !selOk)
            {
                bool idle; lock (renderQueue) idle = renderQueue.Count == 0 && !renderWorkerBusy;
                if (idle) QueueAllBands(); // Rendern hing: Lücken erneut einreihen
                return;            // noch Lücken, Wartebalken bleibt stehen
            }
            waiting = false; FgMode = false; bandsPhase = false; canvas.Waiting = false;
            blinkTimer.Stop();
            Render();
            // Data that arrived during the wait is processed only now.
            if (pendingData) { pendingData = false; DataChanged(); }
        }

        void InvalidateWait()
        {
            // bei unverändertem Fortschritt nur den blinkenden Text neu zeichnen
            int p = WaitPct(); string s = WaitStep();
            // A change in percentage or step text repaints the whole canvas.
            if (p != lastPct || s != lastStep) { lastPct = p; lastStep = s; canvas.Invalidate(); return; }
            if (waitRect.IsEmpty) canvas.Invalidate();
            else canvas.Invalidate(waitRect);
        }
        void DrawWait(Graphics g)
        {
            if (projWait && !waiting) { DrawProjWait(g); return; } // erste Sicht: nur die Warteanzeige der Projektionsumschaltung
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            int w = canvas.ClientSize.Width, h = canvas.ClientSize.Height;
            double e = (DateTime.UtcNow - waitT0).TotalSeconds;
            // Text brightness pulses between 48 and 128 with a 1.6 s period.
            double f = 0.5 + 0.5 * Math.Cos(2 * Math.PI * e / 1.6);
            int br = (int)(48 + f * 80);
            using (var fB = new Font(L.UiSemi, 20f))
            using (var brb = new SolidBrush(Color.FromArgb(br, br, br)))
            {
                string sb = L.T("Bitte warten …"); SizeF fbs = g.MeasureString(sb, fB);
                float xb = (w - fbs.Width) / 2, yb = h / 2f - fbs.Height - 44;
                g.DrawString(sb, fB, brb, xb, yb);
                // InvalidateWait repaints this area for the blinking text.
                waitRect = Rectangle.Inflate(new Rectangle((int)xb, (int)yb, (int)fbs.Width + 1, (int)fbs.Height + 1), 4, 4);
            }
            using (var sm = new Font(L.UiFont, 10.5f))
            using (var dim = new SolidBrush(Color.FromArgb(48, 48, 48)))
            {
                string s1 = L.T("Vorhersagedaten werden aus dem Internet geladen"); SizeF f1 = g.MeasureString(s1, sm);
                g.DrawString(s1, sm, dim, (w - f1.Width) / 2, h / 2f - f1.Height - 10);
            }
            int pct = WaitPct();
            int bw = Math.Min(320, w - 60), bh = 12;
            int bx = (w - bw) / 2, by = h / 2;
            using (var back2 = new SolidBrush(Color.FromArgb(220, 220, 220))) g.FillRectangle(back2, bx, by, bw, bh);
            using (var fore = new SolidBrush(Color.FromArgb(0, 80, 200))) g.FillRectangle(fore, bx, by, (int)(bw * pct / 100.0), bh);
            using (var line = new Pen(Color.FromArgb(160, 160, 160))) g.DrawRectangle(line, bx, by, bw, bh);
            using (var fP = new Font(L.UiSemi, 10.5f))
            using (var pb = new SolidBrush(Color.FromArgb(32, 32, 32)))
            {
                string sp = pct + " %"; SizeF fps = g.MeasureString(sp, fP);
                g.DrawString(sp, fP, pb, (w - fps.Width) / 2, by + bh + 6);
                using (var fS = new Font(L.UiFont, 9f))
                using (var sd = new SolidBrush(Color.FromArgb(64, 64, 64)))
                {
                    string ss = WaitStep(); SizeF sss = g.MeasureString(ss, fS);
                    g.DrawString(ss, fS, sd, (w - sss.Width) / 2, by + bh + 8 + fps.Height);
                }
            }
        }

        public static void ReadPreloadIni()
        {
            try
            {
                string ini = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "UtcClockMap.ini");
                if (!File.Exists(ini)) return;
                foreach (string l in File.ReadAllLines(ini))
                {
                    int i = l.IndexOf('='); if (i < 0) continue;
                    string key = l.Substring(0, i).Trim(), v = l.Substring(i + 1).Trim();
                    // An unparsable number keeps the previous value.
                    if (key == "PreloadDelaySec") PreloadDelaySec = int.TryParse(v, out int n) ? n : PreloadDelaySec;
                    else if (key == "PreloadRefreshMin") PreloadRefreshMin = int.TryParse(v, out int n) ? n : PreloadRefreshMin;
                    else if (key == "DataServer" && v.Length > 0) Net.UseServer(v);
                }
            }
            catch { }
        }

        // ---------- Vorladen: Daten holen und alle 22 Karten im Hintergrund rechnen, Fenster bleibt geschlossen ----------
        public void StartPreload(Action done)
        {
            preDone = done;
            preT0 = DateTime.UtcNow;
            // Reading Handle creates the window handle.
            var h = Handle; // Fensterhandle erzeugen, damit BeginInvoke funktioniert
            if (!HasQth) { PreloadNote = L.T("Vorladen übersprungen: kein QTH"); EndPreload(); return; }
            FgMode = false;          // Hintergrundvorgang
            waiting = false;
            quiet = false;
            stLive = false; stWspr = false;
            LoadPropCache();
            MaybeRun(false);
            ft8 = new Ft8Feed(qLat, qLon, Path.Combine(dataDir, "ft8-buffer.tsv"));
            rbn = new RbnFeed(qLat, qLon, MyCall.Length > 0 ? MyCall : "N0CALL", Path.Combine(dataDir, "cty.dat"));
            var rbn2 = rbn;
            // BeginInvoke throws once the form is disposed; that case is swallowed.
            ThreadPool.QueueUserWorkItem(_ => { ApplyPrio(); rbn2.SeedOnce(); preSeeded = true; try { BeginInvoke(new MethodInvoker(PreloadCheck)); } catch { } });
            FetchLive(true);
            FetchWspr();
            preTimer = new WinTimer(); preTimer.Interval = 5000;
            preTimer.Tick += (s, e) => PreloadCheck();
            preTimer.Start();
        }
        public void CancelPreload() { preCancel = true; CalcAbort = true; EndPreload(); }

        void PreloadCheck()
        {
            if (preCancel || preComputing) return;
            // Computes when all inputs are ready, or after 20 minutes regardless.
            if ((DateTime.UtcNow - preT0).TotalMinutes <= 20 && (!stLive || !stWspr || !preSeeded || !EngineReady)) return;
            // Keeps timer ticks from starting a second run.
            preComputing = true;
            dataVersion++;
            new Thread(() =>
            {
                DedicatedThread();
                var sw = Stopwatch.StartNew();
                for (int i = 0; i < 22 && !preCancel; i++)
                {
                    // A failing band is skipped; the pause keeps the load light.
                    try { FCtx c; FusedGrid(i % 11, i >= 11, out c); } catch { }
                    Thread.Sleep(150);
                }
                var ms = sw.ElapsedMilliseconds;
                // The cache is saved only if not cancelled; EndPreload runs either way.
                try { BeginInvoke(new MethodInvoker(() => { if (!preCancel) { SaveCache(); PreloadNote = L.T("Vorladen ") + DateTime.UtcNow.ToString("HH:mm") + L.T(" UTC: 22 Karten in ") + (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + L.T(" s (1 Kern, niedrigste Priorität)"); } EndPreload(); })); } catch { }
            }) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "map preload" }.Start();
        }

        void EndPreload()
        {
            try { if (preTimer != null) { preTimer.Stop(); preTimer.Dispose(); preTimer = null; } } catch { }
            try { if (rbn != null) rbn.Stop(); rbn = null; ft8 = null; } catch { }
            try { netTimer.Stop(); wdTimer.Stop(); blinkTimer.Stop(); } catch { }   // laufende Timer halten das entsorgte Formular am Leben
            // Taking and clearing preDone makes the callback run at most once, even if EndPreload
            // is reached twice.
            var d = preDone; preDone = null;
            try { if (!IsDisposed) base.Dispose(); } catch { }
            if (d != null) { try { d(); } catch { } }
        }
    }
}
