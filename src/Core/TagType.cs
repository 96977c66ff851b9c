namespace Cylevio.Server.Core;

/// <summary>
/// Names of the tag types Cylevio reads and writes, as stored in the <c>tags.type</c>
/// column and the <c>track_tags</c> join.
/// </summary>
public static class TagType
{
    /// <summary>
    /// These strings are stored in the database, so changing one stops it matching rows already
    /// saved.
    /// </summary>
    public const string Genre = "genre";

    /// <summary>Classical music kind: Symphony, Concerto, Opera, Mass, etc.</summary>
    public const string Kind = "kind";

    /// <summary>Singer gender tag: Male, Female, Mixed, etc.</summary>
    public const string Gender = "gender";
}
