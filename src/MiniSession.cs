/*
 * Runs the helper process that draws a mini player and a desktop caption over a music player's own
 * windows, and lets other processes start and stop that helper. Start and Stop coordinate through
 * a named stop event, a marker event named with the player's process id, and a host mutex; Run
 * claims the mutex, creates both events and pumps a WinForms message loop until the player exits
 * or stop is signaled. On each timer tick the session finds the player's windows and evaluates one
 * script in the renderer. It feeds the returned JSON to the overlay forms, the update checker and
 * the PNG export path. Every renderer call goes through Query, which allows one call at a time and
 * reconnects lazily.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class MiniSession : ApplicationContext
{
    private const string StopEvent = @"Local\Vallatro.NcmImmersive.Mini.Stop";
    private const string HostGate = @"Local\Vallatro.NcmImmersive.Mini.Host";
    /// <summary>
    /// If the stop event exists and is unsignaled, the marker for this pid decides the case: if it
    /// opens, a host for this player is already running and nothing is done. If it does not open,
    /// the running host serves another player, so it is told to stop. A new host is then launched
    /// and polled every 50 ms for up to 6 seconds until it is ready.
    /// </summary>
    internal static async Task Start(int pid)
    {
        var stopBefore = false;
        try
        {
            using (var stop = EventWaitHandle.OpenExisting(StopEvent))
            {
                // True here means a previous host is already shutting down, so it must be waited
                // for before a new one is launched.
                stopBefore = stop.WaitOne(0);
                if (!stopBefore)
                {
                    try
                    {
                        using (EventWaitHandle.OpenExisting(@"Local\Vallatro.NcmImmersive.Mini.Host." + pid))
                            return;
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        stop.Set();
                        stopBefore = true;
                    }
                }
            }
        }
        catch (WaitHandleCannotBeOpenedException) { }
        // The wait is needed because a new host takes the gate with a zero timeout and would quit
        // at once if the old one still held it.
        if (stopBefore) await WaitForHostExit();
        var start = new ProcessStartInfo(Application.ExecutablePath, "--mini-host " + pid);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.WindowStyle = ProcessWindowStyle.Hidden;
        using (var host = Process.Start(start))
        {
            var deadline = DateTime.UtcNow.AddSeconds(6);
            while (DateTime.UtcNow < deadline)
            {
                // A null or exited process counts as failure, so a failed launch is reported at
                // once instead of after the timeout.
                if (host == null || host.HasExited) throw new InvalidOperationException("桌面歌词与迷你播放器未能启动，请重新打开沉浸听歌入口。");
                try
                {
                    using (var stop = EventWaitHandle.OpenExisting(StopEvent))
                    using (EventWaitHandle.OpenExisting(@"Local\Vallatro.NcmImmersive.Mini.Host." + pid))
                        if (!stop.WaitOne(0)) return;
                }
                catch (WaitHandleCannotBeOpenedException) { }
                await Task.Delay(50);
            }
            throw new InvalidOperationException("等待桌面歌词与迷你播放器启动超时，请重新打开沉浸听歌入口。");
        }
    }
    /// <summary>
    /// Signals stop and waits for the host to exit. If the stop event does not exist, a free gate
    /// means no host is running, while a held gate means a host is between taking the gate and
    /// creating the event, so the loop retries every 50 ms for up to 6 seconds.
    /// </summary>
    internal static async Task Stop()
    {
        var deadline = DateTime.UtcNow.AddSeconds(6);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using (var stop = EventWaitHandle.OpenExisting(StopEvent)) stop.Set();
                await WaitForHostExit();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                using (var gate = new Mutex(false, HostGate))
                    if (TryAcquire(gate, TimeSpan.Zero)) { gate.ReleaseMutex(); return; }
            }
            await Task.Delay(50);
        }
        throw new InvalidOperationException("桌面歌词与迷你播放器尚未退出，请稍后重试。");
    }

    /// <summary>
    /// An abandoned mutex still passes ownership to this thread, so it counts as acquired and
    /// callers must release it in that case too.
    /// </summary>
    private static bool TryAcquire(Mutex gate, TimeSpan timeout)
    {
        try { return gate.WaitOne(timeout); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Runs on a pool thread because mutex ownership belongs to a thread, and the acquire and
    /// release must happen on the same one, which an await could break. Taking the gate proves the
    /// host's message loop has ended. The loop then waits until the stop event name disappears,
    /// which happens only when no process holds a handle to it.
    /// </summary>
    private static Task WaitForHostExit()
    {
        return Task.Run(() =>
        {
            using (var gate = new Mutex(false, HostGate))
            {
                if (!TryAcquire(gate, TimeSpan.FromSeconds(6))) throw new InvalidOperationException("桌面歌词与迷你播放器尚未退出，请稍后重试。");
                try
                {
                    var deadline = DateTime.UtcNow.AddSeconds(6);
                    while (DateTime.UtcNow < deadline)
                    {
                        try { using (EventWaitHandle.OpenExisting(StopEvent)) { } }
                        catch (WaitHandleCannotBeOpenedException) { return; }
                        Thread.Sleep(50);
                    }
                    throw new InvalidOperationException("桌面歌词与迷你播放器尚未退出，请稍后重试。");
                }
                finally { gate.ReleaseMutex(); }
            }
        });
    }
    /// <summary>
    /// An update is installed on exit only when RunHost reports that the player quit by itself
    /// rather than through a stop request.
    /// </summary>
    internal static void Run(Process player, int port)
    {
        using (var updates = new ReleaseUpdater())
        if (RunHost(player, port, updates)) updates.InstallOnExit();
    }
    private static bool RunHost(Process player, int port, ReleaseUpdater updates)
    {
        using (var gate = new Mutex(false, HostGate))
        {
            // A zero timeout makes a second host give up at once when another host already owns
            // the gate.
            if (!TryAcquire(gate, TimeSpan.Zero)) return false;
            try
            {
                updates.CleanOldFiles();
                // Falls back to the older process-wide DPI call when the newer export is missing
                // from user32.
                try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
                catch (EntryPointNotFoundException) { SetProcessDPIAware(); }
                Application.EnableVisualStyles();
                DesktopCaptionForm.RecoverNativeSurface(player);
                using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, StopEvent))
                using (new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\Vallatro.NcmImmersive.Mini.Host." + player.Id))
                {
                    // Creating a named manual-reset event that already exists opens it as it is,
                    // so a stop signal left over from an earlier shutdown must be cleared here.
                    stop.Reset();
                    using (var session = new MiniSession(player, port, stop, updates))
                        Application.Run(session);
                    // A stop request or a player that is still running both yield false, which
                    // skips the update install.
                    return player.HasExited && !stop.WaitOne(0);
                }
            }
            finally { gate.ReleaseMutex(); }
        }
    }

    private readonly Process player;
    private readonly int port;
    private readonly EventWaitHandle stop;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Allows one renderer call at a time; Query, ReclaimIdleMemory and DisconnectRenderer all take
    /// it.
    /// </summary>
    private readonly SemaphoreSlim exchange = new SemaphoreSlim(1, 1);
    private readonly ReleaseUpdater updates;
    private IntPtr parent;
    private MiniPlayerForm form;
    private DesktopCaptionForm captionForm;
    private DesktopCaptionState captionState;
    /// <summary>
    /// Random token for this session; the renderer must use it as the prefix of export ids and as a
    /// wake payload, otherwise the request is ignored.
    /// </summary>
    private readonly string exportSession = Guid.NewGuid().ToString("N");
    private NativeCdpConnection connection;
    private Bitmap artwork;
    /// <summary>
    /// Key of the decoded artwork. It is sent with the miniSnapshot read and compared with each
    /// track's key, so a new image is decoded only when the key changes.
    /// </summary>
    private string artworkKey = "";
    /// <summary>
    /// ticking stops overlapping ticks, because Tick is async void and the timer keeps firing
    /// during its awaits; ended is set once and stops all further work.
    /// </summary>
    private bool ticking, ended, exporting, exportRequested, rendererReady = false, updateDirty = true;
    private bool memoryReclaimed = false, memoryReclaimDisabled = false;
    private DateTime memoryIdleSince = DateTime.MinValue, nextMemoryReclaim = DateTime.MinValue;

    private MiniSession(Process player, int port, EventWaitHandle stop, ReleaseUpdater updates)
    {
        this.player = player;
        this.port = port;
        this.stop = stop;
        this.updates = updates;
        updates.Changed += WakeUpdates;
        // Starting interval only; each tick picks a new one from what is visible and playing.
        timer.Interval = 350;
        timer.Tick += Tick;
        timer.Start();
    }

    private IntPtr VisibleWindow(string windowClass)
    {
        return PlayerWindow(windowClass, true);
    }

    /// <summary>
    /// Walks the top-level windows of the class and returns the first one owned by the player
    /// process, or zero if none is found.
    /// </summary>
    private IntPtr PlayerWindow(string windowClass, bool visibleOnly)
    {
        IntPtr after = IntPtr.Zero;
        while ((after = FindWindowEx(IntPtr.Zero, after, windowClass, null)) != IntPtr.Zero)
        {
            int pid;
            GetWindowThreadProcessId(after, out pid);
            if (pid == player.Id && (!visibleOnly || IsWindowVisible(after))) return after;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Each tick either shuts the session down, skips the work when it is idle, or runs one
    /// combined renderer query and presents its results. Failures never escape: they reset the mini
    /// player, let the caption wait, and slow the timer to 1000 ms.
    /// </summary>
    private async void Tick(object sender, EventArgs e)
    {
        if (ended) return;
        if (player.HasExited || stop.WaitOne(0))
        {
            ended = true;
            timer.Stop();
            await DisconnectRenderer();
            ReleaseSurfaces();
            // Ends the Application.Run loop started in RunHost.
            ExitThread();
            return;
        }
        if (ticking) return;
        ticking = true;
        try
        {
            IntPtr window = VisibleWindow("MiniPlayer");
            IntPtr caption = VisibleWindow("DesktopLyrics");
            if (window == IntPtr.Zero) ResetMini();
            if (caption == IntPtr.Zero) ResetCaption();
            await ReclaimIdleMemory();
            if (window == IntPtr.Zero && caption == IntPtr.Zero)
            {
                timer.Interval = 700;
                // With no overlay window visible and nothing pending on a healthy connection, the
                // renderer is not queried at all.
                if (!exporting && !exportRequested && !updateDirty && rendererReady && connection != null && connection.IsOpen && !connection.NeedsRebind) return;
            }
            exportRequested = false;
            // The update snapshot is resent only when it changed or the renderer is not ready;
            // otherwise the script yields an empty string, which is ignored below.
            var updateCommand = updateDirty || !rendererReady
                ? "a?.updates?.nativeSync?.(" + json.Serialize(updates.Snapshot) + ")||''" : "''";
            updateDirty = false;
            // One expression reads everything. Each surface read is wrapped in try and stamped
            // with the renderer's Date.now. A pending export is taken only while no export is
            // running, so a second request stays queued in the renderer.
            var expression = "(()=>{const a=window.__vallatroImmersive;a?.characterExportReady?.(" + json.Serialize(exportSession) +
                ");const read=(name,key)=>{try{const value=a?.[name]?.(key);return {value,sampledAt:Date.now()}}catch(e){return {error:String(e)}}};return JSON.stringify({ready:!!a,updateCommand:" + updateCommand + ",mini:" +
                (window == IntPtr.Zero ? "null" : "read('miniSnapshot'," + json.Serialize(artworkKey) + ")") +
                ",caption:" + (caption == IntPtr.Zero ? "null" : "read('desktopCaption'," + json.Serialize(captionState == null ? "" : captionState.key) + ")") +
                ",pngExport:" + (exporting ? "null" : "a?.characterExportTake?.()||null") + "});})()";
            var payload = await Query(expression);
            if (ended) return;
            // Null means the session ended or no debugging endpoint was found.
            if (payload == null)
            {
                ResetMini(); WaitForCaption(VisibleWindow("DesktopLyrics"));
                timer.Interval = 1000; return;
            }
            var result = json.Deserialize<SurfaceSnapshots>(payload);
            rendererReady = result.ready;
            if (!string.IsNullOrEmpty(result.updateCommand)) updates.Command(result.updateCommand);
            if (result.pngExport != null && !exporting) HandleCharacterRequest(result.pngExport);
            var miniActive = false;
            var captionActive = false;
            if (window != IntPtr.Zero)
            {
                try
                {
                    // The handle is looked up again after the await, because the window may have
                    // closed or been replaced while the query ran.
                    if (window != VisibleWindow("MiniPlayer")) ResetMini();
                    else
                    {
                        miniActive = PresentMini(window, result.mini);
                    }
                }
                catch (Exception)
                {
                    ResetMini();
                }
            }
            if (caption != IntPtr.Zero)
            {
                try
                {
                    if (caption != VisibleWindow("DesktopLyrics")) SuspendCaption();
                    else
                    {
                        captionActive = PresentCaption(caption, result.caption);
                    }
                }
                catch (Exception) { WaitForCaption(caption); }
            }
            // Example: a playing caption gives 90 ms; a playing mini player or a kept caption
            // state gives 300 ms; otherwise an export in progress gives 2000 ms and anything else
            // gives 700 ms.
            timer.Interval = captionActive ? 90 : miniActive || captionState != null ? 300 : exporting ? 2000 : 700;
        }
        catch (Exception)
        {
            if (ended) return;
            ResetMini(); WaitForCaption(VisibleWindow("DesktopLyrics"));
            timer.Interval = 1000;
        }
        finally { ticking = false; }
    }

    /// <summary>
    /// Finds the main window of that class even when it is hidden; it counts as background when it
    /// is minimized or invisible.
    /// </summary>
    private bool MainWindowInBackground()
    {
        IntPtr window = PlayerWindow("OrpheusBrowserHost", false);
        return window != IntPtr.Zero && (IsIconic(window) || !IsWindowVisible(window));
    }

    private bool MemoryConnectionReady()
    {
        return !ended && !exporting && !exportRequested && rendererReady &&
            connection != null && connection.IsOpen && !connection.NeedsRebind;
    }

    /// <summary>
    /// After at least 20 seconds in the background on a healthy, idle connection, asks the renderer
    /// to free memory, then waits at least 5 minutes before the next request. Any failure turns the
    /// feature off for the rest of the session.
    /// </summary>
    private async Task ReclaimIdleMemory()
    {
        bool wasBackground = MainWindowInBackground();
        if (!wasBackground) memoryReclaimed = false;
        if (!wasBackground || !MemoryConnectionReady())
        {
            memoryIdleSince = DateTime.MinValue;
            return;
        }
        // memoryReclaimed stays set until the main window returns to the foreground, so each
        // background period gets at most one reclaim.
        if (memoryReclaimDisabled || memoryReclaimed) return;

        DateTime now = DateTime.UtcNow;
        if (memoryIdleSince == DateTime.MinValue) memoryIdleSince = now;
        // Example: if idling starts at t=0, the first eligible tick after t=20 s reclaims; a later
        // background period cannot reclaim again before t=5 min plus the time of that first
        // reclaim.
        if ((now - memoryIdleSince).TotalSeconds < 20 || now < nextMemoryReclaim) return;

        await exchange.WaitAsync();
        try
        {
            // The checks are repeated because the state can change while waiting for the
            // semaphore.
            bool stillBackground = MainWindowInBackground();
            if (!stillBackground) memoryReclaimed = false;
            if (!stillBackground || !MemoryConnectionReady() || stop.WaitOne(0))
            {
                memoryIdleSince = DateTime.MinValue;
                return;
            }
            memoryReclaimed = true;
            nextMemoryReclaim = DateTime.UtcNow.AddMinutes(5);
            using (var timeout = new CancellationTokenSource(3000))
                await connection.ReclaimIdleMemory(timeout.Token);
        }
        catch (Exception)
        {
            memoryReclaimDisabled = true;
        }
        finally { exchange.Release(); }
    }

    private void WakeUpdates()
    {
        if (ended) return;
        updateDirty = true;
        Tick(null, EventArgs.Empty);
    }

    /// <summary>
    /// Called by the connection when the renderer wakes the host. "updates" marks the update
    /// snapshot dirty; only the session token, "ready" and "context" are accepted otherwise.
    /// "context" also marks the renderer not ready, so the full update snapshot is resent, and
    /// exportRequested forces a query even when no overlay is visible.
    /// </summary>
    private void NativeWake(string payload)
    {
        if (payload == "updates") { WakeUpdates(); return; }
        if (ended || (payload != exportSession && payload != "ready" && payload != "context")) return;
        memoryIdleSince = DateTime.MinValue;
        if (payload == "context" || payload == "ready") updateDirty = true;
        if (payload == "context") rendererReady = false;
        exportRequested = true;
        Tick(null, EventArgs.Empty);
    }

    private bool PresentMini(IntPtr window, SurfaceSnapshot snapshot)
    {
        // Throwing here makes Tick reset the mini player.
        if (snapshot != null && !String.IsNullOrEmpty(snapshot.error)) throw new InvalidOperationException(snapshot.error);
        if (snapshot == null || snapshot.value == null)
        {
            ResetMini();
            return false;
        }
        var track = json.Deserialize<MiniTrack>(snapshot.value);
        Bitmap oldArtwork = null;
        if (track.artworkKey != artworkKey)
        {
            Bitmap newArtwork = null;
            if (!String.IsNullOrEmpty(track.artwork))
            {
                using (var stream = new MemoryStream(Convert.FromBase64String(track.artwork)))
                using (var source = Image.FromStream(stream)) newArtwork = new Bitmap(source);
            }
            // The old bitmap is disposed in the finally only after the form has been given the new
            // one, including when the update throws.
            oldArtwork = artwork; artwork = newArtwork; artworkKey = track.artworkKey;
        }
        try
        {
            if (form == null || form.IsDisposed)
            {
                form = new MiniPlayerForm(SendCommand);
                parent = IntPtr.Zero;
            }
            form.UpdatePalette(track.palette);
            form.UpdateTrack(track.title, track.artist, artwork,
                track.position, track.duration, track.playing);
        }
        finally { if (oldArtwork != null) oldArtwork.Dispose(); }
        if (parent != window)
        {
            // If attaching fails, the form is torn down and attaching is tried again on a later
            // tick.
            if (!form.Attach(window, 0)) { ResetMini(); return false; }
            parent = window;
        }
        else form.SyncBounds();
        // Returning the playing flag lets Tick choose the 300 ms interval.
        return track.playing;
    }

    /// <summary>
    /// Errors, missing values and transient states keep the current caption waiting rather than
    /// torn down; a value of the text null removes the caption entirely. A new key replaces the
    /// stored state, while the same key updates only its timing fields.
    /// </summary>
    private bool PresentCaption(IntPtr window, SurfaceSnapshot snapshot)
    {
        if (snapshot != null && !String.IsNullOrEmpty(snapshot.error)) return WaitForCaption(window);
        if (snapshot == null || snapshot.value == null)
            return WaitForCaption(window);
        if (snapshot.value == "null") { ResetCaption(); return false; }
        var state = json.Deserialize<DesktopCaptionState>(snapshot.value);
        if (state != null && state.status == "transient") return WaitForCaption(window, state.identity);
        if (state == null || String.IsNullOrEmpty(state.key)) return WaitForCaption(window);
        // Example: if sampled 120 ms ago with interpolationMs 100 and rate 1, the position moves
        // forward 100 ms and interpolationMs becomes 0, so the forward step is capped at the
        // interpolation window. A negative elapsed time counts as zero.
        double elapsed = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - snapshot.sampledAt);
        if (state.playing) state.positionMs += Math.Min(elapsed, Math.Max(0, state.interpolationMs)) * state.rate;
        state.interpolationMs = Math.Max(0, state.interpolationMs - elapsed);
        if (captionState == null || state.key != captionState.key) captionState = state;
        else
        {
            captionState.positionMs = state.positionMs;
            captionState.playing = state.playing;
            captionState.interpolationMs = state.interpolationMs;
            captionState.rate = state.rate;
        }
        if (captionForm == null || captionForm.IsDisposed)
            captionForm = new DesktopCaptionForm(SendCaptionCommand);
        bool active = captionForm.Present(window, captionState);
        // Only an active, playing caption returns true, which selects the 90 ms interval.
        return active && captionState.playing;
    }

    /// <summary>
    /// With no window the caption is suspended; with no live form it reports inactive; otherwise
    /// the form decides, and any error disposes it.
    /// </summary>
    private bool WaitForCaption(IntPtr window, string identity = null)
    {
        if (window == IntPtr.Zero) { SuspendCaption(); return false; }
        if (captionForm == null || captionForm.IsDisposed) return false;
        try { return captionForm.WaitForSnapshot(window, identity); }
        catch (Exception) { ResetCaption(); return false; }
    }

    private async void SendCaptionCommand(string command)
    {
        try
        {
            await Query("Promise.resolve(window.__vallatroImmersive?.desktopAction(" + json.Serialize(command) + ")).then(String)");
            // An immediate tick shows the result of the action without waiting for the timer.
            if (!ended) Tick(null, EventArgs.Empty);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Async void, so every error is caught and turned into an error object that goes back to the
    /// renderer. The exporting flag stops Tick from taking another request until this one finishes.
    /// </summary>
    private async void HandleCharacterRequest(PngExportRequest request)
    {
        exporting = true;
        try
        {
            object result;
            try
            {
                // The id must carry this session's token followed by a colon, which ties the
                // request to the current session.
                if (request.id == null || !request.id.StartsWith(exportSession + ":", StringComparison.Ordinal))
                    throw new InvalidOperationException("结果图片请求无效，请重新生成。");
                result = request.kind == "portrait" ? ReadCharacterArt(request.resource) : await SaveCharacterPng(request);
            }
            catch (Exception error) { result = new { ok = false, error = error.Message }; }
            try
            {
                if (!ended) await Query("String(window.__vallatroImmersive?.characterExportFinish?.(" + json.Serialize(request.id) + "," + json.Serialize(result) + "))");
            }
            catch (Exception) { }
        }
        finally { exporting = false; }
    }

    /// <summary>
    /// Accepts only embedded resource names with the fixed prefix and a webp, png, jpg or jpeg
    /// extension, and returns the resource as a data URL. The checked cast throws if the stream is
    /// longer than int.MaxValue.
    /// </summary>
    private static object ReadCharacterArt(string resource)
    {
        if (resource == null || !resource.StartsWith("character-art.", StringComparison.Ordinal))
            throw new InvalidOperationException("角色图片资源无效。");
        string extension = Path.GetExtension(resource);
        string mime = extension == ".webp" ? "image/webp" : extension == ".png" ? "image/png"
            : (extension == ".jpg" || extension == ".jpeg") ? "image/jpeg" : null;
        if (mime == null) throw new InvalidOperationException("角色图片格式无效。");
        using (var stream = typeof(MiniSession).Assembly.GetManifestResourceStream(resource))
        {
            if (stream == null) throw new InvalidOperationException("未找到角色图片，请更新 TouhouNCM。");
            using (var reader = new BinaryReader(stream))
                return new { dataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(reader.ReadBytes(checked((int)stream.Length))) };
        }
    }

    /// <summary>
    /// length counts base64 characters: it must be positive, at most 8388608 and a multiple of 4.
    /// Chunks are requested at the current offset and each must be non-empty, at most 65536
    /// characters and not past the total. Example: 200000 characters take at least four chunks, 3 ×
    /// 65536 then 3392.
    /// </summary>
    private async Task<byte[]> ReadResultPng(PngExportRequest request)
    {
        if (request.length <= 0 || request.length > 8388608 || request.length % 4 != 0)
            throw new InvalidOperationException("结果图片请求无效，请重新生成。");
        var text = new StringBuilder(request.length);
        while (text.Length < request.length)
        {
            var chunk = await Query("window.__vallatroImmersive?.characterExportChunk?.(" + json.Serialize(request.id) + "," + text.Length + ")");
            if (ended) throw new OperationCanceledException();
            if (String.IsNullOrEmpty(chunk) || chunk.Length > 65536 || text.Length + chunk.Length > request.length)
                throw new InvalidOperationException("结果图片已失效，请重新导出。");
            text.Append(chunk);
        }
        // 8388608 base64 characters decode to at most 6291456 bytes, the same 6 MiB cap that
        // ValidateResultPng enforces.
        return Convert.FromBase64String(text.ToString());
    }

    private async Task<object> SaveCharacterPng(PngExportRequest request)
    {
        byte[] bytes = await ReadResultPng(request);
        ValidateResultPng(bytes);
        var path = await ChoosePngPath(SafePngName(request.fileName));
        if (ended) throw new OperationCanceledException();
        // Cancelling the dialog is reported back as cancelled rather than as an error.
        if (path == null) return new { ok = false, cancelled = true };
        await Task.Run(delegate { WriteResultPng(bytes, path); });
        return new { ok = true };
    }

    /// <summary>
    /// The save dialog runs on its own STA thread, which common dialogs require, with the player's
    /// main window as owner. The TaskCompletionSource hands back the path, or null on cancel.
    /// </summary>
    private Task<string> ChoosePngPath(string name)
    {
        var completion = new TaskCompletionSource<string>();
        var owner = player.MainWindowHandle;
        var thread = new Thread(delegate()
        {
            try
            {
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "保存 TouhouNCM 角色测试图片";
                    dialog.Filter = "PNG 图片 (*.png)|*.png";
                    dialog.DefaultExt = "png";
                    dialog.AddExtension = true;
                    dialog.CheckPathExists = true;
                    dialog.OverwritePrompt = true;
                    dialog.FileName = name;
                    completion.SetResult(dialog.ShowDialog(new ExportOwner(owner)) == DialogResult.OK ? dialog.FileName : null);
                }
            }
            catch (Exception error) { completion.SetException(error); }
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// Removes control and invalid file-name characters, trims dots and spaces, drops a trailing
    /// .png, caps the length at 90 and adds the fixed prefix unless it is already there. Example:
    /// "../a.png" becomes "..a.png", then "a.png", then "a", and finally the prefix plus "a.png".
    /// </summary>
    private static string SafePngName(string name)
    {
        var builder = new StringBuilder();
        foreach (char value in name ?? "") if (!Char.IsControl(value) && Array.IndexOf(Path.GetInvalidFileNameChars(), value) < 0) builder.Append(value);
        string safe = builder.ToString().Trim('.', ' ');
        if (safe.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) safe = safe.Substring(0, safe.Length - 4);
        if (safe.Length > 90) safe = safe.Substring(0, 90);
        return (safe.StartsWith("TouhouNCM-", StringComparison.OrdinalIgnoreCase) ? safe : "TouhouNCM-" + safe) + ".png";
    }

    /// <summary>
    /// At least 33 bytes means the 8-byte signature plus a complete IHDR chunk (length, type, 13
    /// data bytes, CRC). Width and height are read big-endian from IHDR. Example: 4096 × 2048
    /// passes at exactly 8388608 pixels, while 4096 × 4096 fails.
    /// </summary>
    private static void ValidateResultPng(byte[] bytes)
    {
        var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        if (bytes == null || bytes.Length < 33 || bytes.Length > 6 * 1024 * 1024) throw new InvalidOperationException("结果图片大小无效。");
        for (int i = 0; i < signature.Length; i++) if (bytes[i] != signature[i]) throw new InvalidOperationException("只能保存 PNG 结果图片。");
        long width = 0, height = 0;
        for (int i = 16; i < 20; i++) width = width * 256 + bytes[i];
        for (int i = 20; i < 24; i++) height = height * 256 + bytes[i];
        if (width <= 0 || height <= 0 || width > 4096 || height > 4096 || width * height > 8388608)
            throw new InvalidOperationException("结果图片尺寸无效。");
    }

    /// <summary>
    /// Internal and static, so it checks the bytes again itself instead of relying on earlier
    /// callers.
    /// </summary>
    internal static void WriteResultPng(byte[] bytes, string path)
    {
        ValidateResultPng(bytes);
        if (!String.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("请选择以 .png 结尾的文件名。");
        // Re-encode before touching the destination so a hostile renderer blob
        // cannot use an image extension as a generic byte writer or overwrite a
        // PNG-signed file whose contents are not actually a PNG image.
        using (var source = new MemoryStream(bytes, false))
        using (var image = Image.FromStream(source, true, true))
        {
            // The decoder must identify the data as PNG, whatever the signature bytes claimed.
            if (image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid)
                throw new InvalidOperationException("只能保存 PNG 结果图片。");
            using (var result = new Bitmap(image)) result.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    /// <summary>
    /// Called by the mini player form; a failure resets the form so the next tick rebuilds it.
    /// </summary>
    private async void SendCommand(string command, double value)
    {
        try
        {
            await Query("Promise.resolve(window.__vallatroImmersive?.miniAction(" + json.Serialize(command) +
                "," + json.Serialize(value) + ")).then(String)");
        }
        catch (Exception)
        {
            if (!ended) ResetMini();
        }
    }

    /// <summary>
    /// One 3-second timeout covers connecting, rebinding and evaluating. The connection is created
    /// lazily with NativeWake as its callback. Any exception drops the connection before
    /// rethrowing, so the next call reconnects. Returns null when the session has ended or no
    /// endpoint is found.
    /// </summary>
    private async Task<string> Query(string expression)
    {
        await exchange.WaitAsync();
        try
        {
            if (ended) return null;
            using (var cancel = new CancellationTokenSource(3000))
            {
                if (connection == null || !connection.IsOpen)
                {
                    DropConnection();
                    var endpoint = await Launch.MainSocket(port);
                    if (ended || endpoint == null) return null;
                    connection = new NativeCdpConnection(NativeWake);
                    await connection.Connect(endpoint, cancel.Token);
                }
                await connection.RebindIfNeeded(cancel.Token);
                return await connection.Evaluate(expression, cancel.Token);
            }
        }
        catch { DropConnection(); throw; }
        finally { exchange.Release(); }
    }

    /// <summary>
    /// Clearing rendererReady makes the next tick resend the update snapshot on the new connection.
    /// </summary>
    private void DropConnection()
    {
        memoryIdleSince = DateTime.MinValue;
        rendererReady = false;
        if (connection != null) { connection.Dispose(); connection = null; }
    }

    /// <summary>
    /// At shutdown, clears the export token in the renderer, deletes the wake hook and removes the
    /// binding within 1 second. Errors are ignored, and the connection is always dropped.
    /// </summary>
    private async Task DisconnectRenderer()
    {
        await exchange.WaitAsync();
        try
        {
            if (connection == null || !connection.IsOpen) return;
            using (var cancel = new CancellationTokenSource(1000))
            {
                await connection.Evaluate(
                    "(()=>{window.__vallatroImmersive?.characterExportReady?.('');delete window.__vallatroNcmImmersiveNativeWake;return 'closed'})()",
                    cancel.Token);
                await connection.RemoveBinding(cancel.Token);
            }
        }
        catch (Exception) { }
        finally { DropConnection(); exchange.Release(); }
    }

    private void ResetMini()
    {
        if (form != null)
        {
            if (!form.IsDisposed) { form.Detach(); form.Dispose(); }
            form = null;
        }
        if (artwork != null) { artwork.Dispose(); artwork = null; }
        parent = IntPtr.Zero;
        // Clearing the key makes the next snapshot decode the artwork again.
        artworkKey = "";
    }

    /// <summary>
    /// Hides the caption but keeps its form for reuse; ResetCaption also disposes the form.
    /// </summary>
    private void SuspendCaption()
    {
        if (captionForm != null && !captionForm.IsDisposed) captionForm.Suspend();
        captionState = null;
    }

    private void ResetCaption()
    {
        SuspendCaption();
        if (captionForm != null) { captionForm.Dispose(); captionForm = null; }
    }

    private void ReleaseSurfaces() { ResetMini(); ResetCaption(); DropConnection(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Set first so that pending async continuations stop before touching disposed members.
            ended = true;
            updates.Changed -= WakeUpdates;
            timer.Dispose();
            ReleaseSurfaces();
        }
        base.Dispose(disposing);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string type, string title);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Wraps a raw window handle so it can own the save dialog.
    /// </summary>
    private sealed class ExportOwner : IWin32Window
    {
        private readonly IntPtr handle;
        internal ExportOwner(IntPtr handle) { this.handle = handle; }
        public IntPtr Handle { get { return handle; } }
    }
    /// <summary>
    /// Result of one read() call in the renderer; sampledAt is the renderer's Date.now in
    /// milliseconds and is compared with local UTC time.
    /// </summary>
    public sealed class SurfaceSnapshot { public long sampledAt { get; set; } public string value { get; set; } public string error { get; set; } }
    /// <summary>
    /// Property names match the JSON keys built in Tick, so the lower-case names must stay as they
    /// are.
    /// </summary>
    public sealed class SurfaceSnapshots
    {
        public bool ready { get; set; }
        public string updateCommand { get; set; }
        public SurfaceSnapshot mini { get; set; }
        public SurfaceSnapshot caption { get; set; }
        public PngExportRequest pngExport { get; set; }
    }
    /// <summary>
    /// length is the size of the base64 text in characters, not in decoded bytes.
    /// </summary>
    public sealed class PngExportRequest { public string kind { get; set; } public string resource { get; set; } public string id { get; set; } public string fileName { get; set; } public int length { get; set; } }
    public sealed class MiniTrack
    {
        public string title { get; set; }
        public string artist { get; set; }
        public long position { get; set; }
        public long duration { get; set; }
        public bool playing { get; set; }
        public string artworkKey { get; set; }
        public string artwork { get; set; }
        public SurfacePalette palette { get; set; }
    }
}
