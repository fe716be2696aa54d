/*
 * Builds the round avatar control that the avatar template creates for each item, binding its
 * initials, size, shape, margin, fill and ring width to that item's properties, and resets the
 * app's theme variant on theme change.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    // Empty host panel for the avatar stack.
    private static Panel BuildAvatarsPanel() => new Panel();

    // Round avatar: ring border with centred initials.
    private static readonly FuncDataTemplate<object> AvatarTemplate = new((_, _) => BuildAvatar());

    /// <summary>
    /// Sets the requested theme variant back to Default, and does nothing when no application
    /// instance exists.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (Application.Current is { } app) app.RequestedThemeVariant = ThemeVariant.Default;
    }

    private static Control BuildAvatar()
    {
        var initials = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // These bindings name data-context properties by string, so a renamed property fails only
        // at runtime.
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

        var avatar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = initials,
        };
        // Width and height share one Size value, so the border stays square and a matching corner
        // radius makes it round.
        avatar.Bind(Layoutable.WidthProperty, new Binding("Size"));
        avatar.Bind(Layoutable.HeightProperty, new Binding("Size"));
        avatar.Bind(Border.CornerRadiusProperty, new Binding("CornerRadius"));
        avatar.Bind(Layoutable.MarginProperty, new Binding("Margin"));
        avatar.Bind(Border.BackgroundProperty, new Binding("Brush"));
        // The ring colour comes from the TwAvatarRing resource, so it follows theme changes rather
        // than the item.
        avatar.Bind(Border.BorderBrushProperty, avatar.GetResourceObservable("TwAvatarRing"));
        avatar.Bind(Border.BorderThicknessProperty, new Binding("Ring"));
        return avatar;
    }
}
