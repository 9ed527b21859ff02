/*
 * Tests Plain's refusal of links, Run's time limit, exit check and input, and the built
 * executable's --verify mode. It runs ln, sleep, sh and cat, so it needs a Unix-like system.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace HullCFD.Tests {
    public class HostTests : Profile {
        [Fact]
        public void PlainRefusesALinkAndPassesAPlainPath() {
            string real = Directory.CreateDirectory(Path.Combine(Work, "real")).FullName, link = Path.Combine(Work, "link");
            host.Run("ln", new[] { "-s", real, link }, 10);
            // A path through folders that do not exist yet is accepted.
            Host.Plain(Path.Combine(real, "missing", "file"));
            Assert.Throws<IOException>(() => Host.Plain(link));
            Assert.Throws<IOException>(() => Host.Plain(Path.Combine(link, "file")));
        }

        [Fact]
        public void RunKeepsItsTimeLimitChecksTheExitCodeAndFeedsTheInput() {
            Assert.Throws<TimeoutException>(() => host.Run("/bin/sleep", new[] { "20" }, 1));
            var failure = Assert.Throws<IOException>(() => host.Run("/bin/sh", new[] { "-c", "echo broken disk >&2; exit 3" }, 10));
            Assert.Contains("sh", failure.Message);
            Assert.Contains("broken disk", failure.Message);
            // With the check off, the output of a failing command is returned to the caller.
            Assert.Equal("left to the caller", host.Run("/bin/sh", new[] { "-c", "printf 'left to the caller'; exit 3" }, 10, null, false));
            // Quotes and backslashes in the input reach cat unchanged.
            Assert.Equal("it's \"one\" \\ line", host.Run("/bin/cat", new string[0], 10, new MemoryStream(Encoding.UTF8.GetBytes("it's \"one\" \\ line"))));
        }

        [Fact]
        public void VerifyAcceptsTheBuiltExeAndRefusesACopyWhosePayloadWasAltered() {
            Assert.Equal(0, Exe(Host.Self, "--verify"));
            byte[] exe = File.ReadAllBytes(Host.Self), payload;
            using (Stream stream = typeof(Host).Assembly.GetManifestResourceStream("payload.tar.gz")) { payload = new byte[stream.Length]; stream.Read(payload, 0, payload.Length); }
            // Scans the executable for the embedded payload bytes and flips the middle byte of the
            // first match.
            int at = 0;
            while (!Matches(exe, at, payload)) at++;
            exe[at + payload.Length / 2] ^= 0xFF;
            string altered = Path.Combine(Work, "HullCFD.exe");
            File.WriteAllBytes(altered, exe);
            Assert.Equal(1, Exe(altered, "--verify"));
        }

        /// <summary>
        /// True when the bytes of part appear in file starting at the offset at.
        /// </summary>
        static bool Matches(byte[] file, int at, byte[] part) {
            for (int i = 0; i < part.Length; i++) if (file[at + i] != part[i]) return false;
            return true;
        }
    }
}
