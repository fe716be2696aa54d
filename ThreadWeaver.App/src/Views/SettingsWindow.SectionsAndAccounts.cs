using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

/// <summary>
/// Settings, in one window: a column of sections down the side and the options for the
/// section you picked.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Lets a caller that keeps an instance open switch which section it shows.
    /// </summary>
    public void OpenSection(string name)
    {
        if (DataContext is not SettingsViewModel vm) return;
        // Names match case-insensitively. With no match, or no SettingsViewModel as DataContext,
        // the current section stays as it was.
        var match = vm.Sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (match is not null) vm.Selected = match;
    }

    /// <summary>One row in the list of sections down the side: an icon and its name.</summary>
    internal static IDataTemplate SectionTemplate { get; } =
        new FuncDataTemplate<SettingsSection>((_, _) => BuildSectionRow());

    /// <summary>One connected account: its name and status, and the buttons that act on it.</summary>
    internal IDataTemplate ConnectedAccountTemplate =>
        new FuncDataTemplate<ConnectedAccountViewModel>((_, _) => BuildConnectedAccountRow());

    private static Control BuildSectionRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(12, 9, 12, 9),
        };

        var icon = new PathIcon { Width = 15, Height = 15 };
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        // Binding to the resource observable rather than reading it once lets the icon's colour
        // follow a theme change while the row is shown.
        icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("TwTextMuted"));
        row.Children.Add(icon);

        var label = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(label);

        return row;
    }

    /// <summary>
    /// This is an instance method, not static like the section row, because the Edit button's
    /// Click handler is wired to this window's own OnEditAccountClick.
    /// </summary>
    private Control BuildConnectedAccountRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4),
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 14 };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(title);

        // Wrapping keeps a long summary inside the star column instead of pushing the buttons off
        // the row.
        var detail = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        text.Children.Add(detail);
        row.Children.Add(text);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        // The buttons sit in the Auto column, so the name and summary take only the width left
        // over.
        Grid.SetColumn(buttons, 1);

        var edit = GhostButton("Edit", "Change servers (incoming and outgoing) or the password");
        edit.Bind(IsVisibleProperty, new Binding("CanEdit"));
        edit.Click += OnEditAccountClick;
        buttons.Children.Add(edit);

        var syncNow = GhostButton("Sync now", "Fetch new mail now (it also happens every 10 minutes)");
        syncNow.Bind(Button.CommandProperty, new Binding("SyncCommand"));
        syncNow.Bind(IsVisibleProperty, new Binding("CanSync"));
        buttons.Children.Add(syncNow);

        var signInAgain = GhostButton("Sign in again", "If Microsoft asks you to sign in again (password changed, or access revoked)");
        signInAgain.Bind(Button.CommandProperty, new Binding("SignInCommand"));
        signInAgain.Bind(IsVisibleProperty, new Binding("CanSignIn"));
        buttons.Children.Add(signInAgain);

        var remove = GhostButton("Remove", "Takes its mail out of ThreadWeaver and forgets the saved password. Your files and mailbox aren't touched.");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // Remove has no visibility binding, so it shows on every account, unlike the three buttons
        // above it.
        buttons.Children.Add(remove);

        row.Children.Add(buttons);
        return row;

        static Button GhostButton(string content, string tip)
        {
            var button = new Button { Content = content };
            button.Classes.Add("ghost");
            ToolTip.SetTip(button, tip);
            return button;
        }
    }

    private async void OnAddAccountClick(object? sender, RoutedEventArgs e)
    {
        // The clicked control inherits the row's item as its DataContext; a click from anything
        // not bound to an account kind does nothing.
        if ((sender as Control)?.DataContext is not AccountKindViewModel kind) return;
        // The wizard asks who you are and signs in; it gives back the stored account's id,
        // or 0 when nothing was stored.
        var storedId = await new AddAccountWindow
        {
            DataContext = new AddAccountViewModel(Vm.Main.Mail, kind.Kind),
        }.ShowDialog<long>(this);

        if (storedId == 0)
            return;

        // The new account syncs in the background, without making the window wait.
        Vm.Main.SyncAccountAsync(storedId);
        // Refresh runs straight after the sync has been started, not after it finishes, so the new
        // account is listed before its mail has arrived.
        Vm.Main.Refresh();
        Close();
    }

    private async void OnEditAccountClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ConnectedAccountViewModel account) return;
        // The dialog is awaited so the settings window stays behind it until it closes; the id it
        // returns is not used here.
        await new AddAccountWindow { DataContext = new AddAccountViewModel(Vm.Main.Mail, account.Account) }.ShowDialog<long>(this);
    }
}
