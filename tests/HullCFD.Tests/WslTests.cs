using System;
using System.IO;
using Xunit;

namespace HullCFD.Tests {
    public class WslTests : Profile {
        [Fact]
        public void MissingWslIsEnabledFromTheDownloadedPackageBeforeTheEngineIsTouched() {
            File.Delete(Path.Combine(State, "installed"));
            // Windows answers 3010 and Setup asks for a restart; here the elevated step's status
            // arrives cut to 8 bits, so the stop is the code's other one.
            Assert.ThrowsAny<IOException>(() => Program.Install(host, false));
            string msi = Path.Combine(Engine.Cache, "Microsoft-WSL.msi");
            Assert.Contains("msiexec.exe /i " + msi + " /qn /norestart", File.ReadAllText(Path.Combine(State, "calls.log")));
            Assert.False(File.Exists(Engine.RecordPath));
            Program.Install(host, false);
            Assert.Equal("ready", Engine.Read().Phase);
        }

        [Fact]
        public void EnableWslReturnsTheFailingToolsCode() {
            Assert.Equal(1619 % 256, Exe(Host.Self, "--enable-wsl", Path.Combine(Work, "missing.msi"), Guid.NewGuid().ToString("N")));
        }
    }
}
