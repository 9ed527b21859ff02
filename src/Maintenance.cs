/*
 * Reads Windows memory and processor data and the per-user WSL configuration, and manages the
 * per-user registration, shortcuts and program copies of the launcher. Resources reports hardware
 * and existing WSL limits as Base64 JSON. Recommended sizes WSL memory and swap from installed
 * RAM, and AdjustMemory writes those sizes into the [wsl2] section unless larger limits are
 * already set. Register, RestoreStandaloneShortcuts and Remove share an uninstall registry key and
 * an installed.json record, and each checks the stored identity against the engine record before
 * changing either. Removal first runs from a verified temporary copy, because the running launcher
 * cannot delete itself.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace HullCFD {
    internal static class Maintenance {
        /// <summary>
        /// The persisted install record. Exe holds the launcher's file hash rather than a path, and
        /// ExeOf turns that hash into the location under the versions folder.
        /// </summary>
        internal sealed class Installation { public string Id { get; set; } public string Exe { get; set; } public bool SeparateShortcut { get; set; } }
        private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MidaTia-ResistanceCFD";
        private static readonly string HostRecord = Path.Combine(Host.Data, "installed.json");
        /// <summary>
        /// Sequential layout matching the native memory status structure: two 4-byte fields plus
        /// seven 8-byte fields give the 64 that Size must be preset to before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private class Memory { public uint Size = 64; public uint Load; public ulong Total; public ulong Free; public ulong PageTotal; public ulong PageFree; public ulong VirtualTotal; public ulong VirtualFree; public ulong Extended; }
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GlobalMemoryStatusEx([In, Out] Memory memory);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref uint length);
        /// <summary>
        /// Returns null when the native call fails, and every caller treats null as "no
        /// recommendation" or "no report".
        /// </summary>
        private static Memory Available() { var m = new Memory(); return GlobalMemoryStatusEx(m) ? m : null; }
        private static int PhysicalCores() {
            uint length = 0;
            // The first call passes no buffer only to learn the required length; its return value
            // is ignored.
            GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref length);
            // Rejects implausible lengths (below one 8-byte record header, or above 4 MiB) instead
            // of allocating, and 0 means "unknown core count".
            if (length < 8 || length > 4 * 1024 * 1024) return 0;
            IntPtr buffer = Marshal.AllocHGlobal((int)length);
            try {
                if (!GetLogicalProcessorInformationEx(0, buffer, ref length)) return 0;
                int cores = 0;
                // Walks variable-length records, each with its relationship at offset 0 and its
                // byte size at offset 4. Relationship 0 is processor core, so one record counts as
                // one physical core.
                for (long offset = 0; offset < length; ) {
                    if (length - offset < 8) return 0;
                    int cursor = (int)offset; var size = Marshal.ReadInt32(buffer, cursor + 4);
                    // Any malformed size or unexpected relationship abandons the count, so a
                    // corrupt buffer can't loop forever or read past its end.
                    if (size < 8 || size > length - offset || Marshal.ReadInt32(buffer, cursor) != 0) return 0;
                    offset += size; cores++;
                }
                // Clamped to the logical processor count so the reported cores never exceed it.
                return Math.Min(cores, Environment.ProcessorCount);
            } finally { Marshal.FreeHGlobal(buffer); }
        }
        private static string WslConfigPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wslconfig"); }
        /// <summary>
        /// Parses a size with an optional binary unit and trailing comment; for example "8GB" gives
        /// 8 × 2^30 = 8589934592, and a bare "512" means 512 bytes. Returns null for any other text
        /// or for overflow.
        /// </summary>
        internal static long? LimitBytes(string value) {
            var match = Regex.Match(value, "^\\s*(\\d+)\\s*(B|KB|MB|GB|TB)?\\s*(?:[#;].*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            long amount;
            if (!match.Success || !long.TryParse(match.Groups[1].Value, out amount)) return null;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            var unit = match.Groups[2].Value.ToUpperInvariant();
            // The regex already limits the unit to one of these names, so IndexOf can't return -1
            // here.
            int index = unit.Length == 0 ? 0 : Array.IndexOf(units, unit);
            try { return checked(amount * (1L << (10 * index))); }
            catch (OverflowException) { return null; }
        }
        /// <summary>
        /// Collects the memory and swap values from the single [wsl2] section. Ambiguity throws
        /// IOException rather than guessing: a second [wsl2] section, a repeated key
        /// (case-insensitive, so Memory and memory collide), or a value LimitBytes rejects.
        /// </summary>
        private static Dictionary<string, long> ConfiguredLimits(string text) {
            var limits = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            bool inWsl = false;
            bool foundSection = false;
            foreach (string raw in Regex.Split(text, "\r?\n")) {
                // Comments are stripped before the header and key checks, so a commented-out
                // setting is ignored.
                string line = Regex.Replace(raw, "[;#].*$", string.Empty).Trim();
                if (line.StartsWith("[")) {
                    // Every section header resets the flag, so keys under other sections are
                    // skipped.
                    inWsl = string.Equals(line, "[wsl2]", StringComparison.OrdinalIgnoreCase);
                    if (inWsl && foundSection) throw new IOException("Multiple [wsl2] sections require review.");
                    foundSection = foundSection || inWsl;
                }
                var match = Regex.Match(line, "^(memory|swap)\\s*=\\s*(.*)$", RegexOptions.IgnoreCase);
                if (!inWsl || !match.Success) continue;
                string key = match.Groups[1].Value;
                long? bytes = LimitBytes(match.Groups[2].Value);
                if (!bytes.HasValue || limits.ContainsKey(key)) throw new IOException("The existing WSL " + key + " setting could not be read unambiguously.");
                limits.Add(key, bytes.Value);
            }
            return limits;
        }
        internal static string Resources() {
            var status = Available(); if (status == null) return null;
            var values = new Dictionary<string, object> { { "schema", "shipcfd.windows-resources/1" }, { "captured_utc", DateTime.UtcNow.ToString("o") },
                { "installed_memory_bytes", status.Total }, { "free_memory_bytes", status.Free }, { "source", "Windows memory API" }, { "logical_processors", Environment.ProcessorCount } };
            int cores = PhysicalCores(); if (cores > 0) values["physical_cores"] = cores;
            // Maintenance starts independently of the installer and has no
            // remembered decisions. Request access only to this well-known
            // per-user file, never to the Documents or Downloads directories.
            try { string config = WslConfigPath(); Host.Plain(config); if (File.Exists(config)) { var limits = ConfiguredLimits(File.ReadAllText(config));
                foreach (var limit in limits) values["configured_wsl_" + limit.Key.ToLowerInvariant() + "_bytes"] = limit.Value;
                // The file's last write time is recorded as Unix seconds alongside the limits.
                values["wsl_config_written_unix"] = new DateTimeOffset(File.GetLastWriteTimeUtc(config)).ToUnixTimeSeconds(); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // JSON is Base64-encoded so the result is plain ASCII.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(values)));
        }
        internal static int[] Recommended() {
            var status = Available(); if (status == null) return null;
            // Works in GiB and declines below 6. For 16 GiB: reserve = max(4, ceil(4)) = 4, memory
            // = 16 − 4 = 12, swap = min(16, max(4, 4)) = 4. For 32 GiB this gives memory 24 and
            // swap 8.
            double total = status.Total / (1024.0 * 1024.0 * 1024.0); if (total < 6) return null;
            int reserve = (int)Math.Max(4, Math.Ceiling(total / 4)); return new[] { Math.Max(2, (int)Math.Floor(total - reserve)), Math.Min(16, (int)Math.Max(4, Math.Ceiling(total / 4))) };
        }
        /// <summary>
        /// Returns true only when the file was rewritten. Throws on an ambiguous file or too little
        /// disk space for the swap; in either case nothing is written.
        /// </summary>
        internal static bool AdjustMemory() {
            int[] desired = Recommended(); if (desired == null) return false;
            string config = WslConfigPath(); Host.Plain(config);
            string original = File.Exists(config) ? File.ReadAllText(config) : string.Empty;
            // A strongly enforced .wslconfig remains authoritative.
            var enforced = ConfiguredLimits(original);
            var lines = new List<string>(Regex.Split(original, "\r?\n"));
            int sectionStart = -1, sectionEnd = lines.Count;
            for (int i = 0; i < lines.Count; i++) {
                string trimmed = Regex.Replace(lines[i], "[;#].*$", string.Empty).Trim();
                if (!trimmed.StartsWith("[")) continue;
                // The first header after [wsl2] ends the section. This check comes before the
                // [wsl2] test so a second [wsl2] header still reaches the duplicate check.
                if (sectionStart >= 0 && sectionEnd == lines.Count) sectionEnd = i;
                if (string.Equals(trimmed, "[wsl2]", StringComparison.OrdinalIgnoreCase)) {
                    if (sectionStart >= 0) throw new IOException("Multiple [wsl2] sections require manual review.");
                    sectionStart = i;
                }
            }
            // With no section, an empty [wsl2] header is appended and new keys go after it.
            if (sectionStart < 0) { sectionStart = lines.Count; lines.Add("[wsl2]"); sectionEnd = lines.Count; }
            string[] names = { "memory", "swap" };
            for (int dimension = 0; dimension < names.Length; dimension++) {
                int target = -1;
                for (int i = sectionStart + 1; i < sectionEnd; i++)
                    if (Regex.IsMatch(lines[i], "^\\s*" + names[dimension] + "\\s*=", RegexOptions.IgnoreCase)) {
                        if (target >= 0) throw new IOException("Duplicate WSL memory settings require manual review.");
                        target = i;
                    }
                // A limit already at least the recommendation is kept. For example, with desired
                // memory 12, an existing memory=16GB stays, while memory=8GB becomes memory=12GB.
                long enforcedValue; bool mandatory = enforced.TryGetValue(names[dimension], out enforcedValue) && enforcedValue >= (long)desired[dimension] << 30;
                if (mandatory) continue;
                string replacement = names[dimension] + "=" + desired[dimension] + "GB";
                // An existing line keeps its trailing comment; otherwise the key is inserted at
                // the section end, and sectionEnd advances so swap lands after memory.
                if (target >= 0) { var comment = Regex.Match(lines[target], "\\s*[#;].*$"); lines[target] = replacement + (comment.Success ? comment.Value : string.Empty); }
                else { lines.Insert(sectionEnd, replacement); sectionEnd++; }
            }
            // Keeps the file's existing line-ending style; an empty original joins with "\n".
            string updated = string.Join(original.Contains("\r\n") ? "\r\n" : "\n", lines);
            if (updated == original) return false;
            // Missing swap counts as 0, so all recommended swap is treated as new.
            long configuredSwap; enforced.TryGetValue("swap", out configuredSwap);
            long additionalSwap = Math.Max(0, ((long)desired[1] << 30) - configuredSwap);
            // WSL replaces an existing swap device nondestructively but needs
            // enough free space for the new disk-backed device and growth.
            string swapPath = Path.GetTempPath();
            // The last swapFile entry in the section decides which drive is checked; doubled
            // backslashes from the file's escaping are collapsed.
            for (int i = sectionStart + 1; i < sectionEnd; i++) { var swap = Regex.Match(lines[i], "^\\s*swapFile\\s*=\\s*([^#;]+)", RegexOptions.IgnoreCase); if (swap.Success) swapPath = swap.Groups[1].Value.Trim().Replace("\\\\", "\\"); }
            // Requires the extra swap plus 1 GiB of headroom to be free on that drive.
            if (additionalSwap > 0 && new DriveInfo(Path.GetPathRoot(Path.GetFullPath(swapPath))).AvailableFreeSpace < additionalSwap + 1024L * 1024 * 1024) throw new IOException("There is insufficient disk space for the recommended WSL swap allocation.");
            if (File.Exists(config)) {
                // A timestamp plus a GUID makes the backup name unique, so File.Copy never
                // overwrites an earlier backup.
                string backup = config + ".midatia-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".bak";
                File.Copy(config, backup);
                // The file is re-read after the backup; if another writer changed it since the
                // first read, this aborts and leaves the backup in place.
                if (File.ReadAllText(config) != original) throw new IOException("WSL settings changed during setup. The original was preserved.");
            }
            Host.Atomic(config, updated); return true;
        }
        /// <summary>
        /// Yields one link path per existing Desktop or Start Menu Programs folder; separate picks
        /// the "(compiled)" link name.
        /// </summary>
        internal static IEnumerable<string> Shortcuts(bool separate) { foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) { var dir = Environment.GetFolderPath(folder); if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) yield return Path.Combine(dir, separate ? "HullCFD (compiled).lnk" : "HullCFD.lnk"); } }
        /// <summary>
        /// Late-bound member access on a COM object through reflection.
        /// </summary>
        internal static object Com(object target, string name, BindingFlags flag, params object[] args) { return target.GetType().InvokeMember(name, flag, null, target, args); }
        /// <summary>
        /// Creates, updates or removes one .lnk through the shell COM object. An existing link is
        /// only touched if it targets exe or previous and has exactly "--open" as arguments;
        /// otherwise it throws and the link is kept.
        /// </summary>
        private static void Shortcut(string file, string exe, string previous, bool remove) {
            // Removing a link that doesn't exist is a no-op and never starts COM.
            Host.Plain(file); if (remove && !File.Exists(file)) return;
            var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)); object link = null;
            try {
                link = Com(shell, "CreateShortcut", BindingFlags.InvokeMethod, file);
                string target = (string)Com(link, "TargetPath", BindingFlags.GetProperty);
                string args = (string)Com(link, "Arguments", BindingFlags.GetProperty);
                if (File.Exists(file) && ((!string.Equals(target, exe, StringComparison.OrdinalIgnoreCase) && !string.Equals(target, previous, StringComparison.OrdinalIgnoreCase)) || args != "--open")) throw new IOException("An existing shortcut points to a different application and was preserved.");
                if (remove) { if (File.Exists(file)) File.Delete(file); return; }
                Com(link, "TargetPath", BindingFlags.SetProperty, exe); Com(link, "Arguments", BindingFlags.SetProperty, "--open"); Com(link, "Description", BindingFlags.SetProperty, "MidaTia Hull Resistance CFD");
                Com(link, "WorkingDirectory", BindingFlags.SetProperty, Host.Data); Com(link, "Save", BindingFlags.InvokeMethod);
            } finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
        }
        /// <summary>
        /// Null means no record yet. A record with another Id, or an Exe that isn't a 64-character
        /// lowercase hex digest, throws instead of being used.
        /// </summary>
        private static Installation Previous(EngineRecord r) { if (!File.Exists(HostRecord)) return null; var previous = Host.Read<Installation>(HostRecord); if (previous.Id != r.Id || !Regex.IsMatch(previous.Exe ?? string.Empty, "^[a-f0-9]{64}$")) throw new IOException("The Windows installation record has a different identity."); return previous; }
        private static string ExeOf(string digest) { return Path.Combine(Host.Data, "versions", digest, "HullCFD.exe"); }
        internal static string InstalledVersion(EngineRecord r) {
            // A registered DisplayVersion wins, but only after the stored identity matches; a
            // foreign registration throws.
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) if (key != null) { if (!Engine.Same(key.GetValue("MidaTiaIdentity") as string, r.Id)) throw new IOException("The Windows registration belongs to a different installation."); string value = key.GetValue("DisplayVersion") as string; if (!string.IsNullOrEmpty(value)) return value; }
            // Falls back to the engine record, and then maps one known application digest to a
            // fixed version; any other case yields null.
            return r.ApplicationVersion ?? (r.Application == "652c4f31d0f0cba931dd07312e2a87373283a3413fbbbbb20ed49bcba7b65916" ? "1.0.17" : null);
        }
        internal static void Register(EngineRecord r, Host host, bool alongside) {
            // A reinstall can run from any temporary copy. The same stable file
            // keeps shortcuts and future removal independent of that source.
            var prior = Previous(r); string exe = Host.StableExe(), oldExe = prior == null ? null : ExeOf(prior.Exe);
            // Checked before CreateSubKey so a foreign registration is never overwritten.
            using (var probe = Registry.CurrentUser.OpenSubKey(UninstallKey)) if (probe != null && (string)probe.GetValue("MidaTiaIdentity") != r.Id) throw new IOException("An existing application registration belongs to a different installation.");
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                key.SetValue("MidaTiaIdentity", r.Id); key.SetValue("DisplayName", "MidaTia Hull Resistance CFD"); key.SetValue("DisplayVersion", "1.0.17"); key.SetValue("Publisher", "MidaTia");
                // The uninstall and modify entries both run the stable launcher; --remove selects
                // removal.
                key.SetValue("InstallLocation", Host.Data); key.SetValue("DisplayIcon", exe); key.SetValue("UninstallString", Host.Quote(exe) + " --remove"); key.SetValue("ModifyPath", Host.Quote(exe));
            }
            UpdateShortcuts(host, exe, oldExe, alongside);
            // The record is saved last, after the registry and shortcuts, and stores the
            // launcher's hash for Previous and ExeOf to use later.
            Host.Save(HostRecord, new Installation { Id = r.Id, Exe = Host.FileHash(exe), SeparateShortcut = alongside });
        }

        /// <summary>
        /// Updates the main link in each shortcut folder. On a later install, it also removes the
        /// other link names that point at the old or new launcher.
        /// </summary>
        private static void UpdateShortcuts(Host host, string exe, string oldExe, bool alongside) {
            foreach (string file in Shortcuts(alongside)) {
                string folder = Path.GetDirectoryName(file);
                // A shortcut failure must never leave a registered installation
                // without its private runtime. Report it and continue.
                try { Shortcut(file, exe, oldExe, false); } catch (Exception ex) { host.Report("Shortcut: " + ex.Message); if (!alongside) { try { Shortcut(Path.Combine(folder, "HullCFD (compiled).lnk"), exe, oldExe, false); } catch (Exception e) { host.Report("Shortcut: " + e.Message); } } continue; }
                // A first install has nothing older to clean up.
                if (oldExe == null) continue;
                // A standalone install drops the "(compiled)" link; Shortcut refuses to delete it
                // if it belongs to another application.
                if (!alongside) try { Shortcut(Path.Combine(folder, "HullCFD (compiled).lnk"), exe, oldExe, true); } catch (Exception ex) { host.Report("Shortcut: " + ex.Message); }
                try { Shortcut(Path.Combine(folder, "Hull Resistance CFD.lnk"), exe, oldExe, true); } catch (Exception ex) { host.Report("Shortcut: " + ex.Message); }
            }
        }
        // Updating an alongside installation supersedes its temporary labels
        // with the released launcher without changing the private Linux engine.
        internal static void RestoreStandaloneShortcuts(EngineRecord r, Host host) {
            // Does nothing without an install record or a registration.
            var prior = Previous(r); if (prior == null) return;
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) { if (key == null) return; if (!Engine.Same(key.GetValue("MidaTiaIdentity") as string, r.Id)) throw new IOException("The Windows registration belongs to a different installation."); }
            string current = ExeOf(prior.Exe); Host.Plain(current);
            // The recorded hash must still match the launcher on disk before any shortcut is
            // rewritten to it.
            if (!File.Exists(current) || Host.FileHash(current) != prior.Exe) throw new IOException("The installed HullCFD launcher could not be verified. Open Setup to repair the installation.");
            // Passing the same path as exe and previous means only links already pointing at this
            // launcher are rewritten or removed.
            UpdateShortcuts(host, current, current, false);
            prior.SeparateShortcut = false; Host.Save(HostRecord, prior);
        }
        internal static bool InInstalledDirectory() {
            // The trailing separator stops a sibling folder such as "versions2" from matching the
            // prefix.
            string root = Path.Combine(Host.Data, "versions") + Path.DirectorySeparatorChar;
            return Host.Self.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        // Removing the running executable or its containing directory cannot
        // succeed. Copy only the verified file to a fresh temporary directory,
        // allow the installed process to exit, then run the copy's removal.
        internal static void OpenRemovalCopy() {
            // A fresh GUID-named folder means the copy never collides with or reuses older files.
            string temporary = Path.Combine(Path.GetTempPath(), "MidaTia-HullCFD-" + Guid.NewGuid().ToString("N"));
            Host.Plain(temporary); Directory.CreateDirectory(temporary);
            string helper = Path.Combine(temporary, "HullCFD.exe");
            File.Copy(Host.Self, helper);
            if (Host.FileHash(helper) != Host.FileHash(Host.Self)) throw new IOException("The removal program could not be verified.");
            // The helper is started without waiting, so this process can exit before it begins
            // deleting.
            Process.Start(new ProcessStartInfo(helper, "--remove") { UseShellExecute = false }).Dispose();
        }
        /// <summary>
        /// Deletes launchers only in digest-named folders, and only when the file's hash equals the
        /// folder name and it isn't the running file. A folder is removed only once empty, so
        /// anything else in it is kept.
        /// </summary>
        private static void RemoveProgramCopies() {
            string root = Path.Combine(Host.Data, "versions"); Host.Plain(root); if (!Directory.Exists(root)) return;
            foreach (var folder in Directory.GetDirectories(root)) {
                string name = Path.GetFileName(folder);
                string file = Path.Combine(folder, "HullCFD.exe");
                if (!Regex.IsMatch(name, "^[a-f0-9]{64}$")) continue;
                Host.Plain(file);
                if (File.Exists(file) && Host.FileHash(file) == name && !string.Equals(file, Host.Self, StringComparison.OrdinalIgnoreCase)) File.Delete(file);
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            }
        }
        internal static void Remove(Host host, bool full, string backup) {
            var engine = new Engine(host); var r = Engine.Read(); var prior = Previous(r);
            // Refuses while a ready engine has an active session.
            if (r.Phase == "ready" && Session.Active(r) != null) throw new IOException("Choose Close application in HullCFD before removal to finish any active solve.");
            if (full) {
                // The backup name must be new, and the exported file must exist and be at least 1
                // KiB afterwards, or removal stops before the engine is touched.
                if (!string.IsNullOrEmpty(backup)) { engine.Identity(r); if (File.Exists(backup)) throw new IOException("Choose a new name for the backup."); host.Step("Backing up the verified Linux engine and its projects"); host.Run(Engine.Wsl, new[] { "--export", r.Name, backup }, 3600); if (!File.Exists(backup) || new FileInfo(backup).Length < 1024) throw new IOException("The backup could not be verified."); }
                host.Step("Removing the selected private Linux engine"); engine.RemovePrivate(r);
            }
            if (prior != null) {
                // Each folder's three link names are tried; with no previous target, only links to
                // the recorded launcher are deleted, and failures are reported without stopping
                // removal.
                foreach (string file in Shortcuts(false).SelectMany(p => new[] { p, Path.Combine(Path.GetDirectoryName(p), "HullCFD (compiled).lnk"), Path.Combine(Path.GetDirectoryName(p), "Hull Resistance CFD.lnk") })) { try { Shortcut(file, ExeOf(prior.Exe), null, true); } catch (Exception ex) { host.Report(ex.Message); } }
                // The key is deleted only if it still carries our identity and has no subkeys;
                // otherwise it is kept and removal stops.
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) { if (key != null && ((string)key.GetValue("MidaTiaIdentity") != r.Id || key.GetSubKeyNames().Length != 0)) throw new IOException("The Windows registration changed and was preserved."); }
                Registry.CurrentUser.DeleteSubKey(UninstallKey, false); File.Delete(HostRecord);
            }
            // Full removal also deletes the program copies, the engine and session records, and
            // the cached download files.
            if (full) { RemoveProgramCopies(); foreach (string path in new[] { Engine.RecordPath, Session.PathName, Path.Combine(Engine.Cache, "ubuntu-24.04.tar.gz"), Path.Combine(Engine.Cache, "Microsoft-WSL.msi") }) { Host.Plain(path); if (File.Exists(path)) File.Delete(path); } }
            host.Report(full ? "The private engine and its Windows registration were removed." : "The Windows registration and shortcuts were removed. Your Linux engine and projects were kept.");
        }
    }
}
