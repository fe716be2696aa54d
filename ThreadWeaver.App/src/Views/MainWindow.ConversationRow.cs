/*
 * Builds in code the control tree for one row of the main window's conversation list, and forces a
 * repaint when the window comes back from being minimized. The row has a left accent stripe, a
 * title and preview on the left, and the date and badges on the right. A right-click menu offers
 * hide, explain and merge actions. Every displayed value comes from a binding, so the same
 * construction works for any row view model. The Why and Merge menu items call the window's own
 * OnWhyClick and OnMergeClick handlers instead of bound commands.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts at Normal, so the first state change is never taken as a restore from Minimized.
    /// </summary>
    private WindowState _prevState = WindowState.Normal;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only WindowState changes get extra handling; every other property just goes through the
        // base call.
        if (e.Property == WindowStateProperty)
        {
            var newState = (WindowState)e.NewValue!;
            // Only Minimized to Normal qualifies: Minimized to Maximized, or Normal to Maximized,
            // skips the Hide/Show cycle.
            if (_prevState == WindowState.Minimized && newState == WindowState.Normal)
            {
                // On macOS with a transparent titlebar + extended content, Avalonia
                // doesn't reliably repaint the toolbar until a full Show() cycle happens.
                Hide();
                Show();
            }
            // Updated after the check, so the comparison above always sees the previous state
            // rather than the new one.
            _prevState = newState;
        }
    }

    /// <summary>
    /// Each call creates a fresh, unshared set of controls, so the returned row can be given to a
    /// list as its item template.
    /// </summary>
    private Control BuildConversationRow()
    {
        // The 27-unit left margin and 2-unit left-only border form the indented accent stripe,
        // coloured by the AccentBrush binding.
        var row = new Border
        {
            Margin = new Thickness(27, 0, 0, 0),
            BorderThickness = new Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent,
        };
        // Bindings here resolve against the row's DataContext, a ConversationRowViewModel, whose
        // properties supply the accent, title, preview and badges; the menu's through its Owner row.
        row.Bind(Border.BorderBrushProperty, new Binding("AccentBrush"));

        // Context menu
        var hidePersonItem = new MenuItem { Icon = CreateIcon("IconEyeOff", 14) };
        hidePersonItem.Bind(MenuItem.HeaderProperty, new Binding("Owner.HidePersonHeader"));
        hidePersonItem.Bind(MenuItem.CommandProperty, new Binding("Owner.HidePersonCommand"));
        // Hiding the person and hiding their whole domain have separate visibility bindings; the
        // domain item shows only where the domain isn't a shared provider.
        hidePersonItem.Bind(Visual.IsVisibleProperty, new Binding("Owner.CanHide"));

        var hideDomainItem = new MenuItem();
        hideDomainItem.Bind(MenuItem.HeaderProperty, new Binding("Owner.HideDomainHeader"));
        hideDomainItem.Bind(MenuItem.CommandProperty, new Binding("Owner.HideDomainCommand"));
        hideDomainItem.Bind(Visual.IsVisibleProperty, new Binding("Owner.CanHideDomain"));

        var whyItem = new MenuItem
        {
            Header = "Why is this conversation here?",
            Icon = CreateIcon("IconInfo", 14),
        };
        whyItem.Click += OnWhyClick;

        var mergeItem = new MenuItem
        {
            Header = "Merge into another conversation…",
            Icon = CreateIcon("IconMerge", 14),
        };
        mergeItem.Click += OnMergeClick;

        var menu = new ContextMenu();
        menu.Items.Add(hidePersonItem);
        menu.Items.Add(hideDomainItem);
        // The separator keeps the two hide actions apart from the explain and merge actions.
        menu.Items.Add(new Separator());
        menu.Items.Add(whyItem);
        menu.Items.Add(mergeItem);
        row.ContextMenu = menu;

        // Layout
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(18, 7, 10, 7),
        };
        // The grid columns "*,Auto" let the right column take only the width of the date and
        // badges. The text column gets the rest and trims with an ellipsis.
        row.Child = grid;

        var textPanel = new StackPanel();
        Grid.SetColumn(textPanel, 0);
        grid.Children.Add(textPanel);

        var title = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Topic"));
        textPanel.Children.Add(title);

        var preview = new TextBlock
        {
            Classes = { "muted" },
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        preview.Bind(TextBlock.TextProperty, new Binding("Snippet"));
        textPanel.Children.Add(preview);

        var infoPanel = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(infoPanel, 1);
        grid.Children.Add(infoPanel);

        var date = new TextBlock
        {
            Classes = { "muted" },
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        date.Bind(TextBlock.TextProperty, new Binding("LastDateText"));
        infoPanel.Children.Add(date);

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        infoPanel.Children.Add(badges);

        var attachmentIcon = CreateIcon("IconPaperclip", 12);
        // Binding to the resource observable keeps the icon colour in step when the TwTextMuted
        // resource changes, such as on a theme switch.
        attachmentIcon.Bind(PathIcon.ForegroundProperty, attachmentIcon.GetResourceObservable("TwTextMuted"));
        attachmentIcon.Bind(Visual.IsVisibleProperty, new Binding("HasAttachments"));
        badges.Children.Add(attachmentIcon);

        var countText = new TextBlock
        {
            FontSize = 11,
            Classes = { "muted" },
        };
        countText.Bind(TextBlock.TextProperty, new Binding("CountText"));

        // The pill border puts 7 units of horizontal padding around the message count text.
        var pill = new Border
        {
            Classes = { "pill" },
            Padding = new Thickness(7, 0, 7, 0),
            Child = countText,
        };
        badges.Children.Add(pill);

        return row;
    }
}
