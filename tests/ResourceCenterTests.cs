/*
 * Exercises the update side: journal recovery at start, feed and signature checks, package
 * download, install preconditions and the stop marker. Process tests run the built
 * ResourceCenter.exe in a Sandbox and read the newest state from the last line of its output.
 * Other tests call UpdateCore, UpdateClient, UpdateReadiness and DesktopLifecycle directly. Feed
 * and package servers listen on loopback ports the OS picks.
 */
extern alias rc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using DesktopLifecycle = rc::DesktopLifecycle;
using UpdateClient = rc::UpdateClient;
using UpdateCore = rc::UpdateCore;
using UpdateReadiness = rc::UpdateReadiness;
using VerifiedRelease = rc::VerifiedRelease;

public class ResourceCenterTests {
    static Dictionary<string, object> LastState(string output) {
        // Trim drops the trailing newline, so the last element is the final JSON line rather than
        // an empty string.
        var lines = output.Trim().Split('\n');
        return UpdateCore.Object(lines[lines.Length - 1]);
    }

    [Fact]
    public void StartRollsBackAJournalThatStoppedBeforeReplacing() {
        using (var box = new Sandbox()) {
            // A journal at verified with no file list means nothing was replaced yet; start-up
            // must roll back and still report version 2.2.2.
            box.Write("updates/update-journal.json", "{\"phase\":\"verified\",\"backup\":\"backups/update-1\"}");
            var run = box.Run("ResourceCenter.exe", null);
            Assert.Equal(0, run.Code);
            Assert.Contains("开始替换前中断", run.Out);
            Assert.Equal("2.2.2", LastState(run.Out)["current"]);
            Assert.Equal("rolled_back", UpdateCore.ReadJournal(box.App)["phase"]);
        }
    }

    [Fact]
    public void StartRestoresTheProgramAfterAnInterruptedReplaceAndShowsTheResult() {
        using (var box = new Sandbox()) {
            box.Write("backups/update-1/program/docs/index.html", "old");
            box.Write("docs/index.html", "new");
            box.Write("docs/added.html", "new");
            // Both files count as touched and added.html as created, so recovery must copy
            // index.html back from the backup and delete added.html.
            box.Write("updates/update-journal.json", "{\"phase\":\"applying\",\"backup\":\"backups/update-1\",\"files\":[\"docs/index.html\",\"docs/added.html\"],\"created\":[\"docs/added.html\"]}");
            var run = box.Run("ResourceCenter.exe", null);
            Assert.Equal(0, run.Code);
            Assert.Contains("已自动回滚到原版本；", run.Out);
            Assert.Equal("old", box.Read("docs/index.html"));
            Assert.False(File.Exists(box.AppPath("docs/added.html")));
            Assert.Equal("上次更新中断，已自动回滚到原版本。", LastState(run.Out)["result"]);
            Assert.Equal("rolled_back", UpdateCore.ReadJournal(box.App)["phase"]);
        }
    }

    [Fact]
    public void RecoveryLeavesFinishedUpdatesAndHandsBrokenOnesToAPerson() {
        using (var box = new Sandbox()) {
            // Finished phases need no recovery and give null.
            foreach (string phase in new[] { "committed", "rolled_back" }) {
                box.Write("updates/update-journal.json", "{\"phase\":\"" + phase + "\"}");
                Assert.Null(UpdateCore.RecoverInterrupted(box.App));
            }
            box.Write("updates/update-journal.json", "{\"phase\":\"needs_manual\",\"backup\":\"backups/update-1\"}");
            Assert.StartsWith("上次软件更新中断且未能自动回滚，需要人工恢复", UpdateCore.RecoverInterrupted(box.App));
            Directory.CreateDirectory(box.AppPath("backups/update-2"));
            // A backup outside the install folder and an empty backup folder are both refused, and
            // the journal moves to needs_manual instead of restoring.
            foreach (string backup in new[] { "../outside", "backups/update-2" }) {
                box.Write("updates/update-journal.json", "{\"phase\":\"applying\",\"backup\":\"" + backup + "\",\"files\":[\"docs/index.html\"]}");
                Assert.Contains("备份目录不完整或缺失：" + backup, UpdateCore.RecoverInterrupted(box.App));
                Assert.Equal("needs_manual", UpdateCore.ReadJournal(box.App)["phase"]);
            }
        }
    }

    static int ClosedPort() {
        // Port 0 lets the OS pick a free port, which is released at once, so connections to it are
        // refused afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void CheckWithNoFeedReachableEndsInError() {
        using (var box = new Sandbox()) {
            // An https feed on a port with nothing listening, so the check cannot connect and the
            // run ends with exit code 1 in phase error.
            box.Write("data/update-channel.json", "{\"url\":\"https://127.0.0.1:" + ClosedPort() + "/stable.json\"}");
            var run = box.Run("ResourceCenter.exe", null, "--check");
            Assert.Equal(1, run.Code);
            Assert.Equal("error", LastState(run.Out)["phase"]);
            Assert.StartsWith("暂时无法检查更新：", (string)LastState(run.Out)["message"]);
        }
    }

    [Fact]
    public void VerifyRefusesWhatNoKeyHasSigned() {
        string unsigned = "{\"payload\":\"e30=\",\"signature\":\"AAAA\"}";
        // 256 KiB of padding wins over the invalid signature, so size is checked first.
        Assert.Equal("更新清单过大", Assert.ThrowsAny<Exception>(() => UpdateCore.Verify(unsigned + new string(' ', 256 * 1024), "https://updates.example/stable.json")).Message);
        foreach (string feed in new[] { "http://updates.example/stable.json", "https://127.0.0.1/stable.json" })
            Assert.Equal("更新通道必须使用有效的 HTTPS 地址", Assert.ThrowsAny<Exception>(() => UpdateCore.Verify(unsigned, feed)).Message);
        Assert.Equal("更新签名无效，已拒绝此版本", Assert.ThrowsAny<Exception>(() => UpdateCore.Verify(unsigned, "https://updates.example/stable.json")).Message);
    }

    /// <summary>Serves one body over HTTP on a loopback port of its own, to one request.</summary>
    static string Serve(byte[] body) {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() => {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream()) {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // Skips the request headers up to the blank line that ends them before answering.
                while (reader.ReadLine() != "") { }
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
            // Stops after one connection, so each URL serves exactly one download.
            listener.Stop();
        });
        return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/release.zip";
    }

    [Fact]
    public async Task DownloadKeepsOnlyTheExactPackage() {
        byte[] package = Encoding.ASCII.GetBytes("package bytes");
        string sha = Sandbox.Sha256(package);
        // Each row gives the body served, the hash the release claims and the phase expected;
        // every release claims package.Length bytes, so a longer body, a shorter body or a wrong
        // hash must end in error.
        var served = new List<(byte[] Body, string Sha256, string Phase)> {
            (package, sha, "downloaded"),
            (Encoding.ASCII.GetBytes("package bytes and more"), sha, "error"),
            (Encoding.ASCII.GetBytes("package"), sha, "error"),
            (package, new string('0', 64), "error"),
        };
        foreach (var item in served) {
            using (var box = new Sandbox()) {
                var client = new UpdateClient(box.App) { Release = new VerifiedRelease { Version = "9.9.9", Url = Serve(item.Body), Sha256 = item.Sha256, Bytes = package.Length } };
                await client.Download();
                Assert.Equal(item.Phase, client.Phase);
                // The cache file may exist only after a download passes both size and hash.
                Assert.Equal(item.Phase == "downloaded", File.Exists(box.AppPath("updates/cache/release-9.9.9.zip")));
            }
        }
    }

    [Fact]
    public void InstallNeedsAVerifiedPackageAndAnIdleService() {
        using (var box = new Sandbox())
            Assert.Equal("没有已通过校验的更新包，请重新下载", Assert.ThrowsAny<Exception>(() => new UpdateClient(box.App).StartApply(1, 2)).Message);
        // Builds a readiness reply with ok and ready true, then the extra fields, then the
        // counters.
        Func<string, string, string> state = (counters, extra) => "{\"ok\":true,\"ready\":true," + extra + counters + "}";
        string idle = "\"running_jobs\":0,\"queued_publications\":0,\"active_reviews\":0";
        UpdateReadiness.Check(state(idle, ""));
        // Queued publications are accepted once preparing is true.
        UpdateReadiness.Check(state(idle.Replace("\"queued_publications\":0", "\"queued_publications\":2"), "\"preparing\":true,"));
        // A missing counter, a negative one and one sent as a string all count as an incomplete
        // reply.
        foreach (string counters in new[] { "\"running_jobs\":0,\"queued_publications\":0", idle.Replace(":0,\"q", ":-1,\"q"), idle.Replace(":0,\"q", ":\"0\",\"q") })
            Assert.Equal("更新状态不完整，请重启软件后重试。", Assert.ThrowsAny<Exception>(() => UpdateReadiness.Check(state(counters, ""))).Message);
        // Busy cases: queued work without preparing, an active review even while preparing, and
        // ready false with every counter at zero.
        foreach (string busy in new[] { state(idle.Replace("\"queued_publications\":0", "\"queued_publications\":2"), ""), state(idle.Replace("\"active_reviews\":0", "\"active_reviews\":1"), "\"preparing\":true,"), state(idle, "").Replace("\"ready\":true", "\"ready\":false") })
            Assert.Equal("有任务或已确认的操作正在处理，请等待完成后再更新。", Assert.ThrowsAny<Exception>(() => UpdateReadiness.Check(busy)).Message);
        // 64 KiB of padding makes the reply too large.
        Assert.Equal("更新状态响应过大，请重启软件后重试。", Assert.ThrowsAny<Exception>(() => UpdateReadiness.Check(state(idle, new string(' ', 65536)))).Message);
    }

    [Fact]
    public void StopCountsOnlyWithCodeZeroAndTheSameNonce() {
        using (var box = new Sandbox()) {
            box.Write("data/desktop-stop.json", "{\"nonce\":\"n-1\"}");
            // Only exit code 0 together with the nonce stored in desktop-stop.json counts; an
            // empty or different nonce does not.
            Assert.True(DesktopLifecycle.StopWasRequested(box.App, "n-1", 0));
            Assert.False(DesktopLifecycle.StopWasRequested(box.App, "n-1", 1));
            Assert.False(DesktopLifecycle.StopWasRequested(box.App, "", 0));
            Assert.False(DesktopLifecycle.StopWasRequested(box.App, "n-2", 0));
            // The same nonce padded with 4096 spaces is refused, so the marker file's size is
            // limited.
            box.Write("data/desktop-stop.json", "{\"nonce\":\"n-1\"}" + new string(' ', 4096));
            Assert.False(DesktopLifecycle.StopWasRequested(box.App, "n-1", 0));
        }
    }
}
