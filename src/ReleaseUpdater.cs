/*
 * Checks for a newer stable release, downloads and verifies its installer in the background, and
 * runs that installer silently when asked at exit. Command starts or cancels a Prepare run.
 * Prepare calls Stage on a worker thread. Stage uses ReadRelease to fetch and validate release
 * metadata from the primary API or the mirror, then uses Download to stream the installer into the
 * updates cache. Prepared then locks and verifies the file. The state lives in phase, latest,
 * active and ready, and every SetState raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class ReleaseUpdater : IDisposable
{
    const string Repository = "lorrora/TouhouNCM";
    internal const string Latest = "https://api.github.com/repos/" + Repository + "/releases/latest";
    const string Releases = "https://github.com/" + Repository + "/releases/";
    internal const string Mirror = "https://mirror.example/updates/touhouncm/";
    /// <summary>
    /// 256 MiB, which is 268,435,456 bytes, is the largest installer size a release may declare.
    /// </summary>
    const long MaxInstallerBytes = 256L * 1024L * 1024L;
    /// <summary>
    /// This is an idle limit, not a total one, because Download restarts it after the headers
    /// arrive and after each chunk.
    /// </summary>
    static readonly TimeSpan NetworkIdle = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Matches "v1.2.3" but not "v1.02.3", "v1.2" or "v1.2.3-beta". The \z also rejects a trailing
    /// newline, which $ would allow.
    /// </summary>
    static readonly Regex Tag = new Regex(@"^v(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)\z");
    readonly string installDir;
    readonly string cache;
    readonly Version installed;
    string latest = "";
    /// <summary>
    /// Non-null while a Prepare run is in flight. Command uses its cancellation state to decide
    /// whether to queue a retry.
    /// </summary>
    CancellationTokenSource active;
    /// <summary>
    /// A verified installer owned by this object. Discard and Dispose delete it unless it has been
    /// launched.
    /// </summary>
    Prepared ready;
    /// <summary>
    /// Set when a download is requested while a cancelled run is still unwinding, so Prepare's
    /// finally block starts a fresh run.
    /// </summary>
    bool retry;
    bool disposed;
    bool preferMirror;
    string phase;

    internal event Action Changed;

    internal ReleaseUpdater()
    {
        installDir = Path.GetDirectoryName(Application.ExecutablePath);
        cache = Path.Combine(installDir, "updates");
        Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        installed = new Version(version.Major, version.Minor, version.Build);
        // A portable copy keeps the "portable" phase for good, and Command and CleanOldFiles then
        // do nothing.
        phase = IsInstalled(installDir) ? "idle" : "portable";
    }

    static bool IsInstalled(string directory)
    {
        if (string.Equals(directory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vallatro", "NcmImmersive"), StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            // Reads the uninstall entry's InstallLocation from the 64-bit view. A trailing
            // backslash is trimmed because Path.GetDirectoryName returns the directory without
            // one.
            using (RegistryKey user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey key = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{A43B9781-56A8-4F5F-9277-B072764C99A8}_is1"))
            {
                string location = key == null ? null : key.GetValue("InstallLocation") as string;
                return !string.IsNullOrEmpty(location) && string.Equals(directory, location.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (System.Security.SecurityException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }

    internal sealed class Asset
    {
        /// <summary>
        /// Property names match the JSON field names so JavaScriptSerializer can fill them.
        /// </summary>
        public string name { get; set; }
        public string state { get; set; }
        public string browser_download_url { get; set; }
        public long size { get; set; }
        public string digest { get; set; }
    }

    sealed class Release
    {
        public string tag_name { get; set; }
        public string html_url { get; set; }
        public bool draft { get; set; }
        public bool prerelease { get; set; }
        public Asset[] assets { get; set; }
        /// <summary>
        /// Filled by ReadRelease after parsing, not from the JSON.
        /// </summary>
        internal Version Version;
        internal Asset Installer;
    }

    internal sealed class Prepared : IDisposable
    {
        internal readonly string Tag;
        /// <summary>
        /// Opened read-only with read sharing, so the file cannot be rewritten or deleted by others
        /// between verification and launch.
        /// </summary>
        readonly FileStream held;
        bool started;

        internal Prepared(string path, string tag, Version expected, long size, string digest)
        {
            Tag = tag;
            held = File.OpenRead(path);
            // Any failed check closes the handle before rethrowing. Download's catch then deletes
            // the file.
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                if (held.Length != size || (info.ProductName ?? "").Trim() != "TouhouNCM" ||
                    new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart) != expected) throw new InvalidDataException("安装包的产品名或版本与发布信息不符。");
                // The hash is read from the start of the held stream. The expected digest has the
                // form "sha256:" plus hex, compared case-insensitively.
                using (SHA256 sha = SHA256.Create()) if (!string.Equals("sha256:" + BitConverter.ToString(sha.ComputeHash(held)).Replace("-", ""), digest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装包校验值与发布信息不符。");
            }
            catch { held.Dispose(); throw; }
        }

        internal void Install(string directory)
        {
            // The log is written next to the installer in the cache directory.
            string log = Path.Combine(Path.GetDirectoryName(held.Name), "last-install.log");
            string args = "/VERYSILENT /SUPPRESSMSGBOXES /SP- /NORESTART /NOCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /TOUHOUNCMAUTO=1 /LOG=\"" + log + "\" /DIR=\"" + directory + "\"";
            ProcessStartInfo start = new ProcessStartInfo(held.Name, args) { UseShellExecute = false, CreateNoWindow = true };
            // started becomes true only after the launch succeeds, so Dispose deletes a file that
            // never ran. The process is not waited on.
            using (Process.Start(start)) started = true;
        }

        public void Dispose()
        {
            string path = held.Name;
            held.Dispose();
            if (!started) DeleteFile(path);
        }
    }

    internal object Snapshot { get { return new { state = phase, tag = latest }; } }

    internal void Command(string command)
    {
        if (disposed || phase == "portable") return;
        // Cancel drops any queued retry, deletes a ready installer and reports idle at once.
        // Prepare then skips its own state change because its token is cancelled.
        if (command == "cancel") { retry = false; Discard(); if (active != null) active.Cancel(); SetState("idle", ""); return; }
        if (command != "download" && command != "download-mirror") return;
        // Recorded even when no run starts now, but a run already in flight keeps the choice it
        // captured.
        preferMirror = command == "download-mirror";
        // A request during a live, uncancelled run is ignored.
        if (active == null) Prepare();
        else if (active.IsCancellationRequested) retry = true;
    }

    async void Prepare()
    {
        CancellationTokenSource operation = new CancellationTokenSource();
        // The mirror choice is captured so later commands cannot change it mid-run.
        bool mirrorFirst = preferMirror;
        active = operation;
        Discard();
        SetState("downloading", "");
        try
        {
            // Network and hashing run off the caller's thread. This await has no ConfigureAwait,
            // so state updates and Changed resume on the caller's context.
            Prepared prepared = await Task.Run(async delegate
            {
                using (HttpClient http = OpenClient(installed)) return await Stage(http, installed, cache, operation.Token, mirrorFirst).ConfigureAwait(false);
            });
            // A result from a disposed or cancelled run is thrown away and its file deleted.
            if (!disposed && !operation.IsCancellationRequested)
            {
                ready = prepared;
                // A null result means no newer release, which is reported as "current".
                SetState(prepared == null ? "current" : "ready", prepared == null ? "" : prepared.Tag);
            }
            else if (prepared != null) prepared.Dispose();
        }
        catch (Exception) { if (!disposed && !operation.IsCancellationRequested) SetState("error", ""); }
        finally
        {
            // active is cleared before a retry so the new Prepare sees no run in progress.
            active = null;
            operation.Dispose();
            if (retry && !disposed) { retry = false; Prepare(); }
        }
    }

    void SetState(string value, string tag)
    {
        phase = value;
        latest = tag;
        if (Changed != null) Changed();
    }

    internal static HttpClient OpenClient(Version version)
    {
        // Redirects are off so OpenAsset can check each hop itself. Only TLS 1.2 is allowed.
        HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, SslProtocols = SslProtocols.Tls12 };
        // Caps buffered bodies such as the metadata JSON at 512 KB. The installer is streamed, not
        // buffered.
        HttpClient http = new HttpClient(handler) { MaxResponseContentBufferSize = 512L * 1024L };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TouhouNCM/" + version);
        return http;
    }

    static async Task<Release> ReadRelease(HttpClient http, bool mirror, Version current, CancellationToken token)
    {
        using (CancellationTokenSource step = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // The metadata request gets 10 seconds, on top of the caller's cancellation.
            step.CancelAfter(TimeSpan.FromSeconds(10));
            using (HttpResponseMessage response = await http.GetAsync(mirror ? Mirror + "latest.json" : Latest, step.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Release release;
                try { release = new JavaScriptSerializer().Deserialize<Release>(text); }
                catch (ArgumentException error) { throw new InvalidDataException("版本信息格式无效。", error); }
                catch (InvalidOperationException error) { throw new InvalidDataException("版本信息格式无效。", error); }
                // Rejects drafts, prereleases, malformed tags and any page URL that is not the
                // expected release page for that tag.
                if (release == null || release.draft || release.prerelease || !Tag.IsMatch(release.tag_name ?? "") || !Version.TryParse(release.tag_name.Substring(1), out release.Version) || release.html_url != Releases + "tag/" + release.tag_name) throw new InvalidDataException("无效的正式版本信息。");
                if (release.Version > current)
                {
                    // For tag v1.4.2 the expected asset name carries "1.4.2".
                    string name = "TouhouNCM-" + release.Version + "-Setup-x64.exe";
                    Asset asset = Array.Find(release.assets ?? new Asset[0], item => item != null && item.name == name);
                    // The asset must be fully uploaded, no larger than the cap, and served from
                    // the release's own download path.
                    if (asset == null || asset.state != "uploaded" || asset.size <= 0 || asset.size > MaxInstallerBytes || asset.browser_download_url != Releases + "download/" + release.tag_name + "/" + name) throw new InvalidDataException("发布版本缺少 Windows 安装包。");
                    release.Installer = asset;
                }
                return release;
            }
        }
    }

    static bool SourceFailed(Exception error)
    {
        // These errors mark a source as unusable, so the other source is tried. Any other
        // exception propagates.
        return error is HttpRequestException || error is IOException || error is InvalidDataException || error is OperationCanceledException || error is ObjectDisposedException || error is WebException;
    }

    internal static async Task<Prepared> Stage(HttpClient http, Version current, string directory, CancellationToken token, bool mirrorFirst = false)
    {
        Release release = null;
        try { release = await ReadRelease(http, mirrorFirst, current, token).ConfigureAwait(false); }
        catch (Exception error) { token.ThrowIfCancellationRequested(); if (!SourceFailed(error)) throw; mirrorFirst = !mirrorFirst; }
        if (release == null) release = await ReadRelease(http, mirrorFirst, current, token).ConfigureAwait(false);
        // Nothing newer means nothing to download, so the result is null.
        if (release.Version <= current) return null;
        Directory.CreateDirectory(directory);
        try { return await Download(http, directory, release, mirrorFirst, token).ConfigureAwait(false); }
        catch (Exception error) { token.ThrowIfCancellationRequested(); if (!SourceFailed(error)) throw; }
        // Falls back to the other source. A failure here propagates to Prepare.
        return await Download(http, directory, release, !mirrorFirst, token).ConfigureAwait(false);
    }

    static async Task<Prepared> Download(HttpClient http, string directory, Release release, bool mirror, CancellationToken token)
    {
        Asset asset = release.Installer;
        // The mirror path is tag/name under the mirror root.
        string source = mirror ? Mirror + release.tag_name + "/" + asset.name : asset.browser_download_url;
        Uri uri = new Uri(source);
        // The random name avoids collisions, and CreateNew refuses an existing file. The "setup-"
        // prefix is what CleanOldFiles matches.
        string path = Path.Combine(directory, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            using (CancellationTokenSource step = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                step.CancelAfter(NetworkIdle);
                // One step token covers the headers wait and each read. Disposing the response on
                // cancel unblocks a stalled read.
                using (HttpResponseMessage response = await OpenAsset(http, uri, mirror, step.Token).ConfigureAwait(false))
                using (step.Token.Register(response.Dispose))
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    long? expectedSize = response.Content.Headers.ContentLength;
                    // A declared Content-Length must equal the release size. A missing header
                    // falls through to the byte count checks.
                    if (expectedSize.HasValue && expectedSize != asset.size) throw new InvalidDataException("安装包长度不符。");
                    byte[] buffer = new byte[64 * 1024];
                    step.CancelAfter(NetworkIdle);
                    for (int read; (read = await stream.ReadAsync(buffer, 0, buffer.Length, step.Token).ConfigureAwait(false)) > 0; )
                    {
                        // Stops before writing past the declared size.
                        if (file.Position + read > asset.size) throw new InvalidDataException("安装包超出发布大小。");
                        file.Write(buffer, 0, read);
                        step.CancelAfter(NetworkIdle);
                    }
                    // A cancelled read may end as a zero-length read after the response is
                    // disposed, so cancellation is checked explicitly.
                    step.Token.ThrowIfCancellationRequested();
                    if (file.Position != asset.size) throw new InvalidDataException("安装包下载不完整。");
                }
            }
            // Checked after the file is closed so a cancel during the last chunk does not hand
            // back a file.
            token.ThrowIfCancellationRequested();
            return new Prepared(path, release.tag_name, release.Version, asset.size, asset.digest);
        }
        catch { DeleteFile(path); throw; }
    }

    static async Task<HttpResponseMessage> OpenAsset(HttpClient http, Uri uri, bool mirror, CancellationToken token)
    {
        // Up to five requests. If every one redirects, the loop gives up.
        for (int redirects = 0; redirects < 5; redirects++)
        {
            HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK) return response;
            using (response)
            {
                int status = (int)response.StatusCode;
                Uri location = response.Headers.Location;
                // Any status other than 200 that is not a 3xx with a Location header is a plain
                // failure.
                if (status < 300 || status > 399 || location == null) throw new HttpRequestException("安装包下载失败。");
                // The mirror must answer with 200 directly.
                if (mirror) throw new InvalidDataException("备用更新源需要提供安装包直链。");
                // A relative Location is resolved against the current URI.
                uri = new Uri(uri, location);
                // Each hop must be HTTPS on the default port, with no user info, and go to one of
                // the listed asset hosts.
                if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
                    (uri.Host != "release-assets.githubusercontent.com" && uri.Host != "objects.githubusercontent.com" && uri.Host != "github-releases.githubusercontent.com")) throw new InvalidDataException("安装包跳转到了未知来源。");
            }
        }
        throw new HttpRequestException("安装包重定向次数过多。");
    }

    internal void InstallOnExit()
    {
        if (ready == null) return;
        // Launch failures are ignored, so exit is never blocked.
        try { ready.Install(installDir); }
        catch (Exception) { }
    }

    internal void CleanOldFiles()
    {
        if (phase == "portable" || !Directory.Exists(cache)) return;
        // A file still held open by a Prepared instance fails to delete, and DeleteFile skips it.
        try { foreach (string path in Directory.EnumerateFiles(cache, "setup-*.exe")) DeleteFile(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    void Discard()
    {
        if (ready != null) { ready.Dispose(); ready = null; }
    }

    public void Dispose()
    {
        // Set first so that Prepare's pending continuation discards its result and does not change
        // state.
        disposed = true;
        if (active != null) active.Cancel();
        Discard();
    }
}
