using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace UtcPropClock {
    public partial class MapForm {
        /// <summary>
        /// Mouse-move handler for the map. While dragging it only pans. Otherwise it builds the
        /// tooltip for the point under the cursor, and hides it when there is no valid position or
        /// no current grid.
        /// </summary>
        void CanvasHover(object sender, MouseEventArgs e) {
            if (dragging) { CanvasDrag(e); return; }
            UiView();
            double la, lo;
            // Clearing tipKey makes the next valid position rebuild and show the tooltip instead
            // of matching an old key.
            if (waiting || projWait || !Unproject(e.X, e.Y, out la, out lo)) {
                if (tipKey != "") { mapTip.Hide(canvas); tipKey = ""; }
                return;
            }
            int idx = CurIdx;
            float[,] dep = fused[idx];
            // A grid computed for an older dataVersion would show outdated values, so the tooltip
            // stays hidden until the grid is recomputed.
            if (dep == null || fusedVer[idx] != dataVersion) {
                mapTip.Hide(canvas); tipKey = ""; return;
            }
            dep = EsApplied(idx, dep, false);
            // Hover over the WinWarbler callsign marker gets its own tooltip text.
            string wwtip = "";
            PointF wp; double wd;
            // Hit test uses a 9-pixel radius around the marker (81 = 9²). On a hit the coordinates
            // snap to the station, so distance and forecast refer to it rather than to the cursor.
            if (WwVisible && Project(wwLat, wwLon, out wp, out wd)
                && (e.X - wp.X) * (e.X - wp.X) + (e.Y - wp.Y) * (e.Y - wp.Y) <= 81f) {
                la = wwLat; lo = wwLon;
                wwtip = wwCall + " (" + wwGrid + ")\n" + NearSkimText(wwCall);
            }
            // So does an RBN skimmer dot with its measured SNR and distance.
            if (wwtip == "") {
                // Skimmers are only tested when the station marker was not hit, so the station
                // wins where the two overlap.
                RbnPair hit = SkimmerAt(e.X, e.Y);
                if (hit != null) {
                    la = hit.Lat; lo = hit.Lon;
                    wwtip = L.T("Skimmer ") + hit.Remote + L.T(" hörte ") + OwnCall
                        + ": " + hit.Snrs[0] + L.T(" dB (max., gemessen)") + ", "
                        + Ft8Feed.Km(qLat, qLon, hit.Lat, hit.Lon).ToString("#,0", L.Ci)
                        + L.T(" km") + "\n";
                }
            }
            // Position is rounded to 0.5° (for example 48.26 × 2 → 97). Layer toggles and the Es
            // version are part of the key, so switching them refreshes the tooltip without moving
            // the mouse.
            string newTipKey = idx + ":" + Math.Round(la * 2) + ":" + Math.Round(lo * 2) + wwtip
                + (showAurora ? "a" : "") + (showEs ? "e" + esVersion : "");
            if (newTipKey == tipKey) return;   // unchanged footprint: no per-pixel ToolTip flicker while moving the mouse
            tipKey = newTipKey;
            CultureInfo ci = L.Ci;

            double dist, az0;
            DistAz(qLat * D2R, qLon * D2R, la * D2R, lo * D2R, out dist, out az0);
            double km = dist * Re;
            if (longPath) { km = 40030.173592041145 - km; az0 += Math.PI; }  // reciprocal long path
            // C# % keeps the sign of the dividend, so the double modulo maps any angle into
            // 0..360: −30 → 330, 400 → 40.
            double fromDeg = ((az0 / D2R % 360) + 360) % 360;
            double rel = RelAtFine(dep, la, lo);
            string extra = "";
            if (showAurora && live.Aurora != null) {
                double a = LiveData.AurAtF(live.Aurora, la, lo);
                // Aurora values below 10 % are not shown.
                if (a >= 10) extra = "\n" + L.T("Aurora") + ": " + a.ToString("0", ci) + " %";
            }
            string esTip = "";
            // The Es hint is limited to band index 7 and up, short path, and 300–2400 km. The
            // cloud is looked up at the great-circle midpoint of the path.
            if (showEs && band >= 7 && !longPath && esGrid != null && km >= 300 && km <= 2400) {
                double midLa, midLo; Ft8Feed.Mid(qLat, qLon, la, lo, out midLa, out midLo);
                double cnt = EsAt(esGrid, midLa, midLo);
                int badge = EsBandAt(midLa, midLo);
                // At least 2 stations and a known band are needed. A badge index below the current
                // band gets the "not this band" note. The Es-MUF part is omitted when fo is not
                // positive.
                if (cnt >= 2 && badge >= 0) {
                    double fo = EsFoAt(midLa, midLo);
                    esTip = "\n" + L.T("Sporadic-E möglich (schwankend): Wolke am Pfadmittelpunkt, ≈")
                        + cnt.ToString("0", ci) + L.T(" Stationen, beobachtet bis ")
                        + BandNames[badge] + " m" + (badge < band ? L.T(" (nicht dieses Band)") : "")
                        + (fo > 0 ? L.T(", Es-MUF ≈ ") + (fo * EsSec(km)).ToString("0", ci) + L.T(" MHz") : "")
                        + (EsFt8OnlyAt(midLa, midLo) ? L.T(" · nur FT8 (CW-Reserve ≈ 15–20 dB geringer)") : "");
                }
            }
            double fcSnr = ForecastSnr(idx, la, lo);
            // Format "+0;−0;0" prints an explicit sign (with a typographic minus) and zero without
            // a sign.
            string fcStr = double.IsNaN(fcSnr)
                ? L.T("Vorhersage P.533: --")
                : L.T("Vorhersage P.533: ") + fcSnr.ToString("+0;−0;0", ci) + L.T(" dB (CW 500 Hz, ")
                + ownPower.ToString("0", ci) + " W, " + ownGainDbi.ToString("+0;−0;0", ci) + " dBi)";
            double corr = CorrAt(idx, la, lo);
            FCtx revCtx = ctxCache[idx];
            if (revCtx != null && revCtx.RevPts.Count > 0) {
                // bd starts at 1500 km, so only heard points closer than that can match. When none
                // does, bi stays −1 and nothing is appended.
                int bi = -1; double bd = 1500;
                for (int r = 0; r < revCtx.RevPts.Count; r++) {
                    double dd = Ft8Feed.Km(la, lo, revCtx.RevPts[r][0], revCtx.RevPts[r][1]);
                    if (dd < bd) { bd = dd; bi = r; }
                }
                if (bi >= 0) {
                    double[] rp = revCtx.RevPts[bi];
                    // RevPts entries are read as lat, lon, heard dB, reverse forecast at 100 W,
                    // residual.
                    fcStr += L.T("\nhier gehört: ") + revCtx.RevCalls[bi] + " " + rp[2].ToString("0", ci)
                        + L.T(" dB (Rückweg-Vorhersage ") + rp[3].ToString("+0;−0;0", ci)
                        + L.T(" dB bei 100 W, Residuum ") + rp[4].ToString("+0;−0;0", ci) + " dB)";
                }
            }
            // The corrected line needs both a forecast and a correction; either NaN suppresses it.
            if (!double.IsNaN(fcSnr) && !double.IsNaN(corr))
                fcStr += L.T("\nkorrigiert (Spots): ") + (fcSnr + corr).ToString("+0;−0;0", ci)
                    + L.T(" dB (Korrektur ") + corr.ToString("+0.0;−0.0;0", ci) + " dB)";
            // The tooltip is placed 18 px below and right of the cursor and stays for up to 30 s.
            mapTip.Show(wwtip + fcStr + "\n" + L.T("Zuverlässigkeit (Farbe): ")
                + (double.IsNaN(rel) ? "--" : rel.ToString("0", ci) + " %") + L.T("\nEntfernung: ")
                + km.ToString("#,0", ci) + L.T(" km\nRichtung: ") + fromDeg.ToString("0", ci) + "°"
                + extra + esTip,
                canvas, e.X + 18, e.Y + 18, 30000);
        }

        // ---------- WinWarbler station (no FT8 visibility needed) ----------
        bool WwVisible {
            // Requires a callsign that is not the hidden one, valid coordinates and an own QTH.
            // The band must be unknown (negative) or equal to the current band.
            get { return wwCall.Length > 0 && wwCall != wwHidden && (wwBand < 0 || wwBand == band)
                && !double.IsNaN(wwLat) && !double.IsNaN(wwLon) && HasQth; }
        }

        /// <summary>
        /// Reads the station on a worker thread. wwBusy is cleared only on the UI thread, or when
        /// BeginInvoke fails, so at most one poll runs at a time.
        /// </summary>
        void PollWw() {
            if (wwBusy || Headless) return;
            wwBusy = true;
            ThreadPool.QueueUserWorkItem(delegate {
                string call, grid;
                bool ok;
                try {
                    string tf = Path.Combine(dataDir, "test-wwcall.txt");
                    if (TestMode && File.Exists(tf)) {   // test: station without a real WinWarbler window
                        string[] tk = File.ReadAllText(tf).Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        call = tk.Length > 0 ? tk[0].ToUpperInvariant() : "";
                        grid = tk.Length > 1 ? tk[1] : "";
                        ok = true; WwNote = "Test-Datei";
                    } else { ok = WwReader.Read(out call, out grid); WwNote = WwReader.State; }
                } catch { ok = false; call = ""; grid = ""; }
                double la = double.NaN, lo = double.NaN;
                string ng = "";
                // Only a valid grid of at least 4 characters that converts to coordinates yields a
                // station. Otherwise ng stays empty and lat/lon are NaN.
                if (ok && call.Length > 0 && ValidGrid(grid) && grid.Trim().Length >= 4
                    && GridToLatLon(grid.Trim(), out la, out lo)) ng = NormGrid(grid);
                else { lo = la = double.NaN; }
                try {
                    // Store and redraw back on the UI thread only.
                    BeginInvoke((MethodInvoker)delegate {
                        wwBusy = false;
                        // A callsign without a usable grid is dropped, which removes the marker.
                        string nc = ok && ng.Length > 0 ? call : "";
                        if (nc != wwCall || ng != wwGrid) {
                            // A new callsign resets the hidden state and frequency and restarts
                            // the blink period. It is tied to the band of the rig RX frequency
                            // when that is known, otherwise to the current band.
                            if (nc != wwCall) { wwHidden = ""; wwKHz = double.NaN; wwShownAt = DateTime.UtcNow;
                                wwBand = RigValid && RbnFeed.BandOfKHz(rigRx) >= 0 ? RbnFeed.BandOfKHz(rigRx) : band;
                                if (nc.Length > 0) wwBlink.Start(); }
                            wwCall = nc; wwGrid = ng; wwLat = la; wwLon = lo;
                            // Forces the hover tooltip to rebuild with the new station.
                            tipKey = "";
                            canvas.Invalidate();
                        }
                    });
                } catch { wwBusy = false; }
            });
        }

        // ---------- live space-weather data ----------
        void FetchLive(bool slow) {
            // Same single-flight guard as PollWw; liveBusy is cleared on the UI thread.
            if (liveBusy) return;
            liveBusy = true;
            ThreadPool.QueueUserWorkItem(delegate {
                ApplyPrio();   // QueueUserWorkItem workers start at Normal priority
                try {
                    // Sets the protocol process-wide before any fetch in this round.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    live.Errors = "";
                    live.FetchDrap();
                    live.FetchKpX();
                    // The aurora grid is fetched only on slow rounds or when none is loaded yet.
                    if (slow || live.Aurora == null) { live.FetchAurora(); GC.Collect(); }
                    string essnSrc;
                    if (slow || double.IsNaN(live.Essn)) {
                        double ess = GetEssn(out essnSrc);
                        // eSSN is stored only when the source is KC2G. Any other source leaves the
                        // previous value and time untouched.
                        if (essnSrc == "KC2G") { live.Essn = ess; live.EssnTime = DateTime.UtcNow; }
                    }
                } catch { }
                try {
                    // Store and redraw back on the UI thread only.
                    BeginInvoke((MethodInvoker)delegate {
                        liveBusy = false; stLive = true;
                        // A shift of 8 or more against the SSN used for the forecast triggers a
                        // rerun: 120 vs 111 reruns, 120 vs 113 does not.
                        if (!double.IsNaN(live.Essn) && !double.IsNaN(propSsn) && Math.Abs(live.Essn - propSsn) >= 8)
                            MaybeRun(true);
                        DataChanged();
                    });
                } catch { liveBusy = false; }
            });
        }

        // ---------- drawing ----------
        static int StatusLineH { get { return StatusFont.Height + 1; } }

        // Status lines, left-aligned under the header band; each line carries a
        // severity (0 normal / 1 amber / 2 red / 3 grey for stale data).

        List<KeyValuePair<string, int>> StatusLines() {
            // One entry per quantity: text and severity. Stale entries get " (alt)" and severity 3
            // whatever their own severity.
            CultureInfo ci = L.Ci;
            List<KeyValuePair<string, int>> lines = new List<KeyValuePair<string, int>>();
            Action<string, bool, int> add = delegate(string t, bool fresh, int sev) {
                lines.Add(new KeyValuePair<string, int>(t + (fresh ? "" : L.T(" (alt)")), fresh ? sev : 3)); };
            // Freshness limits: SFI 6 h, eSSN 3 h, Es 10 min. The others come from the *Fresh
            // properties.
            add(L.T("SFI=") + (double.IsNaN(live.Sfi) ? "--" : live.Sfi.ToString("0", ci)),
                !double.IsNaN(live.Sfi) && (DateTime.UtcNow - live.SfiTime).TotalHours < 6, 0);
            // X-ray flux from 1e-5 is red; the alert flag in DrawLiveOverlay uses the same
            // threshold.
            add("X=" + LiveData.XClass(live.XFlux) + (live.FlareActive ? L.T(" Flare") : ""),
                XFresh, live.XFlux >= 1e-5 ? 2 : 0);
            // NaN compares false, so an unknown Kp gets severity 0.
            add(L.T("Kp=") + (double.IsNaN(live.Kp) ? "--" : live.Kp.ToString("0.0", ci))
                + (live.KpSrc.Length > 0 ? " (" + KpSrcShort + ")" : ""),
                KpFresh, live.Kp >= 5 ? 2 : live.Kp >= 4 ? 1 : 0);
            add(L.T("Bz=") + (double.IsNaN(live.Bz) ? "--" : live.Bz.ToString("0.0", ci)) + L.T(" nT"),
                BzFresh, live.Bz <= -10 ? 2 : live.Bz <= -5 ? 1 : 0);
            add(L.T("D-RAP=") + (live.DrapFetched == DateTime.MinValue ? "--"
                    : live.DrapMax.ToString("0.0", ci) + L.T(" MHz")) + (live.DrapDisturbed ? L.T(" gestört") : ""),
                DrapFresh, live.DrapDisturbed ? 2 : 0);
            // The aurora line is coloured by Kp, not by the aurora data.
            add(L.T("Aurora=") + (live.AuroraTime == DateTime.MinValue ? "--" : live.AuroraTime.ToString("HH:mm", CultureInfo.InvariantCulture) + L.T(" UTC")),
                AurFresh, live.Kp >= 5 ? 2 : live.Kp >= 4 ? 1 : 0);
            add(L.T("eSSN=") + (double.IsNaN(live.Essn) ? "--" : live.Essn.ToString("0", ci)),
                !double.IsNaN(live.Essn) && (DateTime.UtcNow - live.EssnTime).TotalHours < 3, 0);
            // Shown only with the Es layer on; amber as soon as one patch exists.
            if (showEs) add(L.T("Es=") + (esGrid == null ? "--" : esPatches + (esPatches == 1 ? L.T(" Wolke") : L.T(" Wolken"))),
                esGrid != null && (DateTime.UtcNow - esTime).TotalMinutes < 10, esPatches > 0 ? 1 : 0);
            return lines;
        }

        string KpSrcShort {   // short form of the Kp source: text before the first comma, known prefixes shortened
            get {
                string s = live.KpSrc;
                int c = s.IndexOf(',');
                // c > 0 keeps a string that starts with a comma. Example: "NOAA abc, def" → "NOAA
                // abc" → "abc".
                if (c > 0) s = s.Substring(0, c);
                if (s.StartsWith("1-min (")) return "1-min";
                if (s.StartsWith("3-h")) return "3-h";
                if (s.StartsWith("NOAA ")) return s.Substring(5);
                return s;
            }
        }

        void DrawLiveOverlay(Graphics g) {
            if (canvas.Image == null) return;
            UiView();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            DateTime now = DateTime.UtcNow;
            CultureInfo ci = L.Ci;
            DrawVectors(g, zoomZ > 1.0001);

            // own station marker: red dot with a white rim, then the skimmer dots,
            // all clipped to the map area
            using (GraphicsPath mp = new GraphicsPath()) {
                // Clip is the disc in azimuthal view and the map rectangle otherwise, so markers
                // never draw outside the map.
                if (pAzi) mp.AddEllipse((float)(bcx - brp), (float)(bcy - brp), (float)(2 * brp), (float)(2 * brp));
                else mp.AddRectangle(bwr);
                g.SetClip(mp);
                PointF op; double od;
                Project(qLat, qLon, out op, out od);
                float rr = 3.5f * Dpi;
                g.FillEllipse(Brushes.Red, op.X - rr, op.Y - rr, 2 * rr, 2 * rr);
                using (Pen dp = new Pen(Color.White, 1f)) g.DrawEllipse(dp, op.X - rr, op.Y - rr, 2 * rr, 2 * rr);
                DrawSkimmers(g);
                // WinWarbler station: a blue marker that blinks for 15 s after it
                // appears, then stays steady, labelled with the callsign.
                if (WwVisible) {
                    DrawGc(g, wwLat, wwLon);
                    PointF wp; double wd;
                    if (Project(wwLat, wwLon, out wp, out wd)) {
                        double age = (now - wwShownAt).TotalMilliseconds;
                        // 300 ms on, 300 ms off. At age 450 ms: 450 / 300 = 1, odd → off. From
                        // 15000 ms the marker is always on.
                        bool on = age >= 15000 || (long)(age / 300) % 2 == 0; // ~1.6 flashes/s for 15 s
                        Color wb = Color.FromArgb(0, 90, 230);
                        float wr = 5.5f * Dpi;
                        if (on) {
                            using (SolidBrush sb = new SolidBrush(wb))
                            using (Pen wpen = new Pen(Color.White, 1.5f)) {
                                g.FillEllipse(sb, wp.X - wr, wp.Y - wr, 2 * wr, 2 * wr);
                                g.DrawEllipse(wpen, wp.X - wr, wp.Y - wr, 2 * wr, 2 * wr);
                            }
                        }
                        using (Font nf = new Font(L.UiSemi, 9.5f, FontStyle.Bold))
                        using (GraphicsPath np = new GraphicsPath()) {
                            SizeF ns = g.MeasureString(wwCall, nf);
                            float nx = wp.X + wr + 4, ny = wp.Y - ns.Height / 2;
                            // The label flips to the left of the marker if it would cross the
                            // right edge. Vertically it is clamped 2 px inside the canvas.
                            if (nx + ns.Width > canvas.ClientSize.Width - 2) nx = wp.X - wr - 4 - ns.Width;
                            ny = Math.Max(2, Math.Min(canvas.ClientSize.Height - ns.Height - 2, ny));
                            // AddString expects the em size in pixels: 9.5 pt at 96 dpi → 96 × 9.5
                            // / 72 ≈ 12.7 px.
                            np.AddString(wwCall, nf.FontFamily, (int)nf.Style, g.DpiY * nf.SizeInPoints / 72,
                                new PointF(nx, ny), StringFormat.GenericDefault);
                            // The white 4 px halo is drawn first and the blue fill on top of it.
                            using (Pen hp = new Pen(Color.FromArgb(235, 255, 255, 255), 4f) { LineJoin = LineJoin.Round })
                                g.DrawPath(hp, np);
                            using (SolidBrush nb = new SolidBrush(wb)) g.FillPath(nb, np);
                        }
                    }
                }
                // Later status text, legend and flag must not be clipped to the map.
                g.ResetClip();
            }

            // The grey veil marks a stale grid for the current slot while a calculation is
            // running.
            if (Busy && fusedVer[CurIdx] != dataVersion)
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(70, 128, 128, 128))) g.FillRectangle(sb, canvas.ClientRectangle);

            // band badge, legend, VFO lines, status column and alert flag
            using (Font fn = new Font(L.UiFont, 8.5f))
            using (Font fp = new Font(L.UiSemi, 9f))
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(32, 32, 32))) {
                bool panned = zoomZ > 1.0001;
                int cw = canvas.ClientSize.Width, ch = canvas.ClientSize.Height;
                using (SolidBrush ws = new SolidBrush(Color.FromArgb(215, SystemColors.Control))) {
                    // panned with the veil on: solid backing behind the status column
                    // and behind the bottom legend strip
                    if (panned && veilOn) {
                    // Backing width is the measured width of the widest header text plus margin,
                    // at least 190 px. The bottom strip grows by two VFO lines when the rig is
                    // valid.
                    int bw = 8 + TextRenderer.MeasureText(L.T("Tag/Nacht Stand 00:00 UTC"), StatusFont).Width + 30;
                    g.FillRectangle(ws, 0, 0,
                        Math.Max(bw, 190), StatusTop + StatusLines().Count * StatusLineH + 4);
                    g.FillRectangle(ws, 0, ch - 26 - (RigValid ? 2 * VfoFont.Height + 2 : 0), Math.Min(cw, 620), 26 + (RigValid ? 2 * VfoFont.Height + 2 : 0));
                    }
                }

                // band badge: the current forecast band always visible
                DateTime rT = bandBmp[CurSlot] != null ? bandTime[CurSlot] : DateTime.UtcNow;
                using (Font bf = new Font(L.UiSemi, 12f))
                using (SolidBrush bb = new SolidBrush(Color.FromArgb(0, 80, 200))) {
                    int bq = band;
                    g.DrawString(BandNames[bq] + " m  ·  " + BandMHz[bq].ToString("0.00", L.Ci) + L.T(" MHz"), bf, bb, 6, 4);
                }
                g.DrawString(L.T("Tag/Nacht Stand ") + rT.ToString("HH:mm", CultureInfo.InvariantCulture) + L.T(" UTC"), fn, tb, 8, 26);

                // Legend row sits 22 px above the bottom. After each item lx0 advances by the text
                // width plus 36; dashed entries shift 10 px more.
                int ly0 = ch - 22, lx0 = 8;
                Action<Color, string, bool> leg = delegate(Color lc, string tt, bool ln) {
                    if (ln) {   // dashed line instead of a dot
                        using (Pen lp = new Pen(Color.FromArgb(140, Color.Black), 1.5f) {
                            DashPattern = new float[] { 4, 3 } }) {
                            g.DrawLine(lp, lx0, ly0 + 11, lx0 + 24, ly0 + 11); lx0 += 10; } }
                    else using (SolidBrush sb = new SolidBrush(lc))
                        g.FillEllipse(sb, lx0, ly0 + 5, 13, 13);
                    g.DrawString(tt, fn, tb, lx0 + 18, ly0); lx0 += g.MeasureString(tt, fn).ToSize().Width + 36;
                };
                leg(Color.FromArgb(30, 158, 58), "≥ 70 %", false);
                leg(Color.FromArgb(224, 160, 0), "30–70 %", false);
                // The night swatch is darkened like the night overlay: nightAlpha 128 → nd ≈ 0.498
                // → (117, 114, 104).
                double nd = 1 - nightAlpha / 255.0;
                leg(Color.FromArgb((int)(236 * nd), (int)(230 * nd), (int)(210 * nd)), L.T("Nacht"), false);

                // optional layers
                if (showAurora) leg(Color.FromArgb(200, 140, 230), L.T("Aurora"), false);   // violet, as in the aurora layer (AurPixel)
                if (showEs) leg(Color.FromArgb(253, 232, 208), L.T("Sporadic-E"), true);
                g.DrawString(L.T("Gesamtbewertung · Details: ⓘ Info"), fn, tb, lx0 + 4, ly0);

                // own VFO with split status and TX frequency
                if (RigValid) {
                    List<string> vfol = new List<string>();
                    vfol.Add(L.T("VFO A ") + rigRx.ToString("#,0.00", L.Ci));
                    // Split 1 with a TX above 100 adds VFO B; split 0 adds "Split aus". Any other
                    // state shows VFO A only.
                    if (rigSplit == 1 && rigTx > 100)
                        vfol.Add(L.T("VFO B ") + rigTx.ToString("#,0.00", L.Ci) + L.T("  Split"));
                    else if (rigSplit == 0)
                        vfol.Add(L.T("Split aus"));
                    // VFO lines stack upward from just above the legend row.
                    float vy = ch - 24 - vfol.Count * (VfoFont.Height + 1);
                    using (SolidBrush vb = new SolidBrush(Color.FromArgb(208, 96, 0)))
                        foreach (string vs in vfol) {
                            g.DrawString(vs, VfoFont, vb, 8, vy);
                            vy += VfoFont.Height + 1;
                        }
                }

                Color sg = Color.FromArgb(32, 32, 32), sr = Color.FromArgb(198, 40, 40), sa = Color.FromArgb(192, 96, 0);
                // A flare from 1e-5 takes precedence over a storm (Kp ≥ 5) in the alert flag.
                bool xf = !double.IsNaN(live.XFlux) && live.XFlux >= 1e-5;
                // status column: one line per quantity, colored by severity
                {
                    float slh = StatusTop;
                    foreach (KeyValuePair<string, int> sl in StatusLines()) {
                        // Severity 3 grey, 2 red, 1 amber, else dark grey.
                        using (SolidBrush ssb = new SolidBrush(sl.Value == 3 ? Color.FromArgb(112, 112, 112) : sl.Value == 2 ? sr : sl.Value == 1 ? sa : sg))
                            g.DrawString(sl.Key, StatusFont, ssb, 8, slh);
                        slh += StatusLineH;
                    }
                }
                // alert flag top-right for a strong flare or a geomagnetic storm
                string flag = xf ? "⚠ " + LiveData.XClass(live.XFlux) + L.T("-Flare: Kurzwellen-Fadeout auf der Tagseite")
                    : live.Kp >= 5 ? L.T("⚠ Geomagnetischer Sturm (Kp ") + live.Kp.ToString("0", ci) + ")" : null;
                if (flag != null) {
                    SizeF fs = g.MeasureString(flag, fp);
                    float fx = canvas.Width - fs.Width - 16, fy = 6;
                    using (SolidBrush rb2 = new SolidBrush(Color.FromArgb(230, 198, 40, 40)))
                        g.FillRectangle(rb2, fx - 6, fy - 2, fs.Width + 12, fs.Height + 4);
                    g.DrawString(flag, fp, Brushes.White, fx, fy);
                }
            }
        }
    }
}
