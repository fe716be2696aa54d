/*
 * Builds the code-defined Avalonia controls for label lists and date separators. A label panel
 * lays chips out horizontally, and each chip shows its bound item as text. A date separator puts a
 * caption between two one-pixel divider lines in a three-column grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ThreadWeaver.App.ViewModels;

namespace ThreadWeaver.App.Views;

public partial class MainWindow : Window
{
    private static Panel BuildLabelsPanel() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6
    };

    /// <summary>
    /// The empty Binding targets the DataContext itself, so each chip displays its whole item
    /// rather than a property of it.
    /// </summary>
    private static Control BuildLabelChip() => new Border
    {
        Classes = { "pill" },
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontSize = 11.5,
            Classes = { "muted" }
        }
    };

    private static Control BuildDateSeparator()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(0, 16, 0, 6)
        };

        grid.Children.Add(CreateDividerLine(0));

        var caption = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Text"),
            Classes = { "muted" },
            FontSize = 12,
            Margin = new Thickness(12, 0, 12, 0)
        };
        Grid.SetColumn(caption, 1);
        grid.Children.Add(caption);

        grid.Children.Add(CreateDividerLine(2));
        return grid;
    }

    private static Border CreateDividerLine(int column)
    {
        var line = new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(line, column);
        // Binding through the resource observable keeps the line colour in step if the "TwDivider"
        // resource changes, such as on a theme switch.
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("TwDivider"));
        return line;
    }
}
