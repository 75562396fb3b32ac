/*
 * Tracks the application's update state and drives the steps of an update: check the feed,
 * download the package, then hand it to a separate agent that installs it. UpdateClient keeps the
 * state in public fields and raises Changed after each change, and State() gives a snapshot of
 * them. The busy flag stops Check and Download from overlapping. StartApply needs a release whose
 * downloaded file still hashes to the verified Sha256. UpdateReadiness asks the local HTTP API
 * whether running work allows an update, and DesktopLifecycle matches a stop nonce against a file
 * on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public class UpdateClient {
    private readonly string root;
    /// <summary>
    /// A field-like event: its handlers are added and removed with a compare-and-swap loop, so
    /// concurrent subscribers do not overwrite each other's changes to the delegate.
    /// </summary>
    public event Action Changed;
    public VerifiedRelease Release;
    public int Percent;
    public string Phase = "idle";
    public string Message = "可检查软件更新";
    public string Downloaded = "";
    public string LastResult = "", LastChecked = "";
    private bool busy;

    /// <summary>
    /// Restores LastResult from updates/last-result.json; a missing file, bad JSON or a missing
    /// "message" key is swallowed and leaves it empty.
    /// </summary>
    public UpdateClient(string folder) {
        root = folder;
        try {
            string file = Path.Combine(root,"updates","last-result.json");
            if (File.Exists(file)) {
                Dictionary<string,object> data = UpdateCore.Object(File.ReadAllText(file));
                LastResult = Convert.ToString(data["message"]);
            }
        } catch {}
    }
    public void ReportPreparation(string message, bool finished = false) {
        Message = message;
        Phase = finished ? "downloaded" : "preparing";
        Emit();
    }
    /// <summary>
    /// The delegate is copied to a local first, so a handler removed between the null test and the
    /// call cannot cause a null invocation.
    /// </summary>
    private void Emit() { Action handler = Changed; if (handler != null) handler(); }
    /// <summary>
    /// Returns an anonymous snapshot for serialization; notes is an empty array and version is
    /// empty when no release is known, and @ is needed because checked is a C# keyword.
    /// </summary>
    public object State() {
        return new {
            type="update-state", current=UpdateTrust.CurrentVersion,
            version=Release == null ? "" : Release.Version, phase=Phase,
            message=Message, result=LastResult, percent=Percent,
            notes=Release == null ? new string[0] : Release.Notes,
            feed=UpdateCore.Feed(root), folder=root, @checked=LastChecked
        };
    }
    public async Task Check() {
        if (busy) return;
        busy=true; Phase="checking"; Message="正在检查更新…"; Emit();
        try {
            string feed=UpdateCore.Feed(root);
            VerifiedRelease release = await Task.Run(()=>{
                // A ticks value is appended as a "_" query parameter, joined with "&" if the feed
                // already has a query and "?" otherwise, so each check asks for a fresh copy.
                return UpdateCore.Verify(UpdateCore.Fetch(feed + (feed.Contains("?") ? "&" : "?") + "_=" + DateTime.UtcNow.Ticks),feed,true);
            });
            // An earlier download survives a new check only if the newly verified release has the
            // same Sha256 and the file on disk still hashes to it; otherwise Downloaded is cleared
            // and Percent reset to 0.
            bool kept = release != null && Release != null && release.Sha256 == Release.Sha256 &&
                Downloaded != "" && File.Exists(Downloaded) &&
                UpdateCore.Hash(Downloaded) == release.Sha256;
            Release = release;
            if (!kept) Downloaded = "";
            Percent = kept ? 100 : 0;
            // Precedence: a kept package gives "downloaded", a null release gives "latest", and
            // any other release gives "available".
            Phase=kept ? "downloaded" : release == null ? "latest" : "available";
            Message=kept ? "更新包已验证，可在任务空闲时安装并重启" :
                release == null ? "当前已是最新版本" : "发现新版本 " + release.Version;
        } catch (Exception ex) {
            // On a failed check Release is not replaced, so a package that still matches the
            // earlier verified hash stays usable and the phase stays "downloaded".
            bool kept = Release != null && Downloaded != "" &&
                File.Exists(Downloaded) && UpdateCore.Hash(Downloaded) == Release.Sha256;
            Phase = kept ? "downloaded" : "error";
            Message = (kept ? "本次检查暂不可用；已保留验证过的更新包。" : "暂时无法检查更新：") + ex.Message;
        } finally { LastChecked=DateTime.UtcNow.ToString("o"); busy=false; Emit(); }
    }
    public async Task Download() {
        if (busy || Release == null) return;
        busy=true; Phase="downloading"; Message="正在下载并校验更新包…"; Percent=0; Emit();
        // The release is captured in a local, so the file name, size limit and hash all come from
        // the same release even if the field changes later.
        VerifiedRelease release=Release;
        try {
            string cache=Path.Combine(root,"updates","cache");
            Directory.CreateDirectory(cache);
            string output=Path.Combine(cache,"release-" + release.Version + ".zip");
            // Data goes to a .partial file and is moved to the final name only after the size and
            // hash checks pass.
            string temp=output + ".partial";
            await Task.Run(()=>{
                HttpWebResponse response=UpdateCore.Response(release.Url);
                using(response) using(Stream input=response.GetResponseStream()) using(FileStream stream=File.Create(temp)) {
                    long total=0;
                    byte[] buffer=new byte[65536];
                    int length;
                    while((length=input.Read(buffer,0,buffer.Length))>0) {
                        total+=length;
                        // Stops as soon as the stream exceeds the declared size, before the extra
                        // bytes are written.
                        if(total>release.Bytes) throw new Exception("更新包超出声明大小");
                        stream.Write(buffer,0,length);
                        // Computed in long before the cast. For example, 32768 of 131072 bytes
                        // gives 25, and Emit fires only when this whole percentage changes, on the
                        // worker thread.
                        int next=(int)(total*100/release.Bytes);
                        if(next!=Percent) { Percent=next; Emit(); }
                    }
                    if(total!=release.Bytes) throw new Exception("更新包未下载完整");
                }
                if(UpdateCore.Hash(temp)!=release.Sha256) throw new Exception("更新包校验失败，未修改软件");
                // File.Move throws if the destination exists, so an older file of the same version
                // is deleted first.
                if(File.Exists(output)) File.Delete(output);
                File.Move(temp,output);
            });
            Downloaded=output; Phase="downloaded"; Message="更新包已验证，可在任务空闲时安装并重启";
        } catch(Exception ex) {
            // Any failure clears Downloaded, so StartApply refuses until a new download succeeds.
            Downloaded=""; Phase="error"; Message="下载未完成：" + ex.Message;
        } finally { busy=false; Emit(); }
    }
    /// <summary>
    /// Unlike Check and Download, this method throws on failure rather than setting an error phase.
    /// It hashes the package again and verifies the envelope again right before launch.
    /// </summary>
    public void StartApply(int parent, int host) {
        if(Release==null || Downloaded=="" || !File.Exists(Downloaded) || UpdateCore.Hash(Downloaded)!=Release.Sha256) throw new Exception("没有已通过校验的更新包，请重新下载");
        UpdateCore.Verify(Release.Envelope,UpdateCore.Feed(root),true);
        string directory=Path.Combine(root,"updates","apply-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The agent is copied into a fresh apply-<guid> folder and started from there, not from
        // root, which the update replaces.
        foreach(string item in new[]{"UpdateAgent.exe"}) File.Copy(Path.Combine(root,item),Path.Combine(directory,item));
        string request=Path.Combine(directory,"request.json");
        // The request file carries everything the agent needs, including the parent and host
        // process ids passed in here.
        UpdateCore.Save(request,new {root,parent,host,feed=UpdateCore.Feed(root),envelope=Release.Envelope,package=Downloaded});
        Process.Start(new ProcessStartInfo(Path.Combine(directory,"UpdateAgent.exe"),"/apply \"" + request + "\""){
            UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});
        Phase="installing";
        Message="正在等待软件退出，随后安装并重启…";
        Emit();
    }
}

internal static class UpdateReadiness {
    private const int Limit=65536;

    /// <summary>
    /// Passes only if "ok" is true, "ready" is a bool, and running_jobs, queued_publications and
    /// active_reviews are non-negative ints. For example, with preparing true, running_jobs 0,
    /// queued_publications 3, active_reviews 0 and ready true it passes; with preparing false the
    /// same data throws.
    /// </summary>
    internal static void Check(string raw) {
        // Length is checked before parsing, and the serializer limits depth and length as a second
        // bound.
        if(raw==null || raw.Length>Limit) throw new Exception("更新状态响应过大，请重启软件后重试。");
        var serializer=new JavaScriptSerializer { MaxJsonLength=Limit, RecursionLimit=8 };
        var data=serializer.Deserialize<Dictionary<string,object>>(raw);
        if(data==null || !data.ContainsKey("ok") || !(data["ok"] is bool) || !(bool)data["ok"] ||
            !data.ContainsKey("ready") || !(data["ready"] is bool))
            throw new Exception("无法核对更新状态，请重启软件后重试。");
        bool preparing=data.ContainsKey("preparing") && data["preparing"] is bool && (bool)data["preparing"];
        bool activeWork=false;
        string[] needed={"running_jobs","queued_publications","active_reviews"};
        foreach(string name in needed) {
            if(!data.ContainsKey(name) || !(data[name] is int) || (int)data[name]<0)
                throw new Exception("更新状态不完整，请重启软件后重试。");
            if(!(name=="queued_publications" && preparing))
                activeWork |= (int)data[name] > 0;
        }
        if(activeWork || !(bool)data["ready"]) throw new Exception("有任务或已确认的操作正在处理，请等待完成后再更新。");
    }

    /// <summary>
    /// Without an action this sends a GET. With one, it first GETs /api/bootstrap for a token, then
    /// POSTs {"action":…} with Origin and X-Resource-Token headers. It reads at most Limit+1 chars,
    /// so an oversized reply is detected without reading it all.
    /// </summary>
    private static string Fetch(string origin, string path, string action=null) {
        var request=(HttpWebRequest)WebRequest.Create(origin + path);
        request.Proxy=null;
        request.Timeout=15000; request.ReadWriteTimeout=15000; request.AllowAutoRedirect=false;
        if(action!=null) {
            var serializer=new JavaScriptSerializer();
            var boot=serializer.Deserialize<Dictionary<string,object>>(Fetch(origin,"/api/bootstrap",null));
            request.Method="POST";
            request.ContentType="application/json";
            request.Headers["Origin"]=origin;
            request.Headers["X-Resource-Token"]=Convert.ToString(boot["token"]);
            byte[] body=System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(new { action=action }));
            request.ContentLength=body.Length;
            using(Stream stream=request.GetRequestStream()) stream.Write(body,0,body.Length);
        }
        using(var response=(HttpWebResponse)request.GetResponse())
        using(var reader=new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8)) {
            char[] buffer=new char[Limit+1];
            int total=reader.ReadBlock(buffer,0,buffer.Length);
            if(total>Limit) throw new Exception("升级状态响应过大");
            return new string(buffer,0,total);
        }
    }

    internal static void Cancel(string origin) {
        Fetch(origin,"/api/action","upgrade_cancel");
    }

    internal static void Prepare(string origin, Func<bool> cancelled, Action<string> progress) {
        Fetch(origin,"/api/action","upgrade_prepare");
        // Polls up to 1200 times with a 500 ms sleep, about ten minutes plus request time.
        // Cancellation is checked before each poll and does not send upgrade_cancel itself.
        for(int i=0;i<1200;i++) {
            if(cancelled()) throw new OperationCanceledException("已取消等待升级，原任务状态已恢复");
            string raw=Fetch(origin,"/api/update-readiness");
            var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw);
            // Once "ready" is true, the full Check still runs and can throw if counters are
            // missing or still active.
            if(data.ContainsKey("ready") && data["ready"] is bool && (bool)data["ready"]) {
                Check(raw);
                return;
            }
            progress("正在安全暂停任务，剩余执行 " + Convert.ToString(data["running_jobs"]) + " 项；队列保留，可取消等待。");
            System.Threading.Thread.Sleep(500);
        }
        throw new Exception("当前文件尚未到达安全检查点，本次升级已取消，任务状态恢复。可稍后重试。");
    }

    internal static void EnsureIdle(string origin) {
        var request=(HttpWebRequest)WebRequest.Create(origin + "/api/update-readiness");
        request.Proxy=null;
        request.Timeout=15000;
        request.ReadWriteTimeout=15000;
        request.AllowAutoRedirect=false;
        using(var response=(HttpWebResponse)request.GetResponse()) {
            // ContentLength is -1 when the server does not declare it, so the read loop below
            // enforces the limit as well.
            if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>Limit) throw new Exception("无法核对更新状态，请稍后重试。");
            using(Stream stream=response.GetResponseStream())
            using(var buffer=new MemoryStream()) {
                byte[] data=new byte[4096];
                int length;
                while((length=stream.Read(data,0,data.Length))>0) {
                    if(buffer.Length+length>Limit) throw new Exception("更新状态响应过大，请重启软件后重试。");
                    buffer.Write(data,0,length);
                }
                Check(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
            }
        }
    }
}

internal static class DesktopLifecycle {
    /// <summary>
    /// True only for exit code 0, a non-empty nonce, and an ordinal match with the "nonce" string
    /// in data/desktop-stop.json. A file over 4096 chars, bad JSON or any I/O error gives false.
    /// </summary>
    public static bool StopWasRequested(string root, string nonce, int exitCode) {
        if(exitCode!=0 || String.IsNullOrEmpty(nonce)) return false;
        try {
            string file=Path.Combine(root,"data","desktop-stop.json");
            using(StreamReader stream=new StreamReader(file,System.Text.Encoding.UTF8,true)) {
                char[] buffer=new char[4097];
                int length=stream.ReadBlock(buffer,0,buffer.Length);
                if(length>4096) return false;
                var serializer=new JavaScriptSerializer {
                    MaxJsonLength=4096, RecursionLimit=4
                };
                var data=serializer.Deserialize<Dictionary<string,object>>(
                    new string(buffer,0,length));
                return data!=null && data.ContainsKey("nonce") &&
                    data["nonce"] is string &&
                    String.Equals((string)data["nonce"],nonce,
                        StringComparison.Ordinal);
            }
        } catch { return false; }
    }
}
