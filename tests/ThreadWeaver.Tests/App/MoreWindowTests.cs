/*
 * Headless Avalonia tests of the app's smaller windows and features, each run on its own Desk. All
 * but the last test start from the imported sample mailbox. They drive view models and controls
 * directly, for example by raising Click events on buttons found through Desk.Shown. They call
 * TestApp.Settle wherever layout or background work has to finish before the visual tree,
 * clipboard or status text is read. The tests cover merging, hiding people and domains,
 * downloading attachments, copying a message, the theme switch, settings sections, re-cleaning
 * mail, screenshots, and conversation metadata saved as JSON.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.App.Views;
using ThreadWeaver.Core;
using Xunit;

namespace ThreadWeaver.Tests.App;

public sealed class MoreWindowTests
{
    [AvaloniaFact]
    public async Task The_merge_dialog_finds_a_conversation_and_merges_into_it()
    {
        using var desk = await Desk.WithSample();
        desk.Vm.OpenTopic("VAT return");
        var source = desk.Mail.Store.Header(desk.Vm.SelectedConversation!.Id)!;
        var model = new MergeViewModel(desk.Mail, source, desk.Vm.PeopleNow());
        var dialog = new MergeWindow { DataContext = model };
        // The dialog task is not awaited here, because it only completes once the Merge click
        // closes the dialog; its long result is then passed to Vm.Merge as the conversation to
        // merge into.
        var result = dialog.ShowDialog<long>(desk.Window);

        // The search text narrows Choices to exactly one conversation, which Assert.Single checks.
        model.SearchText = "trial balance";
        var choice = Assert.Single(model.Choices);
        Assert.Equal("Year-end accounts 2026", choice.Topic);
        model.Selected = choice;
        // Only visible controls count, so this finds the Merge button the user would actually see.
        var merge = Desk.Shown<Button>(dialog).Single(b => (b.Content as string) == "Merge");
        merge.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        desk.Vm.Merge(source.Id, await result);

        Assert.Equal("Merged.", desk.Vm.StatusText);
        // After the merge, the source conversation no longer exists as a conversation of its own.
        Assert.Null(desk.Mail.Store.Header(source.Id));
        Assert.Equal(8, desk.Vm.SelectedConversation!.Items.OfType<MessageBubbleViewModel>().Count());
    }

    [AvaloniaFact]
    public async Task Hiding_a_person_or_domain_takes_their_row_away_until_unhidden_in_settings()
    {
        using var desk = await Desk.WithSample();
        PersonRowViewModel Person(string name) => desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Single(p => p.Name == name);

        Person("Charlie Davies").HidePersonCommand.Execute(null);
        Assert.Equal("Hidden charlie@daviesdesign.example. Undo in Settings ▸ Hidden.", desk.Vm.StatusText);
        Assert.DoesNotContain("Charlie Davies", desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Select(p => p.Name));
        Assert.Equal("Hide everyone @patelstudio.example", Person("Sarah Patel").HideDomainHeader);
        Person("Sarah Patel").HideDomainCommand.Execute(null);
        // Once Charlie and everyone at patelstudio.example are hidden, three person rows are left.
        Assert.Equal(3, desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Count());

        // Section index 1 is Hidden, which IsHidden confirms; the list shows people by address and
        // domains as "Everyone @domain".
        var settings = desk.Window.CreateSettingsWindow(1);
        settings.Show();
        var model = (SettingsViewModel)settings.DataContext!;
        Assert.True(model.IsHidden);
        Assert.Equal(new[] { "charlie@daviesdesign.example", "Everyone @patelstudio.example" }, model.Hidden.Select(h => h.Label));
        model.Hidden[0].UnhideCommand.Execute(null);
        // Unhiding brings the row back at once and takes the entry off the Hidden list.
        Assert.Contains("Charlie Davies", desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Select(p => p.Name));
        Assert.Equal(new[] { "Everyone @patelstudio.example" }, model.Hidden.Select(h => h.Label));
        settings.Close();
    }

    [AvaloniaFact]
    public async Task Downloading_a_full_message_lists_its_attachments_ready_to_open()
    {
        using var desk = await Desk.WithSample();
        // The last bubble of the conversation the sample import selected is the message that has a
        // full copy to download.
        var bubble = desk.Vm.SelectedConversation!.Items.OfType<MessageBubbleViewModel>().Last();
        Assert.True(bubble.CanDownload);
        await bubble.DownloadCommand.ExecuteAsync(null);

        Assert.True(bubble.IsDownloaded);
        Assert.Equal(new[] { "Passport.pdf", "Council tax 2026.pdf" }, bubble.Attachments.Select(a => a.Name));
        // Each sample attachment is written as a small text file holding its own name, so its
        // contents show which attachment it is.
        Assert.All(bubble.Attachments, a => Assert.Equal("ThreadWeaver sample attachment: " + a.Name + "\n", File.ReadAllText(a.Path!)));
        Assert.True(File.Exists(bubble.FullPath));
        // The wait lets the attachment list be laid out before the shown texts are read.
        await TestApp.Settle(50);
        Assert.Contains("Passport.pdf", desk.ShownTexts());
        Assert.Contains("View original", Desk.Shown<TextBlock>(desk.Window).Select(t => t.Text));
    }

    [AvaloniaFact]
    public async Task Copy_whole_email_from_a_bubble_menu_puts_its_text_on_the_clipboard()
    {
        using var desk = await Desk.WithSample();
        // The first visible Border with the "bubble" class is the first message shown in the
        // selected conversation.
        var bubble = Desk.Shown<Border>(desk.Window).First(b => b.Classes.Contains("bubble"));
        bubble.ContextMenu!.Open(bubble);
        await TestApp.Settle(50);
        var copy = bubble.ContextMenu.Items.OfType<MenuItem>().Single(i => (i.Header as string) == "Copy whole email");
        copy.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await TestApp.Settle(50);
        // The menu is closed before the clipboard is read so that no popup is left open when the
        // test ends.
        bubble.ContextMenu.Close();

        var text = await desk.Window.Clipboard!.TryGetTextAsync();
        Assert.Equal("Hi Mark, I've decided to go limited. What do you need from me to set the company up?\n\nSarah", text);
    }

    [AvaloniaFact]
    public async Task The_theme_button_switches_to_light_and_back()
    {
        using var desk = await Desk.WithSample();
        desk.Vm.ToggleThemeCommand.Execute(null);
        await TestApp.Settle(50);
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        // The window background is #FFFFFF in the light theme; the second toggle switches back to
        // the dark theme, whose background is #15181D.
        Assert.Equal(Color.Parse("#FFFFFF"), ((ISolidColorBrush)desk.Window.Background!).Color);
        Assert.True(desk.Vm.IsLight);
        desk.Vm.ToggleThemeCommand.Execute(null);
        await TestApp.Settle(50);
        Assert.Equal(Color.Parse("#15181D"), ((ISolidColorBrush)desk.Window.Background!).Color);
    }

    [AvaloniaFact]
    public async Task Settings_open_at_the_section_asked_for()
    {
        using var desk = await Desk.WithSample();
        // Section index 2 opens the AI section; OpenSection("accounts") then moves the selection
        // to index 0.
        var settings = desk.Window.CreateSettingsWindow(2);
        settings.Show();
        var model = (SettingsViewModel)settings.DataContext!;
        Assert.True(model.IsAi);

        settings.OpenSection("accounts");
        await TestApp.Settle(50);
        Assert.Equal(0, model.SelectedSectionIndex);
        var texts = Desk.Shown<TextBlock>(settings).Select(t => t.Text).ToList();
        Assert.Contains("Sample mail", texts);
        // The account row detail combines the account's source, its email count and its address.
        Assert.Contains("Imported files · 29 emails · mark@example-accountants.example", texts);
        settings.Close();
    }

    [AvaloniaFact]
    public async Task On_start_mail_is_recleaned_when_the_store_asks_for_it()
    {
        using var desk = await Desk.WithSample();
        // Adding an address to MyAddresses makes the store ask for mail to be re-cleaned.
        desk.Mail.Store.SetMyAddresses(desk.Mail.Store.MyAddresses.Append("mark.smith@home.example"));
        Assert.True(desk.Mail.Store.RelearnNeeded);

        desk.Vm.StartBackgroundSync();
        // The loop polls up to 100 times, 50 ms apart, which gives the background re-clean about
        // five seconds to report.
        for (int i = 0; i < 100 && !desk.Vm.StatusText.StartsWith("Re-cleaned"); i++) await TestApp.Settle(50);
        Assert.Matches(@"^Re-cleaned: \d+ emails tidied\.$", desk.Vm.StatusText);
        Assert.False(desk.Mail.Store.RelearnNeeded);
    }

    [AvaloniaFact]
    public async Task A_screenshot_of_the_window_is_saved_as_png()
    {
        using var desk = await Desk.WithSample();
        var path = desk.Dir.File("shot.png");
        await desk.Window.SaveScreenshotAndCloseAsync(desk.Window, path);
        var png = File.ReadAllBytes(path);
        // Every PNG file begins with byte 0x89 followed by "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        // Bytes 16 to 19 hold the width from the IHDR chunk as a big-endian integer: 8 signature
        // bytes, then a 4-byte chunk length and the 4-byte "IHDR" type. The width here is 1280.
        Assert.Equal(1280, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
    }

    [AvaloniaFact]
    public void Conversation_metadata_is_saved_and_loaded_as_json()
    {
        using var dir = new TempFolder();
        var store = new MetadataStore();
        store.SetMetadata("c1", new ConversationMetadata { Note = "Call back", Excluded = true, DisplayTitle = "Budget", Categories = new() { "work" } });
        // The sub folder doesn't exist yet, so SaveToFile has to create it.
        store.SaveToFile(dir.File("sub/meta.json"));

        var back = MetadataStore.LoadFromFile(dir.File("sub/meta.json"));
        var c1 = back.Conversations!["c1"];
        Assert.Equal(("Call back", true, "Budget"), (c1.Note, c1.Excluded, c1.DisplayTitle));
        Assert.Equal(new[] { "work" }, c1.Categories);
        Assert.Equal(Path.GetFullPath(dir.File("sub/meta.json")), back.LoadedPath);
        // Property names are written in camelCase.
        Assert.Contains("\"displayTitle\"", File.ReadAllText(dir.File("sub/meta.json")));
        // A missing file gives a store whose Conversations is null rather than an exception.
        Assert.Null(MetadataStore.LoadFromFile(dir.File("missing.json")).Conversations);
    }
}
