/*
 * When an AddAccountViewModel becomes the data context, its Finished event closes the window and
 * returns AddedAccountId as the dialog result; cancelling returns zero instead.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class AddAccountWindow : Window
{
    public AddAccountWindow() => InitializeComponent();

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (this.DataContext is AddAccountViewModel vm)
            vm.Finished += (_, _) => this.Close(vm.AddedAccountId);
    }

    /// <summary>
    /// The result is 0L, a long literal.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => this.Close(0L);
}
