/*
 * Runs complete installs and checks what they leave behind: the engine record, the WSL
 * registration, the uninstall entry, the installed executable's hash and the WSL memory setting.
 * Further tests stop an install right after its import, change the registration behind the record,
 * and open a session after installing.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace HullCFD.Tests {
    public class EngineTests : Profile {
        [Fact]
        public void AFreshInstallGivesAReadyEngineThatTheNextInventoryReadsAsRepair() {
            Program.Install(host, true);
            EngineRecord r = Engine.Read();
            Assert.Equal("ready", r.Phase);
            // The recorded application hash must equal the hash of runtime.json as found under the
            // engine folder's rootfs.
            Assert.Equal(Host.FileHash(Path.Combine(Host.Data, "engine", "rootfs", "opt", "midatia-hullcfd", "current", "app", "runtime.json")), r.Application);
            Assert.StartsWith(Host.Data, Engine.Registrations().Single(x => x.Id == r.RegistryId).Path);
            using (var key = Registry.CurrentUser.OpenSubKey(Uninstall)) Assert.Equal(r.Id, key.GetValue("MidaTiaIdentity"));
            Assert.Equal(Host.FileHash(Host.Self), Host.Read<Maintenance.Installation>(Path.Combine(Host.Data, "installed.json")).Exe);
            // The first recommended value is written as memory=<n>GB in the .wslconfig file of the
            // home folder.
            Assert.Contains("memory=" + Maintenance.Recommended()[0] + "GB", File.ReadAllText(Path.Combine(Home, ".wslconfig")));
            Assert.Equal(SetupKind.Repair, SetupInventory.Read().Kind);
        }

        [Fact]
        public void AnInstallStoppedAfterTheImportReadsIncompleteAndRepairCompletesIt() {
            Host stopping = null;
            // The variable is declared first so the callback can reach its own Host. The callback
            // cancels when stage 3 is announced.
            stopping = new Host(message => { if (message == "Installing the private Ubuntu engine") stopping.Cancelled = true; });
            Assert.Throws<OperationCanceledException>(() => Program.Install(stopping, false));
            // The saved registry id shows that the cancellation took effect only after the import
            // had been recorded.
            string registration = Engine.Read().RegistryId;
            Assert.NotNull(registration);
            Assert.Equal(SetupKind.Incomplete, SetupInventory.Read().Kind);
            // A run for the Incomplete kind reuses the same registration instead of importing
            // again.
            Program.Install(host, false, null, SetupKind.Incomplete);
            Assert.Equal(registration, Engine.Read().RegistryId);
            Assert.Equal(SetupKind.Repair, SetupInventory.Read().Kind);
        }

        [Fact]
        public void ARegistrationChangedBehindTheRecordsBackIsRefused() {
            Program.Install(host, false);
            EngineRecord r = Engine.Read();
            // Pointing BasePath elsewhere makes CheckRegistration refuse the removal, and the
            // record is kept.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss\" + r.RegistryId, true)) key.SetValue("BasePath", Path.Combine(Work, "moved"));
            var refusal = Assert.Throws<IOException>(() => Maintenance.Remove(host, true, null));
            Assert.Equal("The private Linux engine's registration changed. Open Setup and choose Repair.", refusal.Message);
            Assert.True(File.Exists(Engine.RecordPath));
        }

        [Fact]
        public void OpenReachesTheReleaseCheckAndStopsThereWithItsOwnMessage() {
            Program.Install(host, false);
            var refusal = Assert.Throws<IOException>(() => Program.Exclusive(() => new Session(host).Open(true)));
            Assert.Equal("Install this version before opening it.", refusal.Message);
        }
    }
}
