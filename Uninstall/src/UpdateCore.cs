/*
 * Runs an in-place program update: it checks an RSA-signed release manifest fetched over HTTPS,
 * maps package paths onto allowed locations under the install root, and records progress in a
 * journal under updates so that an interrupted run can be rolled back from a backup folder.
 * UserDataGuard hashes configuration and data files, so Capture must run before any file is
 * replaced and AssertPreserved after. All JSON goes through the shared Json serializer, and each
 * state file is written through Save. RecoverInterrupted reads the journal left by an earlier run
 * and then does one of three things: reports nothing, restores files from the backup, or records
 * that manual recovery is needed.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;

static class UserDataGuard
{
    /// <summary>
    /// Only these four extensions count as user data, so other files in the scanned folders are
    /// never hashed.
    /// </summary>
    static bool ConfigFile(string path)
    {
        string ext = Path.GetExtension(path);
        return ext == ".json" || ext == ".sqlite3" || ext == ".db" || ext == ".dpapi";
    }

    /// <summary>
    /// Walks dir depth-first and yields matching files. Because this is an iterator, the link
    /// checks run lazily while Capture enumerates. A symbolic link or junction on any folder or
    /// file aborts the whole capture with an exception.
    /// </summary>
    static IEnumerable<string> Files(string dir)
    {
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new Exception("配置目录包含链接，未继续更新");
        foreach (string p in Directory.GetFiles(dir))
        {
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new Exception("配置文件包含链接");
            if (ConfigFile(p)) yield return p;
        }
        foreach (string childDir in Directory.GetDirectories(dir))
            foreach (string child in Files(childDir)) yield return child;
    }

    /// <summary>
    /// Returns a case-insensitive map from root-relative path to SHA-256 hash. Absent files and
    /// folders are left out, so the map can be empty. Keys for folder contents are cut from the
    /// full path: root C:\App\ trims to C:\App (6 chars), so C:\App\data\a.json becomes
    /// data\a.json.
    /// </summary>
    public static Dictionary<string, string> Capture(string root)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string rel in new[] { "config.json", "maintenance_policy.json" })
        {
            string p = Path.Combine(root, rel);
            if (File.Exists(p)) result[rel] = UpdateCore.Hash(p);
        }
        foreach (string rel in new[] { "data", "ws", "resource_center/data" })
        {
            string d = Path.Combine(root, rel);
            if (Directory.Exists(d))
                foreach (string p in Files(d)) result[p.Substring(root.TrimEnd('\\').Length + 1)] = UpdateCore.Hash(p);
        }
        return result;
    }

    /// <summary>
    /// Checks only the files that Capture recorded: each must still exist and have the same hash.
    /// Files added during the update are not examined.
    /// </summary>
    public static void AssertPreserved(string root, Dictionary<string, string> before)
    {
        foreach (var item in before)
        {
            string p = Path.Combine(root, item.Key);
            if (!File.Exists(p) || UpdateCore.Hash(p) != item.Value) throw new Exception("更新期间配置或业务数据发生变化，停止确认更新。请核对备份：" + item.Key);
        }
    }
}

/// <summary>
/// Result of Verify. Envelope keeps the signed manifest text exactly as it was received.
/// </summary>
public class VerifiedRelease
{
    public string Version, Url, Sha256, Envelope;
    public long Bytes;
    public string[] Notes;
}

public static class UpdateCore
{
    /// <summary>
    /// Shared serializer, capped at 512 KB of JSON and 32 levels of nesting.
    /// </summary>
    public static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
        new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 512 * 1024, RecursionLimit = 32 };

    /// <summary>
    /// Produces lowercase hex without dashes, 64 characters long, which is the same form Verify
    /// requires for the package sha256 field.
    /// </summary>
    public static string Hash(string path)
    {
        using (var sha = SHA256.Create()) using (var s = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    public static Dictionary<string, object> Object(string value)
    {
        return Json.Deserialize<Dictionary<string, object>>(value);
    }

    /// <summary>
    /// Writes to path.new first, then swaps it in with File.Replace. If that fails with an I/O or
    /// access error, the old file is deleted and the new one moved in, so for a moment the file may
    /// be absent.
    /// </summary>
    public static void Save(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp = path + ".new";
        File.WriteAllText(tmp, Json.Serialize(value), new System.Text.UTF8Encoding(false));
        if (File.Exists(path))
        {
            try { File.Replace(tmp, path, null); return; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (File.Exists(path)) File.Delete(path);
        }
        File.Move(tmp, path);
    }

    /// <summary>
    /// Overwrites target, retrying only on IOException (for example, a locked file) up to 30 times,
    /// 500 ms apart, which is about 15 seconds. Any other exception escapes at once.
    /// </summary>
    public static void Copy(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        Exception last = null;
        for (int i = 0; i < 30; i++)
        {
            try { File.Copy(source, target, true); return; }
            catch (IOException ex) { last = ex; System.Threading.Thread.Sleep(500); }
        }
        throw last;
    }

    /// <summary>
    /// Returns null when requireNewer is set and the signed version is not above CurrentVersion.
    /// Otherwise it returns the checked release or throws.
    /// </summary>
    public static VerifiedRelease Verify(string envelope, string feed, bool requireNewer = true)
    {
        // Length is counted in characters here, matching the 256 KB byte cap in Fetch.
        if (envelope.Length > 256 * 1024) throw new Exception("更新清单过大");
        Uri feedUri;
        if (!Uri.TryCreate(feed, UriKind.Absolute, out feedUri) || feedUri.Scheme != "https" || feedUri.IsLoopback) throw new Exception("更新通道必须使用有效的 HTTPS 地址");
        var data = Object(envelope);
        byte[] payload = Convert.FromBase64String(Convert.ToString(data["payload"]));
        byte[] signature = Convert.FromBase64String(Convert.ToString(data["signature"]));
        bool ok = false;
        // The current key is tried first, then the legacy key. Any exception while loading a key
        // or checking the signature is ignored, and the next key is tried.
        foreach (string pem in new[] { UpdateTrust.PublicKey, UpdateTrust.LegacyPublicKey })
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(pem);
                    if (rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) { ok = true; break; }
                }
            }
            catch { }
        }
        if (!ok) throw new Exception("更新签名无效，已拒绝此版本");
        var m = Object(System.Text.Encoding.UTF8.GetString(payload));
        string version = Convert.ToString(m["version"]);
        Version value, current;
        if (!System.Text.RegularExpressions.Regex.IsMatch(version, "^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}$") || !Version.TryParse(version, out value) || !Version.TryParse(UpdateTrust.CurrentVersion, out current)) throw new Exception("更新版本号无效");
        // This return comes before the product and platform checks, so a manifest that is not
        // newer yields null without those checks being run.
        if (requireNewer && value <= current) return null;
        if (Convert.ToString(m["product"]) != "xianyu-resource-center" || Convert.ToString(m["platform"]) != "windows-x64") throw new Exception("更新包与本软件不匹配");
        var pkg = (Dictionary<string, object>)m["package"];
        string url = Convert.ToString(pkg["url"]);
        Uri parsed;
        // The package URL must have the same scheme, host and port as the feed and must carry no
        // user name or password.
        if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != "https" || parsed.GetLeftPart(UriPartial.Authority) != feedUri.GetLeftPart(UriPartial.Authority) || parsed.UserInfo != "") throw new Exception("更新下载地址不属于受信任通道");
        string sha = Convert.ToString(pkg["sha256"]); long bytes = Convert.ToInt64(pkg["bytes"]);
        // The hash must be 64 lowercase hex characters, and the size must be between 1 byte and
        // 512 MB.
        if (!System.Text.RegularExpressions.Regex.IsMatch(sha, "^[a-f0-9]{64}$") || bytes < 1 || bytes > 512L * 1024 * 1024) throw new Exception("更新包大小或哈希无效");
        var notes = new List<string>();
        // Keeps at most 20 notes and cuts each one to 1000 characters.
        if (m.ContainsKey("notes")) foreach (object note in (System.Collections.IEnumerable)m["notes"]) { if (notes.Count >= 20) break; notes.Add(Convert.ToString(note).Substring(0, Math.Min(1000, Convert.ToString(note).Length))); }
        return new VerifiedRelease { Version = version, Url = url, Sha256 = sha, Bytes = bytes, Notes = notes.ToArray(), Envelope = envelope };
    }

    public static System.Net.HttpWebResponse Response(string url)
    {
        // This sets the process-wide protocol to TLS 1.2, so it applies to every later request,
        // not only this one.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        // Redirects are not followed, so a 3xx answer reaches the status check below and is
        // refused.
        request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 30000;
        request.UserAgent = "XianyuResourceCenter/2.2.2";
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        var response = (System.Net.HttpWebResponse)request.GetResponse();
        if (response.StatusCode != System.Net.HttpStatusCode.OK) { response.Dispose(); throw new Exception("更新服务未返回可用内容"); }
        return response;
    }

    /// <summary>
    /// Reads the body in 8 KB blocks and throws as soon as the total would pass 256 KB. The result
    /// is then decoded as UTF-8.
    /// </summary>
    public static string Fetch(string url)
    {
        using (var response = Response(url))
        using (var source = response.GetResponseStream())
        using (var stream = new MemoryStream())
        {
            var buffer = new byte[8192]; int n;
            while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (stream.Length + n > 256 * 1024) throw new Exception("更新清单超出限制");
                stream.Write(buffer, 0, n);
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>
    /// Decides whether a package path may be written. Paths use forward slashes and must not
    /// contain a backslash, a colon, a leading slash, or '.', '..' or empty segments. Under the six
    /// listed folders, any file is allowed except those below resource_center/data/ or with
    /// segments ending in a dot or space. Elsewhere, only the exact top-level names listed pass.
    /// For example, src/app.js passes, while src/ fails because of its empty last segment.
    /// </summary>
    public static bool ManagedPath(string rel)
    {
        if (string.IsNullOrEmpty(rel) || rel.Contains(@"\") || rel.Contains(":") || rel.StartsWith("/") || rel.Split('/').Any(x => x == ".." || x == "." || x == "")) return false;
        if (rel.StartsWith("resource_center/data/", StringComparison.OrdinalIgnoreCase)) return false;
        if (new[] { "src/", "resource_center/", "workbench/", "runtime/", "desktop/", "docs/" }.Any(x => rel.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
            return !rel.Split('/').Any(x => x.EndsWith(".") || x.EndsWith(" "));
        return new[] { "ResourceCenter.exe", "Uninstall.exe", "UpdateAgent.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "xianyu.ico", "MANIFEST.json", "00-安装与使用.txt" }.Contains(rel, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a package path to an absolute file under root. It throws if the path leaves the root or
    /// passes through a link.
    /// </summary>
    public static string Target(string root, string rel)
    {
        if (!ManagedPath(rel)) throw new Exception("更新包试图写入非程序目录：" + rel);
        string absRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(root, rel.Replace('/', '\\')));
        if (!target.StartsWith(absRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("更新路径越界");
        // Walks upward from the target's folder. The bound Length >= absRoot.Length - 1 includes
        // the root itself: root C:\App gives absRoot C:\App\ (7 chars), so C:\App (6 chars) is
        // still checked.
        for (string parent = Path.GetDirectoryName(target); parent != null && parent.Length >= absRoot.Length - 1; parent = Path.GetDirectoryName(parent))
            if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new Exception("更新目录含链接，请先检查安装位置");
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new Exception("程序文件为链接，已停止更新");
        return target;
    }

    /// <summary>
    /// If data/update-channel.json exists, its url field overrides the built-in feed address.
    /// </summary>
    public static string Feed(string root)
    {
        string channelPath = Path.Combine(root, "data", "update-channel.json");
        if (File.Exists(channelPath)) { var m = Object(File.ReadAllText(channelPath)); return Convert.ToString(m["url"]); }
        return UpdateTrust.FeedUrl;
    }

    public static string JournalPath(string root) { return Path.Combine(root, "updates", "update-journal.json"); }

    public static string InstalledFilesPath(string root) { return Path.Combine(root, "updates", "installed-files.json"); }
    public static string BaselinePath(string root) { return Path.Combine(root, "updates", "msi-baseline-manifest.json"); }

    /// <summary>
    /// Round-trips fields through JSON so that an anonymous object becomes a dictionary, then sets
    /// phase and a UTC timestamp, overwriting any fields with those names. The journal file is
    /// replaced each time, not appended to.
    /// </summary>
    public static void Journal(string root, string phase, object fields)
    {
        var merged = new Dictionary<string, object>(Object(Json.Serialize(fields)));
        merged["phase"] = phase; merged["at"] = DateTime.UtcNow.ToString("o");
        Save(JournalPath(root), merged);
    }

    /// <summary>
    /// Returns null when the journal is missing or cannot be read or parsed.
    /// </summary>
    public static Dictionary<string, object> ReadJournal(string root)
    {
        try { string path = JournalPath(root); if (!File.Exists(path)) return null; return Object(File.ReadAllText(path)); }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when the list file is missing. Otherwise it flattens the created and replaced
    /// rows of every entry, in order. Malformed content throws.
    /// </summary>
    public static List<Dictionary<string, object>> InstalledFileRows(string root)
    {
        string path = InstalledFilesPath(root);
        if (!File.Exists(path)) return null;
        var m = Object(File.ReadAllText(path)); var rows = new List<Dictionary<string, object>>();
        foreach (object e in (System.Collections.IEnumerable)m["entries"])
        {
            var entry = (Dictionary<string, object>)e;
            foreach (string key in new[] { "created", "replaced" })
                if (entry.ContainsKey(key)) foreach (object x in (System.Collections.IEnumerable)entry[key]) rows.Add((Dictionary<string, object>)x);
        }
        return rows;
    }

    /// <summary>
    /// Keeps the 64 newest entries and drops the oldest first. If the existing list can't be read,
    /// it is discarded and restarted with just this entry.
    /// </summary>
    public static void AppendInstalledFiles(string root, object entry)
    {
        string path = InstalledFilesPath(root); var entries = new List<object>();
        try { if (File.Exists(path)) { var m = Object(File.ReadAllText(path)); foreach (object old in (System.Collections.IEnumerable)m["entries"]) entries.Add(old); } }
        catch { }
        entries.Add(entry); while (entries.Count > 64) entries.RemoveAt(0);
        Save(path, new { version = 1, entries = entries.ToArray() });
    }

    /// <summary>
    /// Returns a message for the user, or null when there is nothing to recover. Recovery is
    /// skipped while a desktop instance from this root is running.
    /// </summary>
    public static string RecoverInterrupted(string root)
    {
        string absRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            string instancePath = Path.Combine(root, "data", "desktop-instance.json");
            if (File.Exists(instancePath))
            {
                var instance = Object(File.ReadAllText(instancePath)); bool running = false;
                // A live process counts as running unless its executable is confirmed to lie
                // outside this root. If its path can't be read, it still counts as running.
                try { using (var p = Process.GetProcessById(Convert.ToInt32(instance["pid"]))) { running = true; try { if (!p.MainModule.FileName.StartsWith(absRoot, StringComparison.OrdinalIgnoreCase)) running = false; } catch { } } }
                catch { }
                if (running) return "检测到本机实例仍在运行，已跳过自动恢复。请完全退出软件（--exit 或托盘退出）后重新启动，以完成上次未完成更新的恢复。";
            }
        }
        catch { }
        var journal = ReadJournal(root); if (journal == null) return null;
        string phase = Convert.ToString(journal["phase"]);
        // Updates that committed or already rolled back need no action.
        if (phase == "committed" || phase == "rolled_back") return null;
        string backup = journal.ContainsKey("backup") ? Convert.ToString(journal["backup"]) : null;
        if (phase == "needs_manual") return "上次软件更新中断且未能自动回滚，需要人工恢复：请保持软件关闭，按备份目录 " + (backup ?? "backups") + " 中的 program 文件夹恢复程序文件，或重装最新 MSI。";
        var files = new List<string>(); var created = new List<string>(); var removed = new List<string>();
        if (journal.ContainsKey("files")) foreach (object o in (System.Collections.IEnumerable)journal["files"]) files.Add(Convert.ToString(o));
        if (journal.ContainsKey("created")) foreach (object o in (System.Collections.IEnumerable)journal["created"]) created.Add(Convert.ToString(o));
        if (journal.ContainsKey("removed")) foreach (object o in (System.Collections.IEnumerable)journal["removed"]) removed.Add(Convert.ToString(o));
        // Only these three phases can have touched program files. Any other unfinished phase is
        // marked rolled_back without any files being changed.
        if (phase != "backup_ready" && phase != "applying" && phase != "verify")
        {
            try { Save(JournalPath(root), new { phase = "rolled_back", backup = backup, at = DateTime.UtcNow.ToString("o") }); } catch { }
            return "上次软件更新在开始替换前中断，程序文件未改动；可重新下载更新。";
        }
        try
        {
            string src = backup == null ? null : Path.GetFullPath(Path.Combine(root, backup));
            // The backup must resolve to a folder inside root that contains a program folder.
            if (src == null || !src.StartsWith(absRoot, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(Path.Combine(src, "program"))) throw new Exception("备份目录不完整或缺失：" + (backup ?? "(空)"));
            // Each replaced or removed path is copied back from the backup and hash-checked. A
            // path with no backup copy that the update created is deleted instead.
            foreach (string rel in files.Concat(removed).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string old = Path.Combine(src, "program", rel), target = Target(root, rel);
                if (File.Exists(old)) { Copy(old, target); if (Hash(target) != Hash(old)) throw new Exception("回滚后校验失败：" + rel); }
                else if (created.Contains(rel, StringComparer.OrdinalIgnoreCase)) { if (File.Exists(target)) File.Delete(target); }
            }
            string restoredExe = Path.Combine(root, "ResourceCenter.exe");
            // The rollback counts as complete only if the main executable is present.
            if (!File.Exists(restoredExe)) throw new Exception("回滚后缺少主程序 ResourceCenter.exe");
            Save(JournalPath(root), new { phase = "rolled_back", backup = backup, at = DateTime.UtcNow.ToString("o") });
            Save(Path.Combine(root, "updates", "last-result.json"), new { success = false, message = "上次更新中断，已自动回滚到原版本。", backup = backup, at = DateTime.UtcNow.ToString("o") });
            return "上次软件更新中断，已自动回滚到原版本；可稍后在“软件与更新”重新下载。";
        }
        catch (Exception ex)
        {
            // On any failure during the restore, the journal is marked needs_manual, so the next
            // call only reports that manual recovery is needed.
            try { Save(JournalPath(root), new { phase = "needs_manual", backup = backup, error = ex.Message, at = DateTime.UtcNow.ToString("o") }); } catch { }
            try { Save(Path.Combine(root, "updates", "last-result.json"), new { success = false, message = "上次更新中断且自动回滚未完成，需要人工恢复，备份位于：" + (backup ?? "(未知)"), at = DateTime.UtcNow.ToString("o") }); } catch { }
            return "上次软件更新中断且自动回滚未完成，需要人工恢复：请保持软件关闭，按备份目录 " + (backup ?? "backups") + " 中的 program 文件夹恢复程序文件，或重装最新 MSI。（详情：" + ex.Message + "）";
        }
    }
}

/// <summary>
/// Fixed release identifiers. Version matches UpdateTrust.CurrentVersion and the version in the
/// request user agent.
/// </summary>
static class ReleaseInfo
{
    public const string Version = "2.2.2";
    public const string ProductCode = "{26C87DD3-919E-5646-8781-00C838E1CCAF}";
}
