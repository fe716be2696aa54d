/*
 * Main window code-behind that turns clicks into modal dialogs and view-model calls. Every handler
 * reaches the shared MainWindowViewModel through Vm, so DataContext must hold that type before any
 * handler runs. The new conversation, merge and settings dialogs open with this window as owner.
 * Their results, a bool or a conversation id, decide whether Vm is updated. A helper renders a
 * window to an image file and then closes the windows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        BuildLayout();
    }

    /// <summary>
    /// Vm is read fresh on each access, so a replaced DataContext is seen at once. A DataContext of
    /// another type makes the cast throw, and a null one makes the next member access throw.
    /// </summary>
    private MainWindowViewModel Vm => (MainWindowViewModel)DataContext!;

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        await OpenSettingsAsync(0);
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        await CopyText(BubbleText(sender)?.DataContext as MessageBubbleViewModel);
    }

    private async Task CopyText(MessageBubbleViewModel? bubble)
    {
        // Nothing is copied when no bubble was found or the window has no clipboard.
        if (bubble != null && Clipboard != null)
        {
            await Clipboard.SetTextAsync(bubble.Text ?? "");
        }
    }

    private static SelectableTextBlock? BubbleText(object? menuItem)
    {
        // Walks up from the clicked menu item to its ContextMenu, then to the control it was
        // opened on, falling back to the menu's parent. A text block is returned only when that
        // control is a Border whose child is a SelectableTextBlock; any other shape gives null,
        // which CopyText ignores.
        var contextMenu = (menuItem as Control)?.FindLogicalAncestorOfType<ContextMenu>();
        var anchor = contextMenu?.PlacementTarget ?? contextMenu?.Parent;
        return (anchor as Border)?.Child as SelectableTextBlock;
    }

    private async void OnNewConversationClick(object? sender, RoutedEventArgs e)
    {
        await NewConversationAsync();
    }

    // The dialog starts on the account the current thread lives on.
    public NewConversationWindow CreateNewConversationWindow()
    {
        return new NewConversationWindow
        {
            DataContext = new NewConversationViewModel(Vm.Mail, Vm.SelectedConversation?.AccountId ?? 0)
        };
    }

    public async Task NewConversationAsync()
    {
        var dialog = CreateNewConversationWindow();
        var sent = await dialog.ShowDialog<bool>(this);
        // The model is read after the dialog closes, to get the id of the conversation it created.
        var model = (NewConversationViewModel)dialog.DataContext!;

        if (sent)
        {
            Vm.Reveal(model.CreatedConversationId, "Sent. The new conversation is open.");
        }
    }

    private void OnWhyClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ConversationRowViewModel row)
        {
            return;
        }

        Vm.InspectorOpen = true;
        Vm.SelectedSidebarItem = row;
        // The conversation is opened only when the row is not already shown. SelectedConversation
        // is checked again below rather than assumed to be set.
        if (Vm.SelectedConversation?.Id != row.Id)
        {
            Vm.OpenConversation(row.Id);
        }

        if (Vm.SelectedConversation != null)
        {
            Vm.SelectedConversation.IsInspecting = true;
        }
    }

    private async void OnInspectorMergeClick(object? sender, RoutedEventArgs e)
    {
        var header = Vm.SelectedConversation == null ? null : Vm.Mail.Store.Header(Vm.SelectedConversation.Id);
        if (header == null)
        {
            return;
        }

        // The merge dialog yields a conversation id. 0, the default when it closes without a
        // result, means no merge.
        var targetId = await new MergeWindow { DataContext = new MergeViewModel(Vm.Mail, header, Vm.PeopleNow()) }
            .ShowDialog<long>(this);

        if (targetId != 0)
        {
            Vm.Merge(header.Id, targetId);
        }
    }

    private async void OnImportFolderClick(object? sender, RoutedEventArgs e)
    {
        var picked = await ImportPicker.PickFolderAsync(this);
        if (picked != null)
        {
            await Vm.ImportAsync(picked);
        }
    }

    private async void OnImportFileClick(object? sender, RoutedEventArgs e)
    {
        var picked = await ImportPicker.PickFileAsync(this);
        if (picked != null)
        {
            await Vm.ImportAsync(picked);
        }
    }

    public Task OpenSettingsAsync(int section)
    {
        return CreateSettingsWindow(section).ShowDialog(this);
    }

    public SettingsWindow CreateSettingsWindow(int section)
    {
        // section picks the settings page by index; the settings button passes 0 for the first
        // page.
        var model = new SettingsViewModel(Vm) { SelectedSectionIndex = section };
        return new SettingsWindow { DataContext = model };
    }

    // Waits for the window to lay out, then draws it to a file and closes.
    public async Task SaveScreenshotAndCloseAsync(Window target, string path)
    {
        // A fixed 1500 ms delay gives the window time to lay out; no layout event is awaited.
        await Task.Delay(1500);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Bounds are cut down to whole pixels, so 800.6 by 600.2 becomes 800 by 600. The
            // bitmap is disposed after saving.
            using (var bitmap = new RenderTargetBitmap(
                new PixelSize((int)target.Bounds.Width, (int)target.Bounds.Height)))
            {
                bitmap.Render(target);
                bitmap.Save(path, new PngBitmapEncoderOptions());
            }

            // Another target window is closed on its own. This window is closed in either case,
            // after the image is written.
            if (target != this)
            {
                target.Close();
            }

            Close();
        });
    }
}
