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
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    // ---- item templates ---------------------------------------------------
    private static Control BuildAttachmentItem()
    {
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Center };
        button.Classes.Add("link");
        // The item's DataContext must expose OpenCommand and Name.
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        ToolTip.SetTip(button, "Open");
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 11.5
        };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        button.Content = text;
        return button;
    }

    private static Control BuildReasonRow()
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
}
