/*
 * Runs Uninstall.exe quietly against a Sandbox copy registered in Mono's registry, with app/stubs
 * as working directory, and checks what it removes and logs. Installed builds the registry entry,
 * three files touched by updates and installed-files.json. Uninstall returns uninstall-result.json
 * from the installer cache under HOME, or null when none was written. The tests expect only
 * unchanged files that updates created to go. This happens only after Windows Installer returns 0
 * and a baseline manifest exists.
 */
extern alias rc;
using System.Collections.Generic;
using System.IO;
using Xunit;
using UpdateCore = rc::UpdateCore;

public class UninstallTests {
    const string ProductCode = "{26C87DD3-919E-5646-8781-00C838E1CCAF}";

    /// <summary>
    /// An installed copy in app/, registered as the MSI leaves it, with one file an update created,
    /// one it replaced (listed in the MSI baseline) and one it created that was changed since.
    /// </summary>
    static Sandbox Installed(bool baseline = true) {
        var box = new Sandbox();
        box.Register("CurrentUser", "Software\\XianyuResourceCenter", "InstallDir", box.App, "ProductCode", ProductCode);
        string created = box.Write("docs/added.html", "added"), replaced = box.Write("docs/index.html", "replaced");
        string changed = box.Write("docs/changed.html", "changed");
        // changed.html is recorded with the hash of the replaced text, so its content no longer
        // matches and it counts as changed since the update.
        box.Write("updates/installed-files.json", UpdateCore.Json.Serialize(new { version = 1, entries = new[] { new {
            created = new[] { new { file = "docs/added.html", sha256 = UpdateCore.Hash(created) }, new { file = "docs/changed.html", sha256 = UpdateCore.Hash(replaced) } },
            replaced = new[] { new { file = "docs/index.html", sha256 = UpdateCore.Hash(replaced) } } } } }));
        if (baseline) box.Write("updates/msi-baseline-manifest.json", "[{\"file\":\"docs/index.html\",\"sha256\":\"\"}]");
        return box;
    }

    /// <summary>
    /// Under home/, which Sandbox.Run passes as HOME.
    /// </summary>
    static string Cache(Sandbox box, string file) { return Path.Combine(box.Home, ".local", "share", "XianyuResourceCenter", "InstallerCache", file); }

    static Dictionary<string, object> Uninstall(Sandbox box, string root) {
        box.Run("Uninstall.exe", box.AppPath("stubs"), "/quiet", "/uninstall-root", root);
        return File.Exists(Cache(box, "uninstall-result.json")) ? UpdateCore.Object(File.ReadAllText(Cache(box, "uninstall-result.json"))) : null;
    }

    [Fact]
    public void QuietUninstallRemovesOnlyUnchangedFilesThatUpdatesAdded() {
        using (var box = Installed()) {
            var result = Uninstall(box, box.App);
            Assert.Equal(0, result["exit_code"]);
            // index.html was replaced rather than created, and changed.html fails its recorded
            // hash, so only added.html goes.
            Assert.Equal(new object[] { "docs/added.html" }, ((Dictionary<string, object>)result["cleanup"])["removed"]);
            Assert.False(File.Exists(box.AppPath("docs/added.html")));
            Assert.True(File.Exists(box.AppPath("docs/index.html")));
            Assert.True(File.Exists(box.AppPath("docs/changed.html")));
            Assert.Contains("/x " + ProductCode.ToLowerInvariant(), File.ReadAllText(Cache(box, "uninstall.log")).ToLowerInvariant());
            Assert.Contains("Windows Installer 退出码 0", File.ReadAllText(Cache(box, "setup.log")));
        }
    }

    [Fact]
    public void AFolderThatIsNotTheRegisteredInstallIsRefused() {
        using (var box = Installed()) {
            Directory.CreateDirectory(box.AppPath("other"));
            // A folder other than the registered InstallDir gives no result, no installer call and
            // an error file.
            Assert.Null(Uninstall(box, box.AppPath("other")));
            Assert.False(File.Exists(Cache(box, "uninstall.log")));
            Assert.Contains("未找到与此目录对应的已安装软件", File.ReadAllText(Cache(box, "setup-error.json")));
            Assert.True(File.Exists(box.AppPath("docs/added.html")));
        }
    }

    // Linux keeps 8 bits of an exit code, so Windows Installer's 1603 and 1618 cannot come back
    // through the stand-in here; an access error (5) can.
    [Fact]
    public void AnAccessErrorIsRetriedOnceThroughTheShell() {
        using (var box = Installed()) {
            box.Env["MSIEXEC_STUB_EXIT_CODE"] = "5";
            var result = Uninstall(box, box.App);
            Assert.Equal(5, result["exit_code"]);
            // The first call plus one retry through the shell; with a non-zero code no cleanup
            // runs and added.html stays.
            Assert.Equal(2, result["attempts"]);
            Assert.Contains("第 2 次调用：以当前用户通过系统外壳重试", File.ReadAllText(Cache(box, "setup.log")));
            Assert.Null(result["cleanup"]);
            Assert.True(File.Exists(box.AppPath("docs/added.html")));
        }
    }

    [Fact]
    public void WithoutBaselineManifestNothingIsDeleted() {
        using (var box = Installed(baseline: false)) {
            var cleanup = (Dictionary<string, object>)Uninstall(box, box.App)["cleanup"];
            // Cleanup still reports, giving no_baseline_manifest as its reason, and keeps
            // added.html.
            Assert.Equal("no_baseline_manifest", cleanup["reason"]);
            Assert.True(File.Exists(box.AppPath("docs/added.html")));
        }
    }

    [Fact]
    public void DiagnoseReportsPrerequisites() {
        using (var box = new Sandbox()) {
            var run = box.Run("Uninstall.exe", null, "/diagnose", box.AppPath("check.json"));
            // With nothing registered the diagnosis exits 2 and writes ready false.
            Assert.Equal(2, run.Code);
            Assert.Equal(false, UpdateCore.Object(box.Read("check.json"))["ready"]);
            // Registers the framework release, the Windows major version and the version read back
            // as webview2, and sets an AMD64 processor; then the diagnosis exits 0 and reports
            // ready.
            box.Register("LocalMachine", "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release", 528040);
            box.Register("LocalMachine", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMajorVersionNumber", 10);
            box.Register("LocalMachine", "SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", "120.0.2210.61");
            box.Env["PROCESSOR_ARCHITECTURE"] = "AMD64";
            run = box.Run("Uninstall.exe", null, "/diagnose", box.AppPath("check.json"));
            Assert.Equal(0, run.Code);
            var check = UpdateCore.Object(box.Read("check.json"));
            Assert.Equal(true, check["ready"]);
            Assert.Equal("120.0.2210.61", check["webview2"]);
        }
    }
}
