/*
 * Declares an IOException subtype with a fixed restart-and-sign-in message, so IOException
 * handlers also catch it, and a record of seven settable string properties with no logic.
 */
using System.IO;

namespace HullCFD
{
    sealed class WindowsRestartRequired : IOException
    {
        internal WindowsRestartRequired() : base(
            "Restart Windows and sign back into the same account to continue setup.") { }
    }

    sealed class EngineRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string RegistryId { get; set; }
        public string Phase { get; set; }
        public string Application { get; set; }
        public string ApplicationVersion { get; set; }
        public string Before { get; set; }
    }
}
