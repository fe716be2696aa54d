using System.Globalization;

namespace ThreadWeaver.Sync;

/// <summary>
/// What has been seen of one folder: the UID bounds and the server's epoch.
/// Stored as "validity:highest:lowest".
///
/// Three numbers rather than one because seeing UID 180 says nothing about 20.
/// </summary>
public sealed class FolderCursor
{
    public uint Validity { get; set; }
    public uint Highest { get; set; }
    public uint Lowest { get; set; }

    public static FolderCursor? Parse(string? s)
    {
        // Null or empty input gives one part and so returns null, which the sync treats as a first
        // visit.
        var parts = (s ?? "").Split(':');
        if (parts.Length != 3) return null;
        // Any field that is not a number, is negative or is out of range for uint makes the whole
        // cursor invalid, and nothing is partly parsed.
        if (!uint.TryParse(parts[0], out uint v) || !uint.TryParse(parts[1], out uint h) || !uint.TryParse(parts[2], out uint l))
            return null;
        return new FolderCursor { Validity = v, Highest = h, Lowest = l };
    }

    /// <summary>
    /// Invariant culture makes the text round-trip through Parse whatever the machine's culture is.
    /// </summary>
    public override string ToString()
        => Validity.ToString(CultureInfo.InvariantCulture) + ":" + Highest.ToString(CultureInfo.InvariantCulture)
         + ":" + Lowest.ToString(CultureInfo.InvariantCulture);
}
