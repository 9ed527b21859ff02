/*
 * Holds a session's Id, Url and Release as settable strings.
 */
namespace HullCFD {
    internal sealed class SessionRecord {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Release { get; set; }
    }
}
