using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        /// <summary>
        /// BandNames and BandMHz are parallel arrays: index i names and tunes the same band, 11
        /// entries each.
        /// </summary>
        private static readonly string[] BandNames = new[] { "160", "80", "60", "40", "30", "20", "17", "15", "12", "10", "6" };
        private static readonly double[] BandMHz = new[] { 1.84, 3.55, 5.355, 7.03, 10.12, 14.05, 18.08, 21.05, 24.9, 28.05, 50.1 };
        public static string RigState = "--";

        private static readonly object engLock = new object();
        public static int AccStep = 15;  // grid step in degrees (15 = standard)
        public static int P533Procs = 2;
        public static int SettingsAcc = -1;
        public static bool SkimNearZoom = false;
        public static int CqMin = 10; // how old CQ spots are allowed to be
        public static int SettingsCq = -1;
        private static readonly int[] CqSteps = { 5, 10, 15, 30, 60 };
        /// <summary>
        /// AccSteps and AccLabels are parallel by index; entry 0 (15°) is the standard step.
        /// </summary>
        public static readonly int[] AccSteps = { 15, 10, 5, 3 };
        public static readonly string[] AccLabels = { "Schnell (15°, Standard)", "Normal (10°)", "Genau (5°)", "Maximal (3°, wie bisher)" };

        /* Antenna gains in dBi and transmit powers in watts */
        public static readonly double[] AntGains = { -6.0, 0.0, 3.0, 5.0, 8.0 };
        public static readonly double[] Powers = { 5, 20, 100, 750, 1500 };

        public static string MyCall = "";
        public static bool OwnFix = true;
        public static double OwnSecDeg = 18;
        public static double OwnGoodRbn = 10;
        public static int BgThreads = 1;
        public static int FgThreads = 0;
        public static string WwNote = "";
        private static bool veilOn = false;
        private static readonly Font StatusFont = new Font(L.UiSemi, 8.5f);
        private static readonly Font VfoFont = new Font(L.UiSemi, 12.75f, FontStyle.Bold);
        /// <summary>
        /// Evaluated once, when the type is initialized.
        /// </summary>
        private static readonly double Sec3000 = SecPhi(3000);
        private static readonly Dictionary<string, double[]> layoutCache = new Dictionary<string, double[]>();
        public static int PreloadDelaySec = 60;
        public static int PreloadRefreshMin = 10;
        public static string PreloadNote = "";
        private static DateTime cTime = DateTime.MinValue;
        private static int cHour = -1;
        private static string cSig = "";

        public static int MaxCacheAgeMin = 10;
        public static string CacheNote = "";

        /// <summary>
        /// Leaves one core free, but always at least one thread: 8 cores give 7, 1 core gives 1.
        /// </summary>
        public static int InterThreads = Math.Max(1, Environment.ProcessorCount - 1);

        public static double EsF2Margin = 1.3;
        public static double EsMinFt8 = -5;
        public static bool EsRaise = true;
        public static string EsNote = "";

        private class PJob
        {
            public bool Lp; public bool Box; public bool Prio; public int[] Bands;
        }

        private class Ev
        {
            public double Lat, Lon, Cw, Raw, Rk, Dk; public int Co;
            public DateTime T; public string Who, Sta;
            public bool Recent, EuNa, Own, Bk; public int Src;
        }

        /* Grid index: Query goes through only the buckets around the point */
        private class EvIndex
        {
            private const double Bs = 2.5;
            private const int NR = 72, NC = 144;
            /// <summary>
            /// Buckets are created on first Add; null means an empty bucket.
            /// </summary>
            private readonly List<Ev>[,] b = new List<Ev>[NR, NC];
            /// <summary>
            /// Counts every added event; Query returns early when it is zero.
            /// </summary>
            public int N;
            public IEnumerable<Ev> All()
            {
                for (int r = 0; r < NR; r++)
                    for (int q = 0; q < NC; q++)
                        if (b[r, q] != null) foreach (var e in b[r, q]) yield return e;
            }
            public void Add(Ev e)
            {
                // 2.5° buckets: 72 rows span −90..90 and 144 columns span −180..180. Lat 90 or lon
                // 180 would give index 72 or 144 and is clamped into the last row or column, as is
                // any out-of-range coordinate.
                int r = Math.Min(NR - 1, Math.Max(0, (int)((e.Lat + 90) / Bs)));
                int q = Math.Min(NC - 1, Math.Max(0, (int)((e.Lon + 180) / Bs)));
                if (b[r, q] == null) b[r, q] = new List<Ev>();
                b[r, q].Add(e); N++;
            }
            public void Query(double lat, double lon, double km, List<KeyValuePair<Ev, double>> outp)
            {
                // The caller's list is emptied on every call, so an empty index or no hits leaves
                // it empty.
                outp.Clear();
                if (N == 0) return;
                // 111.2 km per degree of latitude. Example: 500 km is 4.5°, / 2.5 = 1.8, ceil 2,
                // +1 margin = 3 rows each side.
                int nLat = (int)Math.Ceiling(km / 111.2 / Bs) + 1;
                // Not clamped here; the row loop clamps, so lat 90 giving row 72 still works.
                int rC = (int)((lat + 90) / Bs);
                // Uses the latitude farthest from the equator that the radius can reach, capped at
                // 85° and floored at 0.05, so the column span is never too narrow and never
                // unbounded near the poles.
                double clat = Math.Max(0.05, Math.Cos(Math.Min(85.0, Math.Abs(lat) + km / 111.2) * Math.PI / 180));
                // Degrees of longitude shrink with cos(lat), so more columns are needed toward the
                // poles. Example: 500 km at 50°N gives cos(54.5°) ≈ 0.58, 500 / (111.2 · 0.58) ≈
                // 7.75°, / 2.5 = 3.1, ceil 4, +1 = 5 columns each side.
                int nLon = Math.Min(NR, (int)Math.Ceiling(km / (111.2 * clat) / Bs) + 1);
                int qC = (int)((lon + 180) / Bs);
                for (int r = Math.Max(0, rC - nLat); r <= Math.Min(NR - 1, rC + nLat); r++)
                    for (int dq = -nLon; dq <= nLon; dq++)
                    {
                        // The double modulo keeps the column in 0..NC-1 for negative offsets too,
                        // so a search across the ±180° line wraps to the other side of the grid.
                        int q = ((qC + dq) % NC + NC) % NC;
                        var cell = b[r, q]; if (cell == null) continue;
                        foreach (var e in cell)
                        {
                            double d = Ft8Feed.Km(lat, lon, e.Lat, e.Lon);
                            // Only distances strictly below km are kept; results come out in
                            // bucket order, unsorted.
                            if (d < km) outp.Add(new KeyValuePair<Ev, double>(e, d));
                        }
                        // nLon is capped at NR, which is half of NC, so dq would run from -72 to
                        // 72 and reach the same column twice (−72 and 72 are equal mod 144).
                        // Stopping after dq == 71 visits each of the 144 columns exactly once.
                        if (nLon == NR && dq == nLon - 1) break; /* whole belt already, no wrap-around */
                    }
            }
        }

        private class FCtx /* reusable calculation context */
        {
            public int Bnd;
            public bool Lp;
            public double F, La1, Lo1;
            public float[,] Model;
            public List<double[]> NegSk;
            public bool DrapOn, AurOn, Storm, StormGlobal, Flare;
            public DateTime FlareStart;
            public List<double[]> Act;
            public double Ft8Off, AurStorm = 1.0, AurFreq = 1.0;
            public EvIndex Ft8 = new EvIndex(), Wspr = new EvIndex();
            public DateTime Now;
            public double SinDecl, CosDecl, SsLon;
            /// <summary>
            /// NaN propagates through arithmetic, so unset entries must be tested with
            /// double.IsNaN, never with ==.
            /// </summary>
            public double[] Bias = { double.NaN, double.NaN, double.NaN, double.NaN };
            public double[] BiasRaw = { double.NaN, double.NaN, double.NaN, double.NaN };
            public int[] BiasN = new int[4];
            public double BiasAll = double.NaN;
            public bool BiasReady;
            public int BiasAllN;
            public List<Ev> Held = new List<Ev>();
            public List<double[]> HeldNeg = new List<double[]>();
            public float[,] GB, GConf;
            public double GW;
            public Dictionary<int, int> FtAct;
            public int NearRx;
            public List<SimEv> Sims;
            public double SW;
            public EvIndex Rbn = new EvIndex();
            public double RbnOff = -8d, RW = 0.7;
            public List<Ev> RevList = new List<Ev>();
            public List<string> RevStats = new List<string>();
            public List<double[]> RevPts = new List<double[]>();
            public List<string> RevCalls = new List<string>();
            public bool ModelOnly;
            public string StretchNote = "";
            public float[,] Corr;
            public double CorrOff;
            public int CorrN, CorrNeg;
            public List<string> CorrLog = new List<string>();
            public double StaDb;
            public EvIndex Own = new EvIndex();
            public List<Ev> OwnList = new List<Ev>();
            public bool UseOwn = true, FarFix = true;
        }

        private class SimEv
        {
            public double Lat, Lon, Score, Se, MagLat, D, Az;
            public int N, Mag, Hops;
            public bool Drap, Aur;
        }

        private void ShowInfo(Control anchor)
        {
            // Only one info window at a time; a second call brings the existing one to the front.
            if (infoForm != null && !infoForm.IsDisposed) { infoForm.Activate(); return; }
            UpdateInfo();
            var wa = Screen.FromControl(this).WorkingArea;
            // The size is kept inside the working area with a 40 px margin, and the height is
            // capped at 720.
            int w = Math.Min(InfoW, wa.Width - 40), h = Math.Min(720, wa.Height - 40);
            infoForm = new Form
            {
                FormBorderStyle = FormBorderStyle.Sizable,
                Text = "IonoWatch 1.0 – " + (MyCall.Length > 0 ? MyCall + " " : "") + L.T("Ausbreitung – Info"),
                ShowInTaskbar = false, KeyPreview = true,
                StartPosition = FormStartPosition.Manual,
                BackColor = SystemColors.Control, MinimizeBox = false, MaximizeBox = true,
                MinimumSize = new Size(420, 300),
                Font = new Font(L.UiFont, 9f),
            };
            infoForm.Size = new Size(w, h);
            var p = anchor.PointToScreen(new Point(0, anchor.Height + 2));
            // Centred horizontally under the anchor and pushed back into the working area; Max is
            // applied last, so the left and top edges win when the window is larger than the
            // screen.
            infoForm.Location = new Point(
                Math.Max(wa.Left, Math.Min(p.X - w / 2, wa.Right - w)),
                Math.Max(wa.Top, Math.Min(p.Y, wa.Bottom - h)));

            infoBox = new RichTextBox
            {
                ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Vertical, WordWrap = true,
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                DetectUrls = false,
                BackColor = Color.White, ForeColor = Color.FromArgb(32, 32, 32),
                Font = new Font(L.UiFont, 9f),
                TabStop = false, HideSelection = true
            };
            infoBox.Rtf = infoText;
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 2, 8), BackColor = Color.White };
            panel.Controls.Add(infoBox);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = SystemColors.Control };
            var ok = new Button
            {
                Text = "OK", Width = 80, Height = 26,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.System, DialogResult = DialogResult.OK
            };
            // bottom.Width is not final before docking; the Resize handler below moves the button
            // back to the right edge.
            ok.Location = new Point(bottom.Width - 90, 7);
            bottom.Controls.Add(ok);
            bottom.Resize += (s, e) => { ok.Left = bottom.ClientSize.Width - 90; };
            ok.Click += (s, e) => infoForm.Close();

            var helpBtn = new Button
            {
                Text = L.T("Hilfe"), Width = 80, Height = 26,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                FlatStyle = FlatStyle.System,
                Location = new Point(10, 7)
            };
            helpBtn.Click += (s, e) => OpenHelp();
            bottom.Controls.Add(helpBtn);            var discBtn = new Button
            {
                Text = "Disclaimer", AutoSize = true, Height = 26,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                FlatStyle = FlatStyle.System, Location = new Point(100, 7)
            };
            discBtn.Click += (s, e) => Disclaimer.Show(infoForm, false);
            bottom.Controls.Add(discBtn);

            // Enter and Escape both go to OK. Its Click handler closes the window, because a
            // DialogResult button closes only forms shown with ShowDialog.
            infoForm.AcceptButton = ok;
            infoForm.CancelButton = ok;

            /* Copy button: copies the info as plain text */
            var top = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = SystemColors.Control };
            var cpy = new Button { Text = "Kopieren / Copy", AutoSize = true, Height = 26, FlatStyle = FlatStyle.System, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            cpy.Click += (s, e) =>
            {
                try
                {
                    // Plain lines from infoDoc are preferred over the RichTextBox text. SetText
                    // can throw, e.g. when another process holds the clipboard; such failures are
                    // ignored.
                    Clipboard.SetText(infoDoc != null ? string.Join("\r\n", infoDoc.Plain) : infoBox.Text);
                }
                catch { }
            };
            top.Controls.Add(cpy);
            top.Layout += (s, e) => cpy.Location = new Point(top.ClientSize.Width - cpy.Width - 10, 4);

            // Docked controls are laid out from the last added to the first, so the Fill panel
            // must be added before the top and bottom bars, or it would extend under them.
            infoForm.Controls.Add(panel);
            infoForm.Controls.Add(top);
            infoForm.Controls.Add(bottom);
            infoForm.KeyDown += (s2, e2) => { if (e2.KeyCode == Keys.Escape) infoForm.Close(); };
            // Clearing both fields lets ShowInfo build a new window and makes SetInfoText do
            // nothing while the window is closed.
            infoForm.FormClosed += (s, e) =>
            {
                infoBox = null;
                infoForm = null;
            };
            infoForm.Shown += (s, e) =>
            {
                // The caret starts at the top with nothing selected, and OK gets focus so Enter
                // closes the window.
                infoBox.SelectionStart = 0;
                infoBox.SelectionLength = 0;
                ok.Focus();
                if (TestMode && File.Exists(Path.Combine(dataDir, "test-info.on")))
                    InfoSelfTest();
            };

            // An owned, modeless window: it stays above the map form and closes with it.
            infoForm.Show(this);
        }

        /* Open help in the default browser (help/hilfe-de.html for German UI, help-en.html otherwise) */
        private void OpenHelp()
        {
            var dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "help");
            var file = Path.Combine(dir, L.Lang == "de" ? "hilfe-de.html" : "help-en.html");
            if (!File.Exists(file)) file = Path.Combine(dir, "help-en.html");
            if (!File.Exists(file))
            {
                MessageBox.Show(this, L.T("Hilfedatei nicht gefunden: ") + file, "IonoWatch");
                return;
            }
            try { Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true }); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "IonoWatch"); }
        }

        /* Infobox update, skipped if the text is unchanged */
        private void SetInfoText(string t) {
            // Unchanged text is skipped, which avoids a redraw and keeps the scroll position.
            if (infoBox == null || infoBox.IsDisposed || lastInfoRtf == t) return;
            /* Keep the scroll position via EM_GETSCROLLPOS/EM_SETSCROLLPOS */
            POINTI scr = new POINTI(); SendMessage(infoBox.Handle, 0x04DD, IntPtr.Zero, ref scr);
            infoBox.SuspendLayout();
            // Assigning Rtf scrolls back to the top, so the position read just before is restored
            // right after; the order of these steps matters.
            infoBox.Rtf = t; lastInfoRtf = t;
            infoBox.SelectionStart = 0; infoBox.SelectionLength = 0;
            SendMessage(infoBox.Handle, 0x04DE, IntPtr.Zero, ref scr);
            infoBox.ResumeLayout();
        }
        private void InfoSelfTest()
        {
            // Every 2 s: the first two ticks each scroll to a heading and save test-info-0.png and
            // test-info-1.png; the third tick closes the window.
            var t = new System.Windows.Forms.Timer { Interval = 2000 };
            int step = 0;
            t.Tick += (s, e) =>
            {
                if (infoForm == null) { t.Stop(); return; }   // info window closed meanwhile
                if (step == 0) { infoBox.Select(infoBox.Find("Sporadic E", 0, infoBox.TextLength, RichTextBoxFinds.None), 9); infoBox.ScrollToCaret(); }
                else if (step == 1) { infoBox.Select(infoBox.Find("Ionosphäre", 0, infoBox.TextLength, RichTextBoxFinds.None), 10); infoBox.ScrollToCaret(); }
                else { t.Stop(); infoForm.Close(); return; }
                string p = Path.Combine(dataDir, "test-info-" + step + ".png");
                // Repaint first so DrawToBitmap captures the scrolled state.
                infoForm.Refresh();
                using (Bitmap bmp = new Bitmap(infoForm.Width, infoForm.Height))
                {
                    infoForm.DrawToBitmap(bmp, new Rectangle(0, 0, infoForm.Width, infoForm.Height));
                    bmp.Save(p, ImageFormat.Png);
                }
                step++;
            };
            t.Start();
        }

        private void OnBandChecked(object s, EventArgs e)
        {
            var rb = (RadioButton)s;
            // CheckedChanged also fires for the radio button losing its check; only the newly
            // checked one acts. suppressBandEvent lets code set the buttons without rendering or
            // saving.
            if (rb.Checked && !suppressBandEvent) { band = (int)rb.Tag; ColorBands(); Render(); SaveIni(); }
        }

        private void OnProjectionClick(object sender, EventArgs e)
        {
            SwitchProjection();
        }

        private void OnPathChecked(object s, EventArgs e)
        {
            var rb = (RadioButton)s;
            if (rb.Checked && !suppressBandEvent) { longPath = (bool)rb.Tag; ColorBands(); Render(); SaveIni(); }
        }

        private void OnResetZoomClick(object sender, EventArgs e)
        {
            ResetZoom();
        }

        private void OnLayerWaitChanged(object sender, EventArgs e)
        {
            UpdateLayerWait();
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            ReadQth();
            BeginWait(true);
            MaybeRun(false);
            FetchLive(true);
            FetchWspr();
        }

        private void OnSettingsClick(object sender, EventArgs e)
        {
            ShowSettings();
        }

        private void OnNetLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowNet();
        }

        private void OnNetLabelUpdate(object sender, EventArgs e)
        {
            UpdateNetLbl();
        }

        private bool IsBusy()
        {
            return Busy;
        }

        private void OnCanvasResizeSpinner(object sender, EventArgs e)
        {
            spinner.Location = new Point(canvas.ClientSize.Width - spinner.Width - 6, 6);
        }

        private void OnWwBlinkTick(object sender, EventArgs e)
        {
            // Blinking ends 15.4 s after the notice was shown; after Stop no further ticks arrive.
            if ((DateTime.UtcNow - wwShownAt).TotalMilliseconds > 15400) wwBlink.Stop();
            if (WwVisible) canvas.Invalidate();
        }

        private void OnResizeTimerTick(object sender, EventArgs e)
        {
            resizeTimer.Stop();
            Render();
            canvas.Invalidate();
        }

        private void OnCanvasResize(object sender, EventArgs e)
        {
            // Any resize drops back to the full, unzoomed view; the zoom button is disabled
            // because there is nothing to reset.
            zoomZ = 1; zoomTx = zoomTy = 0; canvas.CurView = null;
            if (zoomBtn != null) zoomBtn.Enabled = false;
            /* Debounce: re-render once resizing pauses */
            resizeTimer.Stop(); resizeTimer.Start();
        }

        private void OnDataTimerTick(object sender, EventArgs e)
        {
            StartFetch();
        }

        private void OnSaveIniEvent(object sender, EventArgs e)
        {
            SaveIni();
        }

        private void OnRunTick(object sender, EventArgs e)
        {
            MaybeRun(false);
        }

        private void OnFirstShownSetup(object sender, EventArgs e)
        {
            if (HasQth || Headless) return; /* first start without config -> open settings */
            setupRun = true;
            ShowSettings();
            setupRun = false;
            // BeginInvoke defers Close until this Shown handler has returned. If setup still
            // leaves no QTH, the form closes.
            if (!HasQth) BeginInvoke(new MethodInvoker(Close));
        }

        private void OnShownStart(object sender, EventArgs e)
        {
            if (!HasQth) return;
            EnsureLand();
            LoadPropCache();
            DataChanged();
            MaybeRun(false);
            minuteTimer.Start();
            hourTimer.Start();
            StartLive();
        }

        private void OnFormClosedExit(object sender, FormClosedEventArgs e)
        {
            // Closing the map form ends the application unless test-keep.on exists in the data
            // directory.
            if (!File.Exists(Path.Combine(dataDir, "test-keep.on")))
                Application.Exit();
        }

        private void OnRigTimerTick(object sender, EventArgs e)
        {
            PollRig();
        }

        private void OnShownRig(object sender, EventArgs e)
        {
            if (!HasQth) return;
            PollRig();
            rigTimer.Start();
        }

        private void OnFormClosedRig(object sender, FormClosedEventArgs e)
        {
            rigTimer.Stop();
        }

        private void OnCanvasMouseUp(object sender, MouseEventArgs e)
        {
            if (dragging) { dragging = false; canvas.Cursor = Cursors.Default; }
        }

        private void OnCanvasDoubleClick(object s2, MouseEventArgs e2)
        {
            if (e2.Button == MouseButtons.Left) { ResetZoom(); }
        }

        private void OnCanvasFocus(object sender, EventArgs e)
        {
            // Focus moves only when this form already holds focus, so other windows are never
            // robbed of it.
            if (ContainsFocus) canvas.Focus(); /* keep keyboard input on the map */
        }

        private void OnZoomTimerTick(object sender, EventArgs e)
        {
            zoomTimer.Stop(); canvas.Interacting = false; Render(); canvas.Invalidate();
        }

        private void OnWatchdogTick(object sender, EventArgs e)
        {
            try { Watchdog(); } catch (Exception ex) { RLog("Watchdog-Fehler: " + ex.Message); }
        }

        private void OnProjTimerTick(object sender, EventArgs e)
        {
            // Stop happens only once projWait has cleared, but Invalidate runs on every tick,
            // including the last.
            if (!projWait) projTimer.Stop(); canvas.Invalidate();
        }

        private void OnEsTimerTick(object sender, EventArgs e)
        {
            EsComputeAsync();
        }

        private void OnShownFetch(object sender, EventArgs e)
        {
            if (!HasQth) return;
            LoadStoredMuf();
            StartFetch();
            dataTimer.Start();
            esTimer.Start();
            // A one-shot timer that disposes itself after its first tick; after that, esTimer
            // drives the regular checks.
            System.Windows.Forms.Timer first = new System.Windows.Forms.Timer { Interval = 20000 };
            first.Tick += (s2, e2) => { first.Stop(); first.Dispose(); EsComputeAsync(); };
            first.Start(); /* first ES check soon after start */
        }

        private void OnFormClosedImages(object sender, FormClosedEventArgs e)
        {
            esTimer.Stop(); zoomTimer.Stop(); projTimer.Stop(); layWaitTimer.Stop(); blinkTimer.Stop(); netTimer.Stop();
            for (int i = 0; i < 2; i++)
            {
                if (aurBmp[i] != null) { aurBmp[i].Dispose(); aurBmp[i] = null; }
                if (esBmp[i] != null) { esBmp[i].Dispose(); esBmp[i] = null; }
                aurPx[i] = esPx[i] = null;
            }
            canvas.ImgPix = canvas.AurPix = canvas.EsPix = null;
            canvas.AurImg = canvas.EsImg = null;
            canvas.ReleaseComposite();
            esGrid = null;
        }

        private void OnWwTimerTick(object sender, EventArgs e)
        {
            PollWw();
        }

        private void OnShownWw(object sender, EventArgs e)
        {
            PollWw();
            wwTimer.Start();
        }

        private void OnFormClosedWw(object sender, FormClosedEventArgs e)
        {
            wwTimer.Stop();
        }

        private void OnWaitTick(object sender, EventArgs e)
        {
            CheckWait();
            InvalidateWait();
        }

        private void OnQuietTimerTick(object sender, EventArgs e)
        {
            if (quiet) { DataChanged(); return; }
            quietTimer.Stop();
        }

        private void OnCanvasMouseLeave(object sender, EventArgs e)
        {
            mapTip.Hide(canvas);
            tipKey = "";
        }

        private void OnFuseTimerTick(object sender, EventArgs e)
        {
            DataChanged();
        }

        private void OnFormClosedCleanup(object sender, FormClosedEventArgs e)
        {
            wdTimer.Stop();
            SaveCache();
            // Antenna data is saved only if it was loaded, under the same lock that guards it.
            lock (antV) if (antLoaded) AntSave();
            // The abort flag is set before the queue is cleared and the feeds are stopped.
            CalcAbort = true; /* Abort the analysis thread */
            lock (renderQueue) renderQueue.Clear();
            quietTimer.Stop(); fuseTimer.Stop();
            if (ft8 != null) ft8.Stop(); ft8 = null;
            if (rbn != null) rbn.Stop(); rbn = null;
            if (skim != null) skim.Stop(); skim = null;
            // The second clear drops jobs queued while the feeds were being stopped.
            lock (renderQueue) renderQueue.Clear();
            for (int i = 0; i < 22; i++) { fused[i] = null; ctxCache[i] = null; }
            live.Wspr = null; live.Activity = null; live.Aurora = null; live.Drap = null;
            mapTip.Dispose();
            canvas.Image = null;
            foreach (var b in bandBmp) if (b != null) b.Dispose();
            SaveIni();
            minuteTimer.Stop(); dataTimer.Stop(); hourTimer.Stop(); liveTimer.Stop(); spotTimer.Stop();
        }

        /* Job filters: priority jobs and the rest */
        private static bool IsPrioJob(PJob j) { return j.Prio; }
        /// <summary>
        /// Complementary filters: every job matches exactly one of the two.
        /// </summary>
        private static bool IsNonPrioJob(PJob j) { return !j.Prio; }
    }
}
