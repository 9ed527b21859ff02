/*
 * Finds, backs up and removes an earlier per-user HullCFD installation: its data folder under
 * local application data (except the Compiled subfolder), the WSL distributions registered inside
 * it, its shortcuts, its RunOnce sign-in values and its Uninstall registry key. Inspect builds a
 * snapshot of every item it can show belongs to that install. Check re-runs Inspect and compares
 * canonical Identity strings, so later steps refuse to act on a changed system. Replace stops the
 * engines and can stream each workspace into a ZIP that is verified before being moved into place.
 * RemoveVerified then re-checks ownership of each item before deleting it and re-inspects to
 * confirm nothing remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace HullCFD
{
    internal sealed class EarlierInstall
    {
        internal const string AppKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MidaTia-HullCFD";
        /// <summary>
        /// Ownership tests resolve against this folder: anything inside it but not inside Compiled
        /// counts as part of the earlier install.
        /// </summary>
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MidaTia\HullCFD");
        private static readonly string Compiled = Path.Combine(Root, "Compiled");
        private static readonly string[] RunNames = new[] { "MidaTiaHullCFDSetup", "!MidaTiaHullCFDSetup" };
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        /// <summary>
        /// appIdentity holds the raw registration JSON from RegistryOwner, and configuredEngine
        /// holds the Id of the engine named in windows-installation.json. missingSource is an error
        /// that Inventory throws later, so the install can still be listed and removed when no
        /// backup is possible.
        /// </summary>
        private string appIdentity, configuredEngine, missingSource;
        /// <summary>
        /// Accepts the bare name, or the name followed by a hyphen and exactly 32 lowercase hex
        /// digits.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OldName = new System.Text.RegularExpressions.Regex(@"^MidaTia-HullCFD(?:-[0-9a-f]{32})?$");
        internal readonly List<Engine.Registration> Engines = new List<Engine.Registration>();
        private readonly List<string> links = new List<string>(), runs = new List<string>();
        /// <summary>
        /// Maps engine Id to its guest workspace path. Inspect gives every engine in Engines an
        /// entry, and the code below indexes it without a lookup check.
        /// </summary>
        private readonly Dictionary<string, string> workspace = new Dictionary<string, string>();
        private bool folder;

        /// <summary>
        /// RemoveVerified relies on a fresh Inspect returning false here to confirm removal.
        /// </summary>
        internal bool Found { get { return folder || Engines.Count > 0 || links.Count > 0 || runs.Count > 0 || appIdentity != null; } }

        /// <summary>
        /// Lists in display form what RemoveVerified will act on, with two lines per engine.
        /// </summary>
        internal IEnumerable<string> RemovalLocations()
        {
            if (folder) yield return "Earlier Windows files in " + Root + " (the Compiled subfolder is kept)";
            foreach (var engine in Engines)
            {
                yield return "WSL distribution: " + engine.Name + " (" + engine.Path + ")";
                yield return "Project workspace in " + engine.Name + ": " + workspace[engine.Id];
            }
            foreach (string link in links) yield return "Shortcut: " + link;
            foreach (string value in runs) yield return "Sign-in entry: HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce\\" + value;
            if (appIdentity != null) yield return "Windows registration: HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MidaTia-HullCFD";
        }

        /// <summary>
        /// A separator is appended before the prefix test, so a sibling such as HullCFD2 is not
        /// inside HullCFD. The comparison ignores case.
        /// </summary>
        private static bool Inside(string path, string parent) { return Engine.Same(path, parent) || path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns an empty array for a missing directory, so callers can enumerate without an
        /// existence check.
        /// </summary>
        private static string[] Children(string path) { return Directory.Exists(path) ? Directory.GetFileSystemEntries(path) : new string[0]; }
        private static bool Reparse(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }

        /// <summary>
        /// Yields the shortcut paths the earlier install could have created: two names each on the
        /// desktop, in Programs and in Programs\MidaTia, plus the two continue-setup links. Folders
        /// that resolve to empty are skipped, so at most eight paths result.
        /// </summary>
        private static IEnumerable<string> Shortcuts()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            foreach (string dir in new[] { desktop, programs, string.IsNullOrEmpty(programs) ? string.Empty : Path.Combine(programs, "MidaTia") })
                if (!string.IsNullOrEmpty(dir))
                    foreach (string name in new[] { "HullCFD.lnk", "MidaTia Hull CFD.lnk" })
                        yield return Path.Combine(dir, name);
            if (!string.IsNullOrEmpty(startup)) yield return Path.Combine(startup, "MidaTia Hull CFD - Continue setup.lnk");
            if (!string.IsNullOrEmpty(programs)) yield return Path.Combine(programs, "MidaTia", "Continue Hull CFD setup.lnk");
        }

        private static bool OwnCommand(string command)
        {
            // Splits the command into double-quoted or whitespace-separated tokens. It reports
            // ownership if any rooted token resolves inside Root but outside Compiled. For
            // example, powershell.exe -File followed by a script path under Root matches through
            // that path. Relative tokens, and paths GetFullPath rejects, never match. A null
            // command yields no tokens and so returns false.
            return System.Text.RegularExpressions.Regex.Matches(command ?? string.Empty, @"(?:^|\s)(?:""([^""]+)""|([^\s""]+))(?=\s|$)").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Any(value => {
                if (!Path.IsPathRooted(value)) return false;
                try { string full = Path.GetFullPath(value); return Inside(full, Root) && !Inside(full, Compiled); } catch (ArgumentException) { return false; } catch (NotSupportedException) { return false; }
            });
        }

        /// <summary>
        /// A shortcut is owned only if it is a real file, not a reparse point, and either its
        /// target lies under Root, or its target is the system Windows PowerShell and its arguments
        /// name a path under Root.
        /// </summary>
        private static bool OwnLink(string file)
        {
            if (!File.Exists(file) || Reparse(file)) return false;
            Host.Plain(file); object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            object link = null;
            try
            {
                // WScript.Shell is reached through late-bound COM calls. CreateShortcut on an
                // existing file loads its stored properties without writing the file.
                link = Maintenance.Com(shell, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, new object[] { file });
                string target = (string)Maintenance.Com(link, "TargetPath", System.Reflection.BindingFlags.GetProperty);
                string args = (string)Maintenance.Com(link, "Arguments", System.Reflection.BindingFlags.GetProperty);
                if (OwnCommand(Host.Quote(target))) return true;
                // A shortcut to any other program is not claimed even when its arguments mention
                // Root.
                string powerShell = Path.Combine(Host.Sys, @"WindowsPowerShell\v1.0\powershell.exe");
                return Engine.Same(target, powerShell) && OwnCommand(args);
            }
            finally
            {
                // Both COM objects are released in finally, so a failing property read does not
                // leave the shell instance alive.
                if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a non-string value, and every
        /// caller treats null as a failed match.
        /// </summary>
        private static string Value(IDictionary<string, object> data, string key)
        {
            object value; return data != null && data.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>
        /// Accepts the Uninstall key only if its JSON names the expected schema, an install_root
        /// equal to Root and a 32-digit lowercase hex id, and the key has no subkeys. Any mismatch
        /// returns null, meaning not owned. A receipt under Root that disagrees throws instead. The
        /// raw JSON is returned so that RemoveVerified can require the identical string before
        /// deleting the key.
        /// </summary>
        private static string RegistryOwner()
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AppKey)) {
                if (key == null) return null;
                string json = key.GetValue("MidaTiaRegistration") as string;
                if (string.IsNullOrEmpty(json)) return null;
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (Value(data, "schema") != "shipcfd.windows-registration/1" || !Engine.Same(Value(data, "install_root"), Root) ||
                    !System.Text.RegularExpressions.Regex.IsMatch(Value(data, "id") ?? string.Empty, "^[0-9a-f]{32}$") || key.GetSubKeyNames().Length != 0) return null;
                string rec = Path.Combine(Root, "windows-registration.json");
                if (File.Exists(rec)) {
                    var durable = Host.Read<Dictionary<string, object>>(rec);
                    if (Value(durable, "id") != Value(data, "id") || !Engine.Same(Value(durable, "install_root"), Root)) throw new IOException("The earlier Windows registration and its receipt disagree.");
                }
                return json;
            }
        }

        /// <summary>
        /// Builds the snapshot, throwing where ownership is ambiguous instead of skipping the item.
        /// </summary>
        internal static EarlierInstall Inspect()
        {
            var install = new EarlierInstall(); Host.Plain(Root);
            if (File.Exists(Root)) throw new IOException("The earlier installation path is occupied by a file.");
            // A Root holding only the Compiled subfolder does not count, because that subfolder is
            // kept on removal. A Root without Compiled counts even if it is empty.
            install.folder = Directory.Exists(Root) && (!Directory.Exists(Compiled) || Children(Root).Any(p => !Engine.Same(p, Compiled)));
            var all = Engine.Registrations();
            foreach (var r in all.Where(r => Inside(r.Path, Root) && !Inside(r.Path, Compiled))) {
                string expected = Path.Combine(Root, "runtimes", r.Name);
                // Each distribution inside Root must have an accepted name, sit exactly at
                // Root\runtimes\<name>, report version 2, and be the only registration sharing its
                // name or overlapping its path. The count includes r itself, hence the test
                // against 1.
                if (!OldName.IsMatch(r.Name) || !Engine.Same(r.Path, expected) || r.Version != 2 || all.Count(other => Engine.Same(other.Name, r.Name) || Engine.Overlaps(other.Path, r.Path)) != 1)
                    throw new IOException("A Linux registration overlaps the earlier installation and its ownership could not be verified: " + r.Name);
                // Every engine starts with the default workspace path. The installation record
                // below may replace it for one engine.
                Host.Plain(expected); install.Engines.Add(r); install.workspace.Add(r.Id, "/home/midatia/.local/share/MidaTia-HullCFD/workspace");
            }
            string record = Path.Combine(Root, "windows-installation.json");
            if (File.Exists(record)) {
                var data = Host.Read<Dictionary<string, object>>(record); string name = Value(data, "distribution"), ws = Value(data, "workspace");
                var expected = install.Engines.FirstOrDefault(r => r.Name == name);
                // An unmatched distribution or an empty workspace is stored rather than thrown,
                // and Inventory raises it only when a copy is attempted.
                if (expected == null || string.IsNullOrEmpty(ws)) install.missingSource = "The earlier installation record has no accessible project workspace. Setup cannot verify a backup.";
                else {
                    install.configuredEngine = expected.Id;
                    // Each segment after the leading "/" must be non-empty, not "." or "..", and
                    // free of control characters, so "/home/midatia/a//b" and a trailing "/" are
                    // both rejected.
                    if (!ws.StartsWith("/home/midatia/", StringComparison.Ordinal) || ws.Split('/').Skip(1).Any(p => p.Length == 0 || p == "." || p == ".." || p.Any(char.IsControl))) throw new IOException("The earlier project's workspace path could not be verified.");
                    install.workspace[expected.Id] = ws;
                }
                // A record naming a distribution that exists outside Root makes Inspect throw.
                if (expected == null && all.Any(r => Engine.Same(r.Name, name))) throw new IOException("The earlier installation record points to another Linux environment. Its files have been preserved.");
            }
            foreach (string link in Shortcuts()) if (OwnLink(link)) install.links.Add(link);
            // Only RunOnce values whose command references a path under Root are collected.
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) if (run != null) foreach (string name in RunNames) if (OwnCommand(run.GetValue(name) as string)) install.runs.Add(name);
            install.appIdentity = RegistryOwner(); return install;
        }

        private string Identity()
        {
            // Every finding, the three state strings and the folder flag are flattened and sorted
            // ordinally. Two snapshots therefore compare equal regardless of discovery order.
            var values = Engines.Select(r => r.Id + "|" + r.Name + "|" + r.Path + "|" + workspace[r.Id]).Concat(links).Concat(runs).Concat(new[] { appIdentity ?? string.Empty, configuredEngine ?? string.Empty, missingSource ?? string.Empty, folder.ToString() });
            return string.Join("\n", values.OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// Estimate, Replace and RemoveVerified call this first, so each aborts if anything was
        /// added, removed or altered since this snapshot.
        /// </summary>
        private void Check() { if (Inspect().Identity() != Identity()) throw new IOException("The earlier installation changed. Reopen setup and review it again."); }
        /// <summary>
        /// Re-reads WSL registrations and requires exactly one match by id, name or overlapping
        /// path, identical in id, name and path and at version 2.
        /// </summary>
        private static void CheckEngine(Engine.Registration item)
        {
            Host.Plain(item.Path); var all = Engine.Registrations();
            var matches = all.Where(r => Engine.Same(r.Id, item.Id) || Engine.Same(r.Name, item.Name) || Engine.Overlaps(r.Path, item.Path)).ToList();
            if (matches.Count != 1 || matches[0].Id != item.Id || matches[0].Name != item.Name || matches[0].Version != 2 || !Engine.Same(matches[0].Path, item.Path)) throw new IOException("The earlier Linux registration changed. Its disk was preserved.");
        }
        /// <summary>
        /// Re-verifies the engine, then runs the command as root in cwd under /usr/bin/env
        /// LC_ALL=C, so tools print in the C locale.
        /// </summary>
        private System.Diagnostics.ProcessStartInfo Guest(Engine.Registration r, string cwd, params string[] args) { CheckEngine(r); return Host.ProcessInfo(Engine.Wsl, new[] { "--distribution", r.Name, "--user", "root", "--cd", cwd, "--exec", "/usr/bin/env", "LC_ALL=C" }.Concat(args).ToArray()); }
        /// <summary>
        /// Terminates the distribution only if it is running, with a 90-second limit.
        /// </summary>
        private static void Stop(Host host, Engine.Registration r) { CheckEngine(r); if (Engine.IsRunning(host, r.Name)) host.Run(Engine.Wsl, new[] { "--terminate", r.Name }, 90, null, false); }

        private bool HasWorkspace(Host host, Engine.Registration r)
        {
            string path = workspace[r.Id];
            // The script receives "workspace" as $0 and the path as $1. A directory prints its
            // fully resolved path, an existing non-directory or a dangling link exits 1, and
            // nothing at all prints absent.
            var info = Guest(r, "/", "/bin/sh", "-c", "if test -d \"$1\"; then readlink -e -- \"$1\"; elif test -e \"$1\" || test -L \"$1\"; then exit 1; else echo absent; fi", "workspace", path);
            string actual;
            using (var buffer = new MemoryStream())
            {
                ProjectCopy.StreamCommand(host, info, s => s.CopyTo(buffer), 90);
                actual = System.Text.Encoding.UTF8.GetString(buffer.ToArray()).TrimEnd('\r', '\n');
            }
            // Output equal to the record means no symlink lies on the path; for example,
            // /home/midatia/w resolving to /srv/w falls through to the last throw.
            if (actual == path) return true;
            // A missing default workspace on an engine the record does not name is skipped. A
            // missing workspace on the recorded engine throws.
            if (actual == "absent" && r.Id != configuredEngine) return false;
            if (actual == "absent") throw new IOException("The recorded earlier workspace is missing. Setup cannot verify a project copy.");
            throw new IOException("The earlier workspace is linked to a different location.");
        }

        /// <summary>
        /// With one engine, entries sit under workspace/. With several, each is prefixed by its
        /// distribution name, so paths from different engines cannot collide.
        /// </summary>
        private string Prefix(Engine.Registration r) { return Engines.Count == 1 ? "workspace" : r.Name + "/workspace"; }
        /// <summary>
        /// Recursively yields .vhd and .vhdx files, without descending into Compiled or following
        /// reparse points.
        /// </summary>
        private static IEnumerable<string> CheckDisks(string folder)
        {
            foreach (string path in Children(folder))
            {
                if (Engine.Same(path, Compiled) || Reparse(path)) continue;
                if (Directory.Exists(path)) foreach (string disk in CheckDisks(path)) yield return disk;
                else if (path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase)) yield return path;
            }
        }

        private ProjectCopy Inventory(Host host, bool digests)
        {
            if (missingSource != null) throw new IOException(missingSource);
            var copy = new ProjectCopy();
            // Every virtual disk under Root must sit directly in a registered engine's folder.
            // Otherwise the copy is refused, because that disk's contents cannot be listed.
            if (CheckDisks(Root).Any(p => !Engines.Any(r => Engine.Same(Path.GetDirectoryName(p), r.Path)))) throw new IOException("An earlier Linux disk is unregistered. Setup cannot verify a project copy from it. The disk will be kept.");
            foreach (var r in Engines) if (HasWorkspace(host, r)) {
                // find emits type, path, size, link target and mode as NUL-terminated fields, so
                // paths containing newlines survive. The sha256sum --zero pass runs only when
                // digests are requested, with a longer time limit.
                ProjectCopy.StreamCommand(host, Guest(r, workspace[r.Id], "/usr/bin/find", ".", "-printf", @"%y\0%p\0%s\0%l\0%m\0"), s => copy.Inventory(Prefix(r), s), 3600);
                if (digests) ProjectCopy.StreamCommand(host, Guest(r, workspace[r.Id], "/usr/bin/find", ".", "-type", "f", "-exec", "/usr/bin/sha256sum", "--zero", "--", "{}", "+"), s => copy.Digests(Prefix(r), s), 14400);
            }
            return copy;
        }

        internal ProjectCopy Estimate(Host host)
        {
            // Engines stopped now are recorded before guest commands start them. They are stopped
            // again afterwards, so the estimate leaves their state as found.
            Check(); var stopped = Engines.Where(r => !Engine.IsRunning(host, r.Name)).ToList();
            try { return Inventory(host, false); } finally { foreach (var r in stopped) Stop(host, r); }
        }

        /// <summary>
        /// The target's resolved parent folder must be outside any guest share, Root and Host.Data,
        /// and the target must not exist. If an install follows on the same volume,
        /// Engine.RequiredSpace is added with overflow checking, so a copy of N bytes needs N plus
        /// that space free.
        /// </summary>
        internal static void Destination(string path, long bytes, bool installFollows)
        {
            string full = Path.GetFullPath(path);
            Host.Plain(full);
            string dir = ProjectCopy.FinalDirectory(Path.GetDirectoryName(full), 0);
            if (ProjectCopy.IsGuestShare(dir) || (Directory.Exists(Root) && Inside(dir, ProjectCopy.FinalDirectory(Root, 0))) || (Directory.Exists(Host.Data) && Inside(dir, ProjectCopy.FinalDirectory(Host.Data, 0))))
                throw new IOException("Choose a Windows project-copy folder outside the HullCFD installations.");
            if (File.Exists(full) || Directory.Exists(full)) throw new IOException("Choose a new ZIP name. The existing copy was kept.");
            if (installFollows)
            {
                string parent = Directory.Exists(Host.Data) ? Host.Data : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (Engine.Same(ProjectCopy.Volume(parent), ProjectCopy.Volume(dir))) bytes = checked(bytes + Engine.RequiredSpace());
            }
            if (ProjectCopy.Free(full) < bytes) throw new IOException("There is insufficient free space for the verified project copy and its temporary files.");
        }

        private void Backup(Host host, string target, bool installFollows)
        {
            // The inventory's Required estimate is padded by 1048576 bytes (1 MiB) before the
            // space check.
            ProjectCopy before = Inventory(host, false); Destination(target, before.Required + 1048576L, installFollows);
            // Staging gets a random name in the target's folder, so the final File.Move stays on
            // one volume and a partial ZIP never carries the chosen name.
            string staging = Path.Combine(Path.GetDirectoryName(target), ".HullCFD-copy-" + Guid.NewGuid().ToString("N")); Host.Plain(staging);
            Directory.CreateDirectory(staging); string archive = Path.Combine(staging, "projects.zip");
            try {
                before.Write(host, archive, a => {
                    foreach (var r in Engines) { string prefix = Prefix(r);
                        // Only workspaces present in the first inventory are streamed. The guest
                        // loop exits 1 on any non-regular or symlinked file and frames each file
                        // as name NUL size NUL followed by its bytes, which AddFiles reads back.
                        if (before.Entries.ContainsKey(prefix + "/")) ProjectCopy.StreamCommand(host, Guest(r, workspace[r.Id], "/usr/bin/find", ".", "-type", "f", "-exec", "/bin/sh", "-c", @"set -eu; for f do test -f ""$f"" && test ! -L ""$f"" || exit 1; n=$(stat -c %s -- ""$f""); printf '%s\0%s\0' ""$f"" ""$n""; cat -- ""$f""; done", "workspace", "{}", "+"), stream => before.AddFiles(host, prefix, stream, a), 14400); }
                });
                // A second inventory, this time with SHA-256 digests, is checked against the
                // archive. Its entries and byte total must equal the first inventory's, which
                // catches edits made during copying.
                var after = Inventory(host, true); after.Verify(host, archive);
                if (!before.Entries.Keys.SequenceEqual(after.Entries.Keys) || before.Bytes != after.Bytes) throw new IOException("The earlier workspace changed while it was copied. Try again after closing it.");
                host.Step("The project ZIP passed verification against the earlier workspace."); File.Move(archive, target);
            } finally {
                // The archive is still here only on failure. Staging is deleted non-recursively
                // once it is empty.
                if (File.Exists(archive)) File.Delete(archive); if (Directory.Exists(staging)) Directory.Delete(staging);
            }
        }

        /// <summary>
        /// Deletes depth-first. A directory reparse point is removed as a link without being
        /// entered, and read-only is cleared on ordinary files so File.Delete succeeds.
        /// </summary>
        private static void DeleteEntry(string p) { var a = File.GetAttributes(p); if ((a & FileAttributes.Directory) != 0) { if ((a & FileAttributes.ReparsePoint) == 0) foreach (string c in Children(p)) DeleteEntry(c); Directory.Delete(p); } else { if ((a & FileAttributes.ReadOnly) != 0 && (a & FileAttributes.ReparsePoint) == 0) File.SetAttributes(p, a & ~FileAttributes.ReadOnly); File.Delete(p); } }
        /// <summary>
        /// When target is non-null, a verified ZIP is saved there first. confirmReady runs after
        /// any copy completes and before anything is deleted.
        /// </summary>
        internal void Replace(Host host, string target, Action confirmReady, bool installFollows)
        {
            Check(); host.Step("Stopping the earlier HullCFD engine before removal"); foreach (var r in Engines) Stop(host, r);
            if (target == null) { confirmReady(); RemoveVerified(host); return; }
            host.Step("Saving and verifying the earlier projects"); Backup(host, target, installFollows);
            // The ZIP stays open with read-only sharing while its path is recorded under Host.Data
            // and removal runs, so it cannot be written or deleted meanwhile.
            using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read)) { Host.Atomic(Path.Combine(Host.Data, "earlier-project-copy.txt"), target); host.Report("Verified project copy: " + target); confirmReady(); RemoveVerified(host); }
        }

        private void RemoveVerified(Host host)
        {
            host.Step("Removing the earlier installation"); Check();
            // Each engine is stopped and re-verified before it is unregistered. Afterwards, no
            // registration may still match it by id, name or path.
            foreach (var r in Engines) { Stop(host, r); CheckEngine(r); host.Run(Engine.Wsl, new[] { "--unregister", r.Name }, 900, null, false); if (Engine.Registrations().Any(v => Engine.Same(v.Id, r.Id) || Engine.Same(v.Name, r.Name) || Engine.Overlaps(v.Path, r.Path))) throw new IOException("WSL has not confirmed removal of the earlier engine."); }
            // Links, RunOnce values and the Uninstall key are re-checked at deletion time, so an
            // item changed since Inspect is left in place.
            foreach (string link in links) if (OwnLink(link)) File.Delete(link);
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null) foreach (string name in runs) if (OwnCommand(run.GetValue(name) as string)) run.DeleteValue(name, false);
            if (appIdentity != null && RegistryOwner() == appIdentity) Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(AppKey, false);
            // No distribution may still live under Root outside Compiled before any files are
            // deleted.
            Host.Plain(Root); if (Engine.Registrations().Any(r => Inside(r.Path, Root) && !Inside(r.Path, Compiled))) throw new IOException("A Linux registration still uses the earlier data folder.");
            foreach (string child in Children(Root)) if (!Engine.Same(child, Compiled)) DeleteEntry(child);
            // Root itself is removed only when empty, so a kept Compiled subfolder preserves it.
            if (Directory.Exists(Root) && Children(Root).Length == 0) Directory.Delete(Root);
            if (Inspect().Found) throw new IOException("Setup could not confirm complete removal of the earlier installation.");
        }

        /// <summary>
        /// Runs action while holding four Local mutexes: setup and launcher names per account, and
        /// worker and Windows-support names per hashed Root. Each is tried without waiting. If one
        /// is already held, the call throws, and locks already taken are released in finally.
        /// </summary>
        internal static void WithOldInstallerLock(Action action)
        {
            // Root is lowercased before hashing, so differently cased spellings of the path give
            // the same 20-character suffix.
            string hash; using (var s = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Root.ToLowerInvariant()))) hash = Host.Hash(s).Substring(0, 20).ToUpperInvariant();
            var locks = new List<System.Threading.Mutex>();
            try {
                foreach (string name in new[] { "MidaTiaHullCFDSetup-" + Host.Account, "MidaTiaHullCFDLaunch-" + Host.Account, "MidaTiaHullCFD-Worker-" + hash, "MidaTiaHullCFD-WindowsSupport-" + hash }) {
                    // AbandonedMutexException means the previous owner exited without releasing.
                    // This thread then owns the mutex, so it is kept and released like the others.
                    var m = new System.Threading.Mutex(false, @"Local\" + name); try { if (!m.WaitOne(0)) { m.Dispose(); throw new IOException("Close the earlier HullCFD setup or launcher and try again."); } } catch (System.Threading.AbandonedMutexException) { }
                    locks.Add(m);
                }
                action();
            } finally { foreach (var m in locks) { m.ReleaseMutex(); m.Dispose(); } }
        }
    }
    internal sealed class EarlierChoice { internal string CopyPath; internal bool Alongside; }
}
