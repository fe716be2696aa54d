/*
 * Builds, in code rather than markup, the header row for the group of machine-sent mail: a round
 * icon badge, a title with a count line, and a chevron showing whether the group is open. The
 * template ignores its arguments; the count text and chevron visibility come from bindings against
 * the row's inherited DataContext (CountText, IsExpanded). Colors are looked up as live resources,
 * so they follow theme changes. The window also keeps a context-menu flag that any grid selection
 * change clears.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    // Header row of the newsletters & notifications group: an icon badge, the
    // title with a summary line, and a chevron that shows whether the group is
    // expanded.
    public static readonly FuncDataTemplate<object> NewsletterRowTemplate =
        new((_, _) => BuildNewsletterRow());

    /// <summary>
    /// Each call creates a new control tree, so no controls are shared between rows. The columns
    /// are badge (Auto), text (star, takes the remaining width) and chevron (Auto).
    /// </summary>
    private static Control BuildNewsletterRow()
    {
        // A transparent background, unlike a null one, is hit-tested, so the tooltip also appears
        // over the empty gaps in the row.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(10, 9, 10, 9),
            Background = Brushes.Transparent,
        };
        ToolTip.SetTip(root,
            "Mail that looks machine-sent (newsletters, notifications) and that you never wrote in. Right-click one to hide its sender.");

        // A corner radius of 19, half of the 38 width and height, turns the border into a circle.
        var badge = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(badge, 0);
        // The resource observable emits again when the resource changes, so the badge restyles
        // without being rebuilt.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("TwPill"));
        badge.Bind(Border.BorderBrushProperty, badge.GetResourceObservable("TwCardBorder"));
        badge.Child = CreateMutedIcon("IconBullhorn", 16);
        root.Children.Add(badge);

        var text = new StackPanel
        {
            Margin = new Thickness(11, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 1);
        var title = new TextBlock
        {
            Text = "Newsletters & notifications",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
        };
        title.Classes.Add("muted");
        text.Children.Add(title);
        var subtitle = new TextBlock { FontSize = 12 };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("CountText"));
        text.Children.Add(subtitle);
        root.Children.Add(text);

        var chevrons = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevrons, 2);
        var expanded = CreateMutedIcon("IconChevronDown", 14);
        // Both chevrons sit stacked in one Panel, and "!IsExpanded" negates the value. When
        // IsExpanded is true only the down chevron shows; when false only the right one does.
        expanded.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        chevrons.Children.Add(expanded);
        var collapsed = CreateMutedIcon("IconChevronRight", 14);
        collapsed.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        chevrons.Children.Add(collapsed);
        root.Children.Add(chevrons);

        return root;
    }

    private static PathIcon CreateMutedIcon(string resourceKey, double size)
    {
        var icon = new PathIcon
        {
            Data = Application.Current?.FindResource(resourceKey) as Geometry,
            Width = size,
            Height = size,
        };
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TwTextMuted"));
        return icon;
    }

    private bool _contextMenuSelected;

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The flag is reset on every selection change, whatever caused it.
        _contextMenuSelected = false;
    }

    // The grid header/date row splitter: drag down to reveal more date headers,
    // drag up to reveal more list; tap to reset.
    private double _splitterStartOffset;
}
