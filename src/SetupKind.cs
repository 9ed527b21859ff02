/*
 * Names seven kinds of setup as one enum type.
 */
namespace HullCFD
{
    /// <summary>
    /// Values follow declaration order, so Fresh is 0 and Unknown is 6.
    /// </summary>
    enum SetupKind { Fresh, Earlier, Repair, Update, Incomplete, Newer, Unknown };
}
