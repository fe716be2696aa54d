using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.Views;

/// <summary>
/// Manages configured sources — add/remove/test the Microsoft identities
/// and offline files we sync.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Card for one kind of mail source in the add-source list: its name,
    /// a short description, a kind pill and the button that adds it.
    /// </summary>
    private Control BuildSourceKindCard()
    {
        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(16, 11),
            Margin  = new Thickness(0, 0, 0, 8),
        };

        // The text column takes the remaining width; the pill and the button size to their
        // content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        card.Child = grid;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 0);

        var name = new TextBlock { FontSize = 14 };
        // These bindings resolve by name against the card's DataContext, so the bound item must
        // expose Name, Detail, Kind and the Is* flags. A renamed property fails silently and
        // shows nothing.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(name);

        var description = new TextBlock
        {
            Classes      = { "muted" },
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Detail"));
        text.Children.Add(description);
        grid.Children.Add(text);

        var pill = new Border
        {
            Classes           = { "pill" },
            Margin            = new Thickness(10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(pill, 1);
        var kind = new TextBlock { Classes = { "muted" }, FontSize = 11 };
        kind.Bind(TextBlock.TextProperty, new Binding("Kind"));
        pill.Child = kind;
        grid.Children.Add(pill);

        // All action buttons share the last column; exactly one is visible
        // per source kind.
        Button AddAction(string content, string visibleWhen)
        {
            var button = new Button
            {
                Classes           = { "ghost" },
                Content           = content,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(button, 2);
            button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            grid.Children.Add(button);
            return button;
        }

        // Shown for kinds that cannot be added yet: visible but disabled.
        var comingSoon = AddAction("Add", "IsComingLater");
        comingSoon.IsEnabled = false;

        var server = AddAction("Add", "IsServer");
        server.Click += OnAddAccountClick;

        var microsoft = AddAction("Sign in", "IsMicrosoft");
        microsoft.Click += OnMicrosoftClick;

        // Single-file sources share their handler with the offline flyout's file item.
        var file = AddAction("Add", "IsPst");
        file.Click += OnImportFileClick;

        // This button has no Click handler of its own; it opens the flyout, and each menu item
        // reuses the folder or file import handler.
        var offline = AddAction("Add", "IsFiles");
        var folderItem = new MenuItem { Header = "A folder of .eml files…" };
        folderItem.Click += OnImportFolderClick;
        var fileItem = new MenuItem { Header = "An mbox or .eml file…" };
        fileItem.Click += OnImportFileClick;
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        flyout.Items.Add(folderItem);
        flyout.Items.Add(fileItem);
        offline.Flyout = flyout;

        return card;
    }
}
