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
using ThreadWeaver.Core;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // The hook runs on every DataContext change, and also once here for a context that is
        // already set.
        DataContextChanged += (_, _) => HookViewModel();
        HookViewModel();
    }

    // Header row of the newsletters & notifications group: an icon badge, the
    // title with a summary line, and a chevron that shows whether the group is
    // expanded.
    public static readonly FuncDataTemplate<object> NewsletterGroupHeaderTemplate =
        new((_, _) => BuildNewsletterGroupHeader());

    private static Control BuildNewsletterGroupHeader()
    {
        // The transparent background makes the whole row hit-testable, including the gaps between
        // its children.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(10, 9, 10, 9),
            Background = Brushes.Transparent,
        };
        ToolTip.SetTip(root,
            "Mail that looks machine-sent (newsletters, notifications) and that you never wrote in. Right-click one to hide its sender.");

        var badge = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(badge, 0);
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
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        text.Children.Add(subtitle);
        root.Children.Add(text);

        var chevrons = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevrons, 2);
        var expanded = CreateMutedIcon("IconChevronDown", 14);
        expanded.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        chevrons.Children.Add(expanded);
        var collapsed = CreateMutedIcon("IconChevronRight", 14);
        // The negated binding keeps exactly one of the two chevrons visible.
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
        // Binding to the resource observable lets the colour follow later changes to the resource.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TwTextMuted"));
        return icon;
    }

    // Collapse/expand the folder panel with an animated width, and flip the
    // toggle chevron to match.
    private void ToggleFolderPanel(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || LayoutRoot.ColumnDefinitions.Count == 0)
            return;

        // The state is read before SetFolderPanelCollapsed flips it, so expand means "was
        // collapsed". The target width below depends on it.
        var expand = vm.IsFolderPanelCollapsed;
        if (expand)
        {
            vm.SetFolderPanelCollapsed(false);
            FolderChevron.Data =
                (Avalonia.Media.Geometry?)Avalonia.Application.Current!.Resources["IconChevronRight"];
        }
        else
        {
            vm.SetFolderPanelCollapsed(true);
            FolderChevron.Data =
                (Avalonia.Media.Geometry?)Avalonia.Application.Current!.Resources["IconChevronLeft"];
        }

        var gridLength = LayoutRoot.ColumnDefinitions[0].Width;
        // Only Value is taken, whatever the current unit, and every tick writes Pixel widths, so
        // the column stays in pixels after the first toggle.
        var fromWidth = gridLength.Value;
        // Expanding restores vm.LastPanelWidth, and collapsing always animates to zero.
        var toWidth = expand ? vm.LastPanelWidth : 0.0;

        var easing = new Avalonia.Animation.Easings.CubicEaseOut();
        var duration = TimeSpan.FromMilliseconds(180);
        var started = DateTime.UtcNow;

        var col = LayoutRoot.ColumnDefinitions[0];
        // Ticks every 15 ms over 180 ms, so about 12 steps per animation.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        timer.Tick += (_, _) =>
        {
            // Clamped at 1 so the last tick lands exactly on toWidth before the timer stops, even
            // if a tick runs late.
            var progress = Math.Min(1.0, (DateTime.UtcNow - started) / duration);
            var width = fromWidth + (toWidth - fromWidth) * easing.Ease(progress);
            col.Width = new GridLength(width, GridUnitType.Pixel);
            if (progress >= 1.0)
                timer.Stop();
        };
        timer.Start();
    }

    private void ShowFeatureBanner()
    {
        if (DataContext is not MainViewModel vm || vm.WhatsNewVersion.Length == 0) return;
        var wv = vm.WhatsNewVersion;
        // Inbox areas count only while they still hold unread mail.
        var inbox = Services.ReleaseNotes.InboxAreas(wv)
            .Where(a => vm.UnreadCountForArea(a) > 0)
            .ToList();
        var other = Services.ReleaseNotes.OtherAreas(wv)
            .Where(a => SameEntries(a, wv))
            .ToList();
        // The marker is dismissed before the empty check, so the banner is offered at most once
        // per version, even when nothing qualifies.
        vm.DismissWhatsNewMarkerCommand.Execute(null);
        if (inbox.Count == 0 && other.Count == 0) return;
        Services.AreaBanner.Show(FindControl<Panel>("BannerLayer")!, vm.OpenAreaCommand, inbox, other, wv);
    }

    // “The areas providing this entry” on the notes card: which app tabs have
    // new content matching this entry’s summary. Best-effort by keyword, so it
    // stays empty when nothing matches rather than guessing.
    public System.Collections.Generic.IReadOnlyList<string> WhatsNewAreas(string summary) =>
        Services.ReleaseNotes.TabConnect(
            ((MainViewModel)DataContext!).WhatsNewVersion, summary);

    private bool _contextMenuSelected;

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A selection change always clears the flag set by the context-menu handlers.
        _contextMenuSelected = false;
    }

    private void OnContextSelect(object? sender, RoutedEventArgs e)
    {
        _contextMenuSelected = true;
        ((IndexRow?)((Border?)sender)?.DataContext)?.SelectContextMenuTarget();
    }

    private void OnContextClearSelection(object? sender, RoutedEventArgs e)
    {
        _contextMenuSelected = true;
        ((IndexRow?)((Border?)sender)?.DataContext)?.ClearSelectionFromGrid();
    }

    // The grid header/date row splitter: drag down to reveal more date headers,
    // drag up to reveal more list; tap to reset.
    private double _spliterStartOffset;

    protected override void OnClosed(EventArgs e)
    {
        // Logging stops before base shutdown and starts in OnOpened before base, so the two mirror
        // each other.
        Services.SyncLogService.Instance.Stop();
        base.OnClosed(e);
    }

    private void GridHeaderSpliter_OnDragDelta(object? sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;
        // e.Vector is added to the offset captured at drag start, not to the current offset, so it
        // is used as the total movement since the drag began.
        vm.GridDateOffset = _spliterStartOffset + e.Vector.Y;
    }

    private void GridHeaderSpliter_OnDragStarted(object? sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;
        _spliterStartOffset = vm.GridDateOffset;
    }

    private void GridHeaderSpliter_OnDragCompleted(object? sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;
        vm.GridDateOffset = _spliterStartOffset + e.Vector.Y;
    }

    private void GridHeaderSpliterReset_OnTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;
        // Tapping the splitter puts the date-header offset back to zero.
        vm.GridDateOffset = 0;
        // Marked handled so the tap does not also reach controls further up.
        e.Handled = true;
    }

    protected override void OnOpened(EventArgs e)
    {
        Services.SyncLogService.Instance.Start();
        base.OnOpened(e);
        ShowFeatureBanner();
        if (DataContext is MainViewModel vm)
        {
            // Both tasks are discarded, so the window opens without waiting on them.
            _ = vm.LoadAvatarOrInitialsAsync();
            _ = vm.Refresh(false);
        }
    }
}
