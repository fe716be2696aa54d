/*
 * Starts the desktop app by reading command-line switches and creating one mail service, which is
 * shared with the main window's view model and disposed when the desktop lifetime exits. Once the
 * main window opens, further switches drive the view model in a fixed order: import, search, open
 * a topic, inspect, download, then at most one dialog, and finally an optional screenshot of the
 * window shown last.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ThreadWeaver.App.Services;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.App.Views;

namespace ThreadWeaver.App;

public class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null, so an empty array saves Has and Arg from null checks.
            var args = desktop.Args ?? Array.Empty<string>();

            var mail = new MailService(Arg(args, "--data") ?? Core.MailStore.DefaultFolder);
            var vm = new MainWindowViewModel(mail);
            var window = new MainWindow { DataContext = vm };
            desktop.MainWindow = window;

            desktop.Exit += (_, _) => mail.Dispose();

            // Light theme on request.
            if (Has(args, "--light")) vm.SetTheme(false);

            // Start a background catch-up, unless only a screenshot is wanted.
            if (!Has(args, "--screenshot")) vm.StartBackgroundSync();

            // Developer switches, applied once the window is open.
            window.Opened += async (_, _) => await RunDeveloperSwitches(args, vm, window);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task RunDeveloperSwitches(
        string[] args, MainWindowViewModel vm, MainWindow window)
    {
        if (Has(args, "--sample") && !vm.HasMail)
            await vm.ImportSampleCommand.ExecuteAsync(null);

        if (Arg(args, "--import") is { } exportFile)
            await vm.ImportAsync(exportFile);

        if (Arg(args, "--search") is { } term)
            vm.SearchText = term;

        if (Arg(args, "--open") is { } topic)
            vm.OpenTopic(topic);

        // Turn on inspection for the selected conversation.
        if (Has(args, "--inspect") && vm.SelectedConversation is { } inspected)
            inspected.IsInspecting = true;

        // Download every message of the selected conversation.
        if (Has(args, "--download") && vm.SelectedConversation is { } downloadable)
        {
            // ToList takes a snapshot, so the loop walks a fixed list even if Items changes while
            // a download is awaited.
            foreach (var bubble in downloadable.Items.OfType<MessageBubbleViewModel>().ToList())
                await bubble.DownloadCommand.ExecuteAsync(null);
        }

        // This is the window to capture; it stays the main window unless a dialog below replaces
        // it.
        Avalonia.Controls.Window shown = window;

        // When --add is also given, --new is skipped, so the account dialog wins.
        if (Has(args, "--new") && Arg(args, "--add") is null)
        {
            var newWindow = window.CreateNewConversationWindow();
            if (newWindow.DataContext is NewConversationViewModel nvm && Arg(args, "--to") is { } to)
                nvm.ToText = to;
            // ShowDialog is not awaited, so the method goes on to the screenshot while the dialog
            // stays open.
            newWindow.ShowDialog<bool>(window);
            shown = newWindow;
        }

        if (Arg(args, "--add") is { } protocol)
        {
            var dialog = new AddAccountWindow
            {
                DataContext = new AddAccountViewModel(vm.Mail, protocol)
            };
            if (dialog.DataContext is AddAccountViewModel advm && Arg(args, "--address") is { } addr)
                advm.Address = addr;
            dialog.ShowDialog<long>(window);
            shown = dialog;
        }
        else if (Has(args, "--settings"))
        {
            // A missing or non-numeric value falls back to index 0: '--settings 2' gives 2, but
            // '--settings --light' gives 0.
            if (!int.TryParse(Arg(args, "--settings"), out var index)) index = 0;
            var settings = window.CreateSettingsWindow(index);
            settings.ShowDialog(window);
            shown = settings;
        }

        // Save the shown window as a screenshot, then close.
        if (Arg(args, "--screenshot") is { } screenshotPath)
            await window.SaveScreenshotAndCloseAsync(shown, screenshotPath);
    }

    private static bool Has(string[] args, string name) => Array.IndexOf(args, name) >= 0;

    /// <summary>
    /// Gives the token after the first match of name, or null if name is absent, last, or followed
    /// by another switch: ['--data','x'] gives 'x', ['--data','--light'] gives null.
    /// </summary>
    private static string? Arg(string[] args, string name)
    {
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[i + 1] : null;
    }
}
