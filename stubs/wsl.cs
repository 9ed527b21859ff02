// Stand-in for wsl.exe, the Windows Subsystem for Linux, for Mono on Linux. Distributions are
// registered where WSL keeps them, HKCU\Software\Microsoft\Windows\CurrentVersion\Lxss\{guid}
// (Mono's registry), and their files are a folder "rootfs" inside BasePath. --exec runs the command
// with this machine's programs but the distribution's own /home and /opt bound over the host's, in
// a private mount namespace (unshare -m, as root). WSL counts as installed once the msiexec.exe
// stand-in has left its mark in ~/.wsl-stand-in.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

static class Wsl {
    const string Lxss = @"Software\Microsoft\Windows\CurrentVersion\Lxss";
    static readonly string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wsl-stand-in");
    static readonly string Running = Path.Combine(State, "running");

    [DllImport("libc", SetLastError = true)] static extern int execvp(string file, string[] argv);

    static int Main(string[] args) {
        if (!File.Exists(Path.Combine(State, "installed"))) { Console.Error.WriteLine("The Windows Subsystem for Linux is not installed."); return 50; }
        Directory.CreateDirectory(Running);
        string option = args.Length > 0 ? args[0] : string.Empty;
        if (option == "--status") { Console.WriteLine("Default Version: 2"); return 0; }
        if (option == "--list" && args.Contains("--running")) {
            string[] names = Directory.GetFiles(Running).Select(Path.GetFileName).ToArray();
            foreach (string name in names) Console.WriteLine(name);
            if (names.Length > 0) return 0;
            Console.WriteLine("There are no running distributions."); return -1;
        }
        if (option == "--import" && args.Length == 6 && args[4] == "--version" && args[5] == "2") return Import(args[1], args[2], args[3]);
        if (args.Length < 2) return Fail("Unsupported command: " + string.Join(" ", args));
        string id = Find(args[1]);
        if (id == null) return Fail("There is no distribution with the supplied name.");
        string root;
        using (var key = Registry.CurrentUser.OpenSubKey(Lxss + "\\" + id)) root = Path.Combine(Local((string)key.GetValue("BasePath")), "rootfs");
        if (option == "--export" && args.Length == 3) return Run("tar", "-C", root, "-cf", Local(args[2]), ".");
        if (option == "--terminate") { File.Delete(Path.Combine(Running, args[1])); return 0; }
        if (option == "--unregister") {
            File.Delete(Path.Combine(Running, args[1]));
            int removed = Run("rm", "-rf", "--", root);
            using (var lxss = Registry.CurrentUser.OpenSubKey(Lxss, true)) lxss.DeleteSubKeyTree(id);
            return removed;
        }
        if (option == "--distribution" && args.Length > 7 && args[2] == "--user" && args[4] == "--cd" && args[6] == "--exec") {
            File.WriteAllText(Path.Combine(Running, args[1]), string.Empty);
            string home = args[3] == "root" ? "/root" : "/home/" + args[3];
            var argv = new[] { "unshare", "-m", "--", "/bin/sh", "-c",
                "mount --bind \"$1/home\" /home && mount --bind \"$1/opt\" /opt && cd \"$2\" && HOME=$3 && export HOME && shift 3 && exec \"$@\"",
                "wsl", root, args[5], home }.Concat(args.Skip(7)).Concat(new string[] { null }).ToArray();
            execvp("unshare", argv);
            return Fail("The distribution could not be started.");
        }
        return Fail("Unsupported command: " + string.Join(" ", args));
    }

    // The program passes Windows paths, whose separators Mono's MONO_IOMAP maps; programs of this
    // machine need them as '/'.
    static string Local(string path) { return path.Replace('\\', '/'); }

    static int Fail(string message) { Console.Error.WriteLine(message); return 1; }

    static string Find(string name) {
        using (var lxss = Registry.CurrentUser.OpenSubKey(Lxss)) {
            if (lxss == null) return null;
            foreach (string id in lxss.GetSubKeyNames()) using (var key = lxss.OpenSubKey(id))
                if (string.Equals(key.GetValue("DistributionName") as string, name, StringComparison.OrdinalIgnoreCase)) return id;
        }
        return null;
    }

    static int Import(string name, string folder, string image) {
        if (Find(name) != null) return Fail("A distribution with the supplied name already exists.");
        string root = Path.Combine(Local(folder), "rootfs");
        Directory.CreateDirectory(root);
        int code = Run("tar", "-xzf", Local(image), "-C", root);
        if (code != 0) { Run("rm", "-rf", "--", root); return code; }
        using (var key = Registry.CurrentUser.CreateSubKey(Lxss + "\\{" + Guid.NewGuid() + "}")) {
            key.SetValue("DistributionName", name); key.SetValue("BasePath", folder); key.SetValue("Version", 2); key.SetValue("State", 1);
        }
        return 0;
    }

    static int Run(string file, params string[] args) {
        // Mono splits the argument line as a POSIX shell would, so each argument is single-quoted.
        string line = string.Join(" ", args.Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        using (var process = Process.Start(new ProcessStartInfo(file, line) { UseShellExecute = false })) { process.WaitForExit(); return process.ExitCode; }
    }
}
