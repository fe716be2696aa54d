/*
 * Shows the platform folder or file picker through the owner window's storage provider and turns
 * the one chosen item into a local filesystem path. Each method awaits the picker, takes the first
 * result, and returns null when the user cancels or the item has no local path.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ThreadWeaver.App.Views;

/// <summary>Opens Avalonia's native file / folder pickers.</summary>
public static class ImportPicker
{
    public static async Task<string?> PickFolderAsync(TopLevel owner)
    {
        var provider = owner.StorageProvider;
        var opts = new FolderPickerOpenOptions
        {
            Title = "Choose a folder of saved emails",
            AllowMultiple = false,
        };

        var result = await provider.OpenFolderPickerAsync(opts);
        // Cancelling yields an empty list, so FirstOrDefault gives null here.
        var folder = result.FirstOrDefault();
        return folder?.TryGetLocalPath();
    }

    public static async Task<string?> PickFileAsync(TopLevel owner)
    {
        var provider = owner.StorageProvider;
        var opts = new FilePickerOpenOptions
        {
            Title = "Choose a .pst, mbox or .eml file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Email (.pst, mbox, .eml)")
                {
                    // This filter also accepts .ost and .mbx, which its label does not name; the
                    // last entry lets any file be picked.
                    Patterns = new[] { "*.pst", "*.ost", "*.mbox", "*.mbx", "*.eml" },
                },
                new FilePickerFileType("Outlook data file (.pst)")
                {
                    Patterns = new[] { "*.pst", "*.ost" },
                },
                FilePickerFileTypes.All,
            },
        };

        var result = await provider.OpenFilePickerAsync(opts);
        var file = result.FirstOrDefault();
        return file?.TryGetLocalPath();
    }
}
