/*
 * Code-behind for the settings window: it sets item templates for three lists, closes itself when
 * the view model asks, and forwards sign-in and import clicks to the view model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // Templates are set after InitializeComponent because the named lists exist only once the
        // XAML has loaded.
        SectionList.ItemTemplate = SectionTemplate;
        AccountList.ItemTemplate = ConnectedAccountTemplate;
        // The lambda ignores its item, so every account kind gets the same freshly built card.
        KindList.ItemTemplate = new FuncDataTemplate<AccountKindViewModel>((_, _) => BuildSourceKindCard());
    }

    /// <summary>
    /// The cast throws unless a SettingsViewModel is set, so the click handlers need one.
    /// </summary>
    private SettingsViewModel Vm => (SettingsViewModel)DataContext!;

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is SettingsViewModel vm)
            vm.RequestClose += (_, _) => Close();
    }

    private async void OnMicrosoftClick(object? sender, RoutedEventArgs e)
        => await Vm.SignInMicrosoftAsync(owner: null);

    private async void OnImportFolderClick(object? sender, RoutedEventArgs e)
    {
        var path = await ImportPicker.PickFolderAsync(this);
        // A null path from the picker leaves the window open.
        if (path is null) return;
        Vm.Import(path);
        Close();
    }

    private async void OnImportFileClick(object? sender, RoutedEventArgs e)
    {
        var path = await ImportPicker.PickFileAsync(this);
        if (path is null) return;
        Vm.Import(path);
        Close();
    }
}
