using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Start of ResourceCenter.exe: recovers an interrupted update, then prints the update state as one
/// JSON line at start and on every change. --check, --download and --install go as far as their
/// name; --install pauses the local service's work and hands off to UpdateAgent.exe.
/// </summary>
internal static class Program {
    static int Main(string[] args) {
        string root = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
        string recovered = UpdateCore.RecoverInterrupted(root);
        if (recovered != null) Console.WriteLine(recovered);
        var client = new UpdateClient(root);
        Action print = () => Console.WriteLine(UpdateCore.Json.Serialize(client.State()));
        client.Changed += print;
        print();
        if (args.Length == 0) return 0;
        string origin = null;
        bool cancelled = false, preparing = false;
        try {
            client.Check().Wait();
            if (args[0] != "--check" && client.Phase == "available") client.Download().Wait();
            if (args[0] == "--install" && client.Phase == "downloaded") {
                Dictionary<string, object> instance = UpdateCore.Object(File.ReadAllText(Path.Combine(root, "data", "desktop-instance.json")));
                origin = "http://127.0.0.1:" + Convert.ToInt32(instance["port"]);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; cancelled = true; };
                preparing = true;
                UpdateReadiness.Prepare(origin, () => cancelled, message => client.ReportPreparation(message));
                UpdateReadiness.EnsureIdle(origin);
                client.StartApply(Process.GetCurrentProcess().Id, Convert.ToInt32(instance["pid"]));
            }
        } catch (Exception ex) {
            Console.Error.WriteLine(ex.Message);
            if (preparing) {
                try { UpdateReadiness.Cancel(origin); } catch { }
                client.ReportPreparation(ex.Message, true);
            }
            return 1;
        }
        return client.Phase == "error" ? 1 : 0;
    }
}
