extern alias rc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;
using UpdateCore = rc::UpdateCore;
using UpdateReadiness = rc::UpdateReadiness;

public class LocalServiceTests {
    /// <summary>Starts the stand-in service on app/ and waits for its desktop-instance.json.</summary>
    static Process Service(Sandbox box, params int[] counts) {
        var process = Process.Start(new ProcessStartInfo("mono", "\"" + box.AppPath("stubs/LocalService.exe") + "\" \"" + box.App + "\" " + string.Join(" ", counts)) { UseShellExecute = false, RedirectStandardOutput = true });
        // The stub prints its first line only after writing desktop-instance.json, so this read is
        // the wait for that file.
        process.StandardOutput.ReadLine();
        return process;
    }

    static string Origin(Sandbox box) { return "http://127.0.0.1:" + UpdateCore.Object(box.Read("data/desktop-instance.json"))["port"]; }

    [Fact]
    public void ReportListsFilesAndProbesTheService() {
        using (var box = new Sandbox()) {
            box.Write("config.json", "{\"accounts\":[]}");
            // Seven bytes that are not JSON, so the report must give the size and a failed JSON
            // check.
            box.Write("data/workspaces.json", "{broken");
            using (var service = Service(box)) {
                try {
                    Assert.Equal(0, box.Run("tools/support/SupportTool.exe", null, "/report", box.AppPath("report.txt"), box.App).Code);
                } finally { service.Kill(); }
            }
            string report = box.Read("report.txt");
            Assert.Contains("config.json：15 字节，修改于 " + File.GetLastWriteTime(box.AppPath("config.json")).ToString("s") + "\n  JSON 结构可解析", report);
            Assert.Contains("data/workspaces.json：7 字节，修改于 " + File.GetLastWriteTime(box.AppPath("data/workspaces.json")).ToString("s") + "\n  JSON 检查失败", report);
            foreach (string probe in new[] { "健康检查", "桌面配置接口", "精简更新状态" }) Assert.Contains(probe + "：HTTP 200, ok=True", report);
            // Port 70000 is above the TCP limit of 65535, so the service marker must be reported
            // as unreadable.
            box.Write("data/desktop-instance.json", "{\"pid\":1,\"port\":70000}");
            box.Run("tools/support/SupportTool.exe", null, "/report", box.AppPath("report.txt"), box.App);
            Assert.Contains("服务标记读取失败：IOException: 端口值异常", box.Read("report.txt"));
            File.Delete(box.AppPath("report.txt"));
            // With an empty root the tool must exit non-zero and leave no report behind.
            Assert.NotEqual(0, box.Run("tools/support/SupportTool.exe", null, "/report", box.AppPath("report.txt"), "").Code);
            Assert.False(File.Exists(box.AppPath("report.txt")));
        }
    }

    [Fact]
    public void PrepareWaitsForRunningJobsAndCancelEndsIt() {
        using (var box = new Sandbox())
        using (var service = Service(box, 2, 1, 0)) {
            try {
                var progress = new List<string>();
                UpdateReadiness.Prepare(Origin(box), () => false, progress.Add);
                Assert.Equal(new[] { "正在安全暂停任务，剩余执行 1 项；队列保留，可取消等待。" }, progress);
                UpdateReadiness.EnsureIdle(Origin(box));
                UpdateReadiness.Cancel(Origin(box));
                // Cancel ends preparing, so the one queued publication makes the service busy
                // again.
                Assert.Equal("有任务或已确认的操作正在处理，请等待完成后再更新。", Assert.ThrowsAny<Exception>(() => UpdateReadiness.EnsureIdle(Origin(box))).Message);
                Assert.Throws<OperationCanceledException>(() => UpdateReadiness.Prepare(Origin(box), () => true, progress.Add));
            } finally { service.Kill(); }
        }
    }
}
