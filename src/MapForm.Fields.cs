using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace UtcPropClock
{
    // Felder der Karte; Startwerte im Konstruktor MapForm(bool).
    public partial class MapForm : Form
    {
        /// <summary>
        /// All start values come only from MapForm(bool). This constructor passes false.
        /// </summary>
        public MapForm() : this(false) { }

        public static bool TestMode;     // /test: Prüfdateien in data/ statt Fenster und Netz
        public static bool NoDx;         // /nodx: Rufzeichen und Locator nicht aus DXLab

        /// <summary>
        /// Degrees to radians. Multiply an angle in degrees by this before passing it to Math.Cos
        /// or Math.Sin.
        /// </summary>
        const double D2R = Math.PI / 180.0;
        const double Re = 6371.0;           // Erdradius, km
        const double GreenRel = 70, YellowRel = 30;
        const double FarKm = 9000;          // Weitstrecke
        const double EvRadius = 500;        // km um einen Beleg
        /// <summary>
        /// These values match RelAt. 61 rows cover 90°N to 90°S in 3° steps (180/3 + 1), and 121
        /// columns cover 180°W to 180°E, so the last column repeats the first.
        /// </summary>
        const int GRows = 61, GCols = 121;  // 3°-Raster der Vorhersage

        // Station und QTH
        readonly string dir, iniPath, dataDir;
        /// <summary>
        /// EngineRun copies qLat and qLon when it starts and compares them against these fields at
        /// the end, so a move during a run triggers a fresh run.
        /// </summary>
        double qLat, qLon; string qGrid, qSource;
        bool callFromDx, locFromDx; string userCall, userLoc;
        double ownPower, ownGainDbi; int ownVAngle; string ownAnt;
        Rectangle savedBounds;
        static string SettingsLang;
        bool setupRun, suppressBandEvent;

        // Anzeige
        int band; bool longPath, azimuthal, showAurora, showEs;
        int nightAlpha, liveTick;
        readonly bool Headless;
        MapCanvas canvas; BusySpinner spinner; Label status;
        List<RadioButton> bandButtons, pathButtons;
        Button projButton, zoomBtn; LinkLabel netLbl;
        Label layWaitLbl; ProgressBar layWaitBar;
        Form infoForm, netForm; RichTextBox infoBox; InfoDoc infoDoc;
        string infoText, lastInfoRtf;
        ToolTip mapTip; string tipKey;
        Timer minuteTimer, dataTimer, resizeTimer, rigTimer, hourTimer, liveTimer, spotTimer, fuseTimer,
            quietTimer, blinkTimer, netTimer, wdTimer, zoomTimer, projTimer, esTimer, layWaitTimer, wwBlink, wwTimer;
        Timer preTimer;
        DateTime openedAt; Stopwatch openSw, zsw;

        // KC2G-MUF und Daten
        float[,] muf; DateTime dataTime; string dataNote;
        List<double[]> landRings;
        LiveData live;
        int dataVersion;
        bool liveBusy, wsprBusy, stLive, stWspr;

        // Vorhersage (ITU-R P.533)
        float[][,] rel, relLp, snrG;
        double[] snrOff, snrN; HashSet<string> snrSeen;
        int propHour, propMonth, propAcc; DateTime propTime; double propSsn; string propSsnSrc; bool propSnr6;
        string engineNote, engineRuns; long engineMs, firstMs;
        /// <summary>
        /// The flag is shared with the engine thread. MaybeRun sets it before starting that thread
        /// and returns early while it is set, so only one run is active at a time.
        /// </summary>
        volatile bool engineRunning; bool firstPublished, p533Test;
        DateTime engT0;

        // Transceiver (DXLab Commander)
        int rigBand, rigSplit; double rigRx, rigTx;

        // Antenne und Spots
        double[,] antV, antN; HashSet<string> antSeen; DateTime antSaved; bool antLoaded;
        Ft8Feed ft8; RbnFeed rbn; SkimFeed skim;
        double[] rbnW, gWeight, sWeight, gMeanB, stRbnOff, stOffsetVal;
        double[][] hitRbn, hitRate;
        int[] hitN, hitNeg, gObsBins, stRbnSta, stRbnPairs, stFt8Pairs, stWsprPairs, stCellsFt8, stCellsWspr, stCellsSolar, stCellsAbs;
        long[] holdMs; string[] holdModeS, holdConf, stRbnNote, stCorr, farHold, stOffset;
        Dictionary<string, double[]> regW; string regCur; bool regLoaded;
        int ownSecN; long lastSmoothMs;

        // Fusion
        float[][,] fused; int[] fusedVer; FCtx[] ctxCache; bool[] fromCache; DateTime[] fusedAt;
        float[][,] esAppl; int[] esApplVer; object[] esApplSrc;

        // Sporadic-E
        float[,] esGrid, esFoNext; bool[,] esFt8OnlyNext; int esPatches, esVersion; DateTime esTime;

        // Zeichnen, Zoom, Warteschirm
        Bitmap[] bandBmp; string[] bandKey; DateTime[] bandTime; double[][] bandView;
        readonly object renderLock; readonly Queue<int> renderQueue;
        bool renderWorkerBusy; int workerSlot, workerGen, renderingIdx, curFail;
        int rcRows, rcH, lyH;
        string lastRenderErr, lastStep; int lastPct, lastProgRows; DateTime lastProgT;
        double zoomZ, zoomTx, zoomTy; bool dragging; Point dragP; double dragTx, dragTy;
        int zoomGen; string zoomBusyKey; bool coarseBusy, zoomLogPending; long lastInputMs; int zShowC;
        bool waiting, quiet, bandsPhase, pendingData, restored, firstShown;
        bool waitFt8, waitRbn; DateTime waitT0; Rectangle waitRect;
        bool projWait; DateTime projWaitT0; int wdRestarts;
        static int WdCount; static long RenderUiMax, VecMax, LastRenderMs;
        // Ansicht je Thread (SetView): UI und Zeichenthreads projizieren unabhängig voneinander
        [ThreadStatic] static bool pAzi; [ThreadStatic] static double bcx, bcy, brp; [ThreadStatic] static Rectangle bwr;
        [ThreadStatic] static double rpx; [ThreadStatic] static int cxp, cyp; [ThreadStatic] static Rectangle wr;
        string vecKey, segKey;
        List<PointF[]> vecRings, vecSpokes, vecGrid, vecCoast, vecTerm, vecAur10, vecAur50, vecEs;
        List<KeyValuePair<PointF, string>> ringLab;
        List<double[]> segAur10, segAur50, segEs;
        int[][] aurPx, esPx; Bitmap[] aurBmp, esBmp; string[] aurKey, esKey; double[][] aurView, esView;
        Queue<int> layerQueue; bool layerBusy;

        // Vorladen im Hintergrund
        bool preCancel, preComputing, preSeeded; Action preDone; DateTime preT0;

        // WinWarbler-Station
        int wwBand; DateTime wwShownAt; string wwCall, wwGrid, wwHidden; double wwLat, wwLon, wwKHz; bool wwBusy;

        // Zwischenspeicher (mapcache.bin)
        byte[][] cGrid; double cLat, cLon; long[] cT; double[] cVal;

        // Rechenthreads
        static volatile bool CalcAbort;
        static volatile bool FgMode;
        [ThreadStatic] static bool tDedicated;
        [ThreadStatic] static int tMode;

        /// <summary>
        /// The point is passed by reference, so the call can write back into the caller's POINTI.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref POINTI lParam);
        [DllImport("kernel32.dll")]
        static extern bool SetThreadPriority(IntPtr hThread, int nPriority);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentThread();
        /// <summary>
        /// EcoQoS calls this with information class 4 and a structure size of 12 bytes.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool SetProcessInformation(IntPtr hProcess, int infoClass, ref PPTS info, int size);
    }
}
