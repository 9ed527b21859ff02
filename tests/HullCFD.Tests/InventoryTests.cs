/*
 * Checks that SetupInventory.Describe turns an engine record's phase, a version string and whether
 * an earlier installation exists into the expected kind, compared by name.
 */
using System;
using Xunit;

namespace HullCFD.Tests {
    public class InventoryTests {
        [Theory]
        [InlineData(null, null, false, "Fresh")]
        [InlineData(null, null, true, "Earlier")]
        [InlineData("installing", "1.0.18", false, "Newer")]
        [InlineData("installing", "1.0.17", false, "Incomplete")]
        [InlineData("ready", "unreadable", false, "Unknown")]
        [InlineData("ready", "1.0.16.9", false, "Update")]
        [InlineData("ready", "1.0.17.0", true, "Repair")]
        public void DescribeNamesEachInstallationState(string phase, string version, bool earlier, string kind) {
            // A null phase means no engine record, so the first two rows differ only in the
            // earlier-installation flag.
            EngineRecord engine = phase == null ? null : new EngineRecord { Name = "MidaTia-ResistanceCFD", Phase = phase };
            Assert.Equal(kind, SetupInventory.Describe(engine, version, earlier).Kind.ToString());
        }
    }
}
