/*
 * Runs the page script inside a live client process and checks it through the same DevTools paths
 * the launcher uses. StandInClient starts that process once, on a free debugging port, and the
 * xunit collection fixture shares it with every PageTests test, so all tests act on one page in
 * turn. Each test calls Connect, which injects the embedded script again and opens a
 * NativeCdpConnection whose wake callback fills the woken queue. Eval and Until then run
 * expressions through that connection. Because the page is shared, the tests that lock the caption
 * or set an export session undo it at their end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// The launcher's own runs look for running clients, so no test runs beside the stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in client, started once with a free DevTools port for all the page tests.</summary>
public sealed class StandInClient : IDisposable
{
    internal readonly int Port;
    readonly Process process;

    public StandInClient()
    {
        // Binding a loopback listener to port 0 lets the OS pick a free port, which is read and
        // released just before the client is told to serve DevTools on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        process = Process.Start(LauncherTests.Exe(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloudmusic.exe"), "--remote-debugging-address=127.0.0.1 --remote-debugging-port=" + Port));
    }

    internal async Task<Uri> Page()
    {
        // Polls Launch.MainSocket every 250 ms for up to 30 s until it returns the page's socket
        // address; a WebException while the endpoint is not answering yet counts as not ready.
        for (DateTime deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(250))
        {
            try { Uri endpoint = await Launch.MainSocket(Port); if (endpoint != null) return endpoint; }
            catch (WebException) { }
        }
        throw new TimeoutException("the stand-in client did not serve its page");
    }

    /// <summary>Evaluates the embedded client.js through Launch's own evaluation, as Launch.Run does.</summary>
    internal async Task<string> Inject() { return await Launch.Evaluate(await Page(), Launch.EmbeddedScript()); }

    /// <summary>
    /// Kill throws InvalidOperationException when the process has already exited, so that case is
    /// ignored; the handle is released either way.
    /// </summary>
    public void Dispose() { try { process.Kill(); process.WaitForExit(10000); } catch (InvalidOperationException) { } process.Dispose(); }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInClient> { }

[Collection("stand-in")]
public sealed class PageTests : IDisposable
{
    readonly StandInClient client;
    /// <summary>
    /// Receives whatever the page sends through the connection's wake callback; tests look here for
    /// their session id or for "updates".
    /// </summary>
    readonly ConcurrentQueue<string> woken = new ConcurrentQueue<string>();
    /// <summary>
    /// Raised to 32 MiB (33,554,432 characters), far above the default of 2,097,152, because
    /// snapshots carry base64 artwork.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    /// <summary>
    /// xunit builds a new PageTests for each test, so Dispose closes the one connection that this
    /// test's Connect opened.
    /// </summary>
    NativeCdpConnection connection;

    public PageTests(StandInClient client) { this.client = client; }
    public void Dispose() { if (connection != null) connection.Dispose(); }

    /// <summary>
    /// Injection must answer "ready" before connecting, so the window API exists for every later
    /// Eval; the connect itself gets 10 s.
    /// </summary>
    async Task<NativeCdpConnection> Connect()
    {
        Assert.Equal("ready", await client.Inject());
        connection = new NativeCdpConnection(woken.Enqueue);
        using (var timeout = new CancellationTokenSource(10000)) await connection.Connect(await client.Page(), timeout.Token);
        return connection;
    }

    /// <summary>
    /// Each evaluation has its own 10 s limit and needs Connect to have set connection.
    /// </summary>
    async Task<string> Eval(string expression)
    {
        using (var timeout = new CancellationTokenSource(10000)) return await connection.Evaluate(expression, timeout.Token);
    }

    /// <summary>
    /// Evaluates up to 100 times, waiting 100 ms after each rejected value, and returns the first
    /// value done accepts. done sees the raw result, which may be null. On timeout the message
    /// names the last value seen.
    /// </summary>
    async Task<string> Until(string expression, Func<string, bool> done)
    {
        string value = null;
        for (int tries = 0; tries < 100; tries++, await Task.Delay(100)) if (done(value = await Eval(expression))) return value;
        throw new TimeoutException(expression + " stayed " + value);
    }

    /// <summary>
    /// A second injection must still answer "ready" and leave exactly one panel.
    /// </summary>
    [Fact]
    public async Task TheEmbeddedScriptAnswersReadyAgainOnASecondInjection()
    {
        Assert.Equal("ready", await client.Inject());
        Assert.Equal("ready", await client.Inject());
        await Connect();
        Assert.Equal("1", await Eval("String(document.querySelectorAll('#vallatro-immersive-panel').length)"));
    }

    [Fact]
    public async Task TheDetachScriptRemovesThePageScriptAndItsPanel()
    {
        // Later tests get the script back because their Connect injects it again.
        await Connect();
        Assert.Equal("removed", await Eval(Launch.DetachScript));
        Assert.Equal("undefined|true", await Eval("typeof window.__vallatroImmersive+'|'+!document.getElementById('vallatro-immersive-panel')"));
    }

    [Fact]
    public async Task MiniSnapshotAndMiniActionFollowAndDriveThePlayer()
    {
        await Connect();
        // Waits for a snapshot that carries artwork; the result may be null early on, hence the
        // null check.
        string first = await Until("window.__vallatroImmersive.miniSnapshot('')", value => value != null && value.Contains("\"artwork\""));
        var track = json.Deserialize<MiniSession.MiniTrack>(first);
        Assert.False(string.IsNullOrEmpty(track.title));
        Assert.False(string.IsNullOrEmpty(track.artist));
        Assert.True(track.duration > 0);
        using (var stream = new MemoryStream(Convert.FromBase64String(track.artwork))) using (var artwork = Image.FromStream(stream)) Assert.True(artwork.Width > 0);
        // Only checks that SurfaceColors accepts the palette without throwing.
        new SurfaceColors(track.palette);
        // Passing back the key just received makes the page leave the artwork out, while the key
        // and the palette stay the same.
        var again = json.Deserialize<MiniSession.MiniTrack>(await Eval("window.__vallatroImmersive.miniSnapshot(" + json.Serialize(track.artworkKey) + ")"));
        Assert.Null(again.artwork);
        Assert.Equal(track.artworkKey, again.artworkKey);
        Assert.True(SurfacePalette.Same(track.palette, again.palette));

        Func<Task<MiniSession.MiniTrack>> read = async () => json.Deserialize<MiniSession.MiniTrack>(await Eval("window.__vallatroImmersive.miniSnapshot('')"));
        // "play" toggles, so it is sent only when the player is already playing; either way the
        // player ends up paused.
        await Eval("String(window.__vallatroImmersive.miniAction('seek', 1000))");
        if ((await read()).playing) await Eval("String(window.__vallatroImmersive.miniAction('play', 0))");
        Assert.False((await read()).playing);
        // While the player is paused, the position reads back exactly where the seek put it.
        await Eval("String(window.__vallatroImmersive.miniAction('seek', 6500))");
        Assert.Equal(6500, (await read()).position);
        await Eval("String(window.__vallatroImmersive.miniAction('play', 0))");
        // Polls because playback starting is not seen on the very next read.
        await Until("String(window.__vallatroImmersive.miniSnapshot('').includes('\"playing\":true'))", value => value == "true");
        string title = (await read()).title;
        Assert.Equal("true", await Eval("String(window.__vallatroImmersive.miniAction('next', 0))"));
        Assert.NotEqual(title, (await read()).title);
    }

    [Fact]
    public async Task DesktopCaptionGivesTheLineItsWordsAndTranslationAndFollowsLock()
    {
        await Connect();
        // Seeks, then waits for a caption that has the settled field.
        await Eval("String(window.__vallatroImmersive.miniAction('seek', 1500))");
        string text = await Until("window.__vallatroImmersive.desktopCaption('')", value => value.Contains("\"settled\""));
        var state = json.Deserialize<DesktopCaptionState>(text);
        Assert.False(state.locked);
        Assert.True(state.word);
        Assert.True(state.words.Length > 1);
        // The words must tile the line: their texts join into the line text, the first starts with
        // the line, and each starts where the previous one ends. For example, a word at 1200
        // lasting 300 forces the next to start at 1500.
        Assert.Equal(state.text, string.Concat(Array.ConvertAll(state.words, word => word.text)));
        Assert.Equal(state.startMs, state.words[0].startMs);
        for (int i = 1; i < state.words.Length; i++) Assert.Equal(state.words[i - 1].startMs + state.words[i - 1].durationMs, state.words[i].startMs);
        Assert.True(state.words[state.words.Length - 1].startMs < state.endMs && state.startMs <= state.positionMs);
        Assert.False(string.IsNullOrEmpty(state.translation));
        // The lock must show in the next caption; unlocking afterwards leaves the shared page
        // unlocked for other tests.
        await Eval("String(window.__vallatroImmersive.desktopAction('lock'))");
        Assert.True(json.Deserialize<DesktopCaptionState>(await Eval("window.__vallatroImmersive.desktopCaption('')")).locked);
        await Eval("String(window.__vallatroImmersive.desktopAction('unlock'))");
    }

    [Fact]
    public async Task TheCharacterTestQueuesAPortraitThenAPngThatMiniSessionWrites()
    {
        await Connect();
        const string panel = "document.getElementById('vallatro-immersive-panel')";
        // With an empty session id, clicking test queues nothing, so take yields null.
        await Eval("window.__vallatroImmersive.characterExportReady('');" + panel + ".querySelector('[data-action=test]').click();''");
        Assert.Null(await Eval("JSON.stringify(window.__vallatroImmersive.characterExportTake())==='null'?null:'queued'"));

        // With session s1, the click queues a portrait request whose id is prefixed with the
        // session and names a manifest resource of MiniSession's assembly.
        await Eval("window.__vallatroImmersive.characterExportReady('s1');" + panel + ".querySelector('[data-action=test]').click();''");
        var portrait = json.Deserialize<MiniSession.PngExportRequest>(await Eval("JSON.stringify(window.__vallatroImmersive.characterExportTake())"));
        Assert.Equal("portrait", portrait.kind);
        Assert.StartsWith("s1:", portrait.id);
        byte[] art;
        using (Stream stream = typeof(MiniSession).Assembly.GetManifestResourceStream(portrait.resource)) { Assert.NotNull(stream); art = new BinaryReader(stream).ReadBytes((int)stream.Length); }
        // Answers the portrait with that resource as a PNG data URL, then waits for save to become
        // enabled.
        await Eval("String(window.__vallatroImmersive.characterExportFinish(" + json.Serialize(portrait.id) + ",{dataUrl:'data:image/png;base64," + Convert.ToBase64String(art) + "'}))");
        await Until("String(" + panel + ".querySelector('[data-action=save]').disabled)", value => value == "false");

        await Eval(panel + ".querySelector('[data-action=save]').click();''");
        // Saving queues a png request, and by then the page has woken the native side with the
        // session id.
        var png = json.Deserialize<MiniSession.PngExportRequest>(await Eval("JSON.stringify(window.__vallatroImmersive.characterExportTake())"));
        Assert.Equal("png", png.kind);
        Assert.Matches("^TouhouNCM-.+\\.png$", png.fileName);
        Assert.Contains("s1", woken);
        var text = new StringBuilder();
        while (text.Length < png.length) text.Append(await Eval("window.__vallatroImmersive.characterExportChunk(" + json.Serialize(png.id) + "," + text.Length + ")"));
        string path = Path.Combine(Path.GetTempPath(), "touhouncm-" + Guid.NewGuid().ToString("N") + ".png");
        MiniSession.WriteResultPng(Convert.FromBase64String(text.ToString()), path);
        using (var written = Image.FromFile(path)) Assert.Equal(480, written.Width);
        File.Delete(path);
        await Eval("String(window.__vallatroImmersive.characterExportFinish(" + json.Serialize(png.id) + ",{ok:true}))");
        // Reporting ok makes the panel show its saved message; clearing the session afterwards
        // makes later clicks queue nothing.
        Assert.Equal("图片已保存。", await Eval(panel + ".querySelector('[data-outcome]').textContent"));
        await Eval("window.__vallatroImmersive.characterExportReady('');''");
    }

    [Fact]
    public async Task AnUpdateClickWakesTheNativeSideAndIsHandedOverOnce()
    {
        await Connect();
        // With nothing clicked, an idle sync hands back an empty command.
        Assert.Equal("", await Eval("window.__vallatroImmersive.updates.nativeSync({state:'idle',tag:''})"));
        await Eval("document.querySelector('#vallatro-immersive-panel [data-command=download]').click();''");
        // The trivial expression only paces the wait for "updates" to reach the wake queue.
        await Until("''", value => woken.Contains("updates"));
        // The click is handed over once, as "download"; a sync that reports downloading gets
        // nothing, and no download buttons remain in the panel.
        Assert.Equal("download", await Eval("window.__vallatroImmersive.updates.nativeSync({state:'idle',tag:''})"));
        Assert.Equal("", await Eval("window.__vallatroImmersive.updates.nativeSync({state:'downloading',tag:''})"));
        Assert.Equal("0", await Eval("String(document.querySelectorAll('#vallatro-immersive-panel [data-command^=download]').length)"));
    }

    [Fact]
    public async Task ReclaimIdleMemoryIsAcceptedByThePage()
    {
        await Connect();
        using (var timeout = new CancellationTokenSource(10000)) Assert.True(await connection.ReclaimIdleMemory(timeout.Token));
    }
}
