/*
 * Dialog window that closes with result true when its NewConversationViewModel raises Finished,
 * and with false when cancel is clicked.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class NewConversationWindow : Window
{
    public NewConversationWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Subscribes whenever a NewConversationViewModel becomes the DataContext.
        if (DataContext is NewConversationViewModel vm)
        {
            vm.Finished += (_, _) =>
            {
                // The argument becomes the dialog result, so true signals completion.
                Close(true);
            };
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // False signals cancellation.
        Close(false);
    }
}
