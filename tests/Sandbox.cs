using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// A folder of a test's own: app/ is a copy of build/, home/ is HOME (Mono's user registry and the
/// installer cache), machine/ is MONO_REGISTRY_PATH. Programs run in it as their users run them.
/// </summary>
public sealed class Sandbox : IDisposable {
    public static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "build"));
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "rc-test-" + Guid.NewGuid().ToString("N"));
    public string App { get { return Path.Combine(Dir, "app"); } }
    public string Home { get { return Path.Combine(Dir, "home"); } }
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

    public Sandbox() {
        foreach (string file in Directory.GetFiles(Build, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(App, file.Substring(Build.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>A path under app/; a full path is taken as it is (Path.Combine).</summary>
    public string AppPath(string relative) { return Path.Combine(App, relative); }

    public string Write(string relative, string text) {
        string path = AppPath(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public string Read(string relative) { return File.ReadAllText(AppPath(relative)); }

    /// <summary>SHA-256 of bytes in UpdateCore.Hash's form: lowercase hex.</summary>
    public static string Sha256(byte[] data) {
        using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Writes values into Mono's registry: hive "CurrentUser" under HOME, "LocalMachine" under machine/.</summary>
    public void Register(string hive, string key, params object[] namesAndValues) {
        string top = hive == "CurrentUser" ? Path.Combine(Home, ".mono", "registry") : Path.Combine(Dir, "machine");
        var xml = new StringBuilder("<values>\n");
        for (int i = 0; i < namesAndValues.Length; i += 2)
            xml.Append("<value name=\"" + namesAndValues[i] + "\" type=\"" + (namesAndValues[i + 1] is int ? "int" : "string") + "\">" + namesAndValues[i + 1] + "</value>\n");
        Write(Path.Combine(top, hive, key.ToLowerInvariant().Replace('\\', '/'), "values.xml"), xml + "</values>\n");
    }

    /// <summary>
    /// Runs `mono app/EXE ARGS` and returns its exit code, stdout and stderr. Output is read to its
    /// end, so a child the program starts with inherited handles is waited for too.
    /// </summary>
    public (int Code, string Out, string Err) Run(string exe, string workingDirectory, params string[] args) {
        var info = new ProcessStartInfo("mono") {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? App
        };
        info.Arguments = "\"" + AppPath(exe) + "\"";
        foreach (string arg in args) info.Arguments += " \"" + arg + "\"";
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "machine");
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["LANG"] = "C.UTF-8";
        foreach (var item in Env) info.EnvironmentVariables[item.Key] = item.Value;
        using (var process = Process.Start(info)) {
            var err = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(exe); }
            return (process.ExitCode, output, err.Result);
        }
    }

    public void Dispose() {
        try { Directory.Delete(Dir, true); } catch { }
    }
}
