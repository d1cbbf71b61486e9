/*
 * Drives ReleaseUpdater.Stage against a fake HTTP handler to check which release sources it uses,
 * how it falls back and what it refuses. Served maps absolute URLs to canned responses and records
 * every request, so tests can assert which addresses were never fetched. Release builds release
 * metadata whose asset digest is the SHA-256 of the installer built beside the tests, so an
 * unaltered download matches it. Each test instance stages into its own temporary directory, which
 * Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public sealed class UpdaterTests : IDisposable
{
    const string Releases = "https://github.com/lorrora/TouhouNCM/releases/";
    readonly string directory = Path.Combine(Path.GetTempPath(), "touhouncm-updates-" + Guid.NewGuid().ToString("N"));
    readonly byte[] installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TouhouNCM.exe"));
    readonly Served served = new Served();

    /// <summary>
    /// Directory.Delete throws DirectoryNotFoundException, an IOException, when Stage never created
    /// the folder, so that case is ignored.
    /// </summary>
    public void Dispose() { try { Directory.Delete(directory, true); } catch (IOException) { } }

    /// <summary>Answers the routes it was given and 404 elsewhere, recording what was asked.</summary>
    sealed class Served : HttpMessageHandler
    {
        internal readonly Dictionary<string, Func<HttpResponseMessage>> Routes = new Dictionary<string, Func<HttpResponseMessage>>();
        internal readonly List<string> Asked = new List<string>();
        /// <summary>
        /// Every request is recorded under the lock before it is answered synchronously; URLs with
        /// no route get 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            string url = request.RequestUri.AbsoluteUri;
            lock (Asked) Asked.Add(url);
            Func<HttpResponseMessage> route;
            return Task.FromResult(Routes.TryGetValue(url, out route) ? route() : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    /// <summary>
    /// Returns a factory, so each request gets its own response object; a null body becomes empty
    /// content.
    /// </summary>
    static Func<HttpResponseMessage> Answer(HttpStatusCode status, byte[] body = null)
    {
        return () => new HttpResponseMessage(status) { Content = new ByteArrayContent(body ?? new byte[0]) };
    }

    /// <summary>
    /// Builds the release entry. The asset name drops the tag's leading "v", so v1.0.0 yields a
    /// name with 1.0.0. Size and digest come from the installer bytes, with the digest as lowercase
    /// hex after "sha256:". The download URL falls back to the releases download path unless
    /// assetUrl is given.
    /// </summary>
    string Release(string tag, string assetUrl = null)
    {
        string name = "TouhouNCM-" + tag.Substring(1) + "-Setup-x64.exe";
        return new JavaScriptSerializer().Serialize(new
        {
            tag_name = tag, html_url = Releases + "tag/" + tag, draft = false, prerelease = false,
            assets = new[] { new { name, state = "uploaded", size = installer.LongLength, digest = "sha256:" + BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(installer)).Replace("-", "").ToLowerInvariant(), browser_download_url = assetUrl ?? Releases + "download/" + tag + "/" + name } }
        });
    }

    /// <summary>
    /// An HttpClient over a bare handler follows no redirects, so Stage itself sees every 302 and
    /// decides whether to follow it.
    /// </summary>
    Task<ReleaseUpdater.Prepared> Stage(Version current)
    {
        return ReleaseUpdater.Stage(new HttpClient(served), current, directory, CancellationToken.None);
    }

    [Fact]
    public async Task StageDownloadsANewerReleaseThroughTheAllowedRedirect()
    {
        const string cdn = "https://objects.githubusercontent.com/release/setup.exe";
        served.Routes[ReleaseUpdater.Latest] = Answer(HttpStatusCode.OK, System.Text.Encoding.UTF8.GetBytes(Release("v1.0.0")));
        served.Routes[Releases + "download/v1.0.0/TouhouNCM-1.0.0-Setup-x64.exe"] = () => { var moved = new HttpResponseMessage(HttpStatusCode.Found); moved.Headers.Location = new Uri(cdn); return moved; };
        served.Routes[cdn] = Answer(HttpStatusCode.OK, installer);
        using (ReleaseUpdater.Prepared prepared = await Stage(new Version(0, 9, 0)))
        {
            Assert.NotNull(prepared);
            Assert.Equal("v1.0.0", prepared.Tag);
            // Exactly one staged setup file exists while Prepared is alive, and disposing Prepared
            // removes it.
            Assert.Single(Directory.GetFiles(directory, "setup-*.exe"));
        }
        Assert.Empty(Directory.GetFiles(directory));
        // An equal version is not newer, so Stage returns null.
        Assert.Null(await Stage(new Version(1, 0, 0)));
    }

    [Fact]
    public async Task StageFallsBackToTheMirrorWhenTheFirstSourceFails()
    {
        // The primary query fails with 500, so both the metadata and the installer must come from
        // the mirror paths.
        served.Routes[ReleaseUpdater.Latest] = Answer(HttpStatusCode.InternalServerError);
        served.Routes[ReleaseUpdater.Mirror + "latest.json"] = Answer(HttpStatusCode.OK, System.Text.Encoding.UTF8.GetBytes(Release("v1.0.0")));
        served.Routes[ReleaseUpdater.Mirror + "v1.0.0/TouhouNCM-1.0.0-Setup-x64.exe"] = Answer(HttpStatusCode.OK, installer);
        using (ReleaseUpdater.Prepared prepared = await Stage(new Version(0, 9, 0))) Assert.Equal("v1.0.0", prepared.Tag);
    }

    [Fact]
    public async Task StageRefusesAnAssetFromAnUnknownAddressOrAWrongInstaller()
    {
        const string foreign = "https://downloads.example/TouhouNCM-1.0.0-Setup-x64.exe";
        served.Routes[ReleaseUpdater.Latest] = Answer(HttpStatusCode.OK, System.Text.Encoding.UTF8.GetBytes(Release("v1.0.0", foreign)));
        served.Routes[foreign] = Answer(HttpStatusCode.OK, installer);
        // An asset URL outside the releases path is refused before any request is made to it.
        await Assert.ThrowsAnyAsync<Exception>(() => Stage(new Version(0, 9, 0)));
        Assert.DoesNotContain(foreign, served.Asked);

        const string elsewhere = "https://elsewhere.example/setup.exe";
        served.Routes[ReleaseUpdater.Latest] = Answer(HttpStatusCode.OK, System.Text.Encoding.UTF8.GetBytes(Release("v1.0.0")));
        served.Routes[Releases + "download/v1.0.0/TouhouNCM-1.0.0-Setup-x64.exe"] = () => { var moved = new HttpResponseMessage(HttpStatusCode.Found); moved.Headers.Location = new Uri(elsewhere); return moved; };
        served.Routes[elsewhere] = Answer(HttpStatusCode.OK, installer);
        // A redirect to an unknown host is refused without being followed.
        await Assert.ThrowsAnyAsync<Exception>(() => Stage(new Version(0, 9, 0)));
        Assert.DoesNotContain(elsewhere, served.Asked);

        served.Routes[Releases + "download/v1.0.0/TouhouNCM-1.0.0-Setup-x64.exe"] = Answer(HttpStatusCode.OK, installer);
        // Renames every tag and file to 1.2.0 while the digest still matches the served bytes; the
        // asset is fetched, yet staging fails.
        served.Routes[ReleaseUpdater.Latest] = Answer(HttpStatusCode.OK, System.Text.Encoding.UTF8.GetBytes(Release("v1.0.0").Replace("v1.0.0", "v1.2.0").Replace("1.0.0-Setup", "1.2.0-Setup")));
        served.Routes[Releases + "download/v1.2.0/TouhouNCM-1.2.0-Setup-x64.exe"] = Answer(HttpStatusCode.OK, installer);
        await Assert.ThrowsAnyAsync<Exception>(() => Stage(new Version(0, 9, 0)));
        Assert.Contains(Releases + "download/v1.2.0/TouhouNCM-1.2.0-Setup-x64.exe", served.Asked);

        byte[] damaged = (byte[])installer.Clone();
        damaged[damaged.Length - 1] ^= 1;
        served.Routes[ReleaseUpdater.Latest] = Answer(HttpStatusCode.OK, System.Text.Encoding.UTF8.GetBytes(Release("v1.0.0")));
        served.Routes[Releases + "download/v1.0.0/TouhouNCM-1.0.0-Setup-x64.exe"] = Answer(HttpStatusCode.InternalServerError);
        served.Routes[ReleaseUpdater.Mirror + "v1.0.0/TouhouNCM-1.0.0-Setup-x64.exe"] = Answer(HttpStatusCode.OK, damaged);
        // The primary download fails, and the mirror serves bytes with one flipped bit, so the
        // digest no longer matches; staging throws and keeps no file.
        await Assert.ThrowsAnyAsync<Exception>(() => Stage(new Version(0, 9, 0)));
        Assert.Contains(ReleaseUpdater.Mirror + "v1.0.0/TouhouNCM-1.0.0-Setup-x64.exe", served.Asked);
        Assert.Empty(Directory.GetFiles(directory));
    }
}
