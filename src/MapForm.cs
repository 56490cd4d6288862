using System;
using System.IO;
using System.IO.Ports;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace UtcPropClock
{
public partial class MapForm : Form
{
    public MapForm(bool headless)
    {
        // NaN and empty strings mark values not yet known. Later code tests for these rather than
        // for zero.
        qLat = double.NaN; qLon = double.NaN; qGrid = ""; qSource = "";
        band = 5; azimuthal = true; nightAlpha = 58;
        wwBand = -1; wwShownAt = DateTime.MinValue;
        wwBlink = new Timer { Interval = 100 };
        wwCall = ""; wwGrid = ""; wwHidden = "";
        wwLat = double.NaN; wwLon = double.NaN; wwKHz = double.NaN;
        wwTimer = new Timer { Interval = 3000 };
        savedBounds = Rectangle.Empty;
        dataTime = DateTime.MinValue;
        dataNote = L.T("KC2G-Daten werden geladen ...");
        rel = new float[11][,]; relLp = new float[11][,]; snrG = new float[22][,];
        snrOff = new double[11]; snrN = new double[11]; snrSeen = new HashSet<string>();
        pathButtons = new List<RadioButton>();
        propHour = -1; propMonth = -1; propTime = DateTime.MinValue;
        propSsn = double.NaN; propSsnSrc = ""; propSnr6 = true;
        engineNote = ""; engineRuns = ""; engineMs = -1;
        hourTimer = new Timer();
        live = new LiveData();
        bandBmp = new Bitmap[44]; bandKey = new string[44]; bandTime = new DateTime[44]; bandView = new double[44][];
        renderLock = new object(); renderQueue = new Queue<int>();
        liveTimer = new Timer(); spotTimer = new Timer();
        canvas = new MapCanvas(); spinner = new BusySpinner(); status = new Label();
        bandButtons = new List<RadioButton>();
        minuteTimer = new Timer(); dataTimer = new Timer(); resizeTimer = new Timer(); rigTimer = new Timer();
        rigBand = -1; rigRx = double.NaN; rigTx = double.NaN; rigSplit = -1;
        propAcc = 3; firstMs = -1;
        ownPower = 100; ownVAngle = 130; ownAnt = "";
        callFromDx = true; locFromDx = true; userCall = ""; userLoc = "";
        antV = new double[11, 8]; antN = new double[11, 8]; antSeen = new HashSet<string>(); antSaved = DateTime.UtcNow;
        rbnW = new double[] { 0.7, 0.7, 0.7, 0.7, 0.7, 0.7, 0.7, 0.7, 0.7, 0.7, 0.7 };
        hitRbn = new double[11][];
        stRbnOff = new double[22]; stRbnNote = new string[22]; stRbnSta = new int[22]; stRbnPairs = new int[22];
        fuseTimer = new Timer();
        fused = new float[22][,]; fusedVer = new int[22]; ctxCache = new FCtx[22];
        stFt8Pairs = new int[22]; stWsprPairs = new int[22];
        stCellsFt8 = new int[22]; stCellsWspr = new int[22]; stCellsSolar = new int[22]; stCellsAbs = new int[22];
        stCorr = new string[22]; farHold = new string[22]; stOffset = new string[22]; stOffsetVal = new double[22];
        // The last of the eleven weights is zero, unlike the other entries.
        gWeight = new double[] { 0.25, 0.25, 0.25, 0.25, 0.25, 0.25, 0.25, 0.25, 0.25, 0.25, 0 };
        sWeight = new double[] { 0.3, 0.3, 0.3, 0.3, 0.3, 0.3, 0.3, 0.3, 0.3, 0.3, 0 };
        hitRate = new double[11][]; hitN = new int[11]; hitNeg = new int[11]; holdMs = new long[11];
        gObsBins = new int[22]; gMeanB = new double[22]; holdModeS = new string[11]; holdConf = new string[11];
        regW = new Dictionary<string, double[]>(); regCur = "";
        mapTip = new ToolTip { UseAnimation = false, UseFading = false, ShowAlways = true };
        tipKey = "";
        zoomZ = 1;
        quietTimer = new Timer { Interval = 3000 };
        engT0 = DateTime.MinValue; lastPct = -1;
        blinkTimer = new Timer();
        renderingIdx = -1; waitRect = Rectangle.Empty; lastStep = "";
        netTimer = new Timer();
        openedAt = DateTime.UtcNow;
        fromCache = new bool[22]; fusedAt = new DateTime[22];
        zsw = Stopwatch.StartNew(); zShowC = -1; openSw = Stopwatch.StartNew();
        workerSlot = -1; lastProgRows = -1; lastRenderErr = "";
        wdTimer = new Timer();
        rcH = 1; vecKey = ""; segKey = "";
        vecRings = new List<PointF[]>(); vecSpokes = new List<PointF[]>(); vecGrid = new List<PointF[]>();
        vecCoast = new List<PointF[]>(); vecTerm = new List<PointF[]>();
        vecAur10 = new List<PointF[]>(); vecAur50 = new List<PointF[]>(); vecEs = new List<PointF[]>();
        ringLab = new List<KeyValuePair<PointF, string>>();
        segAur10 = new List<double[]>(); segAur50 = new List<double[]>(); segEs = new List<double[]>();
        zoomTimer = new Timer(); projTimer = new Timer(); esTimer = new Timer();
        layWaitTimer = new Timer { Interval = 150 };
        aurPx = new int[2][]; esPx = new int[2][];
        aurBmp = new Bitmap[2]; esBmp = new Bitmap[2];
        aurKey = new string[2]; esKey = new string[2];
        aurView = new double[2][]; esView = new double[2][];
        layerQueue = new Queue<int>(); lyH = 1;
        esAppl = new float[22][,]; esApplVer = new int[22]; esApplSrc = new object[22];
        infoText = ""; lastInfoRtf = "";

        Headless = headless;
        CalcAbort = false;
        // The ini file and the data folder live beside the executable.
        dir = Path.GetDirectoryName(Application.ExecutablePath);
        iniPath = Path.Combine(dir, "UtcClockMap.ini");
        dataDir = Path.Combine(dir, "data");  // alle Datendateien
        // The field defaults above must be set before LoadIni, so the ini can override them.
        // savedBounds, band, longPath and the layer flags are read further down.
        LoadIni();
        ReadQth();
        if (TestMode && File.Exists(Path.Combine(dataDir, "test-ownold.on"))) OwnFix = false;
        Text = "IonoWatch 1.0 – " + (MyCall.Length > 0 ? MyCall + " " : "") + L.T("Ausbreitung");
        BackColor = SystemColors.Control;
        Font = new Font(L.UiFont, 9f);
        MinimumSize = new Size(520, 480);
        StartPosition = FormStartPosition.Manual; ShowInTaskbar = true;
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        Rectangle r = savedBounds;
        // Saved bounds are discarded when below MinimumSize or off the primary screen. The
        // fallback centres a window at most 940 px high. With a 1040 px working area it is 940
        // high with its top at 50.
        if (r.Width < 520 || r.Height < 480 || !wa.IntersectsWith(r))
        {
            int w = Math.Min(InfoW, wa.Width - 40), h = Math.Min(940, wa.Height - 20);
            r = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
        }
        Bounds = r;

        // Erste Zeile: Bänder
        FlowLayoutPanel fl = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36,
            Padding = new Padding(4, 4, 4, 0), WrapContents = true,
            BackColor = SystemColors.Control };
        // AutoSize lets the bar grow when the band buttons wrap onto a second line. MinimumSize
        // keeps one row height when empty.
        fl.AutoSize = true; fl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        fl.MinimumSize = new Size(0, 36);
        for (int i = 0; i < BandNames.Length; i++)
        {
            BandButton b = new BandButton { Appearance = Appearance.Button,
                Text = BandNames[i],
                Width = 52, Height = 26, TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat, Tag = i, Margin = new Padding(1, 0, 1, 0),
                Font = new Font(L.UiSemi, 8f),
                AutoEllipsis = false, UseMnemonic = false };
            b.FlatAppearance.BorderColor = Color.FromArgb(160, 160, 160);
            b.CheckedChanged += delegate(object s, EventArgs e) {
                RadioButton rb = (RadioButton)s;
                // Programmatic selection sets suppressBandEvent, so only a user click renders and
                // saves.
                if (rb.Checked && !suppressBandEvent) { band = (int)rb.Tag; ColorBands(); Render(); SaveIni(); }
            };
            bandButtons.Add(b); fl.Controls.Add(b);
        }
        // Projektions-Schaltfläche hinter den Bändern: schaltet zwischen
        // Azimutal- und Weltkarte um.
        projButton = new Button { Width = 74, Height = 26,
            Margin = new Padding(10, 0, 1, 0), FlatStyle = FlatStyle.System };
        projButton.Click += delegate { SwitchProjection(); };
        projButton.Text = azimuthal ? L.T("Weltkarte") : L.T("Azimutal");
        fl.Controls.Add(projButton);

        // Zweite Zeile: kurzer/langer Weg, Ebenen, Zoom, Netzwerk-Anzeige
        FlowLayoutPanel tl = new FlowLayoutPanel { Dock = DockStyle.Top,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Padding = new Padding(4, 2, 4, 2),
            BackColor = SystemColors.Control };
        foreach (string pn in new string[] { "SP", "LP" })
        {
            BandButton pb = new BandButton { Appearance = Appearance.Button, Text = pn,
                Width = 38, Height = 26, TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat, Tag = (pn == "LP"), Margin = new Padding(1, 0, 1, 0),
                Font = new Font(L.UiSemi, 8f), UseMnemonic = false };
            pb.FlatAppearance.BorderColor = Color.FromArgb(160, 160, 160);
            pb.CheckedChanged += delegate(object s, EventArgs e) {
                RadioButton rb = (RadioButton)s;
                if (rb.Checked && !suppressBandEvent) { longPath = (bool)rb.Tag; ColorBands(); Render(); SaveIni(); }
            };
            L.Tip(pb, pn == "SP" ? "Kurzer Weg (Short Path)" : "Langer Weg (Long Path)");
            pathButtons.Add(pb); tl.Controls.Add(pb);
        }
        CheckBox aurBox = new CheckBox { Text = L.T("Aurora"), AutoSize = true, Checked = showAurora,
            Margin = new Padding(12, 4, 1, 0), UseMnemonic = false };
        aurBox.CheckedChanged += delegate { canvas.ShowAur = aurBox.Checked; if (esGrid == null) Render(); SaveSettings(); };
        tl.Controls.Add(aurBox);
        CheckBox esBox = new CheckBox { Text = L.T("Sporadic-E"), AutoSize = true, Checked = showEs,
            Margin = new Padding(8, 4, 1, 0), UseMnemonic = false };
        L.Tip(esBox, "Sporadic-E-Wolken aus aktuellen Spots (15/12/10/6 m) schraffiert am Pfadmittelpunkt anzeigen");
        esBox.CheckedChanged += delegate { canvas.ShowEs = esBox.Checked; if (esGrid == null) Render(); SaveSettings(); };
        tl.Controls.Add(esBox);
        layWaitLbl = new Label { Text = L.T("Bitte warten …"), AutoSize = true,
            Margin = new Padding(8, 6, 2, 0),
            ForeColor = Color.FromArgb(64,64,64), Visible = false };
        layWaitBar = new ProgressBar { Width = 60, Height = 10,
            Margin = new Padding(2, 9, 2, 0), Style = ProgressBarStyle.Continuous, Visible = false };
        tl.Controls.Add(layWaitLbl); tl.Controls.Add(layWaitBar);
        zoomBtn = new Button { Text = "1:1", Width = 36, Height = 24,
            Margin = new Padding(14, 1, 1, 0), FlatStyle = FlatStyle.System,
            Enabled = false, TabStop = false };
        L.Tip(zoomBtn, "Zoom zurücksetzen (auch Doppelklick in die Karte)");
        zoomBtn.Click += delegate { ResetZoom(); };
        tl.Controls.Add(zoomBtn);
        layWaitTimer.Tick += delegate { UpdateLayerWait(); };

        Button refresh = new Button { Text = L.T("Aktualisieren"),
            Width = 84, Height = 26, Margin = new Padding(4, 0, 1, 0),
            FlatStyle = FlatStyle.System };
        // ReadQth comes first, so the rerun and the fetches use the current location.
        refresh.Click += delegate { ReadQth(); BeginWait(true); MaybeRun(false); FetchLive(true); FetchWspr(); };
        fl.Controls.Add(refresh);
        Button info = new Button { Text = L.T("ⓘ Info"), Width = 56, Height = 26,
            Margin = new Padding(4, 0, 1, 0), FlatStyle = FlatStyle.System };
        info.Click += delegate { ShowInfo(info); };
        fl.Controls.Add(info);
        Button gear = new Button { Text = "⚙", Width = 30, Height = 26,
            Margin = new Padding(4, 0, 1, 0), FlatStyle = FlatStyle.System,
            Font = new Font("Segoe UI Symbol", 10f) };
        L.Tip(gear, "Einstellungen");
        gear.Click += delegate { ShowSettings(); };
        fl.Controls.Add(gear);
        // Netzwerk-Anzeige: erscheint erst bei Ausfällen
        netLbl = new LinkLabel { AutoSize = true, Margin = new Padding(14, 6, 2, 0),
            Visible = false, LinkColor = Color.FromArgb(198, 40, 40),
            ActiveLinkColor = Color.FromArgb(144, 0, 0) };
        netLbl.LinkClicked += delegate { ShowNet(); };
        tl.Controls.Add(netLbl);
        netTimer.Interval = 10000;
        netTimer.Tick += delegate { UpdateNetLbl(); };
        netTimer.Start();

        status.Dock = DockStyle.Bottom; status.Height = 70;
        status.Padding = new Padding(6, 3, 6, 3);
        status.ForeColor = Color.FromArgb(32,32,32); status.BackColor = SystemColors.Control;
        canvas.Dock = DockStyle.Fill; status.Visible = false;
        // Docked controls are laid out in reverse z-order, so fl, added last, takes the top edge,
        // with tl below it. BringToFront on the canvas (below) makes the Fill control dock last,
        // so it gets only the remaining area.
        Controls.Add(canvas); Controls.Add(tl); Controls.Add(fl);
        // The spinner polls Busy through this delegate instead of being told of state changes.
        spinner.IsBusy = () => { return Busy; };
        canvas.Controls.Add(spinner);
        canvas.Resize += delegate { spinner.Location = new Point(canvas.ClientSize.Width - spinner.Width - 6, 6); };
        // Initial placement 6 px from the top-right corner, because the Resize handler only fires
        // on later size changes.
        spinner.Location = new Point(canvas.ClientSize.Width - spinner.Width - 6, 6);
        canvas.BringToFront();
        // The flag keeps the programmatic Checked change from running the handler, which would
        // render and rewrite the ini during construction.
        suppressBandEvent = true;
        pathButtons[longPath ? 1 : 0].Checked = true;
        suppressBandEvent = false;
        SelectBand(band);
        // Blinking stops 15.4 s after wwShownAt, about 154 ticks at 100 ms. The canvas is only
        // repainted while the marker is visible.
        wwBlink.Tick += delegate { if ((DateTime.UtcNow - wwShownAt).TotalMilliseconds > 15400.0) wwBlink.Stop(); if (WwVisible) canvas.Invalidate(); };
        resizeTimer.Interval = 250;
        resizeTimer.Tick += delegate { resizeTimer.Stop(); Render(); canvas.Invalidate(); };
        // A resize drops the zoom. Restarting the 250 ms timer on every Resize event means Render
        // runs once, 250 ms after the last one.
        canvas.Resize += delegate { zoomZ = 1; zoomTx = zoomTy = 0; canvas.CurView = null; if (zoomBtn != null) zoomBtn.Enabled = false; resizeTimer.Stop(); resizeTimer.Start(); };
        minuteTimer.Interval = 60000;
        int mt = 0;
        // mt is captured and counts minute ticks. ReadQth runs on ticks 0, 30, 60…, i.e. 1, 31, 61
        // minutes after the start.
        minuteTimer.Tick += delegate { if (mt++ % 30 == 0) ReadQth();
            canvas.Invalidate(); };
        dataTimer.Interval = 15 * 60000; dataTimer.Tick += delegate { StartFetch(); };
        ResizeEnd += delegate { SaveIni(); };
        hourTimer.Interval = 5 * 60000;
        hourTimer.Tick += delegate { MaybeRun(false); };
        // Close is posted rather than called, so it runs after Load returns. A first start left
        // without a QTH ends the program.
        Load += delegate { if (!HasQth && !Headless) { setupRun = true; ShowSettings(); setupRun = false;
            if (!HasQth) BeginInvoke((MethodInvoker)Close); } };   // Startdialog: ohne Eingabe kein Programm
        // Every Shown handler returns early without a QTH, so no timer, fetch or rig polling
        // starts on a window that is about to close.
        Shown += delegate { if (!HasQth) return; EnsureLand(); LoadPropCache(); DataChanged();
            MaybeRun(false); minuteTimer.Start(); hourTimer.Start(); StartLive(); };
        // In test mode a 50 ms UI-thread heartbeat stamps the time, and a background thread
        // measures how long since the last stamp. A gap over 100 ms counts as a stall. Every 30 s
        // the count, the worst gap and the beat total are logged and reset. n100 and mx are only
        // touched by the watchdog thread.
        if (TestMode && !Headless) {    // UI-Watchdog nur im Testmodus
            FormClosed += delegate { if (!File.Exists(Path.Combine(dataDir, "test-keep.on")))
                Application.Exit(); };
            Timer hb = new Timer { Interval = 50 };
            Stopwatch hsw = Stopwatch.StartNew();
            long last = 0, mx = 0, n100 = 0;
            DateTime t30 = DateTime.UtcNow;
            Thread uiThread = Thread.CurrentThread;
            long beat = 0;
            bool wdStop = false;
            Thread wd = new Thread(delegate() {
                while (!wdStop)
                {
                    Thread.Sleep(50);
                    long gap = hsw.ElapsedMilliseconds - Interlocked.Read(ref last);
                    if (gap > mx) mx = gap;
                    if (gap > 100) n100++;
                    if ((DateTime.UtcNow - t30).TotalSeconds >= 30)
                    {
                        t30 = DateTime.UtcNow;
                        RLog("UI-Watchdog: n100=" + n100 + " max=" + mx + " ms beat=" + Interlocked.Read(ref beat));
                        mx = 0; n100 = 0;
                    }
                }
            }) { IsBackground = true, Name = "ui watchdog" }; wd.Start();
            FormClosed += delegate { wdStop = true; };
            hb.Tick += delegate { Interlocked.Exchange(ref last, hsw.ElapsedMilliseconds); Interlocked.Increment(ref beat); };
            hb.Start();
            FormClosed += delegate { hb.Stop(); hb.Dispose(); };
        }
        rigTimer.Interval = 5000; rigTimer.Tick += delegate { PollRig(); };
        Shown += delegate { if (!HasQth) return; PollRig(); rigTimer.Start(); };
        FormClosed += delegate { rigTimer.Stop(); };
        canvas.ShowAur = showAurora; canvas.ShowEs = showEs;
        canvas.MouseWheel += CanvasWheel; canvas.MouseDown += CanvasDown;
        canvas.MouseUp += delegate { if (dragging) { dragging = false; canvas.Cursor = Cursors.Default; } };
        canvas.MouseDoubleClick += (s2, e2) => { if (e2.Button == MouseButtons.Left) ResetZoom(); };
        canvas.MouseEnter += delegate { if (ContainsFocus) canvas.Focus(); };
        // Wheel and drag interaction restarts this 50 ms timer. The full render runs only once
        // input pauses.
        zoomTimer.Interval = 50; zoomTimer.Tick += delegate { zoomTimer.Stop(); canvas.Interacting = false; Render(); canvas.Invalidate(); };
        canvas.ClipFn = ClipPath;
        wdTimer.Interval = 1000;
        wdTimer.Tick += delegate { try { Watchdog(); } catch (Exception ex) { RLog("Watchdog-Fehler: " + ex.Message); } };
        wdTimer.Start();
        projTimer.Interval = 100;
        // The timer keeps repainting while projWait is set, and stops after one last repaint once
        // it clears.
        projTimer.Tick += delegate { if (!projWait) projTimer.Stop(); canvas.Invalidate(); };
        esTimer.Interval = 2 * 60000;
        esTimer.Tick += delegate { EsComputeAsync(); };
        Shown += delegate { if (!HasQth) return; LoadStoredMuf();
            StartFetch(); dataTimer.Start(); esTimer.Start();
            // One-shot first Sporadic-E computation 20 s after Shown. After that esTimer repeats
            // it every 2 minutes.
            Timer t1 = new Timer { Interval = 20000 };
            t1.Tick += delegate { t1.Stop(); t1.Dispose(); EsComputeAsync(); }; t1.Start(); };
        FormClosed += delegate { esTimer.Stop(); zoomTimer.Stop(); projTimer.Stop(); layWaitTimer.Stop(); blinkTimer.Stop(); netTimer.Stop();
            for (int k = 0; k < 2; k++) { if (aurBmp[k] != null) aurBmp[k].Dispose(); if (esBmp[k] != null) esBmp[k].Dispose();
                aurBmp[k] = esBmp[k] = null; aurPx[k] = esPx[k] = null; }
            canvas.ImgPix = canvas.AurPix = canvas.EsPix = null; canvas.AurImg = canvas.EsImg = null;
            canvas.ReleaseComposite(); esGrid = null; };
        wwTimer.Tick += delegate { PollWw(); };
        Shown += delegate { PollWw(); wwTimer.Start(); };
        FormClosed += delegate { wwTimer.Stop(); };
        canvas.Overlay = DrawLiveOverlay;
        canvas.WaitDraw = DrawWait;
        blinkTimer.Interval = 100; blinkTimer.Tick += delegate { CheckWait(); InvalidateWait(); };
        // With a usable cache the map starts in quiet mode. Otherwise the wait display runs until
        // data arrives.
        if (CacheUsable()) BeginQuiet(); else BeginWait(false);
        // While quiet, DataChanged is re-run every 3 s. The timer stops itself on the first tick
        // after quiet ends.
        quietTimer.Tick += delegate { if (quiet) DataChanged(); else quietTimer.Stop(); };
        canvas.MouseMove += CanvasHover;
        canvas.MouseLeave += delegate { mapTip.Hide(canvas); tipKey = ""; };
        // Fusion reruns every 5 minutes, or every minute in test mode with the marker file
        // present.
        fuseTimer.Interval = (TestMode && File.Exists(Path.Combine(dataDir, "test-fuse60.on"))) ? 60000 : 5 * 60000;
        fuseTimer.Tick += delegate { DataChanged(); };
        // SaveCache and AntSave run before the feeds and caches below are torn down. AntSave is
        // only reached under the antV lock and only once antenna data was loaded.
        FormClosed += delegate { wdTimer.Stop(); SaveCache(); lock (antV) if (antLoaded) AntSave(); CalcAbort = true;
            lock (renderQueue) renderQueue.Clear();
            quietTimer.Stop(); fuseTimer.Stop();
            if (ft8 != null) ft8.Stop(); ft8 = null;
            if (rbn != null) rbn.Stop(); rbn = null;
            if (skim != null) skim.Stop(); skim = null;
            lock (renderQueue) renderQueue.Clear();
            // Only the 22 slots of fused and ctxCache are cleared here. A size change in the
            // constructor needs this bound changed too.
            for (int k = 0; k < 22; k++) { fused[k] = null; ctxCache[k] = null; }
            live.Wspr = null; live.Activity = null; live.Aurora = null; live.Drap = null;
            // The canvas image is cleared before the band bitmaps are disposed below.
            mapTip.Dispose(); canvas.Image = null;
            foreach (Bitmap bb in bandBmp) if (bb != null) bb.Dispose();
            SaveIni(); minuteTimer.Stop(); dataTimer.Stop(); hourTimer.Stop(); liveTimer.Stop(); spotTimer.Stop(); };
    }
}
}
