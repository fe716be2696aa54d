// Code-behind for MainWindow.

using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThreadWeaver.Abstractions;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    // Set by App after construction (the nav host reads it for reminders).
    public ReminderManager? Reminders { get; set; }
    public IconFactory? Icons { get; set; }

    private Border? _banner;
    private TextBlock? _bannerText;
    private Button? _bannerDismiss;
    private ContextMenu? _addMenu;
    private ToggleButton? _btnNotes, _btnTasks;
    private Border? _navHost;
    private UserControl? _current;
    private FontFamily? _uiFont;

    public MainWindow()
    {
        InitializeComponent();
        _uiFont = new FontFamily("DejaVu Sans");
        _banner = this.FindControl<Border>("UpdateBanner");
        _bannerText = this.FindControl<TextBlock>("UpdateText");
        _bannerDismiss = this.FindControl<Button>("BtnDismissBanner");
        _addMenu = this.FindControl<ContextMenu>("AddMenu");
        _btnNotes = this.FindControl<ToggleButton>("BtnNotes");
        _btnTasks = this.FindControl<ToggleButton>("BtnTasks");
        _navHost = this.FindControl<Border>("NavHost");
        if (_bannerDismiss is not null) _bannerDismiss.Click += (_, _) => HideUpdateBanner();
    }

    /// <summary>
    /// The flag is ignored. This only delegates to the default constructor.
    /// </summary>
    public MainWindow(bool _) : this() { }

    // ---- notes / tasks nav ------------------------------------------------
    public void ShowNotes()
    {
        SetNav(notes: true);
        Show(new NotesView());
    }

    public void ShowTasks(TaskFilter? filter = null)
    {
        SetNav(notes: false);
        // A new view is built on every call, so the previous view's state is dropped.
        Show(new TasksView(Reminders, filter));
    }

    private void SetNav(bool notes)
    {
        if (_btnNotes is not null) _btnNotes.IsChecked = notes;
        if (_btnTasks is not null) _btnTasks.IsChecked = !notes;
    }

    private void Show(UserControl view)
    {
        if (_navHost is not null) _navHost.Child = view;
        // _current is tracked even when the host control is missing.
        _current = view;
    }

    // ---- item templates ---------------------------------------------------
    private static Control BuildLinkButton()
    {
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Center };
        button.Classes.Add("link");
        // The item's DataContext must expose OpenCommand and Title.
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        ToolTip.SetTip(button, "Open");
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 11.5
        };
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        button.Content = text;
        return button;
    }

    private static Control BuildSummaryCard()
    {
        var border = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 6)
        };
        border.Classes.Add("summary");
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            LineHeight = 18
        };
        // An empty binding path binds to the item itself, so each item must render as text
        // directly.
        text.Bind(TextBlock.TextProperty, new Binding());
        border.Child = text;
        return border;
    }

    // ---- custom title bar -------------------------------------------------
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag. Other buttons pass through.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    /// <summary>
    /// Each click toggles between maximized and normal.
    /// </summary>
    private void OnMaximizeClick(object? sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;

    // ---- single + context menu (left and right click) --------------------
    private void OnAddButtonClick(object? sender, RoutedEventArgs e)
    {
        // The button opens the menu on a plain click as well as through its context menu.
        if (_addMenu is not null) _addMenu.IsOpen = true;
    }

    /// <summary>
    /// These tasks are not awaited, so the handler returns before the item exists.
    /// </summary>
    private void OnMenuNewNote(object? s, RoutedEventArgs e) { ShowNotes(); _ = NewNoteAsync(); }
    private void OnMenuNewTask(object? s, RoutedEventArgs e) { ShowTasks(); _ = NewTaskAsync(); }
    private void OnMenuNewFolder(object? s, RoutedEventArgs e) { ShowNotes(); _ = NewFolderAsync(); }

    private async System.Threading.Tasks.Task NewNoteAsync()
    {
        // The App creates the note first. ShowNotes then installs a fresh NotesView, so the lookup
        // below runs against that new view's model.
        string id = await ((App)Application.Current!).NewNoteAsync();
        ShowNotes();
        if (_navHost?.Child is NotesView nv && nv.DataContext is NotesViewModel vm)
        {
            // The refresh must finish before the tree is searched, or the new id may be absent. If
            // no node matches, nothing is selected.
            await vm.RefreshCommand.ExecuteAsync(null);
            var hit = vm.Root.Flatten().FirstOrDefault(n => n.Item.Id == id);
            if (hit is not null) vm.SelectNodeCommand.Execute(hit);
        }
    }

    private async System.Threading.Tasks.Task NewTaskAsync()
        => await ((App)Application.Current!).NewTaskAsync();

    private async System.Threading.Tasks.Task NewFolderAsync()
        => await ((App)Application.Current!).NewFolderAsync();

    // ---- update banner ----------------------------------------------------
    // Public entry point — always marshal to the UI thread. AppUpdater's
    // IProgress<int> callback fires on a background thread; touching control
    // properties from there raises Avalonia's "Call from invalid thread" and
    // hangs the app at the end of the update.
    public void ShowUpdateAvailable(string version, string body, string releaseUrl)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            ShowUpdateAvailableOnUi(version, body, releaseUrl);
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ShowUpdateAvailableOnUi(version, body, releaseUrl));
    }

    /// <summary>
    /// Marshalled the same way as ShowUpdateAvailable. The percent is shown as given, with no
    /// clamping.
    /// </summary>
    public void ShowUpdateProgress(int percent)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            ShowUpdateProgressOnUi(percent);
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ShowUpdateProgressOnUi(percent));
    }

    public void ShowUpdateError(string message)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            ShowUpdateErrorOnUi(message);
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ShowUpdateErrorOnUi(message));
    }

    // Back-compat overloads.
    public void ShowUpdateAvailable(string version, string body)
        => ShowUpdateAvailable(version, body, string.Empty);

    /// <summary>
    /// This is a no-op until App assigns Icons. All four gear paths get the same colour so the icon
    /// reads as one shape.
    /// </summary>
    private void SetHasUpdateOnUi(bool hasUpdate)
    {
        if (Icons is null) return;
        var color = hasUpdate ? Color.Parse("#FFC107") : Color.Parse("#FFFFFF");
        foreach (var path in new[] { "PathGear", "PathGearMask", "PathGearHole", "PathGearCore" })
            Icons.Set(this, path, color);
    }

    private void ShowUpdateAvailableOnUi(string version, string body, string releaseUrl)
    {
        // Without the banner control, nothing else runs here: no indicator, no dialog.
        if (_banner is null) return;
        _banner.IsVisible = true;

        // Indicator stays on so the user can still revisit later (via Settings dialog link or tray).
        SetHasUpdateOnUi(true);

        var dlg = new UpdateDialog(version, body, releaseUrl);
        // The dialog's choice is read only after it closes. Install rewrites the banner before
        // starting the download, so the first progress report replaces a line that already names
        // the version. Any other choice leaves the banner showing the version as ready.
        dlg.Closed += (_, _) =>
        {
            if (dlg.Action == UpdateAction.InstallUpdate)
            {
                if (_bannerText is not null) _bannerText.Text = $"Downloading ThreadWeaver {version}…";
                _ = BeginUpdateAsync();
            }
            else if (dlg.Action == UpdateAction.OpenReleasesPage)
            {
                _ = ThreadWeaver.App.ExternalLauncher.OpenUrlAsync(
                    "https://updates.example/ThreadWeaver/releases");
                if (_bannerText is not null)
                    _bannerText.Text = $"ThreadWeaver {version} is ready";
            }
            else
            {
                // Later — collapse back to the small corner banner.
                if (_bannerText is not null)
                    _bannerText.Text = $"ThreadWeaver {version} is ready";
            }
        };
        dlg.Show(this);
    }

    private void ShowUpdateProgressOnUi(int percent)
    {
        if (_bannerText is not null) _bannerText.Text = $"Downloading ThreadWeaver… {percent}%";
    }

    private void ShowUpdateErrorOnUi(string message)
    {
        if (_bannerText is not null) _bannerText.Text = $"Update failed: {message}";
    }

    public void HideUpdateBanner()
    {
        // This only hides the banner. The gear colour set by SetHasUpdateOnUi stays.
        if (_banner is not null) _banner.IsVisible = false;
    }
}
