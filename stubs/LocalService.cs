// Stand-in for the desktop program's local service, which is not in this project. It keeps real
// state: counts of running jobs, queued publications and active reviews, and whether an upgrade is
// being prepared. Usage: LocalService.exe DIR [RUNNING_JOBS QUEUED_PUBLICATIONS ACTIVE_REVIEWS]
// It listens on 127.0.0.1 and writes DIR/data/desktop-instance.json with its pid and port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

static class LocalService {
    static int Main(string[] args) {
        int running = args.Length > 1 ? int.Parse(args[1]) : 0, queued = args.Length > 2 ? int.Parse(args[2]) : 0, reviews = args.Length > 3 ? int.Parse(args[3]) : 0;
        bool preparing = false;
        string token = Guid.NewGuid().ToString("N");
        var json = new JavaScriptSerializer();
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string origin = "http://127.0.0.1:" + port;
        var listener = new HttpListener();
        listener.Prefixes.Add(origin + "/");
        listener.Start();
        Directory.CreateDirectory(Path.Combine(args[0], "data"));
        File.WriteAllText(Path.Combine(args[0], "data", "desktop-instance.json"), json.Serialize(new { pid = Process.GetCurrentProcess().Id, port }));
        Console.WriteLine("listening on " + origin);
        while (true) {
            var context = listener.GetContext();
            var request = context.Request;
            int status = 200;
            object reply = new { ok = true };
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/api/bootstrap") {
                reply = new { ok = true, token };
            } else if (request.HttpMethod == "POST" && path == "/api/action") {
                string action;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    action = Convert.ToString(json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd())["action"]);
                if (request.Headers["Origin"] != origin || request.Headers["X-Resource-Token"] != token) { status = 403; reply = new { ok = false }; }
                else if (action == "upgrade_prepare" || action == "upgrade_cancel") preparing = action == "upgrade_prepare";
                else { status = 400; reply = new { ok = false }; }
            } else if (request.HttpMethod == "GET" && path == "/api/update-readiness") {
                // While preparing, each poll lets one running job reach its checkpoint.
                if (preparing && running > 0) running--;
                bool ready = running == 0 && reviews == 0 && (queued == 0 || preparing);
                reply = new { ok = true, ready, preparing, running_jobs = running, queued_publications = queued, active_reviews = reviews };
            } else if (request.HttpMethod != "GET" || (path != "/api/health" && path != "/api/desktop-state")) {
                status = 404; reply = new { ok = false };
            }
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
