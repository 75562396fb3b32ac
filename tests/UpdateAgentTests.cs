/*
 * Tests UpdateAgent.exe's apply entry and the checks it makes on a release before touching the
 * install. Installed writes install-origin.json and a MANIFEST.json holding the hash of the built
 * ResourceCenter.exe. Request puts request.json and a dummy package in a folder outside app/ with
 * an unsigned envelope, so an apply run stops at signature verification. The ExtractVerified test
 * builds packages entry by entry with Zip and Manifest. It expects each refused package to leave
 * only the zip and the stage folder behind. The Target test checks how package paths map into the
 * install root.
 */
extern alias agent;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;
using UpdateAgent = agent::UpdateAgent;
using UpdateCore = agent::UpdateCore;

public class UpdateAgentTests {
    const string Unsigned = "{\"payload\":\"e30=\",\"signature\":\"AAAA\"}";

    /// <summary>An installed copy in app/ whose install-origin.json names the given folder and family.</summary>
    static Sandbox Installed(string family = "XianyuResourceCenter.Desktop", string root = null) {
        var box = new Sandbox();
        box.Write("data/install-origin.json", UpdateCore.Json.Serialize(new { family, root = root ?? box.App, version = "2.2.2" }));
        box.Write("MANIFEST.json", "[{\"file\":\"ResourceCenter.exe\",\"sha256\":\"" + UpdateCore.Hash(box.AppPath("ResourceCenter.exe")) + "\"}]");
        return box;
    }

    /// <summary>Writes request.json as UpdateClient.StartApply does, in an apply folder of its own.</summary>
    static string Request(Sandbox box) {
        string package = box.Write(Path.Combine(box.Dir, "apply", "release-9.9.9.zip"), "zip");
        string request = Path.Combine(box.Dir, "apply", "request.json");
        // The envelope is the unsigned one, so the agent cannot get past signature verification.
        UpdateCore.Save(request, new { root = box.App, parent = int.MaxValue, host = int.MaxValue, feed = "https://updates.example/stable.json", envelope = Unsigned, package });
        return request;
    }

    [Fact]
    public void ApplyEndsAtTheSignatureCheckAndRestartsTheProgram() {
        using (var box = Installed()) {
            string exe = UpdateCore.Hash(box.AppPath("ResourceCenter.exe"));
            var run = box.Run("UpdateAgent.exe", null, "/apply", Request(box));
            // The failure is recorded in last-result.json while ResourceCenter.exe keeps its hash
            // and no journal exists, so nothing was replaced.
            Assert.Equal(1, run.Code);
            var receipt = UpdateCore.Object(box.Read("updates/last-result.json"));
            Assert.Equal(false, receipt["ok"]);
            Assert.Contains("更新签名无效", (string)receipt["message"]);
            Assert.Equal(exe, UpdateCore.Hash(box.AppPath("ResourceCenter.exe")));
            Assert.Null(UpdateCore.ReadJournal(box.App));
            Assert.Contains("\"type\":\"update-state\"", run.Out);
        }
    }

    [Fact]
    public void WrongArgumentsOrAnotherInstallWriteNothing() {
        using (var box = Installed()) {
            // A missing request path and an unknown verb both exit 2 and create neither updates/
            // nor backups/.
            Assert.Equal(2, box.Run("UpdateAgent.exe", null, "/apply").Code);
            Assert.Equal(2, box.Run("UpdateAgent.exe", null, "/repair", Request(box)).Code);
            Assert.False(Directory.Exists(box.AppPath("updates")) || Directory.Exists(box.AppPath("backups")));
        }
        // A different family, or an origin root that is not this folder, makes the agent exit 1
        // with no receipt and no state output.
        foreach (var box in new[] { Installed(family: "Other"), Installed(root: Path.GetTempPath()) }) {
            using (box) {
                var run = box.Run("UpdateAgent.exe", null, "/apply", Request(box));
                Assert.Equal(1, run.Code);
                Assert.False(File.Exists(box.AppPath("updates/last-result.json")));
                Assert.DoesNotContain("update-state", run.Out);
            }
        }
    }

    /// <summary>
    /// Entries come as name/value pairs: a string becomes the entry's UTF-8 content, while an int
    /// is placed in the high 16 bits of ExternalAttributes, where zip keeps the Unix mode, and the
    /// entry stays empty.
    /// </summary>
    static string Zip(string folder, params object[] entries) {
        string zip = Path.Combine(folder, "release.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
            for (int i = 0; i < entries.Length; i += 2) {
                var entry = archive.CreateEntry((string)entries[i]);
                if (entries[i + 1] is int) { entry.ExternalAttributes = (int)entries[i + 1] << 16; continue; }
                using (var stream = entry.Open()) { byte[] data = Encoding.UTF8.GetBytes((string)entries[i + 1]); stream.Write(data, 0, data.Length); }
            }
        }
        return zip;
    }

    static string Manifest(params string[] files) {
        var rows = new List<object>();
        // Each hash is of the text "body of " plus the file name, which is what the good package
        // stores.
        foreach (string file in files) rows.Add(new { file, sha256 = Sandbox.Sha256(Encoding.UTF8.GetBytes("body of " + file)) });
        return UpdateCore.Json.Serialize(rows);
    }

    [Fact]
    public void ExtractVerifiedTakesOnlyAPackageItsManifestDescribes() {
        string manifest = Manifest("ResourceCenter.exe", "docs/index.html");
        // Every entry sits under one pkg/ folder, which the result keys and stage paths drop.
        var good = new object[] { "pkg/MANIFEST.json", manifest, "pkg/ResourceCenter.exe", "body of ResourceCenter.exe", "pkg/docs/index.html", "body of docs/index.html" };
        const string Refused = "更新包含越界、重复或链接文件";
        // Apart from the layout case, the refusals share one message for a parent step, a path
        // under resource_center/, a backslash, a drive letter, a duplicate entry and an entry
        // given an int mode. An unlisted file and a changed body each have their own message.
        var refused = new List<(string Message, object[] Entries)> {
            ("更新包目录结构无效", new object[] { "ResourceCenter.exe", "body of ResourceCenter.exe" }),
            (Refused, new object[] { "pkg/../ResourceCenter.exe", "x" }),
            (Refused, new object[] { "pkg/resource_center/data/catalog.json", "x" }),
            (Refused, new object[] { "pkg/docs\\index.html", "x" }),
            (Refused, new object[] { "pkg/C:/Windows/x.dll", "x" }),
            (Refused, new object[] { "pkg/ResourceCenter.exe", "body of ResourceCenter.exe", "pkg/ResourceCenter.exe", "x" }),
            (Refused, new object[] { "pkg/docs/link.html", 0xA1FF }),
            ("更新包包含未登记文件", new object[] { "pkg/MANIFEST.json", manifest, "pkg/ResourceCenter.exe", "body of ResourceCenter.exe", "pkg/docs/index.html", "body of docs/index.html", "pkg/docs/extra.html", "x" }),
            ("更新程序文件校验失败", new object[] { "pkg/MANIFEST.json", manifest, "pkg/ResourceCenter.exe", "changed", "pkg/docs/index.html", "body of docs/index.html" }),
        };
        using (var box = new Sandbox()) {
            Directory.CreateDirectory(box.Dir);
            var result = UpdateAgent.ExtractVerified(Zip(box.Dir, good), Path.Combine(box.Dir, "stage"));
            // Keys come back as ResourceCenter.exe then docs/index.html.
            Assert.Equal(new[] { "ResourceCenter.exe", "docs/index.html" }, result.Keys);
            Assert.Equal("body of docs/index.html", File.ReadAllText(Path.Combine(box.Dir, "stage", "docs", "index.html")));
            foreach (var item in refused) {
                // A fresh folder per case, so leftovers from one case cannot hide another's.
                string folder = Path.Combine(box.Dir, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                var error = Assert.ThrowsAny<Exception>(() => UpdateAgent.ExtractVerified(Zip(folder, item.Entries), Path.Combine(folder, "stage")));
                Assert.Equal(item.Message, error.Message);
                var left = Array.ConvertAll(Directory.GetFileSystemEntries(folder), Path.GetFileName);
                Array.Sort(left);
                Assert.Equal(new[] { "release.zip", "stage" }, left);
            }
        }
    }

    [Fact]
    public void TargetKeepsUpdatesInsideTheInstallFolder() {
        using (var box = new Sandbox()) {
            // A plain relative path maps under the root.
            Assert.Equal(Path.Combine(box.App, "docs", "index.html"), UpdateCore.Target(box.App, "docs/index.html"));
            // Refused: a path under resource_center/, a backslash, a drive letter, a parent step
            // and notes.txt at the top level.
            foreach (string rel in new[] { "resource_center/data/catalog.json", "docs\\index.html", "C:/x", "../app2/ResourceCenter.exe", "notes.txt" })
                Assert.StartsWith("更新包试图写入非程序目录", Assert.ThrowsAny<Exception>(() => UpdateCore.Target(box.App, rel)).Message);
            string outside = Path.Combine(box.Dir, "outside");
            Directory.CreateDirectory(outside);
            // Makes workbench in app/ a symbolic link to a folder outside it; a path through the
            // link gets its own refusal.
            System.Diagnostics.Process.Start("ln", "-s \"" + outside + "\" \"" + box.AppPath("workbench") + "\"").WaitForExit();
            Assert.Equal("更新目录含链接，请先检查安装位置", Assert.ThrowsAny<Exception>(() => UpdateCore.Target(box.App, "workbench/x.js")).Message);
        }
    }
}
