/*
 * Holds a signed-in Microsoft user's display name and mail address.
 */
namespace ThreadWeaver.Sync;

public sealed class GraphProfile
{
    public string? DisplayName { get; set; }
    public string? Address { get; set; }
}
