/*
 * Removes a per-user MSI installation, either silently or through a small Windows Forms wizard,
 * and can also write a prerequisite report under /diagnose. MainCore first picks a writable cache
 * folder. Unless it is already running from inside that cache, it copies itself there and
 * relaunches, so the removal runs from a process outside the folder it removes, and the copy waits
 * for its parent to exit. Execute checks the target folder against the registered install, finds a
 * staged MSI or falls back to the product code, starts the Windows Installer service, runs msiexec
 * with retries, deletes files added by updates and writes a JSON result into the cache. The static
 * Cache, Removing and RemovalRoot fields are set during startup and read by the later steps, so
 * EnsureCache has to run before anything depends on the chosen cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Wizard window, built in the constructor. While Execute runs on a worker thread, busy blocks
/// closing the window. Once finished is set, the primary button only opens the chosen folder or
/// program and then closes the window.
/// </summary>
internal class Setup : Form {
    const string AppName = "闲鱼资源中心";
    /// <summary>
    /// Used to name the relaunched copy, to pick a versioned cache subfolder and to stamp every
    /// result file.
    /// </summary>
    const string ThisVersion = "2.2.2";
    const string ProductCode = "{26C87DD3-919E-5646-8781-00C838E1CCAF}";
    const string DefaultPackage = "ResourceCenter.msi";
    /// <summary>
    /// Signed 32-bit form of HRESULT 0x80070005. InvokeInstaller and DescribeExitCode treat it the
    /// same as plain exit code 5.
    /// </summary>
    const int AccessDenied = -2147024891;
    /// <summary>
    /// Signed 32-bit form of an HRESULT that wraps 1601 (0x80070000 + 1601). InvokeInstaller and
    /// DescribeExitCode treat it the same as 1601.
    /// </summary>
    const int ServiceUnavailable = -2147023295;

    /// <summary>
    /// MainCore sets this to true before any Setup window is created. The constructor,
    /// RefreshChecks and Run all branch on it.
    /// </summary>
    static bool Removing;
    /// <summary>
    /// Folder to remove, normalised by InstallTools.DirectoryPath. Taken from /uninstall-root, or
    /// otherwise from the executable's own folder.
    /// </summary>
    static string RemovalRoot;
    /// <summary>
    /// Starts as a folder under LocalApplicationData. EnsureCache may replace it with the /cache
    /// argument or with a folder beside the executable's folder. Log calls made before that still
    /// write to this default.
    /// </summary>
    static string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XianyuResourceCenter", "InstallerCache");
    static readonly string DefaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "XianyuResourceCenter");
    /// <summary>
    /// Shared serializer. Anonymous objects passed to Save are written with their property names as
    /// JSON keys, and Check's result is read back the same way.
    /// </summary>
    static JavaScriptSerializer Json = new JavaScriptSerializer();

    readonly Label heading;
    readonly Label details;
    readonly Label environment;
    readonly TextBox folder;
    readonly Button browse;
    readonly Button next;
    readonly Button cancel;
    readonly Button diagnose;
    readonly Button downloadWebView2;
    readonly ProgressBar progress;
    readonly CheckBox open;
    /// <summary>
    /// True while Execute is running. FormClosing cancels any close and Activated skips
    /// RefreshChecks.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set after a successful Execute. The next click on the primary button performs the finishing
    /// action instead of running Execute again.
    /// </summary>
    bool finished;

    /// <summary>
    /// P/Invoke used only by Check, to report whether the current process token is restricted.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "IsTokenRestricted")]
    static extern bool IsTokenRestricted(IntPtr token);

    /// <summary>
    /// Returns the argument that follows the first case-insensitive match of key. The loop stops
    /// one element early, so a key given as the last argument yields the fallback instead of
    /// reading past the array. Example: {"/cache", "D:\\c"} gives "D:\\c", while {"/cache"} gives
    /// the fallback.
    /// </summary>
    static string Value(string[] args, string key, string fallback = null) {
        for (var i = 0; i < args.Length - 1; i++) if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return fallback;
    }

    /// <summary>
    /// Case-insensitive flag test. Unlike Value, it also matches a key that is the last argument.
    /// </summary>
    static bool Has(string[] args, string key) {
        return Array.Exists(args, arg => arg.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    static string Quote(string value) { return InstallTools.Quote(value); }

    /// <summary>
    /// Creates the parent folder of the fully resolved path first, so result files can go into
    /// folders that do not exist yet. Writes UTF-8 without a byte-order mark.
    /// </summary>
    static void Save(string path, object body) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, Json.Serialize(body), new UTF8Encoding(false));
    }

    /// <summary>
    /// Every failure is swallowed, so an unwritable cache can never abort an install or removal
    /// just because a log line failed. Each line starts with a sortable local timestamp.
    /// </summary>
    static void Log(string message) {
        try {
            Directory.CreateDirectory(Cache);
            File.AppendAllText(Path.Combine(Cache, "setup.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine, Encoding.UTF8);
        } catch { }
    }

    /// <summary>
    /// Returns false, instead of throwing, when the log is missing or cannot be read. Execute uses
    /// it only to add a hint to a 1603 message.
    /// </summary>
    static bool LogContains(string path, string text) {
        try {
            if (!File.Exists(path)) return false;
            return File.ReadAllText(path).Contains(text);
        } catch {
            return false;
        }
    }

    static string InstalledRoot() { return InstallTools.RegisteredRoot(); }

    /// <summary>
    /// Throws a user-facing message when the per-user key or its ProductCode value is missing or is
    /// not a GUID. Otherwise it returns the GUID in braced "B" form, which msiexec /x accepts.
    /// </summary>
    static string InstalledProduct() {
        using (var key = Registry.CurrentUser.OpenSubKey("Software\\XianyuResourceCenter")) {
            Guid code;
            if (key == null || !Guid.TryParse(Convert.ToString(key.GetValue("ProductCode")), out code)) throw new Exception("未找到有效的安装登记，请使用 Windows 设置中的卸载入口。");
            return code.ToString("B");
        }
    }

    /// <summary>
    /// True only when data/install-origin.json exists, its family matches the expected marker and
    /// its root equals this folder after full-path resolution and trailing-backslash trimming,
    /// compared case-insensitively. A missing file, a missing key or bad JSON all give false.
    /// </summary>
    static bool RetainedData(string root) {
        try {
            var origin = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "data", "install-origin.json")));
            return Convert.ToString(origin["family"]) == "XianyuResourceCenter.Desktop" &&
                Path.GetFullPath(Convert.ToString(origin["root"])).TrimEnd('\\').Equals(Path.GetFullPath(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Tries the /cache argument, then the current Cache, then a folder beside the executable's
    /// folder, in that order. Each candidate is tested by writing and deleting a uniquely named
    /// probe file, and the first one that passes becomes Cache in full-path form without a trailing
    /// backslash. Only access and IO errors move on to the next candidate; any other exception,
    /// such as one for an invalid path, propagates to Main.
    /// </summary>
    static void EnsureCache(string[] args) {
        var requested = Value(args, "/cache", null);
        // Example: with the executable in C:\x\tool\, the trimmed folder C:\x\tool has the parent
        // C:\x, so this candidate is a folder directly under C:\x.
        var sibling = Path.Combine(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')).FullName, "XianyuResourceCenter-InstallerCache");
        foreach (var candidate in new[] { requested, Cache, sibling }) {
            if (string.IsNullOrEmpty(candidate)) continue;
            try {
                Directory.CreateDirectory(candidate);
                var probe = Path.Combine(candidate, ".probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                Cache = Path.GetFullPath(candidate).TrimEnd('\\');
                return;
            } catch (UnauthorizedAccessException) {
            } catch (IOException) {
            }
        }
        // Reached only when all three candidates fail the probe. Main reports it because no cache
        // exists yet for setup-error.json.
        throw new Exception("安装缓存目录不可写，请将安装器放到允许写入的独立目录后重试，或联系管理员核对文件权限。");
    }

    /// <summary>
    /// Reports the program as running if a process with that image name was started from inside
    /// root, or if data/desktop-instance.json holds a pid whose main module lies inside root. The
    /// prefix ends in a backslash, so C:\App does not match C:\App2\x.exe. Because the file path is
    /// checked, a reused pid that now belongs to an unrelated program does not count.
    /// </summary>
    static bool IsBusy(string root) {
        var prefix = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        foreach (var process in Process.GetProcessesByName("ResourceCenter")) {
            try {
                // Reading MainModule can throw, for example on access errors. Such processes are
                // skipped rather than treated as running.
                if (process.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            } catch { }
        }
        var instance = Path.Combine(root, "data", "desktop-instance.json");
        try {
            var state = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(instance));
            var process = Process.GetProcessById(Convert.ToInt32(state["pid"]));
            return process.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        } catch {
            // A missing or unreadable instance file, a missing pid key or a pid that no longer
            // exists all mean not running.
            return false;
        }
    }

    /// <summary>
    /// Collects prerequisite facts into an anonymous object for the /diagnose report and for Ready.
    /// The .NET Framework Release value and the Windows major version default to 0 when their keys
    /// are missing, so a missing key reads as unsupported.
    /// </summary>
    static object Check() {
        var release = 0;
        var windowsMajor = 0;
        var webView = "";
        using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
            if (key != null) release = Convert.ToInt32(key.GetValue("Release", 0));
        using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            if (key != null) windowsMajor = Convert.ToInt32(key.GetValue("CurrentMajorVersionNumber", 0));
        // Checks the WebView2 runtime key in the 32-bit and 64-bit views of both hives, in the
        // order HKLM 32, HKLM 64, HKCU 32, HKCU 64. The last view with a usable version wins, and
        // an empty string means none was found.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                try {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (var key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) {
                        var value = Convert.ToString(key == null ? null : key.GetValue("pv"));
                        Version parsed;
                        // Versions whose major part is 0, or values that do not parse, are treated
                        // as absent.
                        if (Version.TryParse(value, out parsed) && parsed.Major > 0) webView = value;
                    }
                } catch { }
            }
        }
        // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on 64-bit Windows and holds the
        // real architecture. It is preferred so that such a process still detects AMD64.
        var architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        // CurrentMajorVersionNumber is 10 on both Windows 10 and 11, so both pass. ARM64 and
        // 32-bit systems fail.
        var windowsX64 = Environment.Is64BitOperatingSystem && architecture.Equals("AMD64", StringComparison.OrdinalIgnoreCase) && windowsMajor == 10;
        return new {
            version = ThisVersion,
            windows_x64 = windowsX64,
            architecture = architecture,
            net48 = release >= 528040,
            net_release = release,
            webview2 = webView,
            ready = windowsX64 && release >= 528040 && webView != "",
            default_root = DefaultRoot,
            restricted_token = IsTokenRestricted(WindowsIdentity.GetCurrent().Token)
        };
    }

    /// <summary>
    /// Reads the ready flag by serialising the anonymous object and deserialising it into a
    /// dictionary, because the anonymous type's members are not reachable by name here.
    /// </summary>
    static bool Ready() {
        return (bool)Json.Deserialize<Dictionary<string, object>>(Json.Serialize(Check()))["ready"];
    }

    /// <summary>
    /// Used only for logging and for the result file. Any failure reads as not elevated.
    /// </summary>
    static bool IsElevated() {
        try {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Returns the service's registry Start value: 3 when the key exists but has no Start value,
    /// and -1 when the key is missing or cannot be read. EnsureInstallerService treats 4 (disabled)
    /// as fatal.
    /// </summary>
    static int InstallerStartType() {
        try {
            using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\msiserver"))
                if (key != null) return Convert.ToInt32(key.GetValue("Start", 3));
        } catch { }
        return -1;
    }

    // Read in a method of its own, so that a runtime without StartType fails at this call, inside
    // EnsureInstallerService's try.
    static string StartTypeText(ServiceController service) {
        return service.StartType == ServiceStartMode.Disabled ? "已禁用" : service.StartType.ToString();
    }

    /// <summary>
    /// Makes a best effort to have msiserver running before msiexec is called. If it is stopping,
    /// waits up to 10 s for it to stop, then starts it and waits up to 15 s. Wait timeouts are
    /// swallowed, so the Status check after the wait decides the outcome. Any exception, including
    /// one from starting a disabled service, is only logged. After that the method throws only when
    /// the registry Start value is 4; otherwise msiexec is left to start the service on demand.
    /// </summary>
    static void EnsureInstallerService() {
        var startType = InstallerStartType();
        try {
            using (var service = new ServiceController("msiserver")) {
                Log("Windows Installer 服务状态：" + service.Status + "，启动类型：" + StartTypeText(service) + "（注册表 Start=" + startType + "）");
                // An already running service needs nothing more. The logged status line above is
                // the only trace of this call.
                if (service.Status == ServiceControllerStatus.Running) return;
                if (service.Status == ServiceControllerStatus.StopPending) {
                    try { service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)); } catch { }
                }
                service.Start();
                try { service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); } catch { }
                if (service.Status == ServiceControllerStatus.Running) {
                    Log("已启动 Windows Installer 服务。");
                    return;
                }
            }
        } catch (Exception e) {
            Log("启动 Windows Installer 服务失败：" + e.GetType().Name + " " + e.Message);
        }
        if (startType == 4) throw new Exception("Windows Installer 服务（msiserver）已被禁用，安装无法继续。请联系管理员在“服务”中把 Windows Installer 的启动类型改为“手动”并启动，然后重试；恢复后也可以直接双击同目录 MSI 安装。");
        Log("未能直接启动 msiserver，交由 msiexec 按需启动。保持当前 Windows 用户，不自动切换账号安装。");
    }

    /// <summary>
    /// Turns an msiexec exit code into the message shown in the wizard and stored in result files.
    /// The HRESULT forms share the messages of 1601 and 5, 3010 is reported as success needing a
    /// restart, and unknown codes are shown as a number.
    /// </summary>
    static string DescribeExitCode(int code) {
        switch (code) {
            case 0:
                return "安装完成。";
            case 1601:
            case ServiceUnavailable:
                return "Windows Installer 服务无法访问（1601）。常见原因：msiserver 服务被禁用、当前是受限会话或无桌面交互。请由管理员启用并启动 Windows Installer 服务；若服务正常，请从桌面双击运行安装包，或直接双击同目录 MSI。";
            case 5:
            case AccessDenied:
                return "访问被拒绝（0x80070005）。请确认原软件目录对当前 Windows 用户可写，或由管理员修复目录权限。不要切换到另一 Windows 用户安装，否则配置与快捷方式会落到另一个账号。";
            case 1603:
                return "安装失败（1603）。若本机已装同一版本，常见原因是修复源解析失败（日志出现 1316：按注册包名找不到源文件），安装器已自动按注册包名重建源并重试一次；仍失败请确认软件已完全退出、安装目录文件未被占用，并查看缓存目录日志。";
            case 1316:
                return "安装源按注册包名解析失败（1316）。请重新运行本安装程序：它会把内嵌 MSI 按注册包名暂存到缓存目录后重试。";
            case 1618:
                return "另一个安装任务正在进行（1618），请等待其结束或重启电脑后重试。";
            case 1619:
                return "安装包正被另一安装任务使用（1619），请等待其结束或重启电脑后重试。";
            case 1612:
                return "安装源不可用（1612），请重新解压完整安装包后重试。";
            case 3010:
                return "安装完成，需要重启电脑后生效。";
            case 1625:
                return "系统策略禁止此安装（1625），请联系管理员。";
            case 1925:
                return "当前用户权限不足，无法为所有用户安装（1925），请以管理员身份运行。";
            default:
                return "Windows Installer 返回错误码 " + code + "。";
        }
    }

    /// <summary>
    /// Runs msiexec up to three times and returns the last exit code, setting attempts to the
    /// number of launches tried. Attempt 1 creates the process directly, and attempt 2 goes through
    /// the shell. An access or service error is retried only after attempt 1, 1618/1619 are retried
    /// after a 3 s pause until attempt 3, and any other code ends the loop. Example: 1601, then
    /// 1618, then 1618 gives attempt 1 → retry, attempt 2 → pause and retry, attempt 3 → stop,
    /// returning 1618 with attempts = 3.
    /// </summary>
    static int InvokeInstaller(string arguments, out int attempts) {
        var msiexec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
        // The full System32 path is used instead of relying on PATH. A missing file throws before
        // any attempt is counted.
        if (!File.Exists(msiexec)) throw new Exception("未找到 Windows Installer（msiexec.exe），系统组件异常，请联系管理员修复。");
        var code = -1;
        attempts = 0;
        for (var attempt = 1; attempt <= 3; attempt++) {
            attempts = attempt;
            // Only the second attempt uses the shell, so an access problem on the first attempt is
            // retried through a different launch path.
            var shell = attempt == 2;
            var psi = new ProcessStartInfo(msiexec, arguments) { UseShellExecute = shell, CreateNoWindow = !shell, WindowStyle = ProcessWindowStyle.Hidden };
            Log("msiexec 第 " + attempt + " 次调用：" + (shell ? "以当前用户通过系统外壳重试" : "直接创建进程") + " " + arguments);
            try {
                using (var process = Process.Start(psi)) {
                    // Blocks the calling thread until msiexec exits. In the wizard this is a
                    // Task.Run worker, so the window stays responsive.
                    process.WaitForExit();
                    code = process.ExitCode;
                }
            } catch (Exception e) {
                Log("启动 Windows Installer 失败：" + e.Message);
                // A start failure on the first attempt moves on to the shell-based attempt. A
                // failure on a later attempt throws, and the code from earlier attempts is
                // discarded.
                if (attempt == 1) continue;
                throw new Exception("无法启动 Windows Installer：" + e.Message + "。请在原 Windows 用户的桌面普通双击同目录 MSI；不要切换另一个用户安装。");
            }
            Log("msiexec 退出码 " + code);
            var accessProblem = code == 1601 || code == 5 || code == AccessDenied || code == ServiceUnavailable;
            // Access errors from the shell attempt are not retried again and are returned as they
            // are.
            if (accessProblem && attempt == 1) continue;
            if ((code == 1618 || code == 1619) && attempt < 3) {
                Log("另一个安装任务正在进行，等待 3 秒后重试。");
                Thread.Sleep(3000);
                continue;
            }
            break;
        }
        return code;
    }

    /// <summary>
    /// Converts a GUID to the packed form Windows Installer uses for its Products registry keys:
    /// the first 8 characters are reversed, the next two groups of 4 are each reversed, and the
    /// last 16 characters are swapped in pairs. Example: 12345678-ABCD-EF01-2345-6789ABCDEF01
    /// becomes 87654321DCBA10FE32547698BADCFE10.
    /// </summary>
    static string PackedProductCode(Guid code) {
        var chars = code.ToString("N").ToUpperInvariant().ToCharArray();
        Array.Reverse(chars, 0, 8);
        Array.Reverse(chars, 8, 4);
        Array.Reverse(chars, 12, 4);
        for (var i = 16; i < 32; i += 2) {
            var swap = chars[i];
            chars[i] = chars[i + 1];
            chars[i + 1] = swap;
        }
        return new string(chars);
    }

    /// <summary>
    /// Looks up the package file name Windows Installer registered for the product. It checks the
    /// per-user Products key first, then the machine-wide one, and stops at the first SourceList
    /// with a non-empty PackageName. LastUsedSource is only logged. It returns null for a product
    /// code that is not a GUID, for no registration and for any registry error, so callers can fall
    /// back to DefaultPackage.
    /// </summary>
    static string RegisteredPackageName(string productCode) {
        try {
            Guid code;
            if (!Guid.TryParse(productCode, out code)) return null;
            var packed = PackedProductCode(code);
            string packageName = null;
            string lastSource = null;
            var roots = new[] {
                Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Installer\\Products", false),
                Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\Installer\\Products", false)
            };
            foreach (var products in roots) {
                if (products == null) continue;
                using (products)
                using (var sourceList = products.OpenSubKey(packed + "\\SourceList")) {
                    if (sourceList == null) continue;
                    packageName = Convert.ToString(sourceList.GetValue("PackageName")) ?? packageName;
                    lastSource = Convert.ToString(sourceList.GetValue("LastUsedSource")) ?? lastSource;
                    if (!string.IsNullOrEmpty(packageName)) break;
                }
            }
            if (!string.IsNullOrEmpty(lastSource)) Log("已注册安装源：LastUsedSource=" + lastSource);
            return string.IsNullOrEmpty(packageName) ? null : packageName;
        } catch (Exception e) {
            Log("读取已注册安装源失败：" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Null or empty input counts as not ASCII. Otherwise any character above 127 fails the test.
    /// </summary>
    static bool IsAscii(string value) {
        if (string.IsNullOrEmpty(value)) return false;
        foreach (var c in value) if (c > 127) return false;
        return true;
    }

    /// <summary>
    /// Builds machine-wide base folders for cache lookups: the parent of Public Documents,
    /// ProgramData, the system drive root without its trailing backslash, and the PUBLIC and
    /// SystemDrive variables. Each lookup is guarded separately, empty values are dropped, and
    /// duplicates can remain because callers only test file existence under each base.
    /// </summary>
    static IEnumerable<string> AsciiBaseCandidates() {
        var list = new List<string>();
        try {
            var common = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)).FullName;
            if (!string.IsNullOrEmpty(common)) list.Add(common);
        } catch { }
        try {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(programData)) list.Add(programData);
        } catch { }
        try {
            var drive = Path.GetPathRoot(Environment.SystemDirectory);
            if (!string.IsNullOrEmpty(drive)) list.Add(drive.TrimEnd('\\'));
        } catch { }
        foreach (var name in new[] { "PUBLIC", "SystemDrive" }) {
            try {
                var value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value)) list.Add(value);
            } catch { }
        }
        return list;
    }

    static string EnsureAsciiLocation(string dest, string packageName) {
        if (IsAscii(Path.GetFullPath(dest))) return dest;
        Log("MSI 缓存路径含非 ASCII 字符，作为次要防御尝试复制到纯英文缓存目录（保持注册包名 " + packageName + "）。");
        foreach (var baseDir in AsciiBaseCandidates()) {
            if (!IsAscii(baseDir)) continue;
            try {
                var target = Path.Combine(baseDir, "XianyuResourceCenter", "InstallerCache", packageName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var probe = Path.Combine(Path.GetDirectoryName(target), ".probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                File.Copy(dest, target, true);
                Log("已把 MSI 复制到纯英文源路径：" + target);
                return target;
            } catch (UnauthorizedAccessException) {
            } catch (IOException) {
            }
        }
        Log("未找到可写的纯英文缓存目录，继续使用原路径。");
        return dest;
    }

    static string Extract(string packageName) {
        throw new Exception("卸载器不包含安装包，请使用 Setup.exe 重新安装。");
    }

    /// <summary>
    /// Picks the MSI file to pass to msiexec /x. The order is: the source recorded in the cache's
    /// install-result.json if that file still exists, then the registered package name (or
    /// DefaultPackage) directly in the cache, in its versioned subfolder, in source-retry, and then
    /// under each base from AsciiBaseCandidates. The first file that exists wins. Null makes
    /// Execute uninstall by product code and rely on the system source list.
    /// </summary>
    static string StagedInstallerSource(string productCode) {
        var candidates = new List<string>();
        try {
            var result = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Cache, "install-result.json")));
            var source = Convert.ToString(result["source"]);
            if (!string.IsNullOrEmpty(source) && File.Exists(source)) candidates.Add(source);
        } catch { }
        var packageName = RegisteredPackageName(productCode) ?? DefaultPackage;
        candidates.Add(Path.Combine(Cache, packageName));
        candidates.Add(Path.Combine(Cache, ThisVersion, packageName));
        candidates.Add(Path.Combine(Cache, "source-retry", packageName));
        foreach (var baseDir in AsciiBaseCandidates()) candidates.Add(Path.Combine(baseDir, "XianyuResourceCenter", "InstallerCache", packageName));
        foreach (var candidate in candidates) {
            if (File.Exists(candidate)) {
                Log("卸载使用暂存源：" + candidate);
                return candidate;
            }
        }
        Log("未找到暂存 MSI，卸载按产品代码调用（依赖系统源列表）。");
        return null;
    }

    /// <summary>
    /// Deletes program files that updates added on top of the MSI install. A registered file is
    /// deleted only when it is under a managed path, absent from the MSI baseline manifest,
    /// resolves inside root, still exists and still has its registered SHA-256. A file whose hash
    /// differs, or whose deletion fails, is reported as kept. Without a readable baseline nothing
    /// is deleted and cleaned is false, so files installed by the MSI are never treated as added
    /// ones.
    /// </summary>
    static object CleanupAddedProgramFiles(string root) {
        var removed = new List<string>();
        var kept = new List<string>();
        var baselinePath = UpdateCore.BaselinePath(root);
        if (!File.Exists(baselinePath)) {
            Log("没有 MSI 基线登记文件（updates/msi-baseline-manifest.json），跳过更新新增程序文件清理，避免误删；卸载后残留目录可整体归档并人工确认。");
            return new { cleaned = false, reason = "no_baseline_manifest", removed = new string[0], kept = new string[0] };
        }
        // Case-insensitive, so a baseline entry that differs from an installed-files row only in
        // letter case still protects that file.
        var baseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            foreach (var row in UpdateCore.Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(baselinePath)))
                baseline.Add(Convert.ToString(row["file"]));
        } catch (Exception e) {
            Log("MSI 基线登记读取失败：" + e.Message + "，跳过新增程序文件清理。");
            return new { cleaned = false, reason = "baseline_read_error", removed = new string[0], kept = new string[0] };
        }
        var rows = UpdateCore.InstalledFileRows(root);
        // No update registry means nothing was added, which counts as a successful, empty cleanup.
        if (rows == null) {
            Log("没有更新登记文件（updates/installed-files.json），无需清理新增程序文件。");
            return new { cleaned = true, removed = new string[0], kept = new string[0] };
        }
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var row in rows) {
            var file = Convert.ToString(row["file"]);
            if (!UpdateCore.ManagedPath(file)) {
                Log("跳过未受管理的登记路径：" + file);
                continue;
            }
            if (baseline.Contains(file)) continue;
            // Registered paths may use forward slashes. GetFullPath resolves any ".." segments, so
            // the prefix test below sees the real location. Example: "../x.dll" resolves outside
            // root and is skipped.
            var full = Path.GetFullPath(Path.Combine(root, file.Replace('/', '\\')));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                Log("跳过越界登记路径：" + file);
                continue;
            }
            if (!File.Exists(full)) continue;
            try {
                // Plain string comparison, so the registered hash must use the same text format as
                // UpdateCore.Hash returns.
                if (Convert.ToString(row["sha256"]) == UpdateCore.Hash(full)) {
                    File.Delete(full);
                    removed.Add(file);
                    Log("已清理更新新增程序文件：" + file);
                } else {
                    kept.Add(file);
                    Log("文件内容与更新登记不一致，保留待人工确认：" + file);
                }
            } catch (Exception e) {
                kept.Add(file);
                Log("清理失败，保留待人工确认：" + file + "：" + e.Message);
            }
        }
        return new { cleaned = true, removed = removed.ToArray(), kept = kept.ToArray() };
    }

    /// <summary>
    /// Does the actual work on the caller's thread and returns the final msiexec exit code, leaving
    /// the decision between success and failure to the caller. For removal, root must equal the
    /// registered install folder. A running copy of the program or an unregistered folder throws
    /// before msiexec is called. After a success code, files added by updates are cleaned, and a
    /// result JSON is written for any code that comes back from msiexec.
    /// </summary>
    static int Execute(bool uninstall, string root) {
        root = InstallTools.DirectoryPath(root);
        Directory.CreateDirectory(Cache);
        // Checked first, so neither the removal nor its retries run against files that are in use.
        if (IsBusy(root)) throw new Exception("软件正在运行。请先在资源中心右上角选择退出，或右键托盘图标选择‘退出软件’，待任务结束后重试。");
        var log = Path.Combine(Cache, uninstall ? "uninstall.log" : "install.log");
        var arguments = "";
        var source = "";
        var sameVersion = false;
        if (uninstall) {
            var installed = InstalledRoot();
            // Both sides are resolved to full paths and trimmed of trailing backslashes before a
            // case-insensitive comparison. Example: "C:\Apps\RC\" matches "c:\apps\rc".
            if (string.IsNullOrEmpty(installed) || !string.Equals(Path.GetFullPath(root).TrimEnd('\\'), Path.GetFullPath(installed).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new Exception("未找到与此目录对应的已安装软件，未执行卸载。");
            var product = InstalledProduct();
            source = StagedInstallerSource(product) ?? "";
            // /x takes either the staged MSI path or the product code. /qn runs silently,
            // /norestart defers any reboot, and /L*v writes a verbose log to the cache.
            arguments = "/x " + (source == "" ? product : Quote(source)) + " /qn /norestart /L*v " + Quote(log);
        } else {
            if (!Ready()) throw new Exception("运行环境尚未齐全，请先安装缺少的微软组件。");
            root = Path.GetFullPath(root).TrimEnd('\\');
            var installed = InstalledRoot();
            if (!string.IsNullOrEmpty(installed) && !string.Equals(root, Path.GetFullPath(installed).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new Exception("已安装版本位于其他目录，请在原位置升级，或先卸载程序。");
            if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0 && string.IsNullOrEmpty(installed) && !RetainedData(root) && !InstallTools.PortableAt(root))
                throw new Exception("目标文件夹非空，且未识别到资源中心。请选择原软件目录或新的空文件夹。");
            Directory.CreateDirectory(root);
            var probe = Path.Combine(root, ".setup-write-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\XianyuResourceCenter")) {
                Guid current, expected;
                if (key != null && Guid.TryParse(Convert.ToString(key.GetValue("ProductCode")), out current) && Guid.TryParse(ProductCode, out expected) && current == expected) sameVersion = true;
            }
            var packageName = DefaultPackage;
            if (sameVersion) {
                var registered = RegisteredPackageName(ProductCode);
                if (!string.IsNullOrEmpty(registered)) packageName = registered;
                Log("检测到已安装同一版本，走修复/升级路径：按注册包名 " + packageName + " 暂存源文件，避免 1603（1316）。");
            }
            source = Extract(packageName);
            arguments = "/i " + Quote(source) + " /qn /norestart INSTALLFOLDER=" + Quote(root) + " /L*v " + Quote(log) + (sameVersion ? " REINSTALL=ALL REINSTALLMODE=vamus" : "");
        }
        // No user-data snapshot is taken when removing, so userData stays null and the backup step
        // is skipped.
        var userData = uninstall ? null : UserDataGuard.Capture(root);
        if (userData != null && userData.Count > 0) {
            var backup = Path.Combine(root, "backups", "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6), "business");
            foreach (var item in userData) UpdateCore.Copy(Path.Combine(root, item.Key), Path.Combine(backup, item.Key));
            Log("安装前配置和数据库备份：" + backup);
        }
        var startType = InstallerStartType();
        // Records the elevation, the service start type and the chosen source (including whether
        // its path is pure ASCII) before msiexec runs, so failures can be matched to that
        // environment in the log.
        Log("开始" + (uninstall ? "卸载" : "安装") + "：root=" + root + " 进程已提权=" + IsElevated() + " Windows Installer 服务 Start=" + startType +
            (source != "" ? " 源=" + source + "（纯英文路径=" + IsAscii(source) + "）" : ""));
        // Runs just before msiexec, so a disabled service stops the work with a specific message
        // instead of a 1601 exit code.
        EnsureInstallerService();
        int attempts;
        var code = InvokeInstaller(arguments, out attempts);
        if (!uninstall && (code == 1603 || code == 1316)) {
            var currentName = Path.GetFileName(source);
            var retryName = currentName.Equals(DefaultPackage, StringComparison.OrdinalIgnoreCase) ? (sameVersion ? RegisteredPackageName(ProductCode) : null) : DefaultPackage;
            if (!string.IsNullOrEmpty(retryName) && !retryName.Equals(currentName, StringComparison.OrdinalIgnoreCase)) {
                try {
                    var retrySource = Path.Combine(Cache, "source-retry", retryName);
                    Directory.CreateDirectory(Path.GetDirectoryName(retrySource));
                    File.Copy(source, retrySource, true);
                    var retryArguments = "/i " + Quote(retrySource) + " /qn /norestart INSTALLFOLDER=" + Quote(root) + " /L*v " + Quote(log) + (sameVersion ? " REINSTALL=ALL REINSTALLMODE=vamus" : "");
                    Log("退出码 " + code + "：按包名 " + retryName + " 重建源并重试一次。");
                    int retryAttempts;
                    code = InvokeInstaller(retryArguments, out retryAttempts);
                    attempts += retryAttempts;
                    Log("重试后退出码 " + code);
                } catch (Exception e) {
                    Log("重建源重试失败：" + e.Message);
                }
            }
        } else if (uninstall && (code == 1603 || code == 1316) && source != "") {
            Log("卸载退出码 " + code + "：改用产品代码卸载重试一次。");
            int retryAttempts;
            code = InvokeInstaller("/x " + InstalledProduct() + " /qn /norestart /L*v " + Quote(log), out retryAttempts);
            attempts += retryAttempts;
        }
        Log("Windows Installer 退出码 " + code + "（共调用 " + attempts + " 次）：" + DescribeExitCode(code) +
            (code == 1603 && LogContains(log, "1316") ? "；日志出现 1316（源按注册包名解析失败）" : ""));
        object cleanup = null;
        var baselineRefreshed = false;
        // Cleanup runs only after exit codes 0 or 3010. For any other code, cleanup stays null in
        // the result file.
        if (uninstall && (code == 0 || code == 3010)) {
            cleanup = CleanupAddedProgramFiles(root);
            Log("新增程序文件清理：" + Json.Serialize(cleanup));
        }
        if (!uninstall && (code == 0 || code == 3010)) {
            UserDataGuard.AssertPreserved(root, userData);
            if (InstallTools.VersionAt(root) != ThisVersion) throw new Exception("安装后程序仍是 " + InstallTools.VersionAt(root) + "，未确认升级成功。请先退出旧软件；若系统提示重启，请重启后再运行安装器。日志：" + Cache);
            var manifest = UpdateCore.Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(root, "MANIFEST.json")));
            foreach (var row in manifest) {
                var target = UpdateCore.Target(root, Convert.ToString(row["file"]));
                if (!File.Exists(target) || UpdateCore.Hash(target) != Convert.ToString(row["sha256"])) throw new Exception("程序文件未完整安装：" + Convert.ToString(row["file"]) + "。请退出旧版后重新安装。日志：" + Cache);
            }
            InstallTools.EnsureShortcuts(root);
            Log("程序版本、全部程序文件与四个快捷方式核对通过：" + ThisVersion);
            Save(Path.Combine(root, "data", "install-origin.json"), new { family = "XianyuResourceCenter.Desktop", root = Path.GetFullPath(root), version = ThisVersion });
            try {
                var manifestPath = Path.Combine(root, "MANIFEST.json");
                var baselinePath = UpdateCore.BaselinePath(root);
                if (File.Exists(manifestPath)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(baselinePath));
                    File.Copy(manifestPath, baselinePath, true);
                    baselineRefreshed = true;
                    Log("已刷新 MSI 基线清单：" + baselinePath);
                }
            } catch (Exception e) {
                Log("MSI 基线清单刷新失败：" + e.Message);
            }
        }
        // Written for every exit code that msiexec returns, including failures. Exceptions thrown
        // earlier skip this file and surface through Run or MainCore instead.
        Save(Path.Combine(Cache, uninstall ? "uninstall-result.json" : "install-result.json"), new {
            version = ThisVersion,
            action = uninstall ? "uninstall" : "install",
            exit_code = code,
            root = root,
            log = log,
            attempts = attempts,
            elevated = IsElevated(),
            installer_start_type = startType,
            source = source,
            ascii_source = source == "" || IsAscii(source),
            same_version = sameVersion,
            message = DescribeExitCode(code),
            baseline_refreshed = baselineRefreshed,
            cleanup = cleanup
        });
        return code;
    }

    /// <summary>
    /// Builds the wizard with fixed coordinates, choosing texts and visibility from Removing. The
    /// folder box is read-only, and Browse disabled, when removing or when an install is already
    /// registered, so the target cannot be changed in those cases.
    /// </summary>
    Setup() {
        heading = new Label();
        details = new Label();
        environment = new Label();
        folder = new TextBox();
        browse = new Button();
        next = new Button();
        cancel = new Button();
        diagnose = new Button();
        downloadWebView2 = new Button();
        progress = new ProgressBar();
        open = new CheckBox();
        Text = AppName + (Removing ? " · 卸载向导" : " · 安装向导");
        ClientSize = new Size(680, 470);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 9f);
        BackColor = Color.White;
        heading.SetBounds(35, 28, 610, 42);
        heading.Font = new Font(Font.FontFamily, 20f, FontStyle.Bold);
        heading.ForeColor = Color.FromArgb(50, 75, 125);
        heading.Text = Removing ? "卸载闲鱼资源中心" : "安装闲鱼资源中心";
        details.SetBounds(38, 83, 604, 73);
        details.Text = Removing ? "将移除本软件程序、桌面和开始菜单入口。\r\n账号配置、业务数据库、图片和登录环境会保留，便于备份或重装。" : "网盘资源、同步任务和商品人工确认，一处管理。\r\n安装到当前 Windows 用户，无需配置 Python 或 Node。";
        environment.SetBounds(38, 160, 604, 87);
        environment.ForeColor = Color.FromArgb(100, 115, 140);
        folder.SetBounds(38, 260, 510, 30);
        // In removal mode the box shows the folder passed on from MainCore.
        folder.Text = Removing ? RemovalRoot : InstallTools.SuggestedRoot(DefaultRoot);
        folder.ReadOnly = Removing || !string.IsNullOrEmpty(InstalledRoot());
        browse.SetBounds(558, 258, 83, 32);
        browse.Text = "浏览…";
        browse.Enabled = !folder.ReadOnly;
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = "选择一个空文件夹";
                if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            }
        };
        diagnose.SetBounds(38, 309, 192, 32);
        diagnose.Text = "诊断当前软件目录";
        diagnose.Visible = !Removing;
        diagnose.Click += delegate { new SupportTool(folder.Text).ShowDialog(this); };
        downloadWebView2.SetBounds(240, 309, 192, 32);
        downloadWebView2.Text = "WebView2 官方下载";
        downloadWebView2.Visible = !Removing;
        downloadWebView2.Click += delegate { Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/"); };
        progress.SetBounds(38, 355, 604, 10);
        progress.Style = ProgressBarStyle.Marquee;
        progress.Visible = false;
        open.SetBounds(38, 385, 390, 32);
        open.Text = Removing ? "打开保留数据的文件夹" : "完成后启动资源中心";
        open.Checked = !Removing;
        next.SetBounds(443, 416, 104, 32);
        next.Text = Removing ? "确认卸载" : "安装";
        next.BackColor = Color.FromArgb(82, 117, 239);
        next.ForeColor = Color.White;
        next.FlatStyle = FlatStyle.Flat;
        // Run catches its own exceptions, so awaiting it here does not leave an exception
        // unhandled on the UI thread.
        next.Click += async delegate { await Run(); };
        cancel.SetBounds(558, 416, 83, 32);
        cancel.Text = "取消";
        cancel.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { heading, details, environment, folder, browse, diagnose, downloadWebView2, progress, open, next, cancel });
        // Cancels any close while Execute is running, so the window cannot go away in the middle
        // of an msiexec call.
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        // Re-runs the checks each time the window is activated, until work starts or finishes, so
        // changes made while it was in the background are shown.
        Activated += delegate { if (!busy && !finished) RefreshChecks(); };
        RefreshChecks();
    }

    /// <summary>
    /// In removal mode it only shows a fixed notice and leaves the primary button as it is.
    /// Otherwise it rebuilds the status text from Check and enables the button only when ready is
    /// true.
    /// </summary>
    void RefreshChecks() {
        if (Removing) {
            environment.Text = "关闭窗口仅进入托盘。请先完全退出软件，再开始卸载。\r\n卸载后，业务数据仍在下方目录；本向导不会删除网盘文件或闲鱼商品。";
            return;
        }
        var state = Json.Deserialize<Dictionary<string, object>>(Json.Serialize(Check()));
        var restricted = (bool)state["restricted_token"] ? "\r\n当前会话受限：部分自动化环境无法访问 Windows Installer 服务（1601/0x80070005）。建议从桌面双击运行本安装程序，或直接双击同目录 MSI。" : "";
        var running = InstallTools.RunningRoots();
        if (running.Count > 0)
            details.Text = "当前运行位置：" + string.Join("；", running.ToArray()) + "\r\n请确认与下方安装目录一致，并从托盘退出对应旧版。旧目录里的 exe 不会因另一目录安装成功而改变版本。";
        environment.Text = "系统：" + ((bool)state["windows_x64"] ? "Windows 10/11 x64 ✓" : "需要 Windows 10/11 x64") +
            "；.NET 4.8：" + ((bool)state["net48"] ? "已安装" : "缺少，需安装") +
            "\r\nWebView2：" + (string.IsNullOrEmpty((string)state["webview2"]) ? "缺少，请先安装微软组件" : state["webview2"]) +
            "\r\n所选目录当前版本：" + (InstallTools.VersionAt(folder.Text) == "" ? "未检测到已安装程序" : InstallTools.VersionAt(folder.Text)) + restricted;
        next.Enabled = (bool)state["ready"];
    }

    /// <summary>
    /// The primary button has two roles. Before success it disables the controls, runs Execute on a
    /// worker thread and accepts 0 or 3010; any other code becomes an exception whose message,
    /// including the cache folder, replaces the details text. After success, the next click opens
    /// the folder or starts the program if the box is ticked, then closes. The finally block clears
    /// busy and hides the marquee on every path.
    /// </summary>
    async Task Run() {
        if (finished) {
            if (open.Checked) {
                // Passing a folder path to Process.Start opens it through the shell.
                if (Removing) Process.Start(folder.Text);
                else Process.Start(new ProcessStartInfo(Path.Combine(folder.Text, "ResourceCenter.exe")) { UseShellExecute = false, WorkingDirectory = folder.Text });
            }
            Close();
            return;
        }
        busy = true;
        next.Enabled = cancel.Enabled = browse.Enabled = diagnose.Enabled = downloadWebView2.Enabled = false;
        progress.Visible = true;
        details.Text = Removing ? "正在卸载程序。业务数据会保留，请稍候…" : "正在校验安装包并安装，请稍候…";
        try {
            try {
                var root = folder.Text;
                // The folder text is read on the UI thread before Task.Run, so the worker never
                // touches the TextBox.
                var code = await Task.Run(() => Execute(Removing, root));
                if (code != 0 && code != 3010) throw new Exception(DescribeExitCode(code) + "\n日志目录：" + Cache);
                finished = true;
                heading.Text = Removing ? "卸载完成" : "安装完成";
                details.Text = Removing ? "程序和快捷方式已移除，原有业务数据已保留。" : "已建立桌面、开始菜单及系统应用入口。\r\n首次使用请添加自己的账号，并打开使用说明。";
                next.Text = "完成";
                next.Enabled = true;
                cancel.Text = "关闭";
                cancel.Enabled = true;
            } catch (Exception e) {
                details.Text = e.Message;
                next.Enabled = cancel.Enabled = true;
                // After a failure, Browse comes back only when no install is registered, matching
                // the rule used in the constructor.
                if (!Removing) browse.Enabled = string.IsNullOrEmpty(InstalledRoot());
            }
        } finally {
            busy = false;
            progress.Visible = false;
        }
    }

    /// <summary>
    /// Process entry point. Any exception escaping MainCore, including an unwritable cache, goes to
    /// stderr and to setup-error.log beside the executable. A message box is shown unless /quiet or
    /// /diagnose is present, and the exit code is 1.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        try {
            return MainCore(args);
        } catch (Exception e) {
            Console.Error.WriteLine(e.ToString());
            try {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup-error.log"), e.ToString());
            } catch { }
            if (!Has(args, "/quiet") && !Has(args, "/diagnose")) MessageBox.Show(e.Message, AppName);
            return 1;
        }
    }

    /// <summary>
    /// Startup sequence: choose the cache, answer /diagnose, fix the removal folder, relaunch from
    /// the cache if needed, wait for the parent, then run silently or show the wizard.
    /// </summary>
    static int MainCore(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        EnsureCache(args);
        if (Has(args, "/diagnose")) {
            // The report goes to the path given after /diagnose, or to a default file in the
            // cache. The exit code is 0 when ready and 2 otherwise.
            Save(Value(args, "/diagnose", Path.Combine(Cache, "prerequisite-check.json")), Check());
            return Ready() ? 0 : 2;
        }
        Removing = true;
        RemovalRoot = InstallTools.DirectoryPath(Value(args, "/uninstall-root", AppDomain.CurrentDomain.BaseDirectory));
        // Compares the full base folder with the cache path plus a separator, so a folder whose
        // name merely starts like the cache does not count as inside it.
        if (!Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).StartsWith(Path.GetFullPath(Cache) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
            // The copy is named after the version and overwritten each time, so repeated runs
            // reuse one file.
            var copy = Path.Combine(Cache, "Uninstall-" + ThisVersion + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, copy, true);
            // The child gets the same removal folder, quiet flag and cache, plus this process id,
            // and then this process returns 0 straight away. The caller therefore sees success
            // before the removal itself has run.
            var arguments = "/uninstall-root " + Quote(RemovalRoot) + (Has(args, "/quiet") ? " /quiet" : "") + " /cache " + Quote(Cache) + " /parent " + Process.GetCurrentProcess().Id;
            Process.Start(new ProcessStartInfo(copy, arguments) { UseShellExecute = false, CreateNoWindow = true });
            return 0;
        }
        var parent = Value(args, "/parent", null);
        if (parent != null) {
            try {
                // Waits up to 10 s for the launching process to exit. A parent that has already
                // exited, or a pid that does not parse, is ignored.
                Process.GetProcessById(int.Parse(parent)).WaitForExit(10000);
            } catch { }
        }
        try {
            // In quiet mode the process exit code is the msiexec exit code returned by Execute.
            if (Has(args, "/quiet")) return Execute(Removing, Removing ? RemovalRoot : Value(args, "/dir", string.IsNullOrEmpty(InstalledRoot()) ? DefaultRoot : InstalledRoot()));
            Application.Run(new Setup());
            return 0;
        } catch (Exception e) {
            // Errors after startup are also recorded as setup-error.json in the cache, next to the
            // other result files.
            Save(Path.Combine(Cache, "setup-error.json"), new { error = e.Message, version = ThisVersion });
            if (!Has(args, "/quiet")) MessageBox.Show(e.Message, AppName);
            return 1;
        }
    }
}
