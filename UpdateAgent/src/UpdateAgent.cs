/*
 * Applies a downloaded update package to an install directory and keeps the old program and user
 * data recoverable. Main passes a request file to Apply, which runs these steps in order: check
 * the install identity, verify the release and package hash, extract and check the package against
 * its manifest, wait for the running app to exit, back up data and program files, copy the new
 * files in, and verify the result. Each phase is recorded with UpdateCore.Journal. Any failure
 * during the copy or the verification calls Rollback. The static fields carry state from Apply to
 * Main's error handling, which writes a failure receipt and may relaunch the app.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
class UpdateAgent {
    /// <summary>
    /// Apply sets Root and Receipt. IdentityChecked and RollbackFailed decide whether Main's
    /// failure path may restart the app.
    /// </summary>
    static string Root = "", Receipt = ""; static bool IdentityChecked, RollbackFailed;
    /// <summary>
    /// A pid that is no longer running makes GetProcessById throw ArgumentException, which counts
    /// as already exited. A process still alive after 600000 ms (10 minutes) stops the update.
    /// </summary>
    static void WaitProcess(int pid) { try { using (Process p=Process.GetProcessById(pid)) if (!p.WaitForExit(600000)) throw new Exception("软件仍在运行，未替换程序文件"); } catch (ArgumentException) { } }
    /// <summary>
    /// This is a lazy iterator, so a link found deep in the tree throws while the caller is already
    /// copying files. Directories and files that are reparse points are rejected rather than
    /// followed.
    /// </summary>
    static IEnumerable<string> BusinessFiles(string dir) { if ((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0) throw new Exception("业务备份目录包含链接，请先检查安装位置"); foreach (string f in Directory.GetFiles(dir)) { if ((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0) throw new Exception("业务备份文件包含链接"); yield return f; } foreach (string sub in Directory.GetDirectories(dir)) foreach (string f in BusinessFiles(sub)) yield return f; }
    /// <summary>
    /// Builds a case-insensitive map from relative path to manifest entry. A path that fails
    /// ManagedPath, or appears twice in any letter case, rejects the whole manifest.
    /// </summary>
    static Dictionary<string,Dictionary<string,object>> Manifest(string path) {
        var list = UpdateCore.Json.Deserialize<List<Dictionary<string,object>>>(File.ReadAllText(path)); var d = new Dictionary<string,Dictionary<string,object>>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in list) { string p=Convert.ToString(e["file"]); if (!UpdateCore.ManagedPath(p) || d.ContainsKey(p)) throw new Exception("更新文件清单不安全或存在重复"); d[p]=e; }
        return d;
    }
    /// <summary>
    /// Walks every replaced, created or removed path. A path with a backup copy is restored only
    /// when it is missing or its hash differs. A path with no backup that this update created is
    /// deleted. Any other path is left as it is.
    /// </summary>
    static void Rollback(string backup, List<string> files, List<string> created, List<string> removed) {
        foreach (string rel in files.Concat(removed).Distinct(StringComparer.OrdinalIgnoreCase)) {
            string old = Path.Combine(backup, "program", rel), cur = UpdateCore.Target(Root, rel);
            if (File.Exists(old)) { if (!File.Exists(cur) || UpdateCore.Hash(old)!=UpdateCore.Hash(cur)) UpdateCore.Copy(old,cur); }
            else if (created.Contains(rel, StringComparer.OrdinalIgnoreCase)) { if (File.Exists(cur)) { File.Delete(cur); } }
        }
    }
    /// <summary>
    /// Backup names start with a UTC timestamp, so a descending ordinal sort puts the newest first.
    /// The two newest are kept, and so is the current backup. Deletion errors are ignored because
    /// pruning must not fail a committed update.
    /// </summary>
    static void PruneBackups(string keep) {
        try { string root=Path.Combine(Root,"backups"); if (!Directory.Exists(root)) return; var old=Directory.GetDirectories(root,"update-*").OrderByDescending(x=>x,StringComparer.Ordinal).ToList(); foreach (string d in old.Skip(2)) { if (d.Equals(keep,StringComparison.OrdinalIgnoreCase)) continue; try { Directory.Delete(d,true); } catch (IOException) { } catch (UnauthorizedAccessException) { } } } catch { }
    }
    /// <summary>
    /// Each zip entry must sit under one top folder, which is then stripped. For example,
    /// "pkg/bin/a.dll" gives slash=3 and r="bin/a.dll". An entry with no folder, such as "a.dll",
    /// fails because slash is less than 1.
    /// </summary>
    public static Dictionary<string,Dictionary<string,object>> ExtractVerified(string zip, string stage) {
        Directory.CreateDirectory(stage); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
        // Bits 0xF000 of the upper 16 external-attribute bits hold the Unix file type, and 0xA000
        // marks a symlink. Declared sizes add up toward a 1.5 GiB cap (1610612736 bytes), checked
        // before each extraction.
        using (ZipArchive archive=ZipFile.OpenRead(zip)) { if (archive.Entries.Count > 4096) throw new Exception("更新文件过多"); foreach (ZipArchiveEntry e in archive.Entries) { string n=e.FullName; if (n.EndsWith("/")) continue; int slash=n.IndexOf('/'); if (slash<1) throw new Exception("更新包目录结构无效"); string r=n.Substring(slash+1); if (!seen.Add(r) || !UpdateCore.ManagedPath(r) || (((e.ExternalAttributes>>16)&0xF000)==0xA000)) throw new Exception("更新包含越界、重复或链接文件"); total+=e.Length; if (total > 1610612736L) throw new Exception("更新解压体积超出限制"); string target=UpdateCore.Target(stage,r); Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target); } }
        // The package must contain exactly the manifest's files plus MANIFEST.json. For example, a
        // manifest with 10 entries needs 11 extracted files. Every listed file must match its
        // recorded sha256.
        var manifest=Manifest(Path.Combine(stage,"MANIFEST.json")); if (seen.Count!=manifest.Count+1 || !seen.Contains("MANIFEST.json")) throw new Exception("更新包包含未登记文件"); foreach (var item in manifest) { string f=UpdateCore.Target(stage,item.Key); if (!File.Exists(f)||UpdateCore.Hash(f)!=Convert.ToString(item.Value["sha256"])) throw new Exception("更新程序文件校验失败"); } return manifest;
    }
    static void Apply(string requestPath) {
        // The request's root must match the root and expected family recorded in the install's
        // origin file. Only after this check does Main's failure path get a receipt path and
        // permission to relaunch.
        var request=UpdateCore.Object(File.ReadAllText(requestPath)); Root=Path.GetFullPath(Convert.ToString(request["root"])).TrimEnd('\\'); var installOrigin=UpdateCore.Object(File.ReadAllText(Path.Combine(Root,"data","install-origin.json"))); if (Convert.ToString(installOrigin["family"])!="XianyuResourceCenter.Desktop" || !Path.GetFullPath(Convert.ToString(installOrigin["root"])).TrimEnd('\\').Equals(Root,StringComparison.OrdinalIgnoreCase)) throw new Exception("安装目录身份不符"); IdentityChecked=true; Receipt=Path.Combine(Root,"updates","last-result.json");
        // A null result from Verify means the release is not newer. The downloaded package must
        // still match the verified size and hash before anything is extracted.
        VerifiedRelease release=UpdateCore.Verify(Convert.ToString(request["envelope"]),Convert.ToString(request["feed"]),true); if (release==null) throw new Exception("更新不是新版本"); string zip=Convert.ToString(request["package"]); if (new FileInfo(zip).Length!=release.Bytes || UpdateCore.Hash(zip)!=release.Sha256) throw new Exception("更新包已变化，未执行替换");
        // The free-space check requires 256 MiB plus six times the package size. For example, a
        // 100 MB package needs about 856 MB free.
        string stage=Path.Combine(Path.GetDirectoryName(requestPath),"verified"); Directory.CreateDirectory(stage); var drive=new DriveInfo(Path.GetPathRoot(Root)); if (drive.AvailableFreeSpace < 268435456L + release.Bytes*6) throw new Exception("可用空间不足，请先预留下载、解压与备份空间");
        // Extraction and checks happen before the wait, so a bad package fails while the app is
        // still running.
        var expected=ExtractVerified(zip,stage); WaitProcess(Convert.ToInt32(request["parent"])); WaitProcess(Convert.ToInt32(request["host"]));
        var before=UserDataGuard.Capture(Root);
        string manifestPath=Path.Combine(Root,"MANIFEST.json"); if (!File.Exists(manifestPath)) throw new Exception("缺少程序清单 MANIFEST.json，无法安全更新；请用最新 MSI 重新安装以建立更新基线。"); var current=Manifest(manifestPath);
        // Every incoming file is classed as created or replaced, with MANIFEST.json added
        // explicitly. An old file missing from the new manifest is deleted only if it still has
        // its old hash, so a file the user changed stays.
        var incoming=expected.Keys.Concat(new[]{"MANIFEST.json"}).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); var created=new List<string>(); var replaced=new List<string>(); foreach (string rel in incoming) (File.Exists(UpdateCore.Target(Root,rel))?replaced:created).Add(rel); var obsolete=new List<string>(); foreach (string rel in current.Keys.Except(expected.Keys,StringComparer.OrdinalIgnoreCase)) { string f=UpdateCore.Target(Root,rel); if (File.Exists(f)&&UpdateCore.Hash(f)==Convert.ToString(current[rel]["sha256"])) obsolete.Add(rel); }
        string backup=Path.Combine(Root,"backups","update-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)); Directory.CreateDirectory(backup);
        UpdateCore.Journal(Root,"started",new { version=release.Version, stage, backup });
        UpdateCore.Journal(Root,"verified",new { version=release.Version, stage, backup, files=incoming, created, removed=obsolete });
        foreach (string rel in new[]{"config.json","maintenance_policy.json"}) { string src=Path.Combine(Root,rel); if (File.Exists(src)) UpdateCore.Copy(src,Path.Combine(backup,"business",rel)); }
        // Only data-like extensions are backed up. The Substring relies on Root having no trailing
        // backslash.
        string[] roots={"data","ws","resource_center/data"}; foreach (string rel in roots) { string dir=Path.Combine(Root,rel); if (!Directory.Exists(dir)) continue; foreach (string src in BusinessFiles(dir)) { string ext=Path.GetExtension(src); if (new[]{".json",".sqlite3",".db",".dpapi",".sqlite3-wal",".sqlite3-shm"}.Contains(ext,StringComparer.OrdinalIgnoreCase)) UpdateCore.Copy(src,Path.Combine(backup,"business",src.Substring(Root.Length+1))); } }
        // Existing versions of every file about to be overwritten or deleted are copied to
        // backup/program, which is where Rollback reads them.
        foreach (string rel in incoming.Concat(obsolete).Distinct(StringComparer.OrdinalIgnoreCase)) { string src=UpdateCore.Target(Root,rel); if (File.Exists(src)) UpdateCore.Copy(src,Path.Combine(backup,"program",rel)); }
        UpdateCore.Journal(Root,"backup_ready",new { version=release.Version, stage, backup, files=incoming, created, removed=obsolete });
        UpdateCore.Journal(Root,"applying",new { version=release.Version, stage, backup, files=incoming, created, removed=obsolete });
        // Created files have no backup copy, so Rollback removes them instead.
        try { foreach (string rel in incoming) UpdateCore.Copy(UpdateCore.Target(stage,rel),UpdateCore.Target(Root,rel)); foreach (string rel in obsolete) { string f=UpdateCore.Target(Root,rel); File.Delete(f); } }
        catch (Exception ex) { try { Rollback(backup,incoming,created,obsolete); UpdateCore.Journal(Root,"rolled_back",new { backup }); } catch { RollbackFailed=true; UpdateCore.Journal(Root,"needs_manual",new { backup }); throw new Exception("更新失败且程序回滚未完整完成。请从备份恢复："+backup); } throw new Exception("更新未完成，原程序已回滚："+ex.Message); }
        UpdateCore.Journal(Root,"verify",new { version=release.Version, stage, backup, files=incoming, created, removed=obsolete });
        // The installed files must match the package hashes, the installed MANIFEST.json must
        // match the staged one, and the user data captured earlier must be unchanged.
        try { foreach (var item in expected) { string f=UpdateCore.Target(Root,item.Key); if (!File.Exists(f)||UpdateCore.Hash(f)!=Convert.ToString(item.Value["sha256"])) throw new Exception("替换后的程序文件校验失败："+item.Key); } if (UpdateCore.Hash(UpdateCore.Target(Root,"MANIFEST.json"))!=UpdateCore.Hash(UpdateCore.Target(stage,"MANIFEST.json"))) throw new Exception("替换后的程序清单校验失败"); UserDataGuard.AssertPreserved(Root,before); }
        catch (Exception ex) { try { Rollback(backup,incoming,created,obsolete); UpdateCore.Journal(Root,"rolled_back",new { backup }); } catch { RollbackFailed=true; UpdateCore.Journal(Root,"needs_manual",new { backup }); throw new Exception("更新失败且程序回滚未完整完成。请从备份恢复："+backup); } throw new Exception("更新校验未通过，原程序已回滚："+ex.Message); }
        // Hashes are taken from the installed files after verification has passed.
        var installedCreated=created.Select(rel=>new { file=rel, sha256=UpdateCore.Hash(UpdateCore.Target(Root,rel)) }).ToList();
        var installedReplaced=replaced.Select(rel=>new { file=rel, sha256=UpdateCore.Hash(UpdateCore.Target(Root,rel)) }).ToList();
        UpdateCore.AppendInstalledFiles(Root,new { version=release.Version, time=DateTime.UtcNow.ToString("o"), backup, created=installedCreated.ToArray(), replaced=installedReplaced.ToArray(), removed=obsolete.ToArray() });
        // The journal is marked committed before old backups are pruned, so the new backup is
        // never the one removed.
        UpdateCore.Journal(Root,"committed",new { version=release.Version, stage, backup }); PruneBackups(backup);
        UpdateCore.Save(Receipt,new { ok=true,version=release.Version,message="软件已更新，配置与业务数据保留并校验",preserved=before.Count,backup=backup,time=DateTime.UtcNow.ToString("o") });
    }
    [STAThread]
    static int Main(string[] args) {
        // Exit code 2 means bad arguments, 1 means the update failed, and 0 means it succeeded.
        if (args.Length != 2 || args[0] != "/apply") return 2;
        try { Apply(args[1]); }
        catch (Exception ex) {
            // There is no receipt before the identity check, because Receipt is still empty then.
            if (Receipt != "") { try { UpdateCore.Save(Receipt,new { ok=false,message=(RollbackFailed?"需要人工恢复程序：":"更新未完成，原程序保留或已回滚：")+ex.Message,time=DateTime.UtcNow.ToString("o") }); } catch { } }
            // The app is relaunched only for a confirmed install whose rollback did not fail. The
            // request is read again because Apply's locals are gone.
            Dictionary<string,object> request=null; if (IdentityChecked && !RollbackFailed && File.Exists(Path.Combine(Root,"ResourceCenter.exe"))) { try { request=UpdateCore.Object(File.ReadAllText(args[1])); WaitProcess(Convert.ToInt32(request["parent"])); WaitProcess(Convert.ToInt32(request["host"])); Process.Start(new ProcessStartInfo(Path.Combine(Root,"ResourceCenter.exe")) { UseShellExecute=false,WorkingDirectory=Root }); } catch { } }
            return 1;
        }
        Process.Start(new ProcessStartInfo(Path.Combine(Root,"ResourceCenter.exe")){UseShellExecute=false,WorkingDirectory=Root}); return 0;
    }
}
