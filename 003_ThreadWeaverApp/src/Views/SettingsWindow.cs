using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using ThreadWeaver.App.Data;
using ThreadWeaver.Core;
using ThreadWeaver.Core.Data;
using ThreadWeaver.Core.Sources;
using ThreadWeaver.Core.Sources.Microsoft;
using ThreadWeaver.Core.Sources.Offline;
using ThreadWeaver.Core.Sources.Classify;
using ThreadWeaver.Sync;

namespace ThreadWeaver.App.Views;

/// <summary>
/// Manages configured sources — add/remove/test the Microsoft identities
/// and offline files we sync. Plus a small "Where's my data?" diagnostic
/// panel that shows the actual SQLite file paths, because that question
/// will get asked exactly once in the support forum and never again.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        var paths = AppHost.Paths;
        DataPathText.Text = paths.TwDb;
        FoundationPathText.Text = paths.TfDb;
    }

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
        // expose Name, Description, Kind and the Is* flags. A renamed property fails silently and
        // shows nothing.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(name);

        var description = new TextBlock
        {
            Classes      = { "muted" },
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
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
        var comingSoon = AddAction("Add", "IsComingSoon");
        comingSoon.IsEnabled = false;

        var server = AddAction("Add", "IsServer");
        server.Click += OnAddServerClick;

        var microsoft = AddAction("Sign in", "IsMicrosoft");
        microsoft.Click += OnMicrosoftClick;

        // Single-file sources share their handler with the offline flyout's file item.
        var file = AddAction("Add", "IsSingleFile");
        file.Click += OnImportFileClick;

        // This button has no Click handler of its own; it opens the flyout, and each menu item
        // reuses the folder or file import handler.
        var offline = AddAction("Add", "IsOffline");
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

    private async void OnMicrosoftClick(object? sender, RoutedEventArgs e)
    {
        var (id, test) = await MicrosoftEntraDialog.ShowAsync(this);
        // A null id means no account was added, so the account list is left untouched.
        if (id is null) return;

        // Test connection immediately so the user doesn't have to wait for
        // the next sync cycle to find out the consent flow rejected.
        if (test is not null && !test.Success)
        {
            var msg = new MessageBox("Connection test failed",
                $"We added the account, but the test connection failed:\n\n{test.Error}\n\nYou can re-test from this window or just let the next sync try again.");
            await msg.ShowDialog(this);
        }
        // Always rebuild the account list — even on a failed test the row
        // is enabled, so the next sync cycle will retry against it.
        OnClosed(EventArgs.Empty);
    }

    private async void OnImportFolderClick(object? sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Pick a folder of .eml files" };
        var picked = await dlg.ShowAsync(this);
        // A cancelled picker yields null or empty; nothing is written in that case.
        if (string.IsNullOrEmpty(picked)) return;

        try
        {
            // The context is disposed on every exit from the try, including the early return for a
            // duplicate.
            using var ctx = AppHost.Paths.OpenWriteContext();
            // Only live offline accounts count, so a deleted account with the same key does not
            // block importing that folder again.
            var offline = ctx.Accounts
                .Where(a => !a.IsDeleted && a.Provider == MailSourceTypes.Offline)
                .ToList();
            // The "folder:" prefix keeps folder keys apart from the "file:" keys used for single
            // files. For example, picking C:\Mail gives "folder:C:\Mail". The duplicate check
            // compares this whole string, so the same folder picked twice is caught.
            var scope = $"folder:{picked}";
            if (offline.Any(a => a.ProviderAccountKey == scope))
            {
                var dup = new MessageBox("Already imported",
                    $"An account for that folder already exists. Right-click within the message list to re-sync it.");
                await dup.ShowDialog(this);
                return;
            }

            ctx.Accounts.Add(new AccountEntity
            {
                Provider               = MailSourceTypes.Offline,
                ProviderAccountKey     = scope,
                DisplayName            = picked,
                EmailAddress           = null,
                IsEnabled              = true,
                SyncIntervalMinutes    = 0,
                AuthContextJson        = "{}",
            });
            await ctx.SaveChangesAsync();
            // We can't call RunSource here because the source needs the
            // folder registered. Sources are re-instantiated on each
            // SyncCoordinator instance per app start; the user simply
            // closes + reopens the window. We raise a passive event so
            // MainWindow can rebuild its account widgets.
            OnClosed(EventArgs.Empty);
        }
        catch (Exception ex)
        {
            var err = new MessageBox("Couldn't import folder", ex.Message);
            await err.ShowDialog(this);
        }
    }

    private async void OnImportFileClick(object? sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            AllowMultiple = false,
            Filters = { new FileDialogFilter { Name = "Mail files", Extensions = ["eml", "mbox", "mbx"] } }
        };
        var picked = await dlg.ShowAsync(this);
        // AllowMultiple is false, so only the first entry is ever used; a cancel gives null or an
        // empty array.
        if (picked is null || picked.Length == 0) return;
        var path = picked[0];

        try
        {
            using var ctx = AppHost.Paths.OpenWriteContext();
            var scope = $"file:{path}";
            var existing = ctx.Accounts.FirstOrDefault(a => !a.IsDeleted
                                                          && a.Provider == MailSourceTypes.Offline
                                                          && a.ProviderAccountKey == scope);
            if (existing is not null)
            {
                var dup = new MessageBox("Already imported",
                    "An account for that file already exists.");
                await dup.ShowDialog(this);
                return;
            }
            ctx.Accounts.Add(new AccountEntity
            {
                Provider               = MailSourceTypes.Offline,
                ProviderAccountKey     = scope,
                DisplayName            = Path.GetFileName(path),
                EmailAddress           = null,
                IsEnabled              = true,
                SyncIntervalMinutes    = 0,
                AuthContextJson        = "{}",
            });
            await ctx.SaveChangesAsync();
            OnClosed(EventArgs.Empty);
        }
        catch (Exception ex)
        {
            var err = new MessageBox("Couldn't import file", ex.Message);
            await err.ShowDialog(this);
        }
    }
}
