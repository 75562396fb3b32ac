/*
 * Finds the folder where the resource-center software is installed and writes a read-only
 * diagnostic text report about it. It can show that report in a WinForms window or, with /report,
 * write it straight to a file. The folder is chosen in this order: the InstallDir registry value,
 * then a single running ResourceCenter process with a complete portable layout, then the folder
 * two levels above this tool. Collect then reports file presence and sizes, checks that two JSON
 * files parse, and probes a local HTTP service on the port read from data/desktop-instance.json.
 * InstallTools also builds quoted command-line arguments and creates shortcuts through the
 * WScript.Shell COM object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class InstallTools {
    /// <summary>
    /// Quotes one argument using the Windows command-line backslash rules. Backslashes before a
    /// quote are doubled plus one, and trailing backslashes are doubled so the closing quote stays
    /// literal. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\". Null, NUL, CR
    /// and LF throw because they cannot be quoted.
    /// </summary>
    public static string Quote(string value) {
        if (value == null || value.IndexOf('\0') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new Exception("参数包含无效字符。");
        StringBuilder output = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') { slashes++; continue; }
            output.Append('\\', c == '"' ? slashes * 2 + 1 : slashes); slashes = 0; output.Append(c);
        }
        output.Append('\\', slashes * 2); output.Append('"');
        return output.ToString();
    }
    /// <summary>
    /// Normalizes a user or registry path: it trims, strips one pair of surrounding quotes, makes
    /// the path absolute and drops trailing separators, so "D:\App\" gives D:\App. A drive root is
    /// rejected because D:\ trims to D:, which is no longer than its own trimmed root.
    /// </summary>
    public static string DirectoryPath(string value) {
        if (string.IsNullOrWhiteSpace(value)) throw new Exception("请选择软件目录。");
        value = value.Trim();
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
        if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || value.IndexOf('"') >= 0) throw new Exception("软件目录包含无效字符，请重新选择文件夹。");
        string full = Path.GetFullPath(value).TrimEnd('\\', '/');
        if (full.Length <= Path.GetPathRoot(Path.GetFullPath(value)).TrimEnd('\\', '/').Length) throw new Exception("请选择独立的软件文件夹，不能使用磁盘根目录。");
        return full;
    }
    /// <summary>
    /// Reads ResourceCenter.exe's assembly version as three parts, such as 2.2.2. Any failure,
    /// including a missing file or a non-.NET file, yields "", which callers treat as "no program
    /// here".
    /// </summary>
    public static string VersionAt(string root) {
        try { return System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(root, "ResourceCenter.exe")).Version.ToString(3); }
        catch { return ""; }
    }
    /// <summary>
    /// The 64-bit view of HKCU is checked before the 32-bit view, and the first non-blank
    /// InstallDir wins. A malformed stored value makes DirectoryPath throw out of this method.
    /// </summary>
    public static string RegisteredRoot() {
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view)) using (RegistryKey key = hive.OpenSubKey("Software\\XianyuResourceCenter")) {
            string value = Convert.ToString(key == null ? null : key.GetValue("InstallDir"));
            if (!string.IsNullOrWhiteSpace(value)) return DirectoryPath(value);
        }
        return "";
    }
    /// <summary>
    /// Processes whose main module cannot be read, for example because of access denial or early
    /// exit, are skipped silently. Folders are de-duplicated case-insensitively.
    /// </summary>
    public static List<string> RunningRoots() {
        List<string> roots = new List<string>();
        foreach (Process process in Process.GetProcessesByName("ResourceCenter")) using (process) {
            try {
                string root = DirectoryPath(Path.GetDirectoryName(process.MainModule.FileName));
                if (!roots.Exists(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase))) roots.Add(root);
            } catch { }
        }
        return roots;
    }
    /// <summary>
    /// Requires a readable version, MANIFEST.json, the bundled python.exe, and either config.json
    /// or data/install-origin.json.
    /// </summary>
    public static bool PortableAt(string root) {
        try { return VersionAt(root) != "" && File.Exists(Path.Combine(root, "MANIFEST.json")) && File.Exists(Path.Combine(root, "runtime", "python", "python.exe")) && (File.Exists(Path.Combine(root, "config.json")) || File.Exists(Path.Combine(root, "data", "install-origin.json"))); }
        catch { return false; }
    }
    public static string SuggestedRoot(string fallback) {
        string registered = RegisteredRoot();
        if (registered != "") return registered;
        List<string> runningRoots = RunningRoots();
        // A running folder is used only when exactly one exists and it passes PortableAt. With two
        // running copies the fallback is returned, so no copy is picked at random.
        return runningRoots.Count == 1 && PortableAt(runningRoots[0]) ? runningRoots[0] : fallback;
    }
    /// <summary>
    /// Late-bound COM access via reflection, so no interop assembly is needed for WScript.Shell.
    /// </summary>
    static object Invoke(object instance, string name, System.Reflection.BindingFlags flags, params object[] values) {
        return instance.GetType().InvokeMember(name, flags, null, instance, values);
    }
    static void Shortcut(string path, string target, string root, string arguments) {
        object shell = null;
        object shortcut = null;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            shortcut = Invoke(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, path);
            Invoke(shortcut, "TargetPath", System.Reflection.BindingFlags.SetProperty, target);
            Invoke(shortcut, "WorkingDirectory", System.Reflection.BindingFlags.SetProperty, root);
            Invoke(shortcut, "Arguments", System.Reflection.BindingFlags.SetProperty, arguments);
            Invoke(shortcut, "IconLocation", System.Reflection.BindingFlags.SetProperty, Path.Combine(root, "xianyu.ico"));
            Invoke(shortcut, "Save", System.Reflection.BindingFlags.InvokeMethod);
            // Saving is verified by checking that the file exists and that TargetPath reads back
            // the same value, ignoring case.
            if (!File.Exists(path) || !string.Equals(Convert.ToString(Invoke(shortcut, "TargetPath", System.Reflection.BindingFlags.GetProperty)), target, StringComparison.OrdinalIgnoreCase)) throw new IOException("快捷方式创建未核对成功：" + path);
        } finally {
            // Both COM objects are fully released even when creation or verification throws.
            if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// The root is normalized first, then a desktop shortcut and three Start menu shortcuts are
    /// created, each with the root as working directory. The first failure stops the rest.
    /// </summary>
    public static void EnsureShortcuts(string root) {
        root = DirectoryPath(root);
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "闲鱼资源中心.lnk");
        string startFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "闲鱼资源中心");
        Shortcut(desktop, Path.Combine(root, "ResourceCenter.exe"), root, "");
        Shortcut(Path.Combine(startFolder, "闲鱼资源中心.lnk"), Path.Combine(root, "ResourceCenter.exe"), root, "");
        Shortcut(Path.Combine(startFolder, "卸载闲鱼资源中心.lnk"), Path.Combine(root, "Uninstall.exe"), root, "");
        Shortcut(Path.Combine(startFolder, "闲鱼资源中心使用说明.lnk"), Path.Combine(root, "docs", "index.html"), root, "");
    }
}

internal class SupportTool : Form {
    /// <summary>
    /// These limits bound how much JSON the report code will parse and how deeply nested it may be.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 };
    readonly TextBox folder = new TextBox(), report = new TextBox();
    readonly Button refresh = new Button(), save = new Button(), browse = new Button();

    /// <summary>
    /// Reads one character past the limit so an oversized file is detected without loading all of
    /// it. The limit counts decoded characters, not bytes, and a BOM selects the encoding.
    /// </summary>
    static string ReadSmall(string path) {
        using (StreamReader reader = new StreamReader(path, Encoding.UTF8, true)) {
            char[] chunk = new char[65537]; int read = reader.ReadBlock(chunk, 0, chunk.Length);
            if (read > 65536) throw new IOException("文件超过诊断读取上限");
            return new string(chunk, 0, read);
        }
    }

    /// <summary>
    /// Never throws; every failure comes back as "TypeName: message" text for the report. No proxy
    /// is used, connect and read each time out after 2 s, and redirects are not followed.
    /// Non-success status codes surface as exceptions from GetResponse and are reported the same
    /// way.
    /// </summary>
    static string Probe(string url) {
        try {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Proxy = null; request.Timeout = 2000; request.ReadWriteTimeout = 2000; request.AllowAutoRedirect = false;
            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                // At most 4096 characters are read. A 4097th character means the body is oversized
                // and is not parsed.
                char[] chunk = new char[4097]; int read = reader.ReadBlock(chunk, 0, chunk.Length);
                if (read > 4096) return "响应超过 4 KiB，已停止读取";
                Dictionary<string, object> item = Json.Deserialize<Dictionary<string, object>>(new string(chunk, 0, read));
                // Only the status code and the ok and version fields are reported, never the rest
                // of the body. A body that is not a JSON object throws and is caught above.
                return "HTTP " + (int)response.StatusCode + ", ok=" + (item.ContainsKey("ok") ? Convert.ToString(item["ok"]) : "缺少状态") + (item.ContainsKey("version") ? ", version=" + Convert.ToString(item["version"]) : "");
            }
        } catch (Exception exc) { return exc.GetType().Name + ": " + exc.Message; }
    }

    internal static string Collect(string selected) {
        StringBuilder output = new StringBuilder("闲鱼资源中心 · 只读诊断 / 工具版本 2.2.2\r\n时间：" + DateTime.Now.ToString("s") + "\r\n本报告不包含账号配置内容、密钥、登录 Cookie、产品内容与完整业务快照。\r\n");
        string registered = "";
        try { registered = InstallTools.RegisteredRoot(); output.AppendLine("安装登记目录：" + (registered == "" ? "未登记（可能使用便携版）" : registered)); }
        catch (Exception exc) { output.AppendLine("安装登记目录异常：" + exc.Message); }
        List<string> running = InstallTools.RunningRoots();
        foreach (string path in running) output.AppendLine("运行中目录：" + path + " / 版本 " + InstallTools.VersionAt(path));
        // An invalid selected folder throws out of Collect. The caller then shows or propagates
        // the error instead of a partial report.
        string selectedRoot = InstallTools.DirectoryPath(selected);
        output.AppendLine("本次检查目录：" + selectedRoot);
        output.AppendLine("该目录实际程序版本：" + InstallTools.VersionAt(selectedRoot));
        if (registered != "" && !string.Equals(selectedRoot, registered, StringComparison.OrdinalIgnoreCase)) output.AppendLine("注意：检查目录与安装登记不同，可能存在两份软件。");
        string[] targets = { "ResourceCenter.exe", "runtime/python/python.exe", "config.json", "data/workspaces.json", "data/desktop-instance.json", "resource_center/data/catalog.sqlite3", "logs/desktop-client.log", "resource_center/data/service-errors.log", "setup-error.log" };
        // Each target shows its size and modification time only. The two JSON files are parsed
        // just to confirm their structure, and their content is never written to the report.
        foreach (string relative in targets) { string full = Path.Combine(selectedRoot, relative); if (!File.Exists(full)) { output.AppendLine(relative + "：不存在"); continue; } FileInfo info = new FileInfo(full); output.AppendLine(relative + "：" + info.Length + " 字节，修改于 " + info.LastWriteTime.ToString("s")); if (relative == "config.json" || relative == "data/workspaces.json") { try { Json.DeserializeObject(ReadSmall(full)); output.AppendLine("  JSON 结构可解析（未导出内容）"); } catch (Exception exc) { output.AppendLine("  JSON 检查失败：" + exc.GetType().Name); } } }
        try {
            Dictionary<string, object> instance = Json.Deserialize<Dictionary<string, object>>(ReadSmall(Path.Combine(selectedRoot, "data", "desktop-instance.json")));
            int port = Convert.ToInt32(instance["port"]); if (port < 1024 || port > 65535) throw new IOException("端口值异常");
            output.AppendLine("本机服务 PID：" + Convert.ToString(instance["pid"]) + " / 端口 " + port);
            string baseUrl = "http://127.0.0.1:" + port;
            output.AppendLine("健康检查：" + Probe(baseUrl + "/api/health"));
            output.AppendLine("桌面配置接口：" + Probe(baseUrl + "/api/desktop-state"));
            output.AppendLine("精简更新状态：" + Probe(baseUrl + "/api/update-readiness"));
        } catch (Exception exc) { output.AppendLine("服务标记读取失败：" + exc.GetType().Name + ": " + exc.Message); }
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "闲鱼资源中心.lnk");
        output.AppendLine("桌面快捷方式：" + (File.Exists(desktop) ? desktop : "不存在"));
        output.AppendLine("系统：" + Environment.OSVersion + " / 64 位系统：" + Environment.Is64BitOperatingSystem);
        output.AppendLine("下一步：如果仍显示 2.1.2，请先退出那份软件，再在原目录运行本版安装向导。若本机服务断开，请附本报告反馈，并保留日志文件。不要删除账号、数据库或待核对发布记录。");
        return output.ToString();
    }

    public SupportTool(string root) {
        Text = "闲鱼资源中心 · 启动与安装诊断"; Size = new Size(900, 680); MinimumSize = new Size(680, 480); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 9.0f);
        Panel bar = new Panel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(12) };
        folder.SetBounds(12, 12, 610, 28); folder.Text = root; browse.SetBounds(632, 10, 100, 30); browse.Text = "选择软件目录";
        browse.Click += (s,e) => { using (FolderBrowserDialog d=new FolderBrowserDialog()) if(d.ShowDialog(this)==DialogResult.OK) folder.Text=d.SelectedPath; };
        refresh.SetBounds(12, 44, 140, 28); refresh.Text = "检测当前目录"; refresh.Click += async (s,e) => await RefreshReport();
        save.SetBounds(164, 44, 140, 28); save.Text = "导出诊断文本"; save.Click += (s,e) => { using (SaveFileDialog d=new SaveFileDialog { Filter="诊断文本|*.txt", FileName="闲鱼诊断-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt", InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}) if(d.ShowDialog(this)==DialogResult.OK) { File.WriteAllText(d.FileName,report.Text,new UTF8Encoding(true)); MessageBox.Show(this,"诊断已保存。可将文本内容发回核查。","诊断导出"); } };
        bar.Controls.AddRange(new Control[] { folder, browse, refresh, save });
        // The report is added before the bar so the Top-docked bar is laid out first and the
        // Fill-docked report takes the remaining space.
        report.Multiline = true; report.ReadOnly = true; report.ScrollBars = ScrollBars.Both; report.WordWrap = false; report.Dock = DockStyle.Fill; Controls.Add(report); Controls.Add(bar);
        Shown += async (s,e) => await RefreshReport();
    }
    /// <summary>
    /// Both buttons stay disabled while a report is collected, which prevents overlapping runs or
    /// exporting a half-finished report.
    /// </summary>
    async Task RefreshReport() {
        refresh.Enabled = save.Enabled = false;
        // The folder text is captured on the UI thread before Collect runs on a pool thread. Any
        // exception replaces the report text.
        try { string root = folder.Text; report.Text = await Task.Run(() => Collect(root)); }
        catch(Exception exc) { report.Text = "诊断失败：" + exc.Message; }
        finally { refresh.Enabled = save.Enabled = true; }
    }
    [STAThread] public static int Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // The fallback folder is two levels above this executable's own directory.
        string appFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        string selected = appFolder;
        try { selected = InstallTools.SuggestedRoot(appFolder); } catch { }
        // Headless mode takes "/report outputFile [folder]" and writes the report as UTF-8 with a
        // BOM. Exceptions from Collect are not caught here.
        if (args.Length>=2 && args[0]=="/report") { File.WriteAllText(args[1], Collect(args.Length>=3?args[2]:selected), new UTF8Encoding(true)); return 0; }
        Application.Run(new SupportTool(selected));
        return 0;
    }
}
