using Avalonia;
using Avalonia.Media;

namespace ThreadWeaver.App.ViewModels;

/// <summary>One round avatar in a person row: initials on the person's colour.</summary>
public sealed class AvatarViewModel
{
    public string Initials { get; set; } = "";
    public IBrush? Brush { get; set; }
    public double Size { get; set; }
    public double FontSize { get; set; }
    public Thickness Margin { get; set; }
    /// <summary>The ring that sets a second, overlapping avatar off from the first.</summary>
    public Thickness Ring { get; set; }
    public CornerRadius CornerRadius => new(Size / 2);
}
