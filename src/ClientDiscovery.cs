/*
 * Finds a usable client executable and reports where it came from. A path saved in a file is tried
 * on its own first. Only if that fails are candidates gathered, in priority order, from the
 * current user's running processes, several registry locations and usual install folders. Every
 * candidate is a raw string (a command line, a directory or an executable path) that passes
 * through PathFromCommand and then FromPath, which checks the file's name and header. Lookup and
 * access errors are swallowed along the way, so a failing source just adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

/// <summary>
/// Result of a successful discovery: the full executable path, its file version, or a fixed
/// fallback label when it has none, and the label of the hint that produced it.
/// </summary>
internal sealed class ClientInstallation
{
    public string Path { get; set; }
    public string Version { get; set; }
    public string Source { get; set; }
}

/// <summary>
/// One unvalidated candidate. Value may be null, empty, a directory, an executable path or a whole
/// command line; Source is the label copied into the result.
/// </summary>
internal sealed class ClientHint
{
    internal string Value;
    internal string Source;

    internal ClientHint(string value, string source)
    {
        Value = value;
        Source = source;
    }
}

internal static class ClientDiscovery
{
    internal const string MissingMessage = "没有找到网易云音乐桌面客户端。已检查已保存路径、当前用户的运行进程、注册表和常见安装目录。\n请点击“确定”后选择网易云安装目录中的 cloudmusic.exe；也可先安装 Windows 桌面版，再重新打开本程序。";

    /// <summary>
    /// Returns null when nothing validates. If the saved path validates, no processes, registry or
    /// folders are examined at all.
    /// </summary>
    internal static ClientInstallation Discover(string savedPathFile)
    {
        List<ClientHint> hints = new List<ClientHint>();
        try
        {
            if (File.Exists(savedPathFile))
                hints.Add(new ClientHint(File.ReadAllText(savedPathFile), "已保存路径"));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        ClientInstallation found = FirstValid(hints);
        if (found != null) return found;

        // The list is reused, so candidates below are tried in insertion order: processes first,
        // then the registry, then fixed folders.
        hints.Clear();
        AddRunningClients(hints);
        AddRegistryClients(hints);
        AddCommonLocations(hints);
        return FirstValid(hints);
    }

    /// <summary>
    /// Returns the first hint that validates, in enumeration order. Duplicates are detected on the
    /// extracted path text, case-insensitively, before any normalisation. So "C:\App" and
    /// "C:\App\cloudmusic.exe" are both tried, while repeats from overlapping registry views are
    /// skipped.
    /// </summary>
    internal static ClientInstallation FirstValid(IEnumerable<ClientHint> hints)
    {
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ClientHint hint in hints)
        {
            string executablePath = PathFromCommand(hint.Value);
            if (!seen.Add(executablePath)) continue;
            ClientInstallation installation = FromPath(executablePath, hint.Source);
            if (installation != null) return installation;
        }
        return null;
    }

    /// <summary>
    /// Null or blank input gives "". Surrounding whitespace and byte order marks are removed and
    /// %VARS% are expanded before parsing.
    /// </summary>
    internal static string PathFromCommand(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        value = Environment.ExpandEnvironmentVariables(value.Trim().Trim('\uFEFF'));
        // Quoted form: the text between the opening quote and the next quote is returned, so
        // "\"C:\A B\x.exe\" --flag" gives C:\A B\x.exe. An unclosed quote, or an empty pair, gives
        // "".
        if (value.StartsWith("\"", StringComparison.Ordinal))
        {
            int end = value.IndexOf('"', 1);
            return end > 1 ? value.Substring(1, end - 1) : "";
        }
        // Unquoted form: lazily takes text up to the first ".exe" that is followed by whitespace,
        // a comma or the end. "C:\App\cloudmusic.exe,0" gives C:\App\cloudmusic.exe. Anything
        // else, such as a directory, is returned whole.
        System.Text.RegularExpressions.Match match =
            System.Text.RegularExpressions.Regex.Match(value, @"^(.+?\.exe)(?:\s|,|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : value;
    }

    /// <summary>
    /// Gives null rather than throwing for anything unusable: relative paths, the wrong file name,
    /// a missing file, a file that is not a PE image, or an access or path error.
    /// </summary>
    internal static ClientInstallation FromPath(string path, string source)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return null;
            // A directory hint is turned into the expected executable inside it. The name check
            // below then rejects every other executable.
            if (Directory.Exists(path)) path = Path.Combine(path, "cloudmusic.exe");
            path = Path.GetFullPath(path);
            if (!string.Equals(Path.GetFileName(path), "cloudmusic.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            // Opens with read, write and delete sharing, so a file that a running client holds
            // open can still be read.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Checks the DOS header's "MZ" signature. The 32-bit value at offset 60 is the
                // offset of the PE header.
                if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return null;
                stream.Position = 60;
                int peOffset = reader.ReadInt32();
                // The PE offset must lie past the 64-byte DOS header and leave room for the 4-byte
                // "PE\0\0" signature read next.
                if (peOffset < 64 || peOffset > stream.Length - 4) return null;
                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x4550) return null;
            }
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
            return new ClientInstallation
            {
                Path = path,
                Version = string.IsNullOrWhiteSpace(version.FileVersion) ? "未知" : version.FileVersion.Trim(),
                Source = source
            };
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        catch (NotSupportedException) { }
        catch (System.Security.SecurityException) { }
        catch (System.ComponentModel.Win32Exception) { }
        return null;
    }

    /// <summary>
    /// Adds the executable path of each matching process in this session that is owned by the
    /// current user. Processes are disposed one by one.
    /// </summary>
    private static void AddRunningClients(List<ClientHint> hints)
    {
        int currentSession;
        using (Process current = Process.GetCurrentProcess()) currentSession = current.SessionId;
        foreach (Process process in Process.GetProcessesByName("cloudmusic"))
        {
            using (process)
            {
                try
                {
                    // Processes in other sessions, for example other logged-on users, are skipped
                    // before any WMI query.
                    if (process.SessionId != currentSession) continue;
                    using (System.Management.ManagementObject item = new System.Management.ManagementObject("root\\cimv2", "Win32_Process.Handle=\"" + process.Id + "\"", null))
                    {
                        item.Get();
                        string commandLine = item["CommandLine"] as string ?? "";
                        // Processes whose command line has a --type switch are skipped, so only
                        // processes without that switch count.
                        if (System.Text.RegularExpressions.Regex.IsMatch(commandLine, @"(?:^|\s)--type(?:=|\s)")) continue;
                        using (System.Management.ManagementBaseObject owner = item.InvokeMethod("GetOwnerSid", null, null))
                        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                        {
                            // GetOwnerSid returns 0 on success. The owner SID must then equal the
                            // current user's SID.
                            if (owner != null && Convert.ToUInt32(owner["ReturnValue"]) == 0 &&
                                string.Equals(owner["Sid"] as string, identity.User.Value, StringComparison.OrdinalIgnoreCase))
                                hints.Add(new ClientHint(item["ExecutablePath"] as string, "正在运行的网易云"));
                        }
                    }
                }
                catch (System.Management.ManagementException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                catch (System.Runtime.InteropServices.COMException) { }
            }
        }
    }

    /// <summary>
    /// Scans four hive and view pairs in this order: current user 64-bit, current user 32-bit,
    /// local machine 64-bit, local machine 32-bit. An error in one pair only skips that pair.
    /// </summary>
    private static void AddRegistryClients(List<ClientHint> hints)
    {
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    string label = "注册表 " + hive + " / " + view;
                    // An empty value name reads the key's default value.
                    ReadValues(baseKey, @"Software\Microsoft\Windows\CurrentVersion\App Paths\cloudmusic.exe", new[] { "", "Path" }, label, hints);
                    ReadValues(baseKey, @"Software\NetEase\CloudMusic", new[] { "install_dir", "InstallPath", "InstallLocation", "Path", "ExePath", "" }, label, hints);
                    ReadValues(baseKey, @"Software\Classes\orpheus\shell\open\command", new[] { "" }, label, hints);
                    using (RegistryKey uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // With no Uninstall key, continue moves on to the next view. The using
                        // blocks still dispose the open keys.
                        if (uninstall == null) continue;
                        foreach (string entryName in uninstall.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey entry = uninstall.OpenSubKey(entryName))
                                {
                                    if (entry == null) continue;
                                    string displayName = entry.GetValue("DisplayName") as string ?? "";
                                    // Uninstall entries are matched on the subkey name plus
                                    // DisplayName, so entries with a GUID name still match through
                                    // their display name.
                                    if (!System.Text.RegularExpressions.Regex.IsMatch(entryName + " " + displayName, @"cloud\s?music|网易云音乐", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                                    // DisplayIcon often ends in ",index". PathFromCommand strips
                                    // that before validation.
                                    foreach (string valueName in new[] { "InstallLocation", "DisplayIcon" })
                                        hints.Add(new ClientHint(entry.GetValue(valueName) as string, label + " / 卸载信息"));
                                    // The folder holding the uninstall command is also tried as an
                                    // install directory. Only rooted commands are used, because
                                    // GetDirectoryName of "" or of a relative path is useless
                                    // here.
                                    string command = PathFromCommand(entry.GetValue("UninstallString") as string);
                                    if (Path.IsPathRooted(command))
                                        hints.Add(new ClientHint(Path.GetDirectoryName(command), label + " / 卸载信息"));
                                }
                            }
                            catch (System.Security.SecurityException) { }
                            catch (UnauthorizedAccessException) { }
                            catch (IOException) { }
                            catch (ArgumentException) { }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Adds one hint per requested value, including nulls for missing values, which FromPath then
    /// rejects. A missing or unreadable key adds nothing.
    /// </summary>
    private static void ReadValues(RegistryKey root, string keyPath, string[] names, string source, List<ClientHint> hints)
    {
        try
        {
            using (RegistryKey key = root.OpenSubKey(keyPath))
            {
                if (key == null) return;
                foreach (string name in names)
                    hints.Add(new ClientHint(key.GetValue(name) as string, source));
            }
        }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
    }

    private static void AddCommonLocations(List<ClientHint> hints)
    {
        // ProgramW6432 names the 64-bit Program Files folder even from a 32-bit process. When it
        // is unset, the blank check below skips it.
        string[] bases = {
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") };
        foreach (string baseDir in bases)
        {
            if (string.IsNullOrWhiteSpace(baseDir)) continue;
            foreach (string relative in new[] { @"NetEase\CloudMusic", "CloudMusic" })
                hints.Add(new ClientHint(Path.Combine(baseDir, relative), "常见安装目录"));
        }
        // Only fixed drives are probed, so removable, network and optical drives are not touched.
        // drive.Name is a root such as "D:\", giving for example D:\CloudMusic.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed) continue;
            foreach (string relative in new[] { @"Program Files\NetEase\CloudMusic", @"Program Files (x86)\NetEase\CloudMusic", @"NetEase\CloudMusic", "CloudMusic" })
                hints.Add(new ClientHint(Path.Combine(drive.Name, relative), "本地磁盘常见安装目录"));
        }
    }
}
