using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ThreadWeaver.App.Controls;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    private ChatPanel? _composerRef;

    /// <summary>
    /// A null DataContext yields null rather than an exception, so the first member access fails;
    /// the constructor needs XAML to have set a MainViewModel.
    /// </summary>
    private MainViewModel VM => (MainViewModel)DataContext!;

    // Empty host panel for the avatar stack.
    private static readonly FuncTemplate<Panel?> AvatarPanelTemplate = new(() => new Panel());

    // Round account avatar: ring border with centred initials.
    private static readonly FuncDataTemplate<object> AvatarTemplate = new((_, _) => BuildAvatar());

    public MainWindow()
    {
        InitializeComponent();
        var vm = VM;

        Open.AddHandler(ChatPanel.GenerateRequestedEvent,
            new EventHandler<MainViewModel.GenerateRequestEventArgs>(vm.OnGenerateRequested));
        Open.AddHandler(ChatPanel.AutonomousRequestedEvent,
            new EventHandler<MainViewModel.AutonomousRequestEventArgs>(vm.OnAutonomousRequested));
        Open.AddHandler(ChatPanel.NarrateRequestedEvent, vm.OnNarrateRequested);
        Open.AddHandler(ChatPanel.PayloadAuthorToggledEvent, vm.OnPayloadAuthorToggled);
        Open.AddHandler(ChatPanel.MarkProjectRequestedEvent, vm.OnMarkProjectRequested);
        Open.AddHandler(ChatPanel.CancelRequestedEvent, vm.OnCancelRequested);
        Open.SetNeighborLlm(vm.NeighborLlm);
        Open.SetBlocksSource(vm.Blocks);
        ComposerHost.Content = _composerRef = new ChatPanel();
        _composerRef.SetComposerMode();
        Application.Current!.ActualThemeVariantChanged += OnThemeChanged;

        bool firstRun = vm.FirstRunCheck();
        // Opacity and hit-testing are switched together, so exactly one of the two tabs is shown
        // and clickable.
        AttachedProperties.SetContentOpacity(FirstRunTab, firstRun ? 1 : 0);
        FirstRunTab.IsHitTestVisible = firstRun;
        ModelSectionTitle.FontWeight = firstRun ? FontWeight.Bold : FontWeight.Normal;
        AttachedProperties.SetContentOpacity(SettingsTab, firstRun ? 0 : 1);
        SettingsTab.IsHitTestVisible = !firstRun;

        // firstRun is captured once here, so for the window's lifetime the API key is committed
        // only when the app did not start in first-run mode.
        vm.Settings.SettingsChanged += () => VM.CommitSettings(updateApiKey: !firstRun);
        vm.OpenChatRequested += () => MainTabs.SelectedIndex = 0;

        vm.AccountsChanged += VM.RefreshAccountRows;
        // Filled once now, since the subscription only covers later changes.
        vm.RefreshAccountRows();
        AvatarBuilder.RoundContainer(VM.GitHubAvatarUser, 32);
        AvatarBuilder.RoundContainer(VM.MicrosoftAvatarUser, 32);

        ProjectSyncEnabled.IsChecked = vm.ProjectSyncEnabled;
        ProjectSyncCode.IsChecked = vm.ProjectSyncCode;
        ProjectSyncWorkItems.IsChecked = vm.ProjectSyncWorkItems;
        // The enum value is used as the item index, so the combo's item order must match the
        // enum's declaration order.
        ProjectSyncChatMode.SelectedIndex = (int)vm.ProjectSyncChatMode;
        ProjectSyncTeam.Text = vm.ProjectSyncTeam;
        // Only "google" selects index 1; any other value, including null, selects 0.
        ProjectSyncProvider.SelectedIndex = vm.ProjectSyncProvider == "google" ? 1 : 0;
        vm.ProjectGroupRefresh += VM.RefreshProjectGroupUi;
        ProjectGroupCombo.SelectionChanged += VM.OnProjectGroupComboChanged;
        VM.SaveProjectGroupRequested += VM.SaveProjectSyncGroup;
        VM.RemoveProjectGroupRequested += VM.RemoveProjectSyncGroup;
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Every change of the actual theme resets the requested variant to Default.
        if (Application.Current is { } app) app.RequestedThemeVariant = ThemeVariant.Default;
    }

    /// <summary>
    /// Size sets both width and height, so the badge is round only when CornerRadius is half of
    /// Size, e.g. 16 for 32.
    /// </summary>
    private static Control BuildAvatar()
    {
        var initials = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));

        var avatar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = initials,
        };
        avatar.Bind(Layoutable.WidthProperty, new Binding("Size"));
        avatar.Bind(Layoutable.HeightProperty, new Binding("Size"));
        avatar.Bind(Border.CornerRadiusProperty, new Binding("CornerRadius"));
        avatar.Bind(Layoutable.MarginProperty, new Binding("Margin"));
        avatar.Bind(Border.BackgroundProperty, new Binding("Background"));
        // The ring brush comes from the TwAvatarRing resource, not the data item.
        avatar.Bind(Border.BorderBrushProperty, avatar.GetResourceObservable("TwAvatarRing"));
        avatar.Bind(Border.BorderThicknessProperty, new Binding("RingThickness"));
        return avatar;
    }
}
