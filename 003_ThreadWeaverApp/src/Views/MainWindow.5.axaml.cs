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
    /// Tracks the last state so the restore-from-minimized transition can be detected. The property
    /// change args are handled here only for the new value.
    /// </summary>
    private WindowState _prevState = WindowState.Normal;

    public MainWindow()
    {
        InitializeComponent();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        Log("MainWindow init start (login config load on next line)");

        // Microsoft login is the default. If reading the config throws, the failure is logged and
        // this default stands.
        bool useMsLogin = true;
        try
        {
            // ReadConfigUseAzureAuth is a cheap file read; HttpClient creation and
            // MSAL construction inside the factory / MsLogin service are the work.
            var cfg = ThreadWeaver.App.Services.LoginConfig.ReadConfigUseAzureAuth();
            Log($"LoginConfig read: UseAzureAuth={cfg} (+{sw.ElapsedMilliseconds}ms)");
            useMsLogin = cfg;
        }
        catch (Exception ex)
        {
            Log($"LoginConfig read FAILED: {ex.GetType().Name} {ex.Message}");
        }

        try
        {
            // View-model construction failures are logged and rethrown, so the window never opens
            // without a DataContext.
            DataContext = useMsLogin ? new MsLoginViewModel() : new LoginViewModel();
            Log($"DataContext set: {(useMsLogin ? "MsLoginViewModel" : "LoginViewModel")} (+{sw.ElapsedMilliseconds}ms)");
        }
        catch (Exception ex)
        {
            Log($"DataContext construction FAILED: {ex.GetType().Name} {ex.Message}");
            throw;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        Log("Window OnOpened (real activation)");
        base.OnOpened(e);
    }

    /// <summary>
    /// Appends timestamped lines to a perf.log under the temp folder. Every exception is swallowed,
    /// so logging can never break window startup.
    /// </summary>
    private static void Log(string msg)
    {
        try
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ThreadWeaverLogs");
            System.IO.Directory.CreateDirectory(dir);
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] [MainWindow] {msg}{Environment.NewLine}";
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "perf.log"), line);
        }
        catch { }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == WindowStateProperty)
        {
            var newState = (WindowState)e.NewValue!;
            // Only minimized-to-normal triggers the hide and show cycle. Minimized-to-maximized
            // does not.
            if (_prevState == WindowState.Minimized && newState == WindowState.Normal)
            {
                // On macOS with a transparent titlebar + extended content, Avalonia
                // doesn't reliably repaint the toolbar until a full Show() cycle happens.
                Hide();
                Show();
            }
            _prevState = newState;
        }
    }

    public void OnWhyClick(object? sender, EventArgs e)
    {
        // The menu item inherits the row's Conversation as its DataContext, while the window's
        // DataContext is the main view model. Both type checks must pass or the click does
        // nothing.
        if (sender is Control c && c.DataContext is ThreadWeaver.Core.Conversation conv && DataContext is MainViewModel vm)
            _ = vm.ExplainConversationAsync(conv);
    }

    public void OnMergeClick(object? sender, EventArgs e)
    {
        if (sender is Control c && c.DataContext is ThreadWeaver.Core.Conversation conv && DataContext is MainViewModel vm)
            vm.OpenMergeDialog(new[] { conv.Id! });
    }

    private PathIcon CreateIcon(string resourceKey, double size)
    {
        return new PathIcon
        {
            Data = this.FindResource(resourceKey) as Geometry,
            Width = size,
            Height = size,
        };
    }

    private Control BuildConversationRow()
    {
        var row = new Border
        {
            Margin = new Thickness(27, 0, 0, 0),
            BorderThickness = new Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent,
        };
        // Bindings here resolve against the row's DataContext, a Conversation, whose properties
        // supply the accent, title, preview and badges.
        row.Bind(Border.BorderBrushProperty, new Binding("AccentBrush"));

        // Context menu
        var excludeItem = new MenuItem { Icon = CreateIcon("IconEyeOff", 14) };
        excludeItem.Bind(MenuItem.HeaderProperty, new Binding("Menu.ExcludeHeader"));
        excludeItem.Bind(MenuItem.CommandProperty, new Binding("Menu.ExcludeCommand"));
        // Exclude and include have separate visibility bindings, so normally only one of the two
        // shows for a given conversation.
        excludeItem.Bind(Visual.IsVisibleProperty, new Binding("Menu.CanExclude"));

        var includeItem = new MenuItem();
        includeItem.Bind(MenuItem.HeaderProperty, new Binding("Menu.IncludeHeader"));
        includeItem.Bind(MenuItem.CommandProperty, new Binding("Menu.IncludeCommand"));
        includeItem.Bind(Visual.IsVisibleProperty, new Binding("Menu.CanInclude"));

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
        menu.Items.Add(excludeItem);
        menu.Items.Add(includeItem);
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
        row.Child = grid;

        var textPanel = new StackPanel();
        // Column 0 is star-sized, so the title and preview take the remaining width and trim with
        // an ellipsis. Column 1 sizes to the date and badges.
        Grid.SetColumn(textPanel, 0);
        grid.Children.Add(textPanel);

        var title = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        textPanel.Children.Add(title);

        var preview = new TextBlock
        {
            Classes = { "muted" },
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        preview.Bind(TextBlock.TextProperty, new Binding("Preview"));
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
        date.Bind(TextBlock.TextProperty, new Binding("DateDisplay"));
        infoPanel.Children.Add(date);

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        infoPanel.Children.Add(badges);

        var attachmentIcon = CreateIcon("IconPaperclip", 12);
        // Bound as a resource observable so the muted colour follows theme changes.
        attachmentIcon.Bind(PathIcon.ForegroundProperty, attachmentIcon.GetResourceObservable("TwTextMuted"));
        attachmentIcon.Bind(Visual.IsVisibleProperty, new Binding("HasAttachments"));
        badges.Children.Add(attachmentIcon);

        var countText = new TextBlock
        {
            FontSize = 11,
            Classes = { "muted" },
        };
        countText.Bind(TextBlock.TextProperty, new Binding("MessageCount"));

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
