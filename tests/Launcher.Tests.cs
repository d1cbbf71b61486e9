using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>Runs the built exe as a person starts it, with HOME in a folder of its own.</summary>
public sealed class LauncherTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "touhouncm-" + Guid.NewGuid().ToString("N"));
    readonly string state;
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

    public LauncherTests()
    {
        state = Path.Combine(home, ".local", "share", "Vallatro", "NcmImmersive");
        Directory.CreateDirectory(state);
    }

    public void Dispose() { try { Directory.Delete(home, true); } catch (IOException) { } }

    int Run(params string[] args)
    {
        ProcessStartInfo start = Exe(Path.Combine(Output, "TouhouNCM.exe"), string.Join(" ", Array.ConvertAll(args, arg => "\"" + arg + "\"")));
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using (Process process = Process.Start(start))
        {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    /// <summary>Starts an exe directly, or through mono when the tests run under Mono.</summary>
    internal static ProcessStartInfo Exe(string exe, string args)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        return new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args) { UseShellExecute = false };
    }

    string Client(bool pe = true)
    {
        string folder = Path.Combine(home, "CloudMusic"), path = Path.Combine(folder, "cloudmusic.exe");
        Directory.CreateDirectory(folder);
        if (pe) File.Copy(Path.Combine(Output, "cloudmusic.exe"), path); else File.WriteAllText(path, "MZ but not a program");
        return path;
    }

    Dictionary<string, object> Detect(out int code, params string[] path)
    {
        string output = Path.Combine(home, "detect.json");
        var args = new List<string> { "--detect-client", output };
        args.AddRange(path);
        code = Run(args.ToArray());
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(output, Encoding.UTF8));
    }

    [Fact]
    public void DetectClientReportsAGivenOrSavedClientAndRefusesWhatIsNoProgram()
    {
        string client = Client();
        int code;
        var found = Detect(out code, client);
        Assert.Equal(0, code);
        Assert.Equal(true, found["ok"]);
        Assert.Equal(client, found["path"]);
        Assert.Equal("3.0.0.1", found["version"]);

        File.WriteAllText(Path.Combine(state, "client-path.txt"), "\"" + client + "\" --from-shortcut");
        var saved = Detect(out code);
        Assert.Equal(0, code);
        Assert.Equal(client, saved["path"]);
        Assert.Equal("已保存路径", saved["source"]);

        File.Delete(client);
        Client(pe: false);
        var refused = Detect(out code, client);
        Assert.Equal(2, code);
        Assert.Equal(false, refused["ok"]);
        Assert.Equal(false, Detect(out code, Path.GetDirectoryName(client) + "/setup.exe")["ok"]);
    }

    [Fact]
    public void AttachWithAPortAndPidThatDoNotParseWritesTheMessage()
    {
        File.WriteAllText(Path.Combine(state, "client-path.txt"), Client());
        Assert.Equal(1, Run("--attach", "port", "1"));
        Assert.Contains("当前端口与网易云进程不匹配", File.ReadAllText(Path.Combine(state, "attach-error.txt")));
    }

    [Fact]
    public void DetachRemovesALeftoverSessionThatIsNotValid()
    {
        File.WriteAllText(Path.Combine(state, "client-path.txt"), Client());
        File.WriteAllText(Path.Combine(state, "session.txt"), "not a session");
        Assert.Equal(0, Run("--detach"));
        Assert.False(File.Exists(Path.Combine(state, "session.txt")));
    }

    [Fact]
    public void AnEvaluationThatFailedIsAnErrorAndOnlyAStringValueIsRead()
    {
        Func<string, Dictionary<string, object>> message = text => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        Assert.Equal("ready", Launch.ReadEvaluationResult(message("{\"id\":1,\"result\":{\"result\":{\"type\":\"string\",\"value\":\"ready\"}}}")));
        Assert.Null(Launch.ReadEvaluationResult(message("{\"id\":1,\"result\":{\"result\":{\"type\":\"number\",\"value\":3}}}")));
        Assert.Null(Launch.ReadEvaluationResult(message("{\"id\":1,\"result\":{\"result\":{\"type\":\"undefined\"}}}")));
        Assert.Throws<InvalidOperationException>(() => Launch.ReadEvaluationResult(message("{\"id\":1,\"result\":{\"result\":{\"type\":\"object\"},\"exceptionDetails\":{}}}")));
        Assert.Throws<InvalidOperationException>(() => Launch.ReadEvaluationResult(message("{\"id\":1,\"error\":{\"code\":-32000}}")));
    }
}
