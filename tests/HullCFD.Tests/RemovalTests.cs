/*
 * Each test starts from a completed install and then removes part or all of it. Partial removal
 * drops the Windows registration and installed.json but keeps the engine. Full removal with a
 * backup exports the distribution first. Two tests show removal refused: when another identity
 * owns the uninstall entry, and when an application answers at the session's recorded address.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace HullCFD.Tests {
    public class RemovalTests : Profile {
        public RemovalTests() { Program.Install(host, false); }

        [Fact]
        public void RemovingTheRegistrationOnlyKeepsTheEngine() {
            Maintenance.Remove(host, false, null);
            Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall));
            Assert.False(File.Exists(Path.Combine(Host.Data, "installed.json")));
            // The engine's WSL registration remains, so the next setup offers Repair.
            Assert.Single(Engine.Registrations());
            Assert.Equal(SetupKind.Repair, SetupInventory.Read().Kind);
        }

        [Fact]
        public void FullRemovalWithABackupLeavesTheExportAndNoRegistration() {
            string backup = Path.Combine(Work, "HullCFD-backup.tar");
            Maintenance.Remove(host, true, backup);
            // The backup is a tar export that includes the engine id file.
            Assert.Contains("./opt/midatia-hullcfd/engine-id", host.Run("tar", new[] { "-tf", backup }, 30));
            Assert.Empty(Engine.Registrations());
            Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall));
            Assert.False(File.Exists(Engine.RecordPath));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Host.Data, "versions")));
            Assert.Equal(SetupKind.Fresh, SetupInventory.Read().Kind);
        }

        [Fact]
        public void ARegistrationKeyThatAnotherInstallationOwnsIsPreserved() {
            // A different identity under the uninstall key makes removal refuse and leave the key
            // as it is.
            using (var key = Registry.CurrentUser.OpenSubKey(Uninstall, true)) key.SetValue("MidaTiaIdentity", "another installation");
            var refusal = Assert.Throws<IOException>(() => Maintenance.Remove(host, false, null));
            Assert.Equal("The Windows registration changed and was preserved.", refusal.Message);
            using (var key = Registry.CurrentUser.OpenSubKey(Uninstall)) Assert.Equal("another installation", key.GetValue("MidaTiaIdentity"));
        }

        [Fact]
        public void AnApplicationAnsweringOnTheRecordedAddressBlocksRemoval() {
            // Binding port 0 and stopping again yields a free local port for the HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            using (var application = new HttpListener()) {
                application.Prefixes.Add("http://127.0.0.1:" + port + "/"); application.Start();
                new Thread(delegate () {
                    // Answers every request with a health document that reports the application as
                    // not closing. The loop ends when the disposed listener throws.
                    try { while (true) { var context = application.GetContext(); byte[] body = Encoding.UTF8.GetBytes("{\"schema\": \"shipcfd.health/1\", \"closing\": false}");
                        context.Response.ContentType = "application/json"; context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                EngineRecord r = Engine.Read();
                // The session record points at that port with a 32-character session token, and
                // its release matches the installed application.
                Host.Save(Session.PathName, new SessionRecord { Id = r.Id, Release = r.Application, Url = "http://127.0.0.1:" + port + "/#session=" + new string('a', 32) });
                var refusal = Assert.Throws<IOException>(() => Maintenance.Remove(host, true, null));
                Assert.Equal("Choose Close application in HullCFD before removal to finish any active solve.", refusal.Message);
            }
            // The engine stays registered after the refusal.
            Assert.Single(Engine.Registrations());
        }
    }
}
