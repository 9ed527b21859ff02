/*
 * Sorts the local setup into a SetupKind by combining whether an engine record file exists, the
 * version read from it, and whether an earlier install was found. Read gathers these inputs,
 * Describe picks the kind, and the two properties interpret it.
 */
using System;

namespace HullCFD {
 internal sealed class SetupInventory {
  internal SetupKind Kind;
  internal bool HasEarlier;
  internal string Distribution;
  internal string Version;
  internal string Problem;
  internal static SetupInventory Read() {
   EarlierInstall old = EarlierInstall.Inspect();
   EngineRecord engine = System.IO.File.Exists(Engine.RecordPath) ? Engine.Read() : null;
   return Describe(engine, engine == null ? null : Maintenance.InstalledVersion(engine), old.Found);
  }
  private static System.Version NormalVersion(string text) {
   System.Version parsed;
   if (!System.Version.TryParse(text, out parsed)) return null;
   return new System.Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
  }
  internal static SetupInventory Describe(EngineRecord engine, string version, bool earlier) {
   SetupInventory result = new SetupInventory { HasEarlier = earlier, Distribution = engine == null ? "MidaTia-ResistanceCFD" : engine.Name, Version = version };
   System.Version normal = NormalVersion(version);
   // The order matters: a version above 1.0.17 is Newer even when unfinished, and an unparseable
   // version becomes Unknown only once the phase is "ready"; for example, ready 1.0.9 gives
   // Update.
   if (engine == null) result.Kind = earlier ? SetupKind.Earlier : SetupKind.Fresh;
   else if (normal != null && normal > NormalVersion("1.0.17")) result.Kind = SetupKind.Newer;
   else if (engine.Phase != "ready") result.Kind = SetupKind.Incomplete;
   else if (normal == null) result.Kind = SetupKind.Unknown;
   else result.Kind = normal < NormalVersion("1.0.17") ? SetupKind.Update : SetupKind.Repair;
   return result;
  }
  internal bool CanInstall { get { return Kind != SetupKind.Newer && Kind != SetupKind.Unknown; } }
  internal bool HasEngine { get { return Kind == SetupKind.Repair || Kind == SetupKind.Update || Kind == SetupKind.Incomplete; } }
 }
}
