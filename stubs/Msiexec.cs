// Stand-in for Windows Installer's msiexec.exe, which these machines lack. It installs and removes
// nothing: it writes the call it received to the log named after /L*v and exits 0, or with the
// code in the environment variable MSIEXEC_STUB_EXIT_CODE.
using System;
using System.IO;

static class Msiexec {
    static int Main(string[] args) {
        int code = 0;
        int.TryParse(Environment.GetEnvironmentVariable("MSIEXEC_STUB_EXIT_CODE"), out code);
        int log = Array.FindIndex(args, arg => arg.Equals("/L*v", StringComparison.OrdinalIgnoreCase));
        if (log >= 0 && log + 1 < args.Length)
            File.WriteAllText(args[log + 1], "msiexec " + string.Join(" ", args) + Environment.NewLine + "exit code " + code + Environment.NewLine);
        return code;
    }
}
