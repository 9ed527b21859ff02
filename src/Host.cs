using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace HullCFD {
    /// <summary>
    /// The installation's paths and files, the processes it starts, and the progress reporter of
    /// one operation.
    /// </summary>
    internal sealed class Host {
        internal static readonly string Data = Path.Combine(EarlierInstall.Root, "Compiled");
        internal static readonly string Self = typeof(Host).Assembly.Location;
        internal static readonly string Sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        internal static string Account {
            get { try { return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } }
        }
        private readonly Action<string> report;
        internal volatile bool Cancelled;
        internal Action<int> OnStage;
        internal Action<string> OnEstimate;

        internal Host(Action<string> report) { this.report = report; }
        internal void Report(string message) { report(message); }
        internal void Step(string message) { if (Cancelled) throw new OperationCanceledException("Setup was cancelled. Nothing more was changed."); Report(message); }
        internal void Stage(int stage, string message) { if (OnStage != null) OnStage(stage); Step(message); }

        /// <summary>
        /// Refuses a path that is, or passes through, a reparse point; parts that do not exist yet
        /// are passed over.
        /// </summary>
        internal static void Plain(string path) {
            for (string part = Path.GetFullPath(path); !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
                if ((File.Exists(part) || Directory.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) throw new IOException("Setup does not follow the linked folder or file " + part + ".");
        }
        /// <summary>
        /// Quotes one argument by the Windows rules: backslashes are doubled only before a quote or
        /// the closing quote. Arguments with backslashes or single quotes are quoted too, which
        /// those rules allow.
        /// </summary>
        internal static string Quote(string arg) {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"', '\\', '\'' }) < 0) return arg;
            var quoted = new StringBuilder("\"");
            for (int i = 0; i < arg.Length; i++) {
                int slashes = 0;
                while (i < arg.Length && arg[i] == '\\') { slashes++; i++; }
                if (i == arg.Length) { quoted.Append('\\', slashes * 2); break; }
                if (arg[i] == '"') quoted.Append('\\', slashes * 2 + 1); else quoted.Append('\\', slashes);
                quoted.Append(arg[i]);
            }
            return quoted.Append('"').ToString();
        }
        internal static ProcessStartInfo ProcessInfo(string file, string[] args) {
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            info.EnvironmentVariables["WSL_UTF8"] = "1";
            return info;
        }
        internal string Run(string file, string[] args, int seconds, Stream input = null, bool check = true) {
            using (var process = new Process { StartInfo = ProcessInfo(file, args) }) {
                process.Start();
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                // The input is fed beside the wait, so a program that stops reading cannot outlast
                // the time limit; a program that exits early closes the pipe.
                Task feed = Task.Run(() => { try { if (input != null) input.CopyTo(process.StandardInput.BaseStream); process.StandardInput.Close(); } catch (IOException) { } });
                if (!process.WaitForExit(seconds * 1000)) {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException(Path.GetFileName(file) + " did not finish within " + seconds + " seconds.");
                }
                process.WaitForExit(); feed.Wait();
                if (check && process.ExitCode != 0) throw new IOException(Path.GetFileName(file) + " failed (" + process.ExitCode + "). " + error.Result.Trim());
                return output.Result;
            }
        }

        internal static T Read<T>(string path) { Plain(path); return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path)); }
        internal static void Save(string path, object value) { Atomic(path, new JavaScriptSerializer().Serialize(value)); }
        /// <summary>
        /// Writes a temporary file beside the target and then replaces the target with it, so the
        /// target is never left half-written.
        /// </summary>
        internal static void Atomic(string path, string text) {
            Plain(path); string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        internal static string Hash(Stream stream) {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
        internal static string FileHash(string path) { Plain(path); using (var file = File.OpenRead(path)) return Hash(file); }
        /// <summary>
        /// The copy of this program that shortcuts, the uninstall key and the sign-in continuation
        /// run: Data\versions\&lt;its SHA-256&gt;\HullCFD.exe.
        /// </summary>
        internal static string StableExe() {
            string digest = FileHash(Self), exe = Path.Combine(Data, "versions", digest, "HullCFD.exe"); Plain(exe);
            if (!File.Exists(exe)) { Directory.CreateDirectory(Path.GetDirectoryName(exe)); File.Copy(Self, exe); }
            if (FileHash(exe) != digest) throw new IOException("The installed HullCFD launcher could not be verified.");
            return exe;
        }
        /// <summary>
        /// The guest payload that the build embeds, checked against the SHA-256 recorded with it.
        /// </summary>
        internal static Stream Payload() {
            Assembly self = typeof(Host).Assembly;
            var recorded = self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "PayloadSha256");
            using (Stream payload = self.GetManifestResourceStream("payload.tar.gz")) {
                if (recorded == null || payload == null || Hash(payload) != recorded.Value) throw new InvalidDataException("This Setup is damaged: its HullCFD payload is missing or altered. Download Setup again.");
            }
            return self.GetManifestResourceStream("payload.tar.gz");
        }
    }
}
