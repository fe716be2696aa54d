/*
 * Dialog that closes with a result of the selected item's header Id, or 0 when cancelled or
 * nothing is selected.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MergeWindow : Window
{
    public MergeWindow()
    {
        InitializeComponent();
    }

    private void OnMergeClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = (MergeViewModel)DataContext!;

        // A missing selection also closes with 0, the same result as Cancel.
        Close(viewModel.Selected?.Header.Id ?? 0L);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(0L);
    }
}
