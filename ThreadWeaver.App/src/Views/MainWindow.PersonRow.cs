/*
 * Builds the control for one person in the main window's list, as a three-column grid: stacked
 * avatars, then the name and subtitle, then the last-activity text over an expand chevron. Every
 * value comes from bindings, so one built row can show any person once its DataContext is set. A
 * context menu offers hiding the person or their domain. A pointer handler keeps right-clicks from
 * reaching row selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one person row. No binding here names a source, so each one resolves against the
    /// DataContext the row receives, expected to be the person's view model.
    /// </summary>
    private Control BuildPersonRow()
    {
        // Auto, star, Auto gives avatars and status their natural width and the text all the rest.
        // The transparent background, unlike a null one, makes empty parts of the grid
        // hit-testable, so clicks anywhere on the row register.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(10, 9, 10, 9),
            Background = Brushes.Transparent
        };

        var hideItem = new MenuItem();
        hideItem.Bind(MenuItem.HeaderProperty, new Binding("HidePersonHeader"));
        hideItem.Bind(MenuItem.CommandProperty, new Binding("HidePersonCommand"));
        // Both items always stay in the menu; CanHide and CanHideDomain decide which of them show.
        hideItem.Bind(Visual.IsVisibleProperty, new Binding("CanHide"));
        // FindResource returns an object; the as-cast leaves the icon empty if the key is missing
        // or not a Geometry.
        hideItem.Icon = new PathIcon
        {
            Data = this.FindResource("IconEyeOff") as Geometry,
            Width = 14,
            Height = 14
        };

        var hideDomainItem = new MenuItem();
        hideDomainItem.Bind(MenuItem.HeaderProperty, new Binding("HideDomainHeader"));
        hideDomainItem.Bind(MenuItem.CommandProperty, new Binding("HideDomainCommand"));
        hideDomainItem.Bind(Visual.IsVisibleProperty, new Binding("CanHideDomain"));

        var contextMenu = new ContextMenu();
        grid.ContextMenu = contextMenu;
        // A right-click only opens the menu: selecting the row would also fold it and rebuild the
        // list, which takes the menu away with the row.
        grid.PointerPressed += (_, e) => e.Handled = e.GetCurrentPoint(grid).Properties.IsRightButtonPressed;
        contextMenu.Items.Add(hideItem);
        contextMenu.Items.Add(hideDomainItem);

        // Avatars sit in a fixed 38 by 38 box whose layout comes from BuildAvatarsPanel. The item
        // template ignores its arguments; each built avatar reads its AvatarViewModel through the
        // DataContext its item container gets.
        var avatars = new ItemsControl
        {
            Width = 38,
            Height = 38,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel?>(BuildAvatarsPanel),
            ItemTemplate = new FuncDataTemplate<AvatarViewModel>((_, _) => BuildAvatar())
        };
        Grid.SetColumn(avatars, 0);
        avatars.Bind(ItemsControl.ItemsSourceProperty, new Binding("Avatars"));
        grid.Children.Add(avatars);

        var textPanel = new StackPanel
        {
            Margin = new Thickness(11, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);

        // Ellipsis trimming keeps a long name inside the star column instead of crowding the
        // status column.
        var nameBlock = new TextBlock
        {
            FontSize = 14.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        textPanel.Children.Add(nameBlock);

        var subtitleBlock = new TextBlock { FontSize = 12 };
        subtitleBlock.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitleBlock.Classes.Add("muted");
        textPanel.Children.Add(subtitleBlock);

        grid.Children.Add(textPanel);

        var statusPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(statusPanel, 2);

        var lastActivityBlock = new TextBlock
        {
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        lastActivityBlock.Bind(TextBlock.TextProperty, new Binding("LastDateText"));
        lastActivityBlock.Classes.Add("muted");
        statusPanel.Children.Add(lastActivityBlock);

        // Both chevrons sit in one Panel at the same spot. Their visibility bindings are
        // IsExpanded and its negation, so exactly one shows: true shows the down arrow, false the
        // right one.
        var chevronPanel = new Panel { HorizontalAlignment = HorizontalAlignment.Right };

        var chevronDown = new PathIcon
        {
            Data = this.FindResource("IconChevronDown") as Geometry,
            Width = 14,
            Height = 14
        };
        // A resource observable, unlike a one-time lookup, updates the colour whenever TwTextMuted
        // changes.
        chevronDown.Bind(PathIcon.ForegroundProperty, chevronDown.GetResourceObservable("TwTextMuted"));
        chevronDown.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        chevronPanel.Children.Add(chevronDown);

        var chevronRight = new PathIcon
        {
            Data = this.FindResource("IconChevronRight") as Geometry,
            Width = 14,
            Height = 14
        };
        chevronRight.Bind(PathIcon.ForegroundProperty, chevronRight.GetResourceObservable("TwTextMuted"));
        chevronRight.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        chevronPanel.Children.Add(chevronRight);

        statusPanel.Children.Add(chevronPanel);
        grid.Children.Add(statusPanel);

        return grid;
    }
}
