// Stand-in for the NetEase Cloud Music desktop client (cloudmusic.exe), a Chromium-based Windows
// program that is not to be had here. It starts Debian's Chromium headless on app.html beside it and
// serves the DevTools port the launcher gave it (--remote-debugging-port=N) as a small proxy: GET
// /json/list answers Chromium's list with app.html shown as the client's main page and its socket
// address on port N; every other request, the page's WebSocket among them, is passed through to
// Chromium byte for byte. Chromium ends with this process (setpriv's parent-death signal), and this
// process ends with Chromium.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Main reads the debugging flags, where a later flag wins over an earlier one, and starts Chromium
/// with a throwaway profile on a loopback port that FreePort finds and then releases. Only when a
/// port was given does it accept connections, in a background loop; it returns 0 after Chromium
/// exits and then tries to delete the profile. Serve reads each request head one byte at a time up
/// to the blank line. It answers /json and /json/list itself, using List to rewrite Chromium's
/// list; any other request has its head replayed to Chromium and is then piped both ways until
/// either direction ends.
/// </summary>
static class CloudMusic
{
    const string MainPage = "orpheus://orpheus/pub/app.html";

    static int Main(string[] args)
    {
        string address = "127.0.0.1"; int port = 0;
        foreach (string arg in args)
        {
            if (arg.StartsWith("--remote-debugging-port=", StringComparison.Ordinal)) port = int.Parse(arg.Substring(24));
            else if (arg.StartsWith("--remote-debugging-address=", StringComparison.Ordinal)) address = arg.Substring(27);
        }
        string page = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.html")).AbsoluteUri;
        string profile = Path.Combine(Path.GetTempPath(), "cloudmusic-stand-in-" + Guid.NewGuid().ToString("N"));
        int inner = FreePort();
        var start = new ProcessStartInfo("setpriv", "--pdeathsig KILL -- " + (Environment.GetEnvironmentVariable("CHROMIUM") ?? "/usr/bin/chromium") +
            " --headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync" +
            " --autoplay-policy=no-user-gesture-required --user-data-dir=" + profile + " --remote-debugging-address=127.0.0.1 --remote-debugging-port=" + inner + " " + page)
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        using (Process chromium = Process.Start(start))
        {
            chromium.ErrorDataReceived += delegate { }; chromium.OutputDataReceived += delegate { };
            chromium.BeginErrorReadLine(); chromium.BeginOutputReadLine();
            if (port != 0)
            {
                var listener = new TcpListener(IPAddress.Parse(address), port);
                listener.Start();
                Task.Run(async () => { while (true) { TcpClient client = await listener.AcceptTcpClientAsync(); var _ = Serve(client, inner); } });
            }
            chromium.WaitForExit();
        }
        try { Directory.Delete(profile, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return 0;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    static async Task Serve(TcpClient client, int inner)
    {
        using (client)
        using (NetworkStream downstream = client.GetStream())
        {
            var head = new MemoryStream();
            var one = new byte[1];
            while (!EndsWithBlankLine(head))
            {
                if (await downstream.ReadAsync(one, 0, 1) == 0) return;
                head.WriteByte(one[0]);
            }
            string[] request = Encoding.ASCII.GetString(head.ToArray()).Split(' ');
            int outerPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
            if (request.Length > 1 && (request[1] == "/json/list" || request[1] == "/json"))
            {
                byte[] body = Encoding.UTF8.GetBytes(List(inner, outerPort));
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=UTF-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                await downstream.WriteAsync(answer, 0, answer.Length);
                await downstream.WriteAsync(body, 0, body.Length);
                return;
            }
            using (var chromium = new TcpClient())
            {
                await chromium.ConnectAsync(IPAddress.Loopback, inner);
                using (NetworkStream upstream = chromium.GetStream())
                {
                    await upstream.WriteAsync(head.GetBuffer(), 0, (int)head.Length);
                    Task up = Pipe(downstream, upstream, chromium.Client), down = Pipe(upstream, downstream, client.Client);
                    await Task.WhenAny(up, down);
                }
            }
        }
    }

    static bool EndsWithBlankLine(MemoryStream head)
    {
        byte[] bytes = head.GetBuffer(); long n = head.Length;
        return n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n';
    }

    static async Task Pipe(Stream from, Stream to, Socket target)
    {
        var buffer = new byte[65536];
        try { for (int read; (read = await from.ReadAsync(buffer, 0, buffer.Length)) > 0; ) await to.WriteAsync(buffer, 0, read); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        try { target.Shutdown(SocketShutdown.Send); } catch (SocketException) { } catch (ObjectDisposedException) { }
    }

    static string List(int inner, int outer)
    {
        var json = new JavaScriptSerializer();
        string text;
        using (var web = new WebClient { Proxy = null, Encoding = Encoding.UTF8 }) text = web.DownloadString("http://127.0.0.1:" + inner + "/json/list");
        var targets = json.Deserialize<List<Dictionary<string, object>>>(text);
        foreach (var target in targets)
        {
            object url, socket;
            if (target.TryGetValue("url", out url) && ((string)url).Split('#', '?')[0].EndsWith("/app.html", StringComparison.Ordinal) && url.ToString().StartsWith("file:", StringComparison.Ordinal))
                target["url"] = MainPage + ((string)url).Substring(((string)url).Split('#', '?')[0].Length);
            if (target.TryGetValue("webSocketDebuggerUrl", out socket))
                target["webSocketDebuggerUrl"] = ((string)socket).Replace("127.0.0.1:" + inner + "/", "127.0.0.1:" + outer + "/");
        }
        return json.Serialize(targets);
    }
}
