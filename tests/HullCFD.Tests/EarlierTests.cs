/*
 * Covers the choices offered when an earlier installation is found: replace it with or without a
 * project zip, keep it alongside, remove it later, or cancel. Each test starts from a fresh
 * earlier installation built by MakeEarlier. The chooser passed to Program.Install or
 * RemoveEarlier returns the choice, and null means cancel. The last tests cover the size estimate,
 * a zip placed inside an installation, and a workspace that changes while it is being copied.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace HullCFD.Tests {
    public class EarlierTests : Profile {
        readonly string zip = Path.Combine(Work, "projects.zip");
        public EarlierTests() { MakeEarlier(); }

        /// <summary>
        /// After a replacement the earlier root holds only a Compiled entry, and the new engine is
        /// ready.
        /// </summary>
        void AssertReplaced() {
            Assert.False(HasEarlier());
            Assert.Equal(new[] { "Compiled" }, Directory.GetFileSystemEntries(EarlierInstall.Root).Select(Path.GetFileName));
            Assert.Equal("ready", Engine.Read().Phase);
        }

        [Fact]
        public void ReplacingWithACopyWritesAVerifiedZipRemovesTheEarlierAndInstalls() {
            Program.Install(host, false, old => new EarlierChoice { CopyPath = zip });
            using (var archive = new ZipArchive(File.OpenRead(zip))) {
                // Entries are sorted ordinally, so each folder comes before its contents and the
                // expected list is stable.
                Assert.Equal(new[] { "workspace/", "workspace/hull-a/", "workspace/hull-a/case.json", "workspace/hull-a/latest", "workspace/hull-a/mesh/", "workspace/hull-a/mesh/points.bin" },
                    archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                using (var reader = new StreamReader(archive.GetEntry("workspace/hull-a/case.json").Open())) Assert.Equal("{\"speed\": 12}", reader.ReadToEnd());
            }
            // The chosen zip path is recorded in the data folder.
            Assert.Equal(zip, File.ReadAllText(Path.Combine(Host.Data, "earlier-project-copy.txt")));
            AssertReplaced();
        }

        [Fact]
        public void ReplacingWithoutACopyRemovesTheEarlierAndInstalls() {
            Program.Install(host, false, old => new EarlierChoice());
            // Without a copy, nothing is left in the work folder.
            Assert.Empty(Directory.GetFileSystemEntries(Work));
            AssertReplaced();
        }

        [Fact]
        public void InstallingAlongsideKeepsTheEarlierInstallation() {
            Program.Install(host, false, old => new EarlierChoice { Alongside = true });
            Assert.True(HasEarlier());
            Assert.True(File.Exists(Path.Combine(Workspace, "hull-a", "case.json")));
            // Installing alongside keeps a separate shortcut, and the next setup offers Repair
            // while still reporting the earlier installation.
            Assert.True(Host.Read<Maintenance.Installation>(Path.Combine(Host.Data, "installed.json")).SeparateShortcut);
            SetupInventory inventory = SetupInventory.Read();
            Assert.Equal(SetupKind.Repair, inventory.Kind);
            Assert.True(inventory.HasEarlier);
        }

        [Fact]
        public void RemovingTheEarlierVersionCopiesItRemovesItAndRestoresTheStandaloneShortcuts() {
            Program.Install(host, false, old => new EarlierChoice { Alongside = true });
            Program.RemoveEarlier(host, old => new EarlierChoice { CopyPath = zip });
            Assert.True(File.Exists(zip));
            Assert.False(HasEarlier());
            Assert.False(Host.Read<Maintenance.Installation>(Path.Combine(Host.Data, "installed.json")).SeparateShortcut);
            Assert.False(SetupInventory.Read().HasEarlier);
        }

        [Fact]
        public void CancellingTheReviewKeepsEverything() {
            // A null choice cancels before the engine record is written.
            Assert.Throws<OperationCanceledException>(() => Program.Install(host, false, old => null));
            Assert.False(File.Exists(Engine.RecordPath));
            Program.Install(host, false, old => new EarlierChoice { Alongside = true });
            // Choosing alongside again during removal counts as cancelling, and nothing is
            // removed.
            Assert.Throws<OperationCanceledException>(() => Program.RemoveEarlier(host, old => new EarlierChoice { Alongside = true }));
            Assert.True(HasEarlier());
            Assert.True(File.Exists(Path.Combine(Workspace, "hull-a", "mesh", "points.bin")));
        }

        [Fact]
        public void CheckingTheProjectSizeMeasuresTheWorkspaceAndRefusesWhatItCannotVerify() {
            EarlierInstall snapshot = EarlierInstall.Inspect();
            // The expected size is 5000 + 13 + 9 = 5022 bytes. 13 is the length of the case.json
            // text checked in the first test.
            Assert.Equal(5000 + 13 + "case.json".Length, snapshot.Estimate(host).Bytes);
            // The snapshot was taken before the stray disk appeared, so it is still available for
            // the stale check below.
            File.WriteAllText(Path.Combine(EarlierInstall.Root, "runtimes", "stray.vhdx"), string.Empty);
            Assert.StartsWith("An earlier Linux disk is unregistered.", Assert.Throws<IOException>(() => EarlierInstall.Inspect().Estimate(host)).Message);
            File.Delete(Path.Combine(EarlierInstall.Root, "windows-installation.json"));
            // Deleting a file the snapshot saw makes that older snapshot refuse its estimate.
            Assert.Equal("The earlier installation changed. Reopen setup and review it again.", Assert.Throws<IOException>(() => snapshot.Estimate(host)).Message);
        }

        [Fact]
        public void AZipInsideAnInstallationFolderIsRefusedAndTheEarlierKept() {
            var refusal = Assert.Throws<IOException>(() => Program.Install(host, false, old => new EarlierChoice { CopyPath = Path.Combine(EarlierInstall.Root, "projects.zip") }));
            Assert.Equal("Choose a Windows project-copy folder outside the HullCFD installations.", refusal.Message);
            Assert.True(HasEarlier());
        }

        [Fact]
        public void AWorkspaceThatChangesDuringTheCopyStopsTheReplacement() {
            // 24 MiB (25,165,824 bytes) of random data with a fixed seed gives the copy a sizable
            // file, and the same one every run.
            var random = new byte[24 << 20]; new Random(7).NextBytes(random);
            File.WriteAllBytes(Path.Combine(Workspace, "hull-a", "mesh", "cells.bin"), random);
            bool done = false;
            var change = new Thread(() => {
                while (!done && !Directory.EnumerateDirectories(Work, ".HullCFD-copy-*").Any()) Thread.Sleep(1);
                File.AppendAllText(Path.Combine(Workspace, "hull-a", "case.json"), " changed");
            });
            change.Start();
            Exception stop = Record.Exception(() => Program.Install(host, false, old => new EarlierChoice { CopyPath = zip }));
            done = true; change.Join();
            // Either failure type is accepted. The assertion message shows the exception, or no
            // failure when none was thrown.
            Assert.True(stop is IOException || stop is InvalidDataException, stop == null ? "no failure" : stop.ToString());
            Assert.True(HasEarlier());
            // The earlier installation stays, and no zip is left behind.
            Assert.False(File.Exists(zip));
        }
    }
}
