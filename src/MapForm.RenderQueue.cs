using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Timer = System.Windows.Forms.Timer;

namespace UtcPropClock
{
    public partial class MapForm : Form
    {
        // can the last finished screen be restored from mapcache.bin in the data folder? CacheNote says why (not)
        private bool CacheUsable()
        {
            if (cGrid == null && !LoadCacheFile()) { CacheNote = L.T("kein Zwischenspeicher"); return false; }
            double ageMin = (DateTime.UtcNow - cTime).TotalMinutes;
            // In test mode, a marker file ages the cache by 60 minutes to force the too-old path.
            if (TestMode && File.Exists(Path.Combine(dataDir, "test-oldcache.on"))) ageMin += 60;
            if (ageMin > MaxCacheAgeMin) { CacheNote = L.T("Zwischenspeicher zu alt (") + ageMin.ToString("0") + L.T(" min > ")
                + MaxCacheAgeMin + L.T(" min)"); return false; }
            // A cache from the previous UTC hour is rejected even when it is young enough. For
            // example, a 10:58 cache is rejected at 11:01.
            if (cHour != DateTime.UtcNow.Hour) { CacheNote = L.T("Zwischenspeicher aus der vorigen UTC-Stunde"); return false; }
            // Position changes below 0.01 degree still accept the cache.
            if (Math.Abs(cLat - qLat) > 0.01 || Math.Abs(cLon - qLon) > 0.01) { CacheNote = L.T("QTH geändert"); return false; }
            if (cSig != StaSig) { CacheNote = L.T("Stationsdaten geändert"); return false; }
            CacheNote = L.T("Karte aus Zwischenspeicher (") + ageMin.ToString("0.0", CultureInfo.InvariantCulture)
                + L.T(" min alt), Aktualisierung läuft im Hintergrund");
            return true;
        }

        private void RestoreCache()
        {
            for (int v = 0; v < 22; v++)
            {
                byte[] g = cGrid[v];
                float[,] m = new float[181, 361];
                int q = 0;
                for (int r = 0; r < 181; r++)
                    for (int i = 0; i < 361; i++)
                    {
                        byte b = g[q++];
                        // A byte of 255 marks a missing value and becomes NaN; any other byte
                        // holds twice the value, so 37 restores as 18.5 and the range is 0 to 127
                        // in steps of 0.5. Each cGrid entry must hold at least 181 × 361 = 65341
                        // bytes, read row by row.
                        m[r, i] = b == 255 ? float.NaN : b / 2f;
                    }
                // fusedVer is set to the current dataVersion so StartZoomRender treats the cached
                // grids as current. They only go stale when DataChanged leaves quiet mode and
                // increments dataVersion.
                fused[v] = m; fusedVer[v] = dataVersion; fromCache[v] = true;
                ctxCache[v] = null; fusedAt[v] = cTime;
            }
            live.Kp = cVal[0]; live.XFlux = cVal[1]; live.Bz = cVal[2]; live.Sfi = cVal[3]; live.Essn = cVal[4];
            live.DrapMax = (float)cVal[5];
            live.KpTime = new DateTime(cT[0], DateTimeKind.Utc); live.XTime = new DateTime(cT[1], DateTimeKind.Utc);
            live.BzTime = new DateTime(cT[2], DateTimeKind.Utc); live.SfiTime = new DateTime(cT[3], DateTimeKind.Utc);
            live.EssnTime = new DateTime(cT[4], DateTimeKind.Utc); live.DrapFetched = new DateTime(cT[5], DateTimeKind.Utc);
            live.AuroraTime = new DateTime(cT[6], DateTimeKind.Utc);
            restored = true;
        }

        // the cached screen stays usable; fresh data trickles in and re-renders
        private void BeginQuiet()
        {
            waiting = false; FgMode = false; quiet = true;
            bandsPhase = false; pendingData = false;
            stLive = stWspr = false; waitFt8 = waitRbn = true;
            waitT0 = DateTime.UtcNow;
            canvas.Waiting = false;
            RestoreCache();
        }

        // decides what new data means: a preload check (headless), a redraw over the
        // cached screen, a deferral while the waiting screen draws its bands (pendingData:
        // CheckWait calls this again when the wait ends), the waiting check,
        // or a redraw of all bands
        private void DataChanged()
        {
            if (Headless) { PreloadCheck(); return; }
            if (quiet)
            {
                // While any source is still missing, new data only redraws over the cache, and
                // dataVersion stays unchanged so the restored grids remain valid.
                if (!stLive || !stWspr || !Ft8Ready || !RbnReady || !EngineReady)
                {
                    if (!quietTimer.Enabled) quietTimer.Start();
                    Render(); return;
                }
                quiet = false; quietTimer.Stop();
                restored = false; CacheNote = ""; // the cached screen was overtaken
            }
            if (waiting && bandsPhase) { pendingData = true; return; }
            dataVersion++;
            if (waiting) { CheckWait(); return; }
            Render();
            QueueAllBands();
        }

        // appends an error to data/error.log next to the executable
        public static void ErrLog(string w, Exception ex)
        {
            // Logging failures are swallowed so that error reporting itself can never throw.
            // Timestamps use local time.
            try { File.AppendAllText(Path.Combine(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data"), "error.log"),
                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + w + ": " + ex + "\r\n"); }
            catch { }
        }

        public void Render()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { DoRender(); }
            finally
            {
                long ms = sw.ElapsedMilliseconds;
                // The maximum is recorded in finally, so a render that throws is still measured.
                if (ms > RenderUiMax) RenderUiMax = ms;
            }
        }

        private void DoRender()
        {
            if (Headless) return;
            if (!IsHandleCreated || canvas.Width < 50 || canvas.Height < 50 || WindowState == FormWindowState.Minimized) return;
            canvas.CurView = new double[] { zoomZ, zoomTx, zoomTy };
            if (waiting) { canvas.Invalidate(); return; }
            int W = canvas.ClientSize.Width, H = canvas.ClientSize.Height;
            int slot = CurSlot;
            string key = SlotKey(slot, W, H);
            if (bandBmp[slot] != null && bandKey[slot] == key)
            {
                EndProjWait(); ShowBand(slot);
                // A matching picture is still refreshed once it is 55 s or more old.
                if ((DateTime.UtcNow - bandTime[slot]).TotalSeconds >= 55) QueueBand(slot, true); // refresh
            }
            else
            {
                // The stale picture is shown at once, and an exact render replaces it later.
                if (bandBmp[slot] != null)          // something on screen: do not wait
                {
                    EndProjWait(); ShowBand(slot);
                    // same slot, same size, old data: one pass is enough
                    if (SameV(bandView[slot], ViewOf(slot)) && bandKey[slot] != key + "~c" && zoomBusyKey != key)
                    { QueueBand(slot, true); }
                    // same slot, another zoom or size: that is the calmer, exact render
                    else { StartZoomRender(false); }
                }
                else
                {
                    // The wait start is stamped only on entering the wait. Repeated renders
                    // therefore do not reset the watchdog's timers.
                    if (!projWait) { projWaitT0 = lastProgT = DateTime.UtcNow; lastProgRows = -1; }
                    projWait = true;
                    FgMode = true;
                    canvas.Waiting = true;
                    mapTip.Hide(canvas); tipKey = "";
                    projTimer.Start();
                    canvas.Invalidate();
                    QueueBand(slot, true);
                }
            }
            QueueAllBands();
            EnsureLayers();
            if (zoomBusyKey == null)
            {
                if (showAurora || showEs) StartZoomRender(true);
            }
            UpdateInfo();
        }

        private static bool SameV(double[] a, double[] b)
        {
            if (a == null || b == null) return a == b;
            // Zoom factors must match within 1e-9 and both offsets within 0.5. Two nulls count as
            // equal; a single null does not.
            return Math.Abs(a[0] - b[0]) < 1e-9 && Math.Abs(a[1] - b[1]) < .5 && Math.Abs(a[2] - b[2]) < .5;
        }

        private void StartZoomRender(bool layersOnly = false, bool coarseOnly = false)
        {
            if (waiting || projWait || Headless || !IsHandleCreated) return;
            int W = canvas.ClientSize.Width, H = canvas.ClientSize.Height;
            if (W < 50 || H < 50) return;
            int slot = CurSlot, idx = slot % 22;
            string key = SlotKey(slot, W, H);
            double[] v = ViewOf(slot);
            bool azi = azimuthal;
            int pi = azi ? 0 : 1;             // storage slot (fixed per basemap)
            string ak = LayerKey(0, azi, W, H), ek = LayerKey(1, azi, W, H);
            bool doAur = showAurora && live.Aurora != null && aurKey[pi] != ak;
            bool doEs = showEs && esGrid != null && esKey[pi] != ek;
            bool doBand = !layersOnly && bandKey[slot] != key;
            if (layersOnly)
            {
                doAur &= !SameV(aurView[pi], v);
                doEs &= !SameV(esView[pi], v);
            }
            // There is no fused grid for the current data yet. The page goes to the front of the
            // worker queue instead of being drawn here.
            if (doBand && (fused[idx] == null || fusedVer[idx] != dataVersion))
            { QueueBand(slot, true); doBand = false; } // still rendering now elsewhere
            // A coarse-only request is skipped when an exact or coarse picture is already stored,
            // or another coarse pass is running.
            if (coarseOnly) { doAur = doEs = false; if (bandKey[slot] == key || bandKey[slot] == key + "~c" || coarseBusy) return; }
            bool doCoarse = doBand && bandKey[slot] != key + "~c";
            if (!doBand && !doAur && !doEs) return;
            if (!coarseOnly && zoomBusyKey == key) return;
            int gen = zoomGen = zoomGen + 1;
            if (coarseOnly) coarseBusy = true; else zoomBusyKey = key;
            long t0 = lastInputMs;
            Func<bool> cancel = delegate
            {
                // The zoom render is abandoned on new input, a newer zoom request, a page switch,
                // or when the background worker has already delivered the same key.
                return IsDisposed || zoomGen != gen || lastInputMs != t0
                    || slot != CurSlot || bandKey[slot] == key;
            };
            Thread th = new Thread(delegate()
            {
                Bitmap bmp = null, bcoarse = null; float[,] esg = null;
                try
                {
                    if (doAur || doEs) esg = doEs ? RenderEsGrid(W, H, v, false, ShortCancel(cancel), InterThreads) : null;
                    if (doBand) bmp = RenderCore(idx, W, H, azi, v[0], v[1], v[2], slot == CurSlot, doCoarse, InterThreads, cancel);
                    else if (doCoarse) bcoarse = RenderCore(idx, W, H, azi, v[0], v[1], v[2], slot == CurSlot, true, InterThreads, cancel);
                }
                catch { }
                try
                {
                    if (IsDisposed) { if (bmp != null) bmp.Dispose(); if (bcoarse != null) bcoarse.Dispose(); return; }
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        try { DeliverZoom(slot, idx, key, v, bmp, bcoarse, esg, W, H, azi, doAur || doEs); }
                        catch (Exception ex) { ErrLog("Zoom", ex); }
                        finally
                        {
                            if (showEs && esGrid != null && esKey[pi] == LayerKey(1, azi, W, H)) RefreshActiveLayers();
                            if (coarseOnly) coarseBusy = false;
                            else if (zoomBusyKey == key) { zoomBusyKey = null; if (!waiting) QueueAllBands(); }
                        }
                    }));
                }
                catch { if (bmp != null) bmp.Dispose(); if (bcoarse != null) bcoarse.Dispose(); }
            });
            th.IsBackground = true; th.Priority = ThreadPriority.Normal;
            th.Name = "zoom render";
            th.Start();
        }

        // convert a source bitmap to premultiplied ARGB ints for fast manual blend
        private void PixAsync(Bitmap bm)
        {
            if (bm == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                int[] px;
                try
                {
                    // Holding the lock pairs with Store, which takes the same lock before it
                    // disposes a replaced bitmap.
                    lock (bm)
                    {
                        BitmapData bd = bm.LockBits(new Rectangle(0, 0, bm.Width, bm.Height),
                            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                        px = new int[bm.Width * bm.Height];
                        System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
                        bm.UnlockBits(bd);
                    }
                }
                catch { return; }
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // The pixels are applied only if the bitmap is still on screen. A newer
                        // ShowBand may have replaced it while the copy ran.
                        if (canvas.Image == bm) { canvas.ImgPix = px; canvas.ImgPixOf = bm; }
                    }));
                }
                catch { }
            });
        }

        private void EndProjWait()
        {
            if (!projWait) return;
            projWait = false;
            if (!waiting) { FgMode = false; canvas.Waiting = false; }
            projTimer.Stop();
        }

        private Bitmap CurBitmap()
        {
            int b = CurSlot;
            if (bandBmp[b] != null) return bandBmp[b];
            return null;
        }

        // show a page bitmap; the first one while waiting makes the window visible
        private void ShowBand(int b, int[] px = null)
        {
            if (!firstShown && bandBmp[b] != null && !waiting)
            {
                firstShown = true;
                if (TestMode)
                {
                    // test mode: log how long the map took to appear
                    try { File.AppendAllText(Path.Combine(dataDir, "ui-stall.log"), DateTime.Now.ToString("HH:mm:ss") + " Karte sichtbar nach " + openSw.ElapsedMilliseconds + " ms ("
                        + (restored ? "aus Zwischenspeicher" : "nach Wartebildschirm") + "; " + CacheNote + ")\r\n"); } catch { }
                    if (File.Exists(Path.Combine(dataDir, "test-info.on")))
                    { Timer ti = new Timer { Interval = 3000 }; ti.Tick += delegate { ti.Stop(); ti.Dispose(); ShowInfo(canvas); }; ti.Start(); }
                    if (!p533Test && File.Exists(Path.Combine(dataDir, "test-p533.on"))) { p533Test = true;
                        Timer t = new Timer { Interval = 30000 }; t.Tick += delegate { t.Stop(); t.Dispose(); MaybeRun(true); }; t.Start(); }
                }
            }
            if (px != null) { canvas.Image = bandBmp[b]; canvas.ImgPix = px; canvas.ImgPixOf = bandBmp[b]; }
            else if (canvas.Image != bandBmp[b]) { canvas.Image = bandBmp[b]; canvas.ImgPix = null; canvas.ImgPixOf = null; PixAsync(bandBmp[b]); }
            canvas.ImgView = bandView[b];
            canvas.CurView = new double[] { zoomZ, zoomTx, zoomTy };
            canvas.Invalidate();
        }

        private void Store(int b, Bitmap bmp, string key)
        {
            Bitmap old = bandBmp[b];
            bandBmp[b] = bmp; bandKey[b] = key; bandTime[b] = DateTime.UtcNow;
            bandView[b] = ViewOf(b);
            if (old != null && old != bmp)
            {
                if (canvas.Image == old) { canvas.Image = bmp; canvas.ImgPix = null; canvas.ImgPixOf = null; }
                // Disposing under the bitmap's own lock waits for a running PixAsync copy to
                // finish, so LockBits never runs on a disposed bitmap.
                lock (old) old.Dispose();
            }
        }

        // the opposite page first, then the whole ring, the pair on the other map last
        private void QueueAllBands()
        {
            if (waiting && !bandsPhase) return;
            // Slots 0–21 hold the azimuthal map and 22–43 the world map. off selects the map on
            // screen.
            int off = azimuthal ? 0 : 22, oppOff = 22 - off;
            // Within a map, index i and i ± 11 are the SP and LP page of one band, so index 3
            // pairs with 14.
            int cur = CurIdx, opp = (cur < 11) ? cur + 11 : cur - 11;
            // When zoomed in, only the other map's pair is prerendered, because ring pages would
            // be rendered at the wrong zoom.
            if (zoomZ <= 1.0001) QueueBand(opp + off, false);
            if (zoomZ <= 1.0001) for (int i = 0; i < 22; i++) if (i != cur) QueueBand(i + off, false);
            if (!waiting) { QueueBand(cur + oppOff, false); QueueBand(opp + oppOff, false); }
        }

        private void QueueBand(int b, bool force)
        {
            if (waiting && !bandsPhase) return;
            lock (renderQueue)
            {
                // A forced page moves to the front, and any earlier copy of it is removed from the
                // queue.
                if (force) { List<int> rest = new List<int>(renderQueue); rest.Remove(b);
                    renderQueue.Clear(); renderQueue.Enqueue(b); foreach (int x in rest) renderQueue.Enqueue(x); }
                else if (!renderQueue.Contains(b)) renderQueue.Enqueue(b);
                // At most one prerender worker runs at a time. renderWorkerBusy is set and cleared
                // under the queue lock.
                if (renderWorkerBusy) return;
                renderWorkerBusy = true;
            }
            Thread t = new Thread(RenderWorker);
            t.IsBackground = true; t.Priority = ThreadPriority.Lowest;
            t.Name = "map prerender";
            t.Start();
        }

        private void RLog(string s)
        {
            try { File.AppendAllText(Path.Combine(dataDir, "render-watchdog.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + s + "\r\n"); } catch { }
        }

        private string SlotName(int b)
        {
            return b < 0 ? "-" : BandNames[b % 11] + " m " + ((b % 22) >= 11 ? "LP" : "SP") + (b < 22 ? " azi" : " welt");
        }

        // slot key without its data part: tells whether a picture still shows the same screen
        private static string KeyNoData(string k)
        {
            // For example, "x#12ny e5" becomes "x#ny ", so keys that differ only in these counters
            // compare equal.
            return k == null ? "" : Regex.Replace(Regex.Replace(k, "#\\d+n", "#n"), "e\\d+$", "");
        }

        // background worker: takes pages from the queue and renders them; a worker
        // of an older generation (replaced by the watchdog) stops without a trace
        private void RenderWorker()
        {
            DedicatedThread();
            Stopwatch sw = Stopwatch.StartNew();
            int done = 0;
            int myGen = workerGen;
            Func<bool> stale = delegate { return myGen != workerGen; };
            while (true)
            {
                int b;
                lock (renderQueue)
                {
                    if (stale()) return;
                    if (renderQueue.Count == 0 || IsDisposed) { renderWorkerBusy = false; workerSlot = -1; break; }
                    b = renderQueue.Dequeue();
                }
                workerSlot = b;
                int W = 0, H = 0;
                string key = null;
                double[] v = null;
                bool cur = false;
                try
                {
                    Invoke(new MethodInvoker(delegate
                    {
                        W = canvas.ClientSize.Width; H = canvas.ClientSize.Height;
                        key = SlotKey(b, W, H);
                        v = ViewOf(b);
                        cur = b == CurSlot;
                        // The zoom renderer is already drawing this exact screen, so the worker
                        // skips it (key null, see below).
                        if (cur && zoomBusyKey == key) key = null;
                    }));
                }
                catch
                {
                    // The busy flag is cleared only by a worker that is still current. Otherwise
                    // it could undo the state of the replacement worker.
                    lock (renderQueue) { if (!stale()) { renderWorkerBusy = false; workerSlot = -1; } }
                    return;
                }
                if (W < 50 || H < 50 || key == null) continue;
                // A page rendered for the same key less than 55 s ago is not redrawn.
                if (bandKey[b] == key && (DateTime.UtcNow - bandTime[b]).TotalSeconds < 55) continue;
                renderingIdx = b % 22;
                ApplyPrio();
                // Background pages after the first pause 150 ms each, so foreground work is not
                // crowded out.
                if (!FgMode && done > 0 && !cur) Thread.Sleep(150);
                Bitmap bmp = null;
                Stopwatch rs = Stopwatch.StartNew();
                bool locked = false;
                try
                {
                    // After 8 s the page is drawn without the lock rather than blocking the worker
                    // for good.
                    locked = Monitor.TryEnter(renderLock, 8000);
                    if (!locked) RLog("Zeichensperre seit 8 s belegt, zeichne " + SlotName(b) + " ohne Sperre");
                    // The worker uses a single row thread and aborts as soon as it is replaced.
                    bmp = RenderCore(b % 22, W, H, b < 22, v[0], v[1], v[2], cur, false, 1, stale);
                    done++;
                }
                catch (Exception ex)
                {
                    lastRenderErr = ex.GetType().Name + ": " + ex.Message;
                    RLog("Fehler beim Zeichnen " + SlotName(b) + ": " + ex);
                }
                finally { if (locked) Monitor.Exit(renderLock); }
                // A worker replaced by the watchdog drops its picture and exits silently, because
                // the queue flags now belong to its successor.
                if (stale()) { if (bmp != null) bmp.Dispose(); return; }
                if (bmp == null)
                {
                    if (cur) { try { BeginInvoke(new MethodInvoker(delegate { RetryCur(b); })); } catch { } }
                    continue;
                }
                long rms = rs.ElapsedMilliseconds;
                if (cur) LastRenderMs = rms;
                try { BeginInvoke(new MethodInvoker(delegate { Deliver(b, bmp, key, rms); })); }
                catch { bmp.Dispose(); }
            }
            try { File.AppendAllText(Path.Combine(dataDir, "render.log"), DateTime.Now.ToString("HH:mm:ss") + " Hintergrund: " + done + " Bänder in " + sw.ElapsedMilliseconds + " ms\r\n"); } catch { }
        }

        // no picture for the page on screen: try again, at most five times
        private void RetryCur(int b)
        {
            if (IsDisposed || b != CurSlot || waiting) return;
            curFail++;
            RLog("Kein Bild fuer " + SlotName(b) + " (" + lastRenderErr + "), neuer Versuch " + curFail);
            // After five failed attempts the page is no longer requeued. A successful Deliver or a
            // watchdog restart resets the count.
            if (curFail <= 5) QueueBand(b, true);
        }

        // hands a finished page to the screen; a picture from older data is shown
        // in between while the waiting screen is up, and rendered again
        private void Deliver(int b, Bitmap bmp, string key, long rms)
        {
            try
            {
                if (IsDisposed) { bmp.Dispose(); return; }
                string now = SlotKey(b, canvas.ClientSize.Width, canvas.ClientSize.Height);
                if (now == key)
                {
                    Store(b, bmp, key);
                    if (b == CurSlot) curFail = 0;
                    if (b == CurSlot && !waiting)
                    {
                        EndProjWait(); ShowBand(b); UpdateInfo();
                        if (zoomZ > 1.0001 || zoomLogPending)
                        {
                            zoomLogPending = zoomZ > 1.0001;
                            ZoomTestLog(rms);
                        }
                    }
                }
                else if (b == CurSlot && !waiting && projWait && KeyNoData(now) == KeyNoData(key))
                {
                    // The "~s" suffix keeps the key from matching SlotKey. DoRender and the worker
                    // therefore still see this interim picture as out of date and render it again.
                    Store(b, bmp, key + "~s");
                    EndProjWait(); ShowBand(b); UpdateInfo();
                    QueueBand(b, true);
                    if (TestMode) RLog("Zwischenbild " + SlotName(b) + " (Daten waehrend des Zeichnens neu)");
                }
                else
                {
                    bmp.Dispose();
                    if (b == CurSlot && !waiting && bandKey[b] != now) QueueBand(b, true);
                }
                if (waiting) CheckWait();
            }
            catch (Exception ex)
            {
                RLog("Fehler beim Anzeigen " + SlotName(b) + ": " + ex);
                try { if (b == CurSlot) QueueBand(b, true); } catch { }
            }
        }

        // Watchdog: a waiting screen whose page is lost from the queue, or that
        // waits for five seconds without a finished row, restarts the worker;
        // restarts are counted and logged
        private void Watchdog()
        {
            if (IsDisposed || Headless) return;
            if (TestMode)
            {
                try { File.WriteAllText(Path.Combine(dataDir, "test-state.txt"), (projWait || waiting ? "WAIT " : "MAP ") + SlotName(CurSlot) + " wd=" + WdCount); } catch { }
            }
            if (TestMode && File.Exists(Path.Combine(dataDir, "test-churn.on")) && !waiting && new Random().Next(2) == 0) DataChanged();
            if (!projWait || waiting) { wdRestarts = 0; return; }
            DateTime now = DateTime.UtcNow;
            int rows = rcRows;
            if (rows != lastProgRows) { lastProgRows = rows; lastProgT = now; }
            int slot = CurSlot;
            bool busy, queued;
            int count;
            lock (renderQueue)
            {
                busy = renderWorkerBusy;
                queued = renderQueue.Contains(slot);
                count = renderQueue.Count;
            }
            int wb = workerSlot;
            bool drawing = busy && wb == slot && rows < rcH;
            double waitS = (now - projWaitT0).TotalSeconds;
            double sinceProg = (now - lastProgT).TotalSeconds;
            // The job counts as lost if no worker is running, or if the page is neither queued nor
            // being drawn.
            bool lost = !busy || (!queued && wb != slot);
            // A page that is still in the queue is left alone for 5 s of waiting. If it is being
            // drawn, it gets 10 s without progress before its first row, and 5 s between later
            // rows.
            if (!lost && (waitS < 5 || (drawing && sinceProg < (rows == 0 ? 10 : 5)))) return;
            // A lost job gets a one-second grace period, because the page may be between dequeue
            // and render.
            if (lost && waitS < 1) return;
            string why = lost ? "Zeichenauftrag verloren (Worker " + (busy ? "bei " + SlotName(wb) : "frei") + ", Band nicht in Warteschlange)"
                : wb == slot ? (rows >= rcH ? "Bild fertig, aber nicht angezeigt" : "Zeichnen haengt seit " + sinceProg.ToString("0") + " s")
                : "Band wartet hinter " + count + " Auftraegen, Worker bei " + SlotName(wb);
            WdCount++;
            wdRestarts++;
            RLog("Watchdog: " + SlotName(slot) + " seit " + waitS.ToString("0.0") + " s im Wartebild - " + why
                + "; Zeilen " + rows + "/" + rcH + ", Zoom " + (zoomBusyKey != null ? "belegt" : "frei")
                + ", P533 " + (engineRunning ? "laeuft" : "-")
                + (lastRenderErr != "" ? ", letzter Fehler " + lastRenderErr : "") + " -> Neustart " + wdRestarts);
            // Bumping the generation makes the old worker's stale() true. It then returns at its
            // next check without touching renderWorkerBusy or workerSlot, which the new worker
            // owns from here on.
            workerGen++;
            lock (renderQueue) { renderWorkerBusy = false; workerSlot = -1; }
            if (zoomBusyKey != null) { zoomGen++; zoomBusyKey = null; }
            projWaitT0 = lastProgT = now; lastProgRows = -1;
            curFail = 0;
            QueueBand(slot, true);
        }

        // rows in parallel: on the thread pool, or on a few own threads that stop on cancel
        private static void RunRows(int n, bool inter, Func<bool> cancel, Action<int> row)
        {
            if (!inter) { Parallel.For(0, n, PO, delegate(int y) { CalcCheckpoint(); row(y); }); return; }
            int workers = Math.Max(1, Math.Min(InterThreads, n));
            Thread[] th = new Thread[workers];
            for (int t = 0; t < workers; t++)
            {
                int t0 = t;
                th[t] = new Thread(delegate()
                {
                    // Rows are interleaved: with n = 10 and 3 threads, thread 0 draws 0,3,6,9,
                    // thread 1 draws 1,4,7 and thread 2 draws 2,5,8. An exception ends only that
                    // thread's remaining rows.
                    try { for (int y = t0; y < n; y += workers) { if (CalcAbort || (cancel != null && cancel())) return; row(y); } }
                    catch { }
                });
                th[t].IsBackground = true; th[t].Priority = ThreadPriority.Normal;
                th[t].Name = "zoom render";
                th[t].Start();
            }
            // The call blocks until every row thread has finished or stopped on cancel.
            foreach (Thread t in th) t.Join();
        }
    }
}
