/*
 * Checks that Install, when WSL is absent, caches the downloaded package, runs msiexec and dism
 * (as recorded in calls.log) and leaves the engine ready, and that --enable-wsl exits with the
 * failing tool's code.
 */
using System;
using System.IO;
using Xunit;

namespace HullCFD.Tests {
    public class WslTests : Profile {
        [Fact]
        public void MissingWslIsEnabledFromTheDownloadedPackageAndTheEngineInstalled() {
            // Removing the installed marker in State makes Install take the WSL-enabling path.
            File.Delete(Path.Combine(State, "installed"));
            Program.Install(host, false);
            string msi = Path.Combine(Engine.Cache, "Microsoft-WSL.msi"), calls = File.ReadAllText(Path.Combine(State, "calls.log"));
            // The cached msi must match the first msi in the downloads folder byte for byte.
            Assert.Equal(File.ReadAllBytes(Directory.GetFiles(Environment.GetEnvironmentVariable("HULLCFD_DOWNLOADS"), "*.msi")[0]), File.ReadAllBytes(msi));
            Assert.Contains("msiexec.exe /i " + msi + " /qn /norestart", calls);
            foreach (string feature in new[] { "Microsoft-Windows-Subsystem-Linux", "VirtualMachinePlatform" })
                Assert.Contains("dism.exe /online /enable-feature /featurename:" + feature + " /all /norestart", calls);
            Assert.Equal("ready", Engine.Read().Phase);
        }

        [Fact]
        public void EnableWslReturnsTheFailingToolsCode() {
            // The exit code is reduced to a byte, so 1619 is expected as 83.
            Assert.Equal(1619 % 256, Exe(Host.Self, "--enable-wsl", Path.Combine(Work, "missing.msi"), Guid.NewGuid().ToString("N")));
        }
    }
}
