/*
 * Manages a dedicated WSL 2 distribution, tracked through the current user's Lxss registry entries
 * and a JSON record in the data folder. Prepare runs first. It makes WSL answer, starting an
 * elevated copy of this executable when WSL is missing and scheduling a sign-in resume if Windows
 * must restart. It then fetches the Ubuntu root filesystem image and checks its hash. Install
 * imports that image unless the record's registration still exists, saving the record as it goes,
 * then unpacks and verifies the payload inside the guest through Guest. CheckRegistration compares
 * the live registry entry with the record and the engine folder, and guards both Install and
 * RemovePrivate.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HullCFD {
    /// <summary>
    /// The private WSL 2 distribution that runs HullCFD: its registration, record, downloads,
    /// installation and removal.
    /// </summary>
    internal sealed class Engine {
        /// <summary>
        /// One subkey under Lxss. Name and Path stay null when their values are missing, and
        /// Version is 0 when the value is absent or not an int.
        /// </summary>
        internal sealed class Registration { internal string Id, Name, Path; internal int Version; }
        private const string LxssKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Lxss";
        /// <summary>
        /// The RunOnce value name under which Prepare stores the resume command and from which
        /// ClearResume removes it.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", ResumeName = "MidaTiaResistanceCFDSetup";
        private const string ImageSource = "https://cloud-images.ubuntu.com/wsl/noble/current/ubuntu-noble-wsl-amd64-ubuntu24.04lts.rootfs.tar.gz";
        private const string WslSource = "https://github.com/microsoft/WSL/releases/download/2.4.13/wsl.2.4.13.0.x64.msi";
        /// <summary>
        /// The one setting of the downloads: a folder of this machine that serves the same file
        /// names in place of the sources above.
        /// </summary>
        private const string DownloadSetting = "HULLCFD_DOWNLOADS";
        internal static readonly string Wsl = Path.Combine(Host.Sys, "wsl.exe");
        internal static readonly string RecordPath = Path.Combine(Host.Data, "engine.json");
        internal static readonly string Cache = Path.Combine(Host.Data, "downloads");
        /// <summary>
        /// The engine's base path, which CheckRegistration and RemovePrivate require, and the
        /// cached image, which Prepare verifies and Install imports.
        /// </summary>
        private static readonly string Folder = Path.Combine(Host.Data, "engine"), Image = Path.Combine(Cache, "ubuntu-24.04.tar.gz");
        private readonly Host host;

        internal Engine(Host host) { this.host = host; }
        internal static EngineRecord Read() { return Host.Read<EngineRecord>(RecordPath); }
        /// <summary>
        /// Lists every registered distribution, not just this engine. An absent Lxss key gives an
        /// empty list.
        /// </summary>
        internal static List<Registration> Registrations() {
            var all = new List<Registration>();
            using (var lxss = Registry.CurrentUser.OpenSubKey(LxssKey)) if (lxss != null) foreach (string id in lxss.GetSubKeyNames()) using (var key = lxss.OpenSubKey(id)) if (key != null)
                all.Add(new Registration { Id = id, Name = key.GetValue("DistributionName") as string, Path = key.GetValue("BasePath") as string, Version = key.GetValue("Version") is int version ? version : 0 });
            return all;
        }
        private static string Trim(string path) { return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// Two nulls are equal, and null never equals a path. Otherwise trailing separators and
        /// letter case are ignored, so C:\A\ matches c:\a.
        /// </summary>
        internal static bool Same(string a, string b) { return a == null || b == null ? a == b : string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase); }
        internal static bool Overlaps(string a, string b) {
            if (a == null || b == null) return false;
            // The added separator makes only whole folder names count. C:\x\engine and
            // C:\x\engine\sub overlap, but C:\x\engine2 and C:\x\engine do not, because
            // C:\x\engine2\ does not start with C:\x\engine\.
            string first = Trim(a) + Path.DirectorySeparatorChar, second = Trim(b) + Path.DirectorySeparatorChar;
            return first.StartsWith(second, StringComparison.OrdinalIgnoreCase) || second.StartsWith(first, StringComparison.OrdinalIgnoreCase);
        }
        internal static bool IsRunning(Host host, string name) {
            // The exit code is not checked. Each output line is trimmed and compared with the name
            // through Same, so letter case does not matter.
            return host.Run(Wsl, new[] { "--list", "--running", "--quiet" }, 90, null, false).Split('\r', '\n').Any(line => Same(line.Trim(), name));
        }
        internal static void CheckWindows() {
            int build = 0;
            // A missing key or an unparsable value leaves the build at 0, which fails the check
            // below.
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) if (key != null) int.TryParse(key.GetValue("CurrentBuildNumber") as string, out build);
            // Build 19041 is the lowest accepted, and a 32-bit system fails whatever its build.
            if (!Environment.Is64BitOperatingSystem || build < 19041) throw new PlatformNotSupportedException("HullCFD needs 64-bit Windows 10 version 2004 (build 19041) or later, or Windows 11.");
        }
        internal static long RequiredSpace() {
            EngineRecord r = File.Exists(RecordPath) ? Read() : null;
            // Shifting left by 30 turns gigabytes into bytes. The result is 4 GiB (4,294,967,296)
            // when the recorded engine is still registered, and 12 GiB (12,884,901,888) otherwise,
            // including when no record exists.
            return (r != null && Registered(r) ? 4L : 12L) << 30;
        }
        internal static void VerifySpace() {
            // Measures the drive that holds the data folder, which contains both the download
            // cache and the engine folder.
            long free = new DriveInfo(Path.GetPathRoot(Host.Data)).AvailableFreeSpace, needed = RequiredSpace();
            if (free < needed) throw new IOException("HullCFD needs " + ProjectCopy.Format(needed) + " of free space on the drive of " + Host.Data + ". " + ProjectCopy.Format(free) + " is available.");
        }
        /// <summary>
        /// A null registry id matches no entry, because every entry id comes from a key name.
        /// </summary>
        private static bool Registered(EngineRecord r) { return Registrations().Any(x => Same(x.Id, r.RegistryId)); }
        /// <summary>
        /// The sign-in continuation that Prepare registers and ClearResume removes.
        /// </summary>
        private static string Continuation(string exe) { return Host.Quote(exe) + " --resume"; }
        internal static void ClearResume(string exe) {
            // Deletes the value only while it still holds exactly this executable's continuation,
            // so a value written for another path is left in place.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null && Same(run.GetValue(ResumeName) as string, Continuation(exe))) run.DeleteValue(ResumeName);
        }

        private static Uri Source(string url) {
            string folder = Environment.GetEnvironmentVariable(DownloadSetting);
            // With the setting present, only the URL's last segment is kept: a URL ending in
            // /wsl.msi becomes the folder joined with wsl.msi.
            return new Uri(string.IsNullOrEmpty(folder) ? url : Path.Combine(folder, url.Substring(url.LastIndexOf('/') + 1)));
        }
        private void Estimate(string text) { if (host.OnEstimate != null) host.OnEstimate(text); }
        private void Download(string url, string target) {
            // The data goes to a .part file first, so the target is never half-written. Plain
            // checks that path before it is created.
            string part = target + ".part"; Host.Plain(part);
            using (WebResponse response = WebRequest.Create(Source(url)).GetResponse()) using (Stream input = response.GetResponseStream()) using (var output = new FileStream(part, FileMode.Create, FileAccess.Write)) {
                // ContentLength is -1 when the response gives none, and then no estimate is shown.
                // The buffer holds 128 KiB.
                long total = response.ContentLength, done = 0; var clock = Stopwatch.StartNew(); double shown = 0; byte[] buffer = new byte[131072];
                for (int count; (count = input.Read(buffer, 0, buffer.Length)) > 0; ) {
                    // Example for the estimate below: 100 MB of 400 MB done after 30 s gives 30 ×
                    // 300 / 100 / 60 = 1.5 minutes, which is shown as About 2 min left.
                    output.Write(buffer, 0, count); done += count;
                    // The time left is the time so far scaled to the bytes still to come, shown
                    // at most once a second.
                    if (total > 0 && clock.Elapsed.TotalSeconds - shown >= 1) { shown = clock.Elapsed.TotalSeconds; double left = shown * (total - done) / done / 60; Estimate(left >= 1 ? "About " + Math.Ceiling(left) + " min left" : "Less than a minute left"); }
                }
            }
            // The empty text clears the shown estimate once the copy has ended.
            Estimate(string.Empty);
            // The finished file replaces the target only after the whole response was read. A
            // failure earlier leaves the old target and the .part file as they were.
            if (File.Exists(target)) File.Delete(target);
            File.Move(part, target);
        }
        /// <summary>
        /// The image's SHA-256 as its publisher lists it in SHA256SUMS beside the image.
        /// </summary>
        private static string Published(string url) {
            // The checksum list is fetched from the image's own folder through Source, so the
            // download setting redirects it too.
            string name = url.Substring(url.LastIndexOf('/') + 1), sums;
            using (var client = new WebClient()) sums = client.DownloadString(Source(url.Substring(0, url.Length - name.Length) + "SHA256SUMS"));
            // Matches one whole line in sha256sum format: 64 lowercase hex digits, a space, then a
            // space or an asterisk, then the exact file name, with an optional CR before the line
            // end. Prepare compares the result with Host.FileHash by plain string equality.
            Match line = Regex.Match(sums, "^([0-9a-f]{64}) [ *]" + Regex.Escape(name) + "\r?$", RegexOptions.Multiline);
            if (!line.Success) throw new IOException("The publisher's checksum of Ubuntu 24.04 could not be found.");
            return line.Groups[1].Value;
        }
        private bool Answers() {
            // A non-zero exit (IOException) or a wsl.exe that cannot be started (Win32Exception)
            // means WSL must be installed. Other failures, such as a timeout, pass to the caller.
            try { host.Run(Wsl, new[] { "--status" }, 90); return true; } catch (IOException) { return false; } catch (Win32Exception) { return false; }
        }
        /// <summary>
        /// Everything that can fail before the earlier installation is touched: WSL, the Ubuntu
        /// image, and the space when no project copy checks it later.
        /// </summary>
        internal void Prepare(bool copy) {
            host.Stage(2, "Checking Windows Subsystem for Linux");
            // Plain runs before the folder is created, so a cache path that is a link is refused
            // rather than followed.
            Host.Plain(Cache); Directory.CreateDirectory(Cache);
            if (!Answers()) {
                host.Step("Downloading Windows Subsystem for Linux");
                string msi = Path.Combine(Cache, "Microsoft-WSL.msi"); Download(WslSource, msi);
                host.Step("Enabling Windows Subsystem for Linux. Windows asks for administrator approval.");
                int code;
                // Starts this same executable with the runas verb, which asks for administrator
                // approval. The new process gets the MSI path and a fresh id, the same two values
                // Enable takes, and this method waits for its exit code.
                using (var enable = Process.Start(new ProcessStartInfo(Host.Self, "--enable-wsl " + Host.Quote(msi) + " " + Guid.NewGuid().ToString("N")) { UseShellExecute = true, Verb = "runas" })) { enable.WaitForExit(); code = enable.ExitCode; }
                // 3010 is the restart code that Enable returns. The resume command is stored under
                // RunOnce, and WindowsRestartRequired stops the flow before the image is fetched.
                if (code == 3010) {
                    using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.SetValue(ResumeName, Continuation(Host.StableExe()));
                    throw new WindowsRestartRequired();
                }
                if (code != 0) throw new IOException("Windows Subsystem for Linux could not be enabled (code " + code + ").");
            }
            host.Step("Downloading Ubuntu 24.04");
            // The published hash is fetched before the cached image is used, so a cached file is
            // reused only while it matches the current list.
            string expected = Published(ImageSource); Host.Plain(Image);
            if (!File.Exists(Image) || Host.FileHash(Image) != expected) {
                Download(ImageSource, Image);
                // A mismatch deletes the new download, so the next attempt starts from an empty
                // cache entry.
                if (Host.FileHash(Image) != expected) { File.Delete(Image); throw new IOException("The downloaded Ubuntu 24.04 image failed verification. Try again."); }
            }
            if (!copy) VerifySpace();
        }
        /// <summary>
        /// The elevated step of enabling WSL: returns 0, 3010 when Windows must restart, or the
        /// failing tool's exit code.
        /// </summary>
        internal int Enable(string msi, Guid id) {
            Host.Plain(Host.Data); Directory.CreateDirectory(Host.Data);
            // msiexec runs quietly and without restarting, and writes a verbose log named after
            // the id, such as wsl- followed by 32 hex digits and .log, in the data folder.
            int code = Tool("msiexec.exe", "/i", msi, "/qn", "/norestart", "/l*v", Path.Combine(Host.Data, "wsl-" + id.ToString("N") + ".log"));
            bool restart = code == 3010;
            // Any msiexec failure other than 3010 is returned before the Windows features are
            // touched.
            if (code != 0 && !restart) return code;
            foreach (string feature in new[] { "Microsoft-Windows-Subsystem-Linux", "VirtualMachinePlatform" }) {
                code = Tool("dism.exe", "/online", "/enable-feature", "/featurename:" + feature, "/all", "/norestart");
                // A 3010 from any step is remembered, while any other failure code returns at once
                // and leaves the later feature unattempted. So an MSI 3010 followed by two
                // successful features still returns 3010.
                if (code == 3010) restart = true; else if (code != 0) return code;
            }
            return restart ? 3010 : 0;
        }
        private int Tool(string name, params string[] args) {
            using (var process = Process.Start(Host.ProcessInfo(Path.Combine(Host.Sys, name), args))) {
                // Standard input is closed so the tool cannot wait on it. Standard error is read
                // in the background while standard output is read here, so neither pipe can fill
                // and stall the tool. Both outputs are reported together before the exit code is
                // read.
                process.StandardInput.Close(); Task<string> error = process.StandardError.ReadToEndAsync();
                host.Report(process.StandardOutput.ReadToEnd() + error.Result); process.WaitForExit(); return process.ExitCode;
            }
        }

        internal string Guest(EngineRecord r, string user, string[] args, int seconds, Stream input, bool check) {
            // --exec passes the arguments straight to the program as the given user, starting in
            // the root folder. The time limit, the input stream and the exit check go to Host.Run
            // unchanged.
            return host.Run(Wsl, new[] { "--distribution", r.Name, "--user", user, "--cd", "/", "--exec" }.Concat(args).ToArray(), seconds, input, check);
        }
        internal void CheckRegistration(EngineRecord r) {
            var all = Registrations(); var mine = all.FirstOrDefault(x => Same(x.Id, r.RegistryId));
            // Refuses in any of these cases: the record has no id, the id is gone from the
            // registry, the name differs (compared exactly), the base path is not the engine
            // folder, the version is not 2, or another distribution shares the name or a path
            // inside or around this one.
            if (r.RegistryId == null || mine == null || mine.Name != r.Name || !Same(mine.Path, Folder) || mine.Version != 2 || all.Any(x => x != mine && (Same(x.Name, r.Name) || Overlaps(x.Path, mine.Path))))
                throw new IOException("The private Linux engine's registration changed. Open Setup and choose Repair.");
        }
        internal void Identity(EngineRecord r) {
            // The id written into the guest during Install is read back as root and compared with
            // the record after trimming.
            if (Guest(r, "root", new[] { "/bin/cat", "/opt/midatia-hullcfd/engine-id" }, 120, null, true).Trim() != r.Id) throw new IOException("The private Linux engine belongs to a different installation. Open Setup and choose Repair.");
        }
        /// <summary>
        /// Stages 3 and 4: imports the engine unless it is registered, then installs the payload.
        /// The record is saved unready first, so an interrupted install reads as Incomplete.
        /// </summary>
        internal EngineRecord Install() {
            host.Stage(3, "Installing the private Ubuntu engine");
            // A first install gets a new 32-digit id and the fixed distribution name. A later run
            // keeps the record's id, name and registration.
            EngineRecord r = File.Exists(RecordPath) ? Read() : new EngineRecord { Id = Guid.NewGuid().ToString("N"), Name = "MidaTia-ResistanceCFD" };
            // Saving the installing phase before any change means that a stop anywhere below
            // leaves a record that is not ready.
            r.Phase = "installing"; Host.Save(RecordPath, r);
            if (Registered(r)) CheckRegistration(r);
            else {
                // Imports the image that Prepare downloaded and verified into the engine folder as
                // a WSL 2 distribution, allowing up to an hour.
                Host.Plain(Folder); host.Run(Wsl, new[] { "--import", r.Name, Folder, Image, "--version", "2" }, 3600);
                var added = Registrations().Where(x => Same(x.Name, r.Name)).ToList();
                // Exactly one registration must carry the name. None or several stops the install
                // before any id is recorded.
                if (added.Count != 1) throw new IOException("WSL did not confirm the private engine's registration.");
                // The registry id is saved before the check, so an install stopped later still
                // leaves it in the record for a repair to reuse.
                r.RegistryId = added[0].Id; Host.Save(RecordPath, r); CheckRegistration(r);
            }
            host.Step("Recording the engine's identity");
            // The record's id is piped in through standard input and written to the file that
            // Identity reads back.
            Guest(r, "root", new[] { "/bin/sh", "-c", "mkdir -p /opt/midatia-hullcfd && cat > /opt/midatia-hullcfd/engine-id" }, 120, new MemoryStream(Encoding.ASCII.GetBytes(r.Id)), true);
            host.Stage(4, "Installing HullCFD 1.0.17 and OpenFOAM v2412");
            // tar unpacks the payload stream from standard input into a freshly emptied folder, so
            // no files from an earlier payload remain.
            using (Stream payload = Host.Payload()) Guest(r, "root", new[] { "/bin/sh", "-c", "rm -rf /opt/midatia-hullcfd/payload && mkdir -p /opt/midatia-hullcfd/payload && tar -xzf - -C /opt/midatia-hullcfd/payload" }, 1800, payload, true);
            // The payload's setup script is given up to two hours.
            Guest(r, "root", new[] { "/bin/sh", "/opt/midatia-hullcfd/payload/setup" }, 7200, null, true);
            string sum = Guest(r, "root", new[] { "/usr/bin/sha256sum", "/opt/midatia-hullcfd/current/app/runtime.json" }, 120, null, true);
            // sha256sum prints the hash, a space and the path. Only output of that form is
            // accepted, and its first 64 characters become the application hash.
            if (!Regex.IsMatch(sum, "^[0-9a-f]{64} ")) throw new IOException("The installed HullCFD application could not be verified.");
            // The phase becomes ready only in this final save, after every guest step above has
            // succeeded.
            r.Application = sum.Substring(0, 64); r.ApplicationVersion = "1.0.17"; r.Phase = "ready"; Host.Save(RecordPath, r);
            return r;
        }
        internal void RemovePrivate(EngineRecord r) {
            // The registration is checked first, so a changed or foreign entry is never terminated
            // or unregistered.
            CheckRegistration(r);
            // The terminate step's exit code is ignored. Only the unregister that follows must
            // succeed.
            host.Run(Wsl, new[] { "--terminate", r.Name }, 90, null, false);
            host.Run(Wsl, new[] { "--unregister", r.Name }, 900);
            // Removal counts as done only when no entry keeps the id or the name and no entry's
            // path overlaps the engine folder.
            if (Registrations().Any(x => Same(x.Id, r.RegistryId) || Same(x.Name, r.Name) || Overlaps(x.Path, Folder))) throw new IOException("WSL has not confirmed removal of the private engine.");
        }
    }
}
