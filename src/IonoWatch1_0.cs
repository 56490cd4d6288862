using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace UtcPropClock
{
    public class ClockForm : Form
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint f);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterWindowMessage(string s);

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr h, int m, IntPtr w, IntPtr l);

        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);

        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WS_EX_NOACTIVATE = 0x08000000;
        const int WM_NCHITTEST = 0x0084;
        const int GRIP = 8;

        void TrimMemory()
        {
            try
            {
                // CompactOnce only applies to the next blocking full collection. Collecting twice
                // around the finalizers frees objects those finalizers released. The −1/−1
                // working-set call then trims the process's working set.
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                    System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle,
                    (IntPtr)(-1), (IntPtr)(-1));
            }
            catch { }
        }

        readonly System.Windows.Forms.Timer saveDebounce = new System.Windows.Forms.Timer();
        readonly string iniPath;
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer preWatch = new System.Windows.Forms.Timer();
        MapForm pre;
        DateTime lastPre = DateTime.MinValue;
        DateTime clockStart;
        System.Threading.Timer solarTimer;
        Font fTime, fDate, fSmall, fTiny;
        readonly Color cBack = SystemColors.Control;
        readonly Color cTime  = Color.FromArgb(0xF0, 0x78, 0x00);
        readonly Color cDate  = Color.FromArgb(0x00, 0x50, 0xC8);
        readonly Color cSolar = Color.FromArgb(0x00, 0x7A, 0x20);
        readonly Color cInfo  = Color.FromArgb(0x20, 0x20, 0x20);
        MapForm map;
        bool closeHover, gearHover;
        bool fmt12 = false;
        bool showSec = false;
        string dateFmt = L.DefDateFmt;
        string wdLang = "auto";
        string iniLang = null;
        string sTime = "", sDate = "";
        public static ClockForm Instance;
        public static bool DisclaimerOk = false;

        void PreloadStart(object sender, EventArgs e)
        {
            // Never preload while a preload is running or while the map window is open.
            if (pre != null || (map != null && !map.IsDisposed)) return;
            if (MapForm.TestMode &&
                !File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data", "test-preload.on")))
                return;
            DateTime now = DateTime.UtcNow;
            // The first preload runs once PreloadDelaySec have passed since startup. After that it
            // runs when the UTC hour changes, or after PreloadRefreshMin minutes when that is
            // above 0.
            bool due = lastPre == DateTime.MinValue
                ? (now - clockStart).TotalSeconds >= MapForm.PreloadDelaySec
                : now.Hour != lastPre.Hour
                    || (MapForm.PreloadRefreshMin > 0
                        && (now - lastPre).TotalMinutes >= MapForm.PreloadRefreshMin);
            if (!due) return;
            // Stamped before the preload starts, so a preload that fails is not retried on every
            // 15 s tick, only when the next due condition holds.
            lastPre = now;
            pre = new MapForm(true);
            MapForm mine = pre;
            mine.StartPreload(delegate
            {
                // Only clear `pre` if it is still this preload. OpenMap nulls it before
                // cancelling, so a late callback cannot wipe out a newer preload.
                if (pre == mine) pre = null;
                BeginInvoke((MethodInvoker)TrimMemory);
            });
        }
        string sfi = "--", ssn = "--", kidx = "--", aidx = "--", kp = "--", hamUpd = "--", kpTime = "--", lastOk = "--";
        int fetching;   // 1 while FetchSolar runs (timer or menu thread)
        static readonly Color pGood = Color.FromArgb(0x1E, 0x9E, 0x3A);
        static readonly Color pFair = Color.FromArgb(0xE0, 0xA0, 0x00);
        static readonly Color pPoor = Color.FromArgb(0xC6, 0x28, 0x28);
        static readonly Color cSep = Color.FromArgb(0xC8, 0xC8, 0xC8);
        static readonly Color cLabel = Color.FromArgb(0x30, 0x30, 0x30);
        Font fGlyph;
        static readonly Color cGood = Color.FromArgb(0x00, 0x7A, 0x20);
        static readonly Color cFair = Color.FromArgb(0xA0, 0x60, 0x00);
        static readonly Color cPoor = Color.FromArgb(0xB0, 0x00, 0x00);
        static readonly string[] bandKeys = { "80m-40m", "30m-20m", "17m-15m", "12m-10m" };
        static readonly string[] bandShort = { "80-40", "30-20", "17-15", "12-10" };
        readonly ToolTip tip = new ToolTip();
        int bandTop = -1, bandH, tipCell = -1;
        string xray = "--", bz = "--";
        Dictionary<string, string> cond = new Dictionary<string, string>();
        bool dragging;
        Point dragStart, formStart;
        ToolStripMenuItem miTop;
        readonly System.Windows.Forms.Timer dxWatch = new System.Windows.Forms.Timer();
        bool dxSeen;
        float scale = 1f;
        static readonly string[] DxApps = {
            "CI-V Commander", "Commander", "WinWarbler",
            "DXKeeper", "SpotCollector", "DXView", "PropView", "Pathfinder"
        };
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so both
        /// instances agree on this message.
        /// </summary>
        static readonly int WM_OPENMAP = RegisterWindowMessage("UTCPROPCLOCK_OPENMAP");
        bool appsSeen;
        DateTime appsGone = DateTime.MinValue;

        int IconS { get { return (int)(18f * scale); } }
        int IconGap { get { return (int)(5f * scale); } }
        Rectangle IconRect(int k)
        {
            int s = IconS;
            // Icons are placed from the right, k = 0 rightmost. At scale 1 with width 609: close
            // at x 581, gear at 558, globe at 535 (18 px icons, 5 px gap, 10 px margin).
            int left = ClientSize.Width - (int)(10f * scale) - s - k * (s + IconGap);
            return new Rectangle(left, (int)(9f * scale), s, s);
        }
        Rectangle CloseRect() { return IconRect(0); }
        Rectangle GearRect() { return IconRect(1); }
        Rectangle GlobeRect() { return IconRect(2); }
        /// <summary>
        /// Width of the icon strip: 10 + 3·18 + 2·5 + 4 = 78 px at scale 1. BuildFonts takes it off
        /// both sides so the centred time line clears the icons.
        /// </summary>
        int StripW { get { return (int)(10f * scale) + 3 * IconS + 2 * IconGap + (int)(4f * scale); } }

        public void SetLang(string c)
        {
            iniLang = c;
            SaveIni();
            L.Relabel(this);
            BuildFonts();
            UpdateTimeText();
            Invalidate();
        }

        public void OpenMap(int bandIdx)
        {
            // `pre` is cleared before CancelPreload, so the preload's completion callback sees
            // `pre != mine` and leaves any later state alone.
            if (pre != null) { MapForm keep = pre; pre = null; keep.CancelPreload(); }
            if (map == null || map.IsDisposed)
            {
                map = new MapForm();
                map.FormClosed += (s, ev) =>
                {
                    map = null;
                    BeginInvoke((MethodInvoker)TrimMemory);
                    // A second trim runs 15 s after the map closes, once late finalizers and
                    // caches have gone.
                    System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer { Interval = 15000 };
                    tm.Tick += (ss, ee) => { tm.Stop(); tm.Dispose(); TrimMemory(); };
                    tm.Start();
                };
            }
            if (bandIdx >= 0) map.SelectBand(bandIdx);
            if (!map.Visible) map.Show();
            if (map.WindowState == FormWindowState.Minimized) map.WindowState = FormWindowState.Normal;
            // Switching TopMost on and off lifts the map above other windows without leaving it
            // always on top.
            map.TopMost = true;
            map.TopMost = false;
            map.Activate();
        }

        protected override void WndProc(ref Message m)
        {
            // RegisterWindowMessage returns 0 on failure. Without the != 0 check, message 0
            // (WM_NULL) would then open the map.
            if (m.Msg == WM_OPENMAP && WM_OPENMAP != 0)
            {
                OpenMap((int)m.WParam);
                return;
            }
            if (m.Msg == WM_NCHITTEST)
            {
                // lParam packs screen X and Y as signed 16-bit values. The casts to short keep
                // negative coordinates on monitors left of or above the primary one.
                long v = m.LParam.ToInt64();
                System.Drawing.Point p = PointToClient(new System.Drawing.Point(
                    (short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF)));
                if (CloseRect().Contains(p) || GearRect().Contains(p) || GlobeRect().Contains(p))
                {
                    m.Result = (IntPtr)1;          /* HTCLIENT: buttons stay clickable */
                    return;
                }
                // The grip band is GRIP pixels at 96 dpi: 8 px at scale 1, 12 px at scale 1.5.
                int g = (int)(GRIP * scale);
                bool left = p.X < g, right = p.X >= ClientSize.Width - g;
                bool top = p.Y < g, bot = p.Y >= ClientSize.Height - g;
                int ht = 0;
                // Win32 hit-test codes: 13/14/16/17 are the corners, 10/11 left/right, 12/15
                // top/bottom. Corners are tested first so they win over edges. These give the
                // borderless form its resize frame.
                if (top && left) ht = 13; else if (top && right) ht = 14;
                else if (bot && left) ht = 16; else if (bot && right) ht = 17;
                else if (left) ht = 10; else if (right) ht = 11;
                else if (top) ht = 12; else if (bot) ht = 15;
                if (ht != 0) { m.Result = (IntPtr)ht; return; }
            }
            base.WndProc(ref m);
        }

        public ClockForm()
        {
            saveDebounce.Interval = 700;
            // Stop first so the debounced save runs once per burst and does not repeat every 700
            // ms.
            saveDebounce.Tick += (o, e) => { saveDebounce.Stop(); SaveIni(); };
            iniPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "UtcClock.ini");
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = cBack;
            DoubleBuffered = true;
            Text = "IonoWatch 1.0";
            Instance = this;
            // Scale is the DPI relative to 96: 96 dpi gives 1.0, 144 dpi gives 1.5. All pixel
            // sizes in this class are multiplied by it.
            using (Graphics dg = CreateGraphics())
            {
                scale = dg.DpiX / 96f;
            }

            bool topmost = false;
            int lx = 802, ly = 0, lw = 609, lh = 130;
            try
            {
                if (File.Exists(iniPath))
                {
                    foreach (string ln in File.ReadAllLines(iniPath))
                    {
                        // A value containing '=' splits into more than two parts, and the line is
                        // ignored.
                        string[] kv = ln.Split('=');
                        if (kv.Length != 2) continue;
                        // TryParse sets the out value to 0 when parsing fails; the range checks
                        // after the loop decide whether 0 is kept.
                        if (kv[0].Trim() == "X") int.TryParse(kv[1], out lx);
                        if (kv[0].Trim() == "Y") int.TryParse(kv[1], out ly);
                        if (kv[0].Trim() == "TopMost") topmost = kv[1].Trim() != "0";
                        if (kv[0].Trim() == "W") int.TryParse(kv[1], out lw);
                        if (kv[0].Trim() == "H") int.TryParse(kv[1], out lh);
                        if (kv[0].Trim() == "TimeFormat") fmt12 = kv[1].Trim() == "12";
                        if (kv[0].Trim() == "Seconds") showSec = kv[1].Trim() == "1";
                        if (kv[0].Trim() == "DateFormat")
                        {
                            string df = kv[1].Trim();
                            if (df == "dmy" || df == "dsl" || df == "ymd" || df == "mdy") dateFmt = df;
                        }
                        if (kv[0].Trim() == "Language") iniLang = kv[1].Trim();
                        if (kv[0].Trim() == "Weekday")
                        {
                            string wv = kv[1].Trim();
                            // "de" and "en" are read as "auto". Any other value is taken only if
                            // it is "off" or a code in L.Codes; otherwise the default stays.
                            if (wv == "de" || wv == "en" || wv == "auto") wdLang = "auto"; else if (wv == "off" || Array.IndexOf(L.Codes, wv) >= 0) wdLang = wv;
                        }
                    }
                }
            }
            catch { }
            Rectangle vs = SystemInformation.VirtualScreen;
            // The stored top-left corner must leave at least 40 × 20 px on the virtual screen.
            // Otherwise the window goes back to the default position.
            if (lx < vs.Left || lx > vs.Right - 40 || ly < vs.Top || ly > vs.Bottom - 20)
            { lx = 802; ly = 0; }
            if (lw < 150 || lw > 4000) lw = 609;   /* Mindestbreite: Uhr + Raster ohne Umbruch */
            // Heights outside 60..2000 fall back to 130.
            if (lh < 60 || lh > 2000) lh = 130;
            Size = new Size(lw, lh);
            BuildFonts();
            Location = new Point(lx, ly);
            TopMost = topmost;
            MinimumSize = new Size(200, 60);

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(L.T("An freie Fläche anpassen"), null, (s, e) => { FitToGap(); });
            menu.Items.Add(L.T("Solardaten aktualisieren / Refresh solar data"), null, (s, e) => FetchSolarAsync());
            miTop = new ToolStripMenuItem(L.T("Immer im Vordergrund / Always on top"), null, (s, e) =>
            {
                TopMost = !TopMost;
                miTop.Checked = TopMost;
                SaveIni();
            });
            miTop.Checked = topmost;
            menu.Items.Add(miTop);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("Beenden / Exit"), null, (s, e) => Close());
            ContextMenuStrip = menu;

            MouseDown += (s, e) =>
            {
                try
                {
                    if (!TopMost)
                        SetWindowPos(Handle, (IntPtr)0, 0, 0, 0, 0, 0x0013);
                    BringToFront();
                }
                catch { }
                if (e.Button == MouseButtons.Left && CloseRect().Contains(e.Location))
                { SaveIni(); Close(); return; }
                if (e.Button == MouseButtons.Left && GearRect().Contains(e.Location))
                { ShowClockSettings(); return; }
                if (e.Button == MouseButtons.Left && GlobeRect().Contains(e.Location))
        	{ OpenMap(-1); return; }
                if (e.Button == MouseButtons.Left)
                {
                    dragging = true;
                    dragStart = Cursor.Position;
                    formStart = Location;
                }
            };
            MouseMove += (s, e) =>
            {
                if (dragging)
                {
                    Point now = Cursor.Position;
                    Location = new Point(formStart.X + (now.X - dragStart.X),
                                         formStart.Y + (now.Y - dragStart.Y));
                }
            };
            MouseUp += (s, e) =>
            {
                if (dragging) { dragging = false; SaveIni(); }
            };
            tip.ShowAlways = true;
            tip.InitialDelay = 300;
            tip.AutoPopDelay = 8000;
            MouseMove += (s, e) =>
            {
                if (dragging) return;
                int cell = -1;
                bool ch = CloseRect().Contains(e.Location), gh = GearRect().Contains(e.Location);
                if (ch != closeHover || gh != gearHover)
                {
                    closeHover = ch; gearHover = gh;
                    Invalidate(Rectangle.Union(CloseRect(), GearRect()));
                }
                // Tooltip ids 97–99 belong to the icons and 0–3 to band cells, with -1 for none.
                // The tooltip text is set only when the id changes, which avoids resetting the
                // popup on every mouse move.
                if (ch) { if (tipCell != 97) { tipCell = 97; tip.SetToolTip(this, L.T("Schließen")); } Cursor = Cursors.Hand; return; }
                if (gh) { if (tipCell != 98) { tipCell = 98; tip.SetToolTip(this, L.T("Einstellungen")); } Cursor = Cursors.Hand; return; }
                if (GlobeRect().Contains(e.Location)) { if (tipCell != 99) { tipCell = 99; tip.SetToolTip(this, L.T("Ausbreitungskarte öffnen")); } Cursor = Cursors.Hand; return; }
                Cursor = Cursors.Default;
                // bandTop stays -1 until DrawBandRow has run once, so band tooltips work only
                // after the first paint.
                if (bandTop >= 0 && e.Y >= bandTop && e.Y < bandTop + bandH)
                    cell = Math.Min(3, Math.Max(0, e.X * 4 / Math.Max(1, ClientSize.Width)));
                if (cell == tipCell) return;
                tipCell = cell;
                if (cell < 0) { tip.SetToolTip(this, null); return; }
                string de, dn;
                cond.TryGetValue(bandKeys[cell] + "|day", out de);
                cond.TryGetValue(bandKeys[cell] + "|night", out dn);
                tip.SetToolTip(this, bandShort[cell] + L.T("m  Tag: ") + CondText(de) + L.T(", Nacht: ") + CondText(dn));
            };
            MouseLeave += (s, e) =>
            {
                tipCell = -1; tip.SetToolTip(this, null);
                if (closeHover || gearHover) { closeHover = gearHover = false; Invalidate(); }
            };
            tick.Tick += OnTick;
            UpdateTimeText();
            ScheduleTick();
            tick.Start();
            dxSeen = DxLauncherRunning();
            dxWatch.Interval = 2500;
            dxWatch.Tick += (s, e) =>
            {
                bool now = DxLauncherRunning();
                // The clock closes only after the launcher has been seen and then disappears. If
                // it was never running, the clock stays open.
                if (now) dxSeen = true; else if (dxSeen) { Close(); return; }
                // In test mode the app check is skipped; a flag file in data reopens the map and
                // is deleted so it fires once.
                if (MapForm.TestMode)
                {
                    string flag = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data", "test-reopen.on");
                    if (File.Exists(flag)) { try { File.Delete(flag); } catch { } OpenMap(-1); }
                    return;
                }
                // Once any DX app has been seen, the clock closes only after none has been found
                // for at least 5 s. The first empty tick stamps the time, and a later tick (about
                // two ticks at 2.5 s) closes the form.
                bool seenNow = DxAppsRunning();
                if (seenNow) { appsSeen = true; appsGone = DateTime.MinValue; }
                else if (appsSeen)
                {
                    if (appsGone == DateTime.MinValue) appsGone = DateTime.UtcNow;
                    else if ((DateTime.UtcNow - appsGone).TotalSeconds >= 5) Close();
                }
            };
            dxWatch.Start();
            MapForm.ReadPreloadIni();
            clockStart = DateTime.UtcNow;
            preWatch.Interval = 15000;
            preWatch.Tick += PreloadStart;
            preWatch.Start();
            // First fetch after 1 s, then hourly, on a pool thread; results reach the UI through
            // BeginInvoke in FetchSolar.
            solarTimer = new System.Threading.Timer(delegate { FetchSolar(); }, null, 1000, 3600000);
        }

        static float FitPx(string s, string family, FontStyle st, float px, float maxW, float minPx)
        {
            // At most three passes. Each shrinks in proportion to the overflow plus 0.2 px.
            // Example: px 20 measuring 250 wide against maxW 200 becomes 20·200/250 − 0.2 = 15.8.
            // The result is never below minPx, even if it still overflows.
            for (int k = 0; k < 3; k++)
            {
                using (Font f = new Font(family, px, st, GraphicsUnit.Pixel))
                {
                    int w = TextRenderer.MeasureText(s, f, Size.Empty, TextFormatFlags.NoPadding).Width;
                    if (w <= maxW) break;
                    px = px * maxW / w - 0.2f;
                }
            }
            return Math.Max(minPx, px);
        }

        void BuildFonts()
        {
            float h = ClientSize.Height, w = ClientSize.Width;
            // Pixels per point: at scale 1, 96/72 ≈ 1.333, so 10·pm ≈ 13.3 px = 10 pt.
            float pm = scale * 96f / 72f;
            float maxW = w - 10f * scale;
            // sDate is still empty on the first call from the constructor, so the current date
            // text is measured instead.
            float dpx = FitPx(sDate.Length > 0 ? sDate : DateText(DateTime.UtcNow), L.DateFont,
                FontStyle.Bold, Math.Max(10 * pm, h * 0.12f), maxW, 9 * pm);
            float spx = FitPx(SolarPlain(), "Consolas", FontStyle.Bold,
                Math.Max(10 * pm, h * 0.14f), maxW, 9 * pm);
            float tnyPx = Math.Max(9 * pm, Math.Min(h * 0.12f, maxW / 4 / 11.5f));
            // Time height is what remains after the three smaller rows, each taken at 1.2× line
            // height, and 16 px of margin at scale 1.
            float tpx = (h - 16f * scale - 1.2f * (spx + dpx + tnyPx)) / 1.2f;
            float avail = Math.Max(60f, maxW - 2 * StripW);
            int nch = TimeSample.Length;
            // 0.25·dpx matches UtcGap. 1.68·dpx and 0.56 per character are width estimates for the
            // UTC label and the time digits. The measured loop below corrects them.
            tpx = Math.Max(12f, Math.Min(tpx, (avail - 1.68f * dpx - 0.25f * dpx) / (nch * 0.56f)));
            // The four fonts are always created together, so checking fTime alone is enough to
            // dispose them all.
            if (fTime != null) { fTime.Dispose(); fDate.Dispose(); fSmall.Dispose(); fTiny.Dispose(); }
            fTime = new Font("Consolas", tpx, FontStyle.Bold, GraphicsUnit.Pixel);
            // The estimate is checked by measuring the widest sample. The size shrinks 4 % per
            // step, at most 20 steps, and never below 12 px.
            using (Font chk = new Font(L.DateFont, dpx, FontStyle.Bold, GraphicsUnit.Pixel))
                for (int k = 0; k < 20 && tpx > 12 && TimeLineWidth(fTime, chk, TimeSample) > avail; k++)
                {
                    tpx *= 0.96f;
                    fTime.Dispose();
                    fTime = new Font("Consolas", tpx, FontStyle.Bold, GraphicsUnit.Pixel);
                }
            fDate = new Font(L.DateFont, dpx, FontStyle.Bold, GraphicsUnit.Pixel);
            fSmall = new Font("Consolas", spx, FontStyle.Bold, GraphicsUnit.Pixel);
            fTiny = new Font("Segoe UI Semibold", tnyPx, FontStyle.Regular, GraphicsUnit.Pixel);
            if (fGlyph != null) fGlyph.Dispose();
            fGlyph = new Font("Segoe UI Symbol", tnyPx, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        static string CondText(string v)
        {
            switch ((v ?? "").Trim().ToLowerInvariant())
            {
                case "good": return L.T("gut");
                case "fair": return L.T("mittel");
                case "poor": return L.T("schlecht");
                default: return "--";
            }
        }

        static Color CondColor(string v)
        {
            switch ((v ?? "").Trim().ToLowerInvariant())
            {
                case "good": return cGood;
                case "fair": return cFair;
                case "poor": return cPoor;
                default: return cLabel;
            }
        }

        List<KeyValuePair<string, Color>> SolarSegs()
        {
            List<KeyValuePair<string, Color>> r = new List<KeyValuePair<string, Color>>();
            r.Add(new KeyValuePair<string, Color>("SFI=" + sfi + "  SSN=" + ssn + "  K=" + kidx + "  A=" + aidx + "  Kp=" + kp + "  ", cSolar));
            string x = (xray ?? "--").Trim();
            // X-ray classes M and X are drawn in the poor colour.
            bool xBad = x.StartsWith("M") || x.StartsWith("X");
            r.Add(new KeyValuePair<string, Color>("X=" + x, xBad ? cPoor : cSolar));
            double bzv; string bzTxt = (bz ?? "--").Trim();
            // Bz at or below −5 is drawn in the poor colour; a non-numeric Bz stays normal.
            bool bzBad = double.TryParse(bzTxt, NumberStyles.Float, CultureInfo.InvariantCulture, out bzv) && bzv <= -5;
            r.Add(new KeyValuePair<string, Color>("  Bz=" + bzTxt, bzBad ? cPoor : cSolar));
            return r;
        }

        List<KeyValuePair<string, Color>> BandSegs()
        {
            List<KeyValuePair<string, Color>> r = new List<KeyValuePair<string, Color>>();
            Dictionary<string, string> c = cond;
            for (int i = 0; i < bandKeys.Length; i++)
            {
                string de, dn;
                c.TryGetValue(bandKeys[i] + "|day", out de);
                c.TryGetValue(bandKeys[i] + "|night", out dn);
                if (i > 0) r.Add(new KeyValuePair<string, Color>(" | ", cLabel));
                r.Add(new KeyValuePair<string, Color>(bandShort[i] + " T:", cLabel));
                r.Add(new KeyValuePair<string, Color>(CondText(de), CondColor(de)));
                r.Add(new KeyValuePair<string, Color>(" N:", cLabel));
                r.Add(new KeyValuePair<string, Color>(CondText(dn), CondColor(dn)));
            }
            return r;
        }

        static string Join(List<KeyValuePair<string, Color>> segs)
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, Color> p in segs) b.Append(p.Key);
            return b.ToString();
        }

        string SolarPlain() { return Join(SolarSegs()); }
        string BandPlain() { return Join(BandSegs()); }

        static void DrawSegs(Graphics g, List<KeyValuePair<string, Color>> segs, Font f, int y, int w)
        {
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding;
            int total = TextRenderer.MeasureText(g, Join(segs), f, Size.Empty, flags).Width;
            // Clamped at 0, so text wider than the form starts at the left edge and is cut off on
            // the right.
            int x = Math.Max(0, (w - total) / 2);
            string before = "";
            foreach (KeyValuePair<string, Color> p in segs)
            {
                /* Exakte Breite des Texts vor dem Segment verwenden. */
                int xi = x + (before.Length > 0
                    ? TextRenderer.MeasureText(g, before, f, Size.Empty, flags).Width : 0);
                TextRenderer.DrawText(g, p.Key, f, new Point(xi, y), p.Value, flags);
                before += p.Key;
            }
        }

    	static bool DxAppsRunning()
    	{
        	try
        	{
            	System.Diagnostics.Process[] all = System.Diagnostics.Process.GetProcesses();
            	bool found = false;
            	foreach (System.Diagnostics.Process q in all)
            	{
                	try {
                	if (!found)
                    	foreach (string n in DxApps)
                        	if (string.Equals(q.ProcessName, n, StringComparison.OrdinalIgnoreCase))
                            	{ found = true; break; }
                	} catch (InvalidOperationException) { }	/* Prozess inzwischen beendet: kein DX-Programm */
                	q.Dispose();
            	}
            	return found;
        	}
        	catch { return true; }						/* im Fehlerfall NICHT schließen */
    	}
        static bool DxLauncherRunning()
        {
            try
            {
                System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcessesByName("DXLabLauncher");
                bool found = ps.Length > 0;
                foreach (System.Diagnostics.Process q in ps) q.Dispose();
                return found;
            }
            catch { return true; }   /* im Fehlerfall NICHT schließen */
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // OnResize already fires when Size is set in the constructor, before BuildFonts has
            // created the fonts. The null check skips that first call.
            if (fTime != null) { BuildFonts(); Invalidate(); }
            // Restarting the timer on every resize step folds a drag-resize into a single ini
            // write, 700 ms after the last step.
            if (IsHandleCreated) { saveDebounce.Stop(); saveDebounce.Start(); }
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            SaveIni();
        }

        delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumProc p, IntPtr l);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr h);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr h, out RECT r);

        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr h, int a, out RECT r, int s);

        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr h, int a, out int v, int s);

        struct RECT
        {
            public int L, T, R, B;
        }

        static RECT Frame(IntPtr h)
        {
            RECT r;
            // Attribute 9 is DWMWA_EXTENDED_FRAME_BOUNDS, a 16-byte RECT without the invisible
            // resize border. GetWindowRect is the fallback when DWM returns a failure HRESULT.
            if (DwmGetWindowAttribute(h, 9, out r, 16) != 0)
                GetWindowRect(h, out r);
            return r;
        }

        void FitToGap()
        {
            IntPtr me = Handle, sv = IntPtr.Zero;
            List<RECT> wins = new List<RECT>();
            EnumWindows((h, l) =>
            {
                if (h == me || !IsWindowVisible(h) || IsIconic(h))
                    return true;
                int cloaked;
                // Attribute 14 is DWMWA_CLOAKED. Cloaked windows are visible to the API but not on
                // screen, so they are skipped.
                if (DwmGetWindowAttribute(h, 14, out cloaked, 4) == 0 && cloaked != 0)
                    return true;
                StringBuilder sb = new StringBuilder(256);
                GetWindowText(h, sb, 256);
                string t = sb.ToString();
                if (t.Length == 0 || t == "Program Manager")
                    return true;
                RECT r = Frame(h);
                if (r.R - r.L < 20 || r.B - r.T < 20)
                    return true;
                // Only the first matching title is used as the anchor. Its frame limits the gap
                // and is left out of the obstacle list.
                if (sv == IntPtr.Zero && t.StartsWith("SpectraVue"))
                {
                    sv = h;
                    return true;
                }
                wins.Add(r);
                return true;
            }, IntPtr.Zero);
            if (sv == IntPtr.Zero)
            {
                MessageBox.Show(L.T("SpectraVue-Fenster nicht gefunden."), "IonoWatch");
                return;
            }
            RECT s = Frame(sv);
            Rectangle scr = Screen.FromHandle(sv).Bounds;
            // The gap runs from the top of SpectraVue's monitor down to 2 px above that window.
            int top = scr.Top, bot = s.T - 2;
            int left = scr.Left, right = scr.Right;
            // Windows overlapping that vertical band narrow the gap from the sides. Those ending
            // left of SpectraVue's left edge (+10 px slack) push the left border in; those
            // starting right of its right edge (−10 px) pull the right border in.
            foreach (RECT w in wins)
            {
                if (w.B <= top || w.T >= bot)      /* nicht im vertikalen Band */
                    continue;
                if (w.R <= s.L + 10 && w.R > left) left = w.R;
                if (w.L >= s.R - 10 && w.L < right) right = w.L;
            }
            // Never smaller than MinimumSize, even if the gap is.
            int wdt = Math.Max(MinimumSize.Width, right - left);
            int hgt = Math.Max(MinimumSize.Height, bot - top);
            Bounds = new Rectangle(left, top, wdt, hgt);
            BuildFonts();
            Invalidate();
            SaveIni();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The tool-window style keeps the clock out of Alt+Tab. NOACTIVATE stops clicks
                // from taking focus away from other programs.
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        void SaveIni()
        {
            // Test mode never writes the ini, so test runs leave the user's settings alone.
            if (MapForm.TestMode) return;
            try
            {
                // The whole file is rewritten, so every key must be written here, including
                // DisclaimerAccepted. Keys left out would be lost. Unset entries become empty
                // lines, which the reader skips because they split into fewer than two parts.
                File.WriteAllLines(iniPath, new string[] {
                    "X=" + Left,
                    "Y=" + Top,
                    "TopMost=" + (TopMost ? "1" : "0"),
                    "W=" + Width,
                    "H=" + Height,
                    "TimeFormat=" + (fmt12 ? "12" : "24"),
                    "Seconds=" + (showSec ? "1" : "0"),
                    "DateFormat=" + dateFmt,
                    "Weekday=" + wdLang,
                    iniLang != null ? "Language=" + iniLang : "",
                    DisclaimerOk ? "DisclaimerAccepted=1" : ""
                });
            }
            catch { }
        }

        void ScheduleTick()
        {
            DateTime u = DateTime.UtcNow;
            if (showSec)
            {
                // The timer is aimed just past the next second or minute boundary. Seconds at .400
                // → 600 + 15 = 615 ms. Minutes at 12.300 s → 60000 − 12300 + 50 = 47750 ms,
                // clamped to 200..60050.
                int wait = 1000 - u.Millisecond;
                tick.Interval = Math.Max(50, wait + 15);
                return;
            }
            int waitMs = (60000 - (u.Second * 1000 + u.Millisecond)) + 50;
            tick.Interval = Math.Max(200, Math.Min(60050, waitMs));
        }

        void OnTick(object sender, EventArgs e)
        {
            UpdateTimeText();
            ScheduleTick();
        }

        void UpdateTimeText()
        {
            DateTime u = DateTime.UtcNow;
            string t = u.ToString(TimePattern, CultureInfo.InvariantCulture);
            string d = DateText(u);
            // Only a changed string triggers a repaint, so a tick firing early costs nothing.
            if (t != sTime || d != sDate)
            {
                sTime = t;
                sDate = d;
                Invalidate();
            }
        }

        const string UtcLabel = "UTC";

        static int UtcGap(Font fd) { return Math.Max(2, (int)(fd.Size * 0.25f)); }

        static int TimeLineWidth(Font ft, Font fd, string sample)
        {
            TextFormatFlags fl = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            return TextRenderer.MeasureText(sample, ft, Size.Empty, fl).Width + UtcGap(fd)
                + TextRenderer.MeasureText(UtcLabel, fd, Size.Empty, fl).Width;
        }

        static float Ascent(Font f)
        {
            return f.Size * f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetEmHeight(f.Style);
        }

        string TimePattern
        {
            get
            {
                if (!fmt12) return showSec ? "HH:mm:ss" : "HH:mm";
                return showSec ? "h:mm:ss tt" : "h:mm tt";
            }
        }

        string TimeSample
        {
            get
            {
                // '8' is used as the widest digit so the layout does not jump as the time changes.
                if (!fmt12) return showSec ? "88:88:88" : "88:88";
                return showSec ? "88:88:88 PM" : "88:88 PM";
            }
        }

        string DateText(DateTime u)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            string d;
            if (dateFmt == "ymd") d = u.ToString("yyyy-MM-dd", ic);
            else if (dateFmt == "mdy") d = u.ToString("MM'/'dd'/'yyyy", ic);
            else if (dateFmt == "dsl") d = u.ToString("dd'/'MM'/'yyyy", ic);
            else d = u.ToString("dd.MM.yyyy", ic);
            string cc = wdLang == "auto" ? L.Lang : wdLang;
            // Japanese gets a single space before the weekday; all other languages get two.
            if (wdLang != "off") d += (cc == "ja" ? " " : "  ") + L.Weekday(u, cc);
            return d;
        }

        void ShowClockSettings()
        {
            using (Form f = BuildClockSettings(fmt12, showSec, dateFmt, wdLang))
            {
                if (f.ShowDialog() != DialogResult.OK) return;
                // The dialog's Tag holds { bool 12-hour, bool seconds, date key, weekday key } in
                // this order, as set by the OK handler.
                object[] rv = (object[])f.Tag;
                fmt12 = (bool)rv[0];
                showSec = (bool)rv[1];
                dateFmt = (string)rv[2];
                wdLang = (string)rv[3];
                SaveIni();
                UpdateTimeText();
                BuildFonts();
                Invalidate();
                // Rescheduling is required because the tick interval depends on showSec.
                ScheduleTick();
            }
        }

        public static Form BuildClockSettings(bool f12, bool sec, string df, string wd)
        {
            Form f = new Form();
            f.Text = L.T("Uhr – Einstellungen");
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Font = new Font(L.UiFont, 9f);
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.AutoSize = true;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Padding = new Padding(10);
            f.TopMost = true;
            TableLayoutPanel tb = new TableLayoutPanel();
            tb.ColumnCount = 2; tb.AutoSize = true; tb.Dock = DockStyle.Fill;
            Func<string, Label> lbl = delegate(string s)
            {
                return new Label { Text = s, AutoSize = true, Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 7, 10, 3) };
            };
            Func<string[], int, ComboBox> cb = delegate(string[] items, int sel)
            {
                ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 220, Anchor = AnchorStyles.Left };
                c.Items.AddRange(items); c.SelectedIndex = sel; return c;
            };
            ComboBox cTime = cb(new string[] { L.T("24 Stunden (14:05)"), L.T("12 Stunden (2:05 PM)") }, f12 ? 1 : 0);
            CheckBox cSec = new CheckBox { Text = L.T("Sekunden anzeigen"), AutoSize = true, Checked = sec,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 3) };
            // Order must match the date combo items, because the selected index is used directly
            // as an index into this array. Unknown keys select index 0.
            string[] dfk = { "dmy", "dsl", "ymd", "mdy" };
            ComboBox cDate = cb(new string[] { L.T("TT.MM.JJJJ (10.10.2026)"),
                L.T("TT/MM/JJJJ (10/10/2026)"), L.T("JJJJ-MM-TT (2026-10-10)"),
                L.T("MM/TT/JJJJ (10/10/2026)") }, Math.Max(0, Array.IndexOf(dfk, df)));
            // Besides "auto" and "off", only the weekday language stored now is offered. An
            // unknown key selects index 0 ("auto").
            List<string> wdl = new List<string>();
            wdl.Add("auto");
            if (wd != "off" && wd != "auto" && !wdl.Contains(wd)) wdl.Add(wd);
            wdl.Add("off");
            string[] wdk = wdl.ToArray();
            // A fixed reference day keeps the sample weekday names in the list stable.
            DateTime refd = new DateTime(2026, 10, 10);
            List<string> wdText = new List<string>();
            foreach (string k in wdk)
                wdText.Add(k == "off" ? L.T("aus") :
                    (k == "auto" ? L.T("wie Sprache") + " (" + L.Weekday(refd, L.Lang).Trim('(', ')') + ")" :
                    L.NativeName(k) + " (" + L.Weekday(refd, k).Trim('(', ')') + ")"));
            ComboBox cWd = cb(wdText.ToArray(), Math.Max(0, Array.IndexOf(wdk, wd)));
            tb.Controls.Add(lbl(L.T("Uhrzeitformat")), 0, 0); tb.Controls.Add(cTime, 1, 0);
            tb.Controls.Add(new Label { AutoSize = true }, 0, 1); tb.Controls.Add(cSec, 1, 1);
            tb.Controls.Add(lbl(L.T("Datumsformat")), 0, 2); tb.Controls.Add(cDate, 1, 2);
            tb.Controls.Add(lbl(L.T("Wochentag")), 0, 3); tb.Controls.Add(cWd, 1, 3);
            FlowLayoutPanel row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
            Button ok = new Button { Text = L.T("OK"), Width = 80, Height = 26 };
            Button cancel = new Button { Text = L.T("Abbrechen"), Width = 90, Height = 26,
                DialogResult = DialogResult.Cancel };
            row.Controls.Add(cancel); row.Controls.Add(ok);
            tb.Controls.Add(row, 0, 4); tb.SetColumnSpan(row, 2);
            f.Controls.Add(tb); f.AcceptButton = ok; f.CancelButton = cancel;
            ok.Click += delegate
            {
                f.Tag = new object[] { cTime.SelectedIndex == 1, cSec.Checked,
                    dfk[cDate.SelectedIndex], wdk[cWd.SelectedIndex] };
                f.DialogResult = DialogResult.OK; f.Close();
            };
            return f;
        }

        void FetchSolarAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate { FetchSolar(); });
        }

        void FetchSolar()
        {
            // The hourly timer runs this on a pool thread and the menu queues it on another. The
            // exchange lets only one run at a time; a second caller returns at once instead of
            // waiting, and the finally block below resets the flag.
            if (Interlocked.Exchange(ref fetching, 1) == 1) return;
            bool any = false;
            try
            {
                // This sets TLS 1.2 for the whole process, not just this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "IonoWatch/1.0");
                    try
                    {
                        string xml = wc.DownloadString("https://www.hamqsl.com/solarxml.php");
                        string v;
                        if ((v = XmlTag(xml, "solarflux")) != null) sfi = v;
                        if ((v = XmlTag(xml, "sunspots")) != null) ssn = v;
                        if ((v = XmlTag(xml, "kindex")) != null) kidx = v;
                        if ((v = XmlTag(xml, "aindex")) != null) aidx = v;
                        if ((v = XmlTag(xml, "updated")) != null) hamUpd = v;
                        if ((v = XmlTag(xml, "xray")) != null) xray = v;
                        if ((v = XmlTag(xml, "magneticfield")) != null) bz = v;
                        int ci = xml.IndexOf("<calculatedconditions>");
                        int ce = xml.IndexOf("</calculatedconditions>");
                        if (ci >= 0 && ce > ci)
                        {
                            var map = new Dictionary<string, string>();
                            foreach (Match m in Regex.Matches(xml.Substring(ci, ce - ci),
                                "<band\\s+name=\"([^\"]+)\"\\s+time=\"(day|night)\"\\s*>\\s*([^<]*?)\\s*</band>"))
                                map[m.Groups[1].Value + "|" + m.Groups[2].Value] = m.Groups[3].Value;
                            // The dictionary is built aside and then swapped in as a whole
                            // reference, never changed in place. The UI thread copies `cond` into
                            // a local before reading it, so it always sees either the old set or
                            // the new one. An empty parse keeps the old set.
                            if (map.Count > 0) cond = map;
                        }
                        // Marked as success once the download works, even if no tag matched; tags
                        // that are missing keep their old values.
                        any = true;
                    }
                    catch { }
                    try
                    {
                        string js = wc.DownloadString("https://services.swpc.noaa.gov/products/noaa-planetary-k-index.json");
                        MatchCollection mc = Regex.Matches(js,
                            "\"time_tag\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"Kp\"\\s*:\\s*([0-9.]+)");
                        // Fallback for the array-of-arrays JSON layout, with the timestamp first
                        // and Kp second, possibly quoted.
                        if (mc.Count == 0)
                            mc = Regex.Matches(js, "\\[\\s*\"(\\d{4}-\\d\\d-\\d\\d[ T][0-9:.]+)\"\\s*,\\s*\"?([0-9.]+)\"?");
                        if (mc.Count > 0)
                        {
                            // The last match is taken as the current value.
                            Match last = mc[mc.Count - 1];
                            double kpnow;
                            if (double.TryParse(last.Groups[2].Value, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out kpnow))
                                kp = kpnow.ToString("0.00", CultureInfo.InvariantCulture);
                            string ts = last.Groups[1].Value;
                            // The hour sits at index 11 in "yyyy-MM-dd HH:…". Timestamps shorter
                            // than 16 chars are shown as they are.
                            kpTime = ts.Length >= 16 ? ts.Substring(11, 2) + "Z" : ts;
                            any = true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            finally { fetching = 0; }
            // Only a run where at least one source succeeded updates the "last ok" time.
            if (any) lastOk = DateTime.UtcNow.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z";
            try
            {
                // FetchSolar runs off the UI thread. The font rebuild is marshalled because the
                // solar line length may have changed. The catch covers the handle going away
                // during close.
                if (IsHandleCreated)
                    BeginInvoke((MethodInvoker)delegate
                    {
                        BuildFonts();
                        Invalidate();
                    });
            } catch { }
        }

        static string XmlTag(string xml, string tag)
        {
            // Null for a missing or empty tag, so callers keep the previous value.
            Match m = Regex.Match(xml, "<" + tag + ">\\s*([^<]*?)\\s*</" + tag + ">");
            return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = ClientSize.Width;
            TextFormatFlags center = TextFormatFlags.HorizontalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            List<KeyValuePair<string, Color>> solarSegs = SolarSegs();
            List<KeyValuePair<string, Color>> bandSegs = BandSegs();
            Size st = TextRenderer.MeasureText(g, sTime, fTime, Size.Empty, TextFormatFlags.NoPadding);
            Size sd = TextRenderer.MeasureText(g, sDate, fDate, Size.Empty, TextFormatFlags.NoPadding);
            Size ss = TextRenderer.MeasureText(g, Join(solarSegs), fSmall, Size.Empty, TextFormatFlags.NoPadding);
            Size sc = TextRenderer.MeasureText(g, "80-40m", fTiny, Size.Empty, TextFormatFlags.NoPadding);
            sc.Height = Math.Max(sc.Height, TextRenderer.MeasureText(g, "☀", fGlyph, Size.Empty, TextFormatFlags.NoPadding).Height);   /* Glyph kann höher sein als der Beschriftungs-Font */
            // Spare height is split into five equal gaps: above, between the four rows, and below.
            int pad = Math.Max(0, (ClientSize.Height - st.Height - sd.Height - ss.Height - sc.Height) / 5);
            int y = pad;
            TextFormatFlags xf = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            Size su = TextRenderer.MeasureText(g, UtcLabel, fDate, Size.Empty, xf);
            int ug = UtcGap(fDate), lineW = st.Width + ug + su.Width;
            int x0 = Math.Max(0, (w - lineW) / 2);
            TextRenderer.DrawText(g, sTime, fTime, new Point(x0, y), cTime, xf);
            // The UTC label is aligned to the time's baseline: the time's ascent gives the
            // baseline, and the date font's ascent is subtracted from it.
            int dateTop = y + (int)Math.Round(Ascent(fTime));
            int utcTop = dateTop - (int)Math.Round(Ascent(fDate));
            TextRenderer.DrawText(g, UtcLabel, fDate, new Point(x0 + st.Width + ug, utcTop), cDate, xf);
            y += st.Height + pad;
            TextRenderer.DrawText(g, sDate, fDate, new Rectangle(0, y, w, sd.Height), cDate, center);
            y += sd.Height + pad;
            DrawSegs(g, solarSegs, fSmall, y, w);
            y += ss.Height + pad;
            DrawBandRow(g, y, w, sc.Height);
            DrawGlobe(g);
            DrawIcons(g);
            using (Pen bp = new Pen(SystemColors.ControlDark))
                g.DrawRectangle(bp, 0, 0, w - 1, ClientSize.Height - 1);
        }

        static Color PillColor(string v)
        {
            switch ((v ?? "").Trim().ToLowerInvariant())
            {
                case "good": return pGood;
                case "fair": return pFair;
                case "poor": return pPoor;
                default: return Color.Empty;   /* leerer Status: nur Außenrand */
            }
        }

        static void Pill(Graphics g, RectangleF r, Color c)
        {
            // Two 180° arcs with radius height/2, joined by CloseFigure, make the capsule.
            float rd = r.Height / 2f;
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddArc(r.X, r.Y, rd * 2, rd * 2, 90, 180);
                gp.AddArc(r.Right - rd * 2, r.Y, rd * 2, rd * 2, 270, 180);
                gp.CloseFigure();
                if (c.IsEmpty)
                {
                    using (Pen p = new Pen(Color.FromArgb(0x80, 0x80, 0x80), 1.2f))
                        g.DrawPath(p, gp);
                    return;
                }
                using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, gp);
            }
        }

        void DrawBandRow(Graphics g, int y, int w, int h)
        {
            // Stored for the tooltip hit test in MouseMove.
            bandTop = y; bandH = h;
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            float cw = w / 4f;
            float csz = fTiny.Size;
            float pw = csz * 1.35f, ph = csz * 0.62f;
            int sw = TextRenderer.MeasureText(g, "☀", fGlyph, Size.Empty, fl).Width;
            int mw = TextRenderer.MeasureText(g, "☾", fGlyph, Size.Empty, fl).Width;
            float glyphGap = csz * 0.28f, gap = csz * 0.65f;
            Dictionary<string, string> cond = this.cond;
            for (int i = 0; i < 4; i++)
            {
                string de, dn;
                cond.TryGetValue(bandKeys[i] + "|day", out de);
                cond.TryGetValue(bandKeys[i] + "|night", out dn);
                string tag = bandShort[i] + "m";
                int tw = TextRenderer.MeasureText(g, tag, fTiny, Size.Empty, fl).Width;
                float groupW = tw + gap + sw + glyphGap + pw + gap + mw + glyphGap + pw;
                // The group is centred in its quarter with at least 2 px on the left. A group
                // wider than the cell spills into the next one.
                float x = i * cw + Math.Max(2, (cw - groupW) / 2);
                float mid = y + h / 2f;
                TextRenderer.DrawText(g, tag, fTiny, new Point((int)x, y), cLabel, fl);
                x += tw + gap;
                TextRenderer.DrawText(g, "☀", fGlyph, new Point((int)x, y), cLabel, fl);
                x += sw + glyphGap;
                Pill(g, new RectangleF(x, mid - ph / 2f, pw, ph), PillColor(de));
                x += pw + gap;
                TextRenderer.DrawText(g, "☾", fGlyph, new Point((int)x, y), cLabel, fl);
                x += mw + glyphGap;
                Pill(g, new RectangleF(x, mid - ph / 2f, pw, ph), PillColor(dn));
                if (i > 0)
                    using (Pen sep = new Pen(cSep, 1))
                        g.DrawLine(sep, (int)(i * cw), y + 1, (int)(i * cw), y + h - 1);
            }
            g.SmoothingMode = prev;
        }

        void DrawIcons(Graphics g)
        {
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle c = CloseRect();
            if (closeHover)
                using (SolidBrush b = new SolidBrush(Color.FromArgb(0xC4, 0x2B, 0x1C)))
                    g.FillRectangle(b, c);
            float m = c.Width * 0.30f;
            using (Pen pe = new Pen(closeHover ? Color.White : Color.FromArgb(0x70, 0x70, 0x70),
                Math.Max(1.4f, 1.5f * scale)))
            {
                g.DrawLine(pe, c.X + m, c.Y + m, c.Right - m, c.Bottom - m);
                g.DrawLine(pe, c.Right - m, c.Y + m, c.X + m, c.Bottom - m);
            }
            Rectangle r = GearRect();
            Color col = gearHover ? Color.FromArgb(0x00, 0x50, 0xC8) : Color.FromArgb(0x70, 0x70, 0x70);
            float gx = r.X + r.Width / 2f, gy = r.Y + r.Height / 2f;
            float ro = r.Width * 0.46f, ri = r.Width * 0.33f;
            List<PointF> gp = new List<PointF>();
            for (int i = 0; i < 32; i++)
            {
                double ang = i * Math.PI / 16 + Math.PI / 32;
                // i/2 alternates every two points between outer and inner radius, giving 8 teeth.
                // The π/32 offset turns them half a step.
                float rr = (i / 2) % 2 == 0 ? ro : ri;
                gp.Add(new PointF(gx + (float)(rr * Math.Cos(ang)), gy + (float)(rr * Math.Sin(ang))));
            }
            using (SolidBrush b = new SolidBrush(col)) g.FillPolygon(b, gp.ToArray());
            float rh = r.Width * 0.14f;
            // The hub is cut out by painting BackColor over it, so it must match the form
            // background.
            using (SolidBrush b = new SolidBrush(BackColor))
                g.FillEllipse(b, gx - rh, gy - rh, 2 * rh, 2 * rh);
            g.SmoothingMode = prev;
        }

        void DrawGlobe(Graphics g)
        {
            Rectangle r = GlobeRect();
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(0xE4, 0xEE, 0xFA)))
                g.FillEllipse(b, r);
            using (Pen p = new Pen(Color.FromArgb(0x00, 0x50, 0xC8), Math.Max(1.2f, 1.3f * scale)))
            {
                g.DrawEllipse(p, r);
                g.DrawEllipse(p, r.X + r.Width * 0.30f, r.Y, r.Width * 0.40f, r.Height);
                g.DrawLine(p, r.X, r.Y + r.Height / 2f, r.Right, r.Y + r.Height / 2f);
                g.DrawLine(p, r.X + r.Width / 2f, r.Y, r.X + r.Width / 2f, r.Bottom);
                g.DrawLine(p, r.X + r.Width * 0.12f, r.Y + r.Height * 0.27f,
                              r.Right - r.Width * 0.12f, r.Y + r.Height * 0.27f);
                g.DrawLine(p, r.X + r.Width * 0.12f, r.Y + r.Height * 0.73f,
                              r.Right - r.Width * 0.12f, r.Y + r.Height * 0.73f);
            }
            g.SmoothingMode = prev;
        }

        static string ShortHam(string s)
        {
            // "hhmm GMT" becomes "hhmmZ"; otherwise the input is returned, or "--" for null.
            Match m = Regex.Match(s ?? "", @"(\d{4})\s*GMT");
            return m.Success ? m.Groups[1].Value + "Z" : (s ?? "--");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The map is closed first so it goes down with the clock.
            try { if (map != null && !map.IsDisposed) map.Close(); } catch { }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            SaveIni();
            tick.Stop();
            dxWatch.Stop();
            // The threading timer is separate from the form; it is disposed so no hourly fetch
            // fires on a closed form.
            if (solarTimer != null) solarTimer.Dispose();
            base.OnFormClosed(e);
        }

        static string iniP() { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "UtcClock.ini"); }

        [STAThread]
        static void Main(string[] args)
        {
            string argLang = null;
            // "/lang:" is 6 characters; the rest is the language code, lower-cased.
            foreach (string s in args) if (s.ToLowerInvariant().StartsWith("/lang:")) argLang = s.Substring(6).ToLowerInvariant();
            L.Init(Path.GetDirectoryName(Application.ExecutablePath), argLang);
            if (Array.Exists(args, delegate(string s) { return s.ToLowerInvariant() == "/nodx"; }))
                MapForm.NoDx = true;
            int sa = Array.FindIndex(args, delegate (string s) { return s.ToLowerInvariant() == "/clocksettingsshot"; });
            // Each screenshot switch needs the next argument as the PNG path; without it the
            // switch is ignored.
            if (sa >= 0 && sa + 1 < args.Length)
            {
                Application.EnableVisualStyles();
                Form f = BuildClockSettings(false, false, L.DefDateFmt, "auto");
                f.TopMost = false;
                f.StartPosition = FormStartPosition.Manual;
                // Off-screen and nearly transparent so nothing shows while it is captured. The 800
                // ms delay lets the form lay out before drawing.
                f.Location = new Point(-3000, -3000);
                f.Opacity = 0.01;
                string png = args[sa + 1];
                f.Shown += delegate
                {
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 800 };
                    t.Tick += delegate
                    {
                        t.Stop();
                        using (Bitmap b = new Bitmap(f.Width, f.Height))
                        {
                            f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height));
                            b.Save(png);
                        }
                        f.Close();
                    };
                    t.Start();
                };
                Application.Run(f);
                return;
            }
            int si = Array.FindIndex(args, delegate (string s) { return s.ToLowerInvariant() == "/settingsshot"; });
            if (si >= 0 && si + 1 < args.Length)
            {
                Application.EnableVisualStyles();
                Form f = MapForm.BuildSettings(MapForm.DxCall(), MapForm.DxGrid(), true, "", true, "", 100, 3, out _, out _);
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-3000, -3000);
                f.Opacity = 0.01;
                string png = args[si + 1];
                f.Shown += delegate
{
    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 800 };
    t.Tick += delegate
    {
        t.Stop();
        using (System.Drawing.Bitmap bmp =
            new System.Drawing.Bitmap(f.Width, f.Height))
        {
            f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
            bmp.Save(png);
        }
        f.Close();
    };
    t.Start();
};
                Application.Run(f);
                return;
            }
            int shi = Array.FindIndex(args, delegate (string s) { return s.ToLowerInvariant() == "/shot"; });   /* interner Test-Modus: Fenster zeichnen und als PNG speichern */
            if (shi >= 0 && shi + 1 < args.Length)
            {
                MapForm.TestMode = true;
                string png = args[shi + 1];
                int sw = 0, sh = 0;
                // Width and height are optional but must both be given. A width of 0 or less keeps
                // the default client size.
                if (shi + 3 < args.Length)
                {
                    int.TryParse(args[shi + 2], out sw);
                    int.TryParse(args[shi + 3], out sh);
                }
                Application.EnableVisualStyles();
                ClockForm f = new ClockForm();
                f.Opacity = 0;
                foreach (string a in args)
                {
                    string al = a.ToLowerInvariant();
                    if (al == "/fmt12") f.fmt12 = true;
                    if (al == "/sec") f.showSec = true;
                    if (al == "/ymd") f.dateFmt = "ymd";
                    if (al == "/mdy") f.dateFmt = "mdy";
                    if (al == "/wden") f.wdLang = "en";
                    if (al == "/wdoff") f.wdLang = "off";
                }
                f.UpdateTimeText();
                f.BuildFonts();
                f.Shown += delegate
                {
                    f.Location = new Point(-4000, -4000);
                    if (sw > 0) f.ClientSize = new Size(sw, sh);
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 4000 };
                    t.Tick += delegate
                    {
                        t.Stop();
                        using (Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                        {
                            f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(png);
                        }
                        Application.Exit();
                    };
                    t.Start();
                };
                Application.Run(f);
                return;
            }
            bool mapArg = false;
            int bandArg = -1;
            string[] bl = { "160", "80", "60", "40", "30", "20", "17", "15", "12", "10", "6" };
            foreach (string a in args)
            {
                string al = a.ToLowerInvariant();
                if (al == "/map" || al == "-map") mapArg = true;
                else if (al.StartsWith("/band:") || al.StartsWith("-band:"))
                {
                    // "/band:" and "-band:" are both 6 characters. "20m" → "20" → index 5. An
                    // unknown band gives −1, which opens the map with no band selected.
                    bandArg = Array.IndexOf(bl, al.Substring(6).TrimEnd('m'));
                    mapArg = true;
                }
            }
            bool test = Array.Exists(args, delegate(string s) { return s.ToLowerInvariant() == "/test"; });
            if (test) MapForm.TestMode = true;
            bool created;
            // Test runs use their own mutex name, so a test instance can run next to the normal
            // one. The using keeps the mutex held for the whole Application.Run.
            using (Mutex mutex = new Mutex(true, test ? "UtcPropClock_Test" : "UtcPropClock_SingleInstance", out created))
            {
                if (!created)
                {
                    // A second instance never shows a window. With a map argument it finds the
                    // first one by title, which must match the Text set in the constructor. It
                    // then posts the band index in wParam.
                    if (mapArg)
                    {
                        IntPtr target = IntPtr.Zero;
                        EnumWindows(delegate (IntPtr h, IntPtr l)
                        {
                            StringBuilder sb = new StringBuilder(64);
                            GetWindowText(h, sb, 64);
                            if (sb.ToString() == "IonoWatch 1.0" ||
                                sb.ToString() == "UTC Clock") { target = h; return false; }
                            return true;
                        }, IntPtr.Zero);
                        if (target != IntPtr.Zero)
                            PostMessage(target, WM_OPENMAP, (IntPtr)bandArg, IntPtr.Zero);
                    }
                    return;
                }
                DisclaimerOk = true;
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => MapForm.ErrLog("UI", e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                    MapForm.ErrLog("Thread", e.ExceptionObject as Exception);
                // This must run before any window is created, or DpiX would report 96 on scaled
                // displays.
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (!test && !Disclaimer.Accepted(iniP()))
                {
                    if (!Disclaimer.Show(null, true)) return;
                    Disclaimer.Store(iniP());
                }
                ClockForm clock = new ClockForm();
                if (test)
                {
                    clock.Opacity = 0;
                    clock.Shown += delegate { clock.Location = new Point(-4000, -4000); };
                }
                if (mapArg)
                    clock.Shown += delegate { clock.OpenMap(bandArg); };
                Application.Run(clock);
            }
        }
    }
}
