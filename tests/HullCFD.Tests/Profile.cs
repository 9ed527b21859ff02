using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HullCFD.Tests {
    /// <summary>
    /// Each test starts from an empty stand-in Windows profile in the throwaway HOME that
    /// tests/run.sh sets, with WSL installed; they share it, so they run one at a time.
    /// </summary>
    public abstract class Profile {
        internal const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MidaTia-ResistanceCFD";
        internal static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        internal static readonly string State = Path.Combine(Home, ".wsl-stand-in"), Work = Path.Combine(Home, "work");
        internal static readonly string Workspace = Path.Combine(EarlierInstall.Root, "runtimes", "MidaTia-HullCFD", "rootfs", "home", "midatia", ".local", "share", "MidaTia-HullCFD", "workspace");
        internal readonly List<string> Messages = new List<string>();
        internal readonly Host host;

        protected Profile() {
            Program.LogPath = null;
            foreach (string key in new[] { "Lxss", "Uninstall", "RunOnce" }) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\" + key, false);
            foreach (string folder in new[] { EarlierInstall.Root, Work, State }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
            File.Delete(Path.Combine(Home, ".wslconfig"));
            Directory.CreateDirectory(Work); Directory.CreateDirectory(State);
            File.WriteAllText(Path.Combine(State, "installed"), string.Empty);
            host = new Host(message => { lock (Messages) Messages.Add(message); });
        }

        internal static string Image { get { return Directory.GetFiles(Environment.GetEnvironmentVariable("HULLCFD_DOWNLOADS"), "ubuntu-*.tar.gz").Single(); } }
        internal static bool HasEarlier() { return Engine.Registrations().Any(r => r.Name == "MidaTia-HullCFD"); }

        /// <summary>
        /// An earlier installation made by hand with the wsl.exe stand-in, as the earlier installer
        /// left one: its distribution, projects in its workspace, and the record naming it.
        /// </summary>
        internal void MakeEarlier() {
            host.Run(Engine.Wsl, new[] { "--import", "MidaTia-HullCFD", Path.Combine(EarlierInstall.Root, "runtimes", "MidaTia-HullCFD"), Image, "--version", "2" }, 60);
            Directory.CreateDirectory(Path.Combine(Workspace, "hull-a", "mesh"));
            File.WriteAllText(Path.Combine(Workspace, "hull-a", "case.json"), "{\"speed\": 12}");
            File.WriteAllBytes(Path.Combine(Workspace, "hull-a", "mesh", "points.bin"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            host.Run("ln", new[] { "-s", "case.json", Path.Combine(Workspace, "hull-a", "latest").Replace('\\', '/') }, 10);
            File.WriteAllText(Path.Combine(EarlierInstall.Root, "windows-installation.json"), "{\"distribution\": \"MidaTia-HullCFD\", \"workspace\": \"/home/midatia/.local/share/MidaTia-HullCFD/workspace\"}");
        }

        /// <summary>
        /// Runs a HullCFD.exe as Windows would, here under Mono, and returns its exit code.
        /// </summary>
        internal static int Exe(params string[] args) {
            using (var process = Process.Start(new ProcessStartInfo("mono", string.Join(" ", args.Select(Host.Quote))) { UseShellExecute = false })) { process.WaitForExit(); return process.ExitCode; }
        }
    }
}
