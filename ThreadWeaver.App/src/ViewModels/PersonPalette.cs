/*
 * Provides display helpers for people: a brush picked by index from a fixed cycle of four, and
 * initials or a first name taken from a space-separated name.
 */
using Avalonia.Media;

namespace ThreadWeaver.App.ViewModels;

public static class PersonPalette
{
    private static readonly IBrush[] Strands =
    {
        new SolidColorBrush(Color.Parse("#1E88F0")),
        new SolidColorBrush(Color.Parse("#14B5C6")),
        new SolidColorBrush(Color.Parse("#8B5CF6")),
        new SolidColorBrush(Color.Parse("#F59A23")),
    };

    /// <summary>
    /// The double modulo keeps negative indexes in range, so -1 gives (-1 % 4 + 4) % 4 = 3.
    /// </summary>
    public static IBrush Brush(int index) =>
        Strands[(index % Strands.Length + Strands.Length) % Strands.Length];

    public static string Initials(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        // One word gives its first letter; more words give the first and last, so "mary ann lee"
        // gives ML.
        if (parts.Length == 1) return parts[0].Substring(0, 1).ToUpperInvariant();
        return (parts[0].Substring(0, 1) + parts[^1].Substring(0, 1)).ToUpperInvariant();
    }

    public static string FirstName(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? name : parts[0];
    }
}
