/*
 * Starts or locates the desktop music client with a loopback remote-debugging port, injects an
 * embedded script into its main page through the DevTools protocol, and records the session so
 * later runs can reuse or detach it. Main routes the command-line modes and holds a named mutex
 * around Run. Run picks a process in this order: the session file, then a scan of running client
 * processes, then a fresh start on a free port. It then polls /json/list and evaluates the script
 * until it answers "ready" or "removed". RecordedPlayer and ReadPlayer together check each
 * candidate's executable, session, owner and port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Launch
{
    /// <summary>
    /// Target pages are matched against this value after MainSocket cuts off everything from the
    /// first '#' or '?'.
    /// </summary>
    private const string MainPage = "orpheus://orpheus/pub/app.html";
    /// <summary>
    /// The expression returns 'removed' whether or not the injected object exists, so Run counts a
    /// detach as successful even when nothing was attached.
    /// </summary>
    internal const string DetachScript = "(()=>{const s=window.__vallatroImmersive;if(s)s.destroy();return 'removed';})()";
    /// <summary>
    /// The length limit is raised to 32 * 1024 * 1024 = 33554432 characters, so a large /json/list
    /// or evaluation reply is still deserialized.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    /// <summary>
    /// The session file has three lines: pid, debugging port and the process start time as UTC
    /// ticks. Run writes it, RecordedPlayer reads it and ClearSession deletes it.
    /// </summary>
    private static readonly string StatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vallatro", "NcmImmersive", "session.txt");
    /// <summary>
    /// SaveClientPath writes this file next to the session file, and it is passed to every
    /// ClientDiscovery.Discover call.
    /// </summary>
    private static readonly string ClientPathFile = Path.Combine(Path.GetDirectoryName(StatePath), "client-path.txt");
    /// <summary>
    /// These window calls are used only after a successful launch, to restore the client window and
    /// bring it to the front.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

    [STAThread]
    private static void Main(string[] args)
    {
        // Detach mode needs exactly one argument. "--detach" followed by more arguments goes down
        // the normal launch path with all arguments forwarded.
        bool detached = args.Length == 1 && args[0] == "--detach";
        try
        {
            // In these modes args[1] is the path of the JSON report. With a third argument,
            // detection checks that given path instead of running discovery. The exit code is 0
            // when a client is found and 2 when none is.
            if (args.Length >= 2 && (args[0] == "--detect-client" || args[0] == "--choose-client"))
            {
                ClientInstallation installation = args[0] == "--choose-client"
                    ? ChooseClient()
                    : args.Length == 3 ? ClientDiscovery.FromPath(args[2], "手动指定") : ClientDiscovery.Discover(ClientPathFile);
                // UTF8Encoding(false) writes the report without a byte-order mark.
                File.WriteAllText(args[1], Json.Serialize(new {
                    ok = installation != null,
                    path = installation == null ? "" : installation.Path,
                    version = installation == null ? "" : installation.Version,
                    source = installation == null ? "" : installation.Source,
                    message = installation == null ? "没有找到有效的 cloudmusic.exe。请运行 SelectClient.cmd 手动选择网易云桌面客户端。" : "检测成功；此结果不代表沉浸界面已连接。"
                }), new UTF8Encoding(false));
                Environment.ExitCode = installation == null ? 2 : 0;
                return;
            }
            // After a successful choice the arguments are emptied, so the run goes on as a plain
            // launch with nothing forwarded. Cancelling the dialog exits without launching.
            if (args.Length == 1 && args[0] == "--select-client")
            {
                ClientInstallation chosen = ChooseClient();
                if (chosen == null) return;
                SaveClientPath(chosen.Path);
                args = new string[0];
            }
            // MiniSession runs only when the process recorded in the session file has the pid
            // given in args[1]. Any other case returns quietly, and FindClientPath(false) keeps
            // this mode free of dialogs.
            if (args.Length == 2 && args[0] == "--mini-host")
            {
                int miniPort;
                using (Process miniPlayer = RecordedPlayer(FindClientPath(false), out miniPort))
                {
                    if (miniPlayer != null && int.TryParse(args[1], out int miniPid) && miniPlayer.Id == miniPid)
                        MiniSession.Run(miniPlayer, miniPort);
                }
                return;
            }
            // The Local\ prefix limits the mutex to the current logon session. A second launcher
            // waits up to 45 seconds, the same as Run's connect deadline, and exits silently if it
            // times out.
            using (var mutex = new Mutex(false, @"Local\Vallatro.NcmImmersive.Launch"))
            {
                try { if (!mutex.WaitOne(TimeSpan.FromSeconds(45))) return; }
                catch (AbandonedMutexException) { }
                try { Run(args, detached).GetAwaiter().GetResult(); }
                finally { mutex.ReleaseMutex(); }
            }
        }
        catch (Exception error)
        {
            // Cancellation and the detect/choose modes fail silently apart from exit code 1.
            // Attach writes the full exception to attach-error.txt beside the session file. Detach
            // and mini-host show nothing, and every other failure shows a message box.
            Environment.ExitCode = 1;
            if (error is OperationCanceledException || (args.Length > 0 && (args[0] == "--detect-client" || args[0] == "--choose-client")))
                return;

            if (args.Length > 0 && args[0] == "--attach")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(StatePath), "attach-error.txt"), error.ToString());
            }
            else if (!detached && (args.Length == 0 || args[0] != "--mini-host"))
            {
                MessageBox.Show(error.Message, "网易云音乐", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    private static async Task Run(string[] args, bool remove)
    {
        // On detach the mini session is stopped before the page script is removed.
        if (remove) await MiniSession.Stop();
        bool attach = args.Length == 3 && args[0] == "--attach";
        // Dialogs for choosing a client are allowed only for a plain launch, never for detach or
        // attach.
        bool allowInteractiveSetup = !remove && !attach;
        string clientPath = FindClientPath(allowInteractiveSetup);

        int port;
        Process player = null;
        try
        {
            // Attach needs a port and a pid. The pid must belong to a verified client process
            // whose own command-line port equals the given port, and the port must be at least
            // 1024.
            if (attach)
            {
                if (!int.TryParse(args[1], out port) || !int.TryParse(args[2], out int expectedPid))
                    throw new InvalidOperationException("当前端口与网易云进程不匹配。请从快捷方式重新打开。");
                int actualPort;
                player = ReadPlayer(expectedPid, clientPath, out actualPort);
                if (player == null || port < 1024 || port != actualPort)
                    throw new InvalidOperationException("当前端口与网易云进程不匹配。请从快捷方式重新打开。");
            }
        else
        {
            // If the recorded session is not valid, every running cloudmusic process is checked.
            // The first one started with a debugging port is adopted. On launch, a verified
            // process without a port is an error; on detach it is disposed and the scan goes on.
            player = RecordedPlayer(clientPath, out port);
            if (player == null)
            {
                Process[] players = Process.GetProcessesByName("cloudmusic");
                try
                {
                    foreach (Process candidate in players)
                    {
                        int candidatePort;
                        Process selected = ReadPlayer(candidate.Id, clientPath, out candidatePort);
                        if (selected == null) continue;
                        if (candidatePort != 0) { player = selected; port = candidatePort; break; }
                        selected.Dispose();
                        if (!remove)
                            throw new InvalidOperationException("网易云当前由原始入口启动。请从托盘菜单退出，再使用现有的沉浸听歌入口，新版会直接接管播放详情。");
                    }
                }
                finally { foreach (Process candidate in players) candidate.Dispose(); }
            }
        }

            if (player == null)
            {
                // If no client is running when detaching, only the session file is removed.
                if (remove)
                {
                    ClearSession();
                    return;
                }
                // Binding to port 0 makes the system pick a free loopback port. The listener is
                // then stopped so the client can bind that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                try { port = ((IPEndPoint)listener.LocalEndpoint).Port; }
                finally { listener.Stop(); }
                string forwarded = ForwardedArguments(args);
                // The debugging endpoint is bound to 127.0.0.1. User arguments come after it, with
                // their own debugging flags already removed by ForwardedArguments.
                player = StartClient(clientPath, "--remote-debugging-address=127.0.0.1 --remote-debugging-port=" + port + (forwarded.Length == 0 ? "" : " " + forwarded));
            }
            else if (!remove && !attach)
            {
                // When a client is already running, any forwarded arguments are passed to a second
                // start of the client executable, and that handle is disposed at once. With no
                // arguments nothing is started.
                string forwarded = ForwardedArguments(args);
                if (forwarded.Length != 0)
                {
                    Process ignored = StartClient(clientPath, forwarded);
                    if (ignored != null) ignored.Dispose();
                }
            }
            if (remove) DesktopCaptionForm.RecoverNativeSurface(player);

            if (!remove)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                // The session is written before injection, so a later launch or detach can find
                // this process even if injection times out. The start ticks stop a reused pid from
                // matching.
                File.WriteAllLines(StatePath, new[] { player.Id.ToString(), port.ToString(), player.StartTime.ToUniversalTime().Ticks.ToString() });
            }

            // Detach gets 4 seconds and launch gets 45. The loop also ends early if the client
            // process exits.
            DateTime deadline = DateTime.UtcNow.AddSeconds(remove ? 4 : 45);
            string script = remove
                ? DetachScript
                : EmbeddedScript();
            while (DateTime.UtcNow < deadline && !player.HasExited)
            {
                try
                {
                    // MainSocket returns null until the main page is listed. Network, socket and
                    // timeout errors are swallowed and the attempt is retried 500 ms later.
                    Uri endpoint = await MainSocket(port);
                    if (endpoint != null)
                    {
                        string result = await Evaluate(endpoint, script);
                        // Only these exact return values end the loop. Any other value, including
                        // null, leads to another attempt.
                        if (result == "ready" || result == "removed")
                        {
                            if (remove) ClearSession();
                            else await MiniSession.Start(player.Id);
                            if (!remove && !attach)
                            {
                                player.Refresh();
                                IntPtr window = player.MainWindowHandle;
                                if (window != IntPtr.Zero)
                                {
                                    // Show command 9 restores a minimized window; 5 shows it as it
                                    // is.
                                    ShowWindowAsync(window, IsIconic(window) ? 9 : 5);
                                    SetForegroundWindow(window);
                                }
                            }
                            return;
                        }
                    }
                }
                catch (WebException) { }
                catch (WebSocketException) { }
                catch (OperationCanceledException) { }
                await Task.Delay(500);
            }

            // A launch that times out reports the client path and its file version.
            if (!remove) throw new InvalidOperationException("已找到网易云，但未能连接沉浸界面。\n客户端：" + clientPath + "\n版本：" + FileVersionInfo.GetVersionInfo(clientPath).FileVersion + "\n请等待主页加载完成后重试。若仍失败，此客户端的调试接口或页面结构可能不受当前沉浸版本支持；自动检测成功不代表所有版本都兼容。");
            // A detach that times out while the client is still running fails. If the client has
            // exited, the session is cleared instead.
            if (!player.HasExited) throw new InvalidOperationException("请从网易云托盘菜单退出，再重新运行卸载脚本。");
            ClearSession();
        }
        finally { if (player != null) player.Dispose(); }
    }



    /// <summary>
    /// In interactive mode, a failed discovery shows a message and then the file chooser, and
    /// cancelling throws OperationCanceledException, which Main treats as silent. Non-interactive
    /// mode throws FileNotFoundException instead.
    /// </summary>
    private static string FindClientPath(bool interactive)
    {
        ClientInstallation installation = ClientDiscovery.Discover(ClientPathFile);
        if (installation == null && interactive)
        {
            MessageBox.Show(ClientDiscovery.MissingMessage, "TouhouNCM · 自动检测", MessageBoxButtons.OK, MessageBoxIcon.Information);
            installation = ChooseClient();
            if (installation == null) throw new OperationCanceledException();
        }
        if (installation == null)
            throw new FileNotFoundException("未找到有效的网易云桌面客户端。请运行 SelectClient.cmd，选择安装目录中的 cloudmusic.exe。");
        // Interactive runs also save a path that was found automatically, so later non-interactive
        // runs pass the same file to Discover.
        if (interactive) SaveClientPath(installation.Path);
        return installation.Path;
    }

    /// <summary>
    /// The dialog reopens after each invalid choice and returns null only when the user cancels. It
    /// starts in the folder of any installation that discovery already finds.
    /// </summary>
    private static ClientInstallation ChooseClient()
    {
        using (var dialog = new OpenFileDialog())
        {
            dialog.Title = "选择网易云桌面客户端 cloudmusic.exe";
            dialog.Filter = "网易云音乐 (cloudmusic.exe)|cloudmusic.exe";
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;
            ClientInstallation discovered = ClientDiscovery.Discover(ClientPathFile);
            if (discovered != null) dialog.InitialDirectory = Path.GetDirectoryName(discovered.Path);
            while (dialog.ShowDialog() == DialogResult.OK)
            {
                ClientInstallation selected = ClientDiscovery.FromPath(dialog.FileName, "手动选择");
                if (selected != null) return selected;
                MessageBox.Show("请选择网易云安装目录中有效的 cloudmusic.exe，不能选择安装包、卸载程序或本程序。", "TouhouNCM", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        return null;
    }

    private static void SaveClientPath(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClientPathFile));
        File.WriteAllText(ClientPathFile, path, new UTF8Encoding(false));
    }
    /// <summary>
    /// A recorded process is accepted only if the file has exactly three lines that parse, the port
    /// is in 1024..65535, ReadPlayer accepts the pid, its command-line port equals the recorded
    /// port and its start ticks match. For example, "4312 / 9222 / ticks" is rejected if pid 4312
    /// now runs with port 9333.
    /// </summary>
    private static Process RecordedPlayer(string clientPath, out int port)
    {
        port = 0;
        if (!File.Exists(StatePath)) return null;
        Process recorded = null;
        try
        {
            string[] state = File.ReadAllLines(StatePath);
            int recordedPid, recordedPort; long recordedCreated;
            if (state.Length != 3 || !int.TryParse(state[0], out recordedPid) || !int.TryParse(state[1], out recordedPort) || recordedPort < 1024 || recordedPort > 65535 || !long.TryParse(state[2], out recordedCreated)) return null;
            recorded = ReadPlayer(recordedPid, clientPath, out int actualPort);
            if (recorded != null && actualPort == recordedPort && recorded.StartTime.ToUniversalTime().Ticks == recordedCreated)
            {
                port = recordedPort;
                // Setting recorded to null hands the process to the caller, so the finally block
                // does not dispose the object being returned.
                Process result = recorded;
                recorded = null;
                return result;
            }
        }
        catch (IOException) { }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        finally { if (recorded != null) recorded.Dispose(); }
        return null;
    }

    /// <summary>
    /// The process is queried through WMI Win32_Process. It is rejected if it is missing, if its
    /// executable path differs from clientPath ignoring case, if it runs in another session, if it
    /// has a --type argument, or if its owner SID differs from the current user. port stays 0 when
    /// no valid debugging flag is found.
    /// </summary>
    private static Process ReadPlayer(int pid, string clientPath, out int port)
    {
        port = 0;
        if (pid < 1) return null;
        using (var process = new ManagementObject("root\\cimv2", "Win32_Process.Handle=\"" + pid + "\"", null))
        {
            try { process.Get(); }
            catch (ManagementException error)
            {
                if (error.ErrorCode == ManagementStatus.NotFound) return null;
                throw;
            }
            string command = process["CommandLine"] as string ?? "";
            int session;
            using (Process current = Process.GetCurrentProcess()) session = current.SessionId;
            if (!string.Equals(process["ExecutablePath"] as string, clientPath, StringComparison.OrdinalIgnoreCase) ||
                Convert.ToInt32(process["SessionId"]) != session || Regex.IsMatch(command, "(?:^|\\s)--type(?:=|\\s)")) return null;
            using (ManagementBaseObject owner = process.InvokeMethod("GetOwnerSid", null, null))
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                if (owner == null || Convert.ToUInt32(owner["ReturnValue"]) != 0 ||
                    !string.Equals(owner["Sid"] as string, identity.User.Value, StringComparison.OrdinalIgnoreCase)) return null;
            // Only the "=" form counts: "--remote-debugging-port=9222" gives 9222.
            // "--remote-debugging-port 9222", or a value outside 1024..65535, leaves port at 0.
            Match match = Regex.Match(command, "(?:^|\\s)--remote-debugging-port=(\\d+)(?:\\s|$)");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int parsed) && parsed >= 1024 && parsed <= 65535) port = parsed;
            // The pid can disappear between the WMI query and this call; in that case null is
            // returned.
            try { return Process.GetProcessById(pid); }
            catch (ArgumentException) { return null; }
        }
    }

    private static Process StartClient(string clientPath, string arguments)
    {
        // The client is started through the shell with its installation folder as the working
        // directory.
        return Process.Start(new ProcessStartInfo(clientPath, arguments) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(clientPath) });
    }

    /// <summary>
    /// Debugging flags are dropped in both forms: "flag value" skips the next argument as well, and
    /// "flag=value" is skipped alone. Each remaining argument is quoted and joined with spaces, and
    /// no arguments gives "".
    /// </summary>
    private static string ForwardedArguments(string[] args)
    {
        var forwarded = new List<string>();
        for (int index = 0; index < args.Length; index++)
        {
            if (args[index] == "--remote-debugging-port" || args[index] == "--remote-debugging-address") { index++; continue; }
            if (args[index].StartsWith("--remote-debugging-port=", StringComparison.Ordinal)) continue;
            if (args[index].StartsWith("--remote-debugging-address=", StringComparison.Ordinal)) continue;
            forwarded.Add(QuoteArgument(args[index]));
        }
        return string.Join(" ", forwarded);
    }

    /// <summary>
    /// Backslashes are doubled only before a quote or the closing quote, which matches Windows
    /// command-line parsing. For example, a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and an
    /// empty argument becomes "".
    /// </summary>
    private static string QuoteArgument(string argument)
    {
        var quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in argument)
        {
            if (character == '\\') { slashes++; continue; }
            quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
            quoted.Append(character);
            slashes = 0;
        }
        quoted.Append('\\', slashes * 2);
        return quoted.Append('"').ToString();
    }

    private static void ClearSession()
    {
        if (File.Exists(StatePath)) File.Delete(StatePath);
    }

    internal async static Task<Uri> MainSocket(int port)
    {
        // This is the DevTools HTTP target list on loopback, with the proxy and redirects turned
        // off. Timeout covers only synchronous calls, so the 1.8-second token aborts the
        // asynchronous request instead.
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/json/list");
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 1800;
        using (var timeout = new CancellationTokenSource(1800))
        using (timeout.Token.Register(request.Abort))
        using (WebResponse response = await request.GetResponseAsync())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            var targets = Json.Deserialize<List<Dictionary<string, object>>>(await reader.ReadToEndAsync());
            foreach (var target in targets)
            {
                if (!target.ContainsKey("webSocketDebuggerUrl") || !target.ContainsKey("url") ||
                    !target.ContainsKey("type") || (string)target["type"] != "page") continue;
                string page = ((string)target["url"]).Split(new char[] { '#', '?' })[0];
                if (page != MainPage) continue;
                Uri endpoint;
                if (Uri.TryCreate((string)target["webSocketDebuggerUrl"], UriKind.Absolute, out endpoint) &&
                    endpoint.Scheme == "ws" && endpoint.Host == "127.0.0.1" && endpoint.Port == port &&
                    endpoint.AbsolutePath.StartsWith("/devtools/page/", StringComparison.Ordinal)) return endpoint;
            }
        }
        return null;
    }

    internal async static Task<string> Evaluate(Uri endpoint, string script)
    {
        // One 6-second budget covers both the socket connect and the whole evaluation.
        using (var timeout = new CancellationTokenSource(6000))
        using (var socket = new ClientWebSocket())
        {
            socket.Options.Proxy = null;
            await socket.ConnectAsync(endpoint, timeout.Token);
            return await Evaluate(socket, script, 1, timeout.Token);
        }
    }

    /// <summary>
    /// A Runtime.evaluate request is sent with the given id, waiting for promises and returning by
    /// value. Fragments are collected into one message, and events or replies with other ids are
    /// skipped. A close frame or a closed socket returns null.
    /// </summary>
    internal async static Task<string> Evaluate(ClientWebSocket socket, string script, int id, CancellationToken token)
    {
        var request = new { id = id, method = "Runtime.evaluate", @params = new { expression = script, awaitPromise = true, returnByValue = true } };
        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(Json.Serialize(request))), WebSocketMessageType.Text, true, token);
        byte[] buffer = new byte[8192];
        while (socket.State == WebSocketState.Open)
        {
            using (var response = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    response.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // GetBuffer avoids a copy, and the length is checked before it is cast to int.
                var message = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(response.GetBuffer(), 0, checked((int)response.Length)));
                object identifier;
                if (!message.TryGetValue("id", out identifier) || Convert.ToInt32(identifier) != id) continue;
                return ReadEvaluationResult(message);
            }
        }
        return null;
    }

    /// <summary>
    /// A protocol error or a thrown script exception becomes an InvalidOperationException.
    /// Otherwise the returned value is given back only if it is a string; a missing or non-string
    /// value gives null.
    /// </summary>
    internal static string ReadEvaluationResult(Dictionary<string, object> message)
    {
        if (message.ContainsKey("error")) throw new InvalidOperationException("沉浸听歌界面加载失败。请用原入口继续听歌。");
        var evaluation = (Dictionary<string, object>)message["result"];
        if (evaluation.ContainsKey("exceptionDetails"))
            throw new InvalidOperationException("沉浸听歌界面加载失败。请用原入口继续听歌。");
        var remote = (Dictionary<string, object>)evaluation["result"];
        object value;
        return remote.TryGetValue("value", out value) ? value as string : null;
    }

    /// <summary>
    /// The injected script is read from the manifest resource "client.js" as UTF-8 text.
    /// </summary>
    internal static string EmbeddedScript()
    {
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("client.js"), Encoding.UTF8))
            return reader.ReadToEnd();
    }
}
