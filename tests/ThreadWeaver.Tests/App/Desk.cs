using Avalonia.Controls;
using Avalonia.VisualTree;
using ThreadWeaver.App.Services;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.App.Views;

namespace ThreadWeaver.Tests.App;

/// <summary>The app as App.cs puts it together: a MailService on a data folder, the main view model and its window.</summary>
internal sealed class Desk : IDisposable
{
    public TempFolder Dir { get; } = new();
    public MailService Mail { get; }
    public MainWindowViewModel Vm { get; }
    public MainWindow Window { get; }

    public Desk()
    {
        Mail = new MailService(Dir.File("data"));
        Vm = new MainWindowViewModel(Mail);
        Window = new MainWindow { DataContext = Vm };
        Window.Show();
    }

    public static async Task<Desk> WithSample()
    {
        var desk = new Desk();
        await desk.Vm.ImportSampleCommand.ExecuteAsync(null);
        await TestApp.Settle(100);
        return desk;
    }

    /// <summary>The controls of a type that are showing in a window.</summary>
    public static List<T> Shown<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible).ToList();

    public List<string> ShownTexts() => Shown<TextBlock>(Window).Select(t => t.Text ?? "").ToList();

    public void Dispose()
    {
        Window.Close();
        Mail.Dispose();
        Dir.Dispose();
    }
}
