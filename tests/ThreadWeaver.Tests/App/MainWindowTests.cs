/*
 * Headless UI tests that drive the main window through its view models and check both view-model
 * state and the texts actually shown. Most tests start from Desk.WithSample, which imports the
 * sample mailbox. They then act through properties and commands as the window's bindings would.
 * After a selection change they await TestApp.Settle so the UI catches up before the assertions
 * run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.Core;
using Xunit;

namespace ThreadWeaver.Tests.App;

/// <summary>The main window's jobs, through MainWindow and its view models on a real MailService.</summary>
public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void An_empty_data_folder_opens_on_the_welcome_card()
    {
        // With no mail, the welcome card takes the place of the reading pane's hint, and the
        // status line counts zero of both.
        using var desk = new Desk();
        Assert.True(desk.Vm.ShowWelcome);
        Assert.Contains("Try it with sample mail", desk.ShownTexts());
        Assert.DoesNotContain("Choose a conversation on the left.", desk.ShownTexts());
        Assert.Equal("0 conversations · 0 people", desk.Vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Sample_mail_fills_the_sidebar_and_opens_its_newest_conversation_with_sample_summaries()
    {
        using var desk = await Desk.WithSample();
        // The sample import's own status message is still showing when WithSample returns.
        Assert.Equal("29 sample emails imported", desk.Vm.StatusText);
        Assert.False(desk.Vm.ShowWelcome);
        // The order of person rows is checked exactly, including a row that names two people
        // together; newsletters sit in one row of their own.
        Assert.Equal(new[] { "Sarah Patel", "Paul Hughes", "Bob & Paul", "Bob Turner", "Charlie Davies" },
            desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Select(p => p.Name));
        Assert.Single(desk.Vm.SidebarItems.OfType<NewsletterRowViewModel>());
        // The newest conversation is open without any click.
        Assert.Equal("Company formation: Patel Studio Ltd", desk.Vm.SelectedConversation!.Topic);
        Assert.Contains("Company formation: Patel Studio Ltd", desk.ShownTexts());

        desk.Vm.OpenTopic("Year-end");
        var year = desk.Vm.SelectedConversation!;
        Assert.StartsWith("Paul sent the trial balance", year.Summary);
        // The stored sample summary was made before the last email, so the view reports it as one
        // email out of date.
        Assert.Equal("1 new email since this summary.", year.OutOfDateText);
    }

    [AvaloniaFact]
    public async Task Rows_expand_people_and_a_conversation_opens_as_dated_bubbles()
    {
        using var desk = await Desk.WithSample();
        var charlie = desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Single(p => p.Name == "Charlie Davies");
        // Selecting a person row expands it, putting that person's conversation rows into the
        // sidebar.
        desk.Vm.SelectedSidebarItem = charlie;
        await TestApp.Settle(100);
        var rows = desk.Vm.SidebarItems.OfType<ConversationRowViewModel>().Where(r => r.Owner.Name == "Charlie Davies").ToList();
        Assert.Equal(new[] { "Self assessment 2025/26", "Making Tax Digital: what changes for me?" }, rows.Select(r => r.Topic));

        // Selecting a conversation row opens it.
        desk.Vm.SelectedSidebarItem = rows[1];
        await TestApp.Settle(100);
        var conversation = desk.Vm.SelectedConversation!;
        Assert.Equal("Charlie Davies · 3 emails", conversation.MetaText);
        // One date separator for each calendar day among the three emails.
        Assert.Equal(new[] { "Thursday 20 August 2026", "Friday 21 August 2026" },
            conversation.Items.OfType<DateSeparatorViewModel>().Select(d => d.Text));
        var bubbles = conversation.Items.OfType<MessageBubbleViewModel>().ToList();
        Assert.Equal(new[] { "CHARLIE", "ME", "CHARLIE" }, bubbles.Select(b => b.Label));
        // The user's own email is labelled ME and aligned to the right.
        Assert.Equal(Avalonia.Layout.HorizontalAlignment.Right, bubbles[1].Alignment);

        // The same three bubbles must be rendered, with the middle one carrying the "me" style
        // class.
        var shown = Desk.Shown<Border>(desk.Window).Where(b => b.Classes.Contains("bubble")).ToList();
        Assert.Equal(3, shown.Count);
        Assert.True(shown[1].Classes.Contains("me"));
        Assert.Contains("Thursday 20 August 2026", desk.ShownTexts());
    }

    [AvaloniaFact]
    public async Task Two_accounts_get_account_rows_and_imports_report_what_they_did()
    {
        using var desk = await Desk.WithSample();
        var mail = desk.Dir.File("more");
        // One readable email plus one empty file, so the import has both a success and a failure
        // to report.
        Sync.Eml.Write(Path.Combine(mail, "a.eml"), Sync.Eml.Message("x1@t", "zoe@z.test", "mark@example-accountants.example", "Allotment plot", "Plot 12 is free.", new DateTime(2026, 11, 1)));
        File.WriteAllText(Path.Combine(mail, "bad.eml"), "");
        // The conversation being read stays open through a job while its person is folded away.
        desk.Vm.OpenTopic("Year-end");
        // Selecting an expanded person row folds it. ToList copies the rows first because folding
        // changes SidebarItems during the loop.
        foreach (var person in desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Where(p => p.IsExpanded).ToList())
        {
            desk.Vm.SelectedSidebarItem = person;
            await TestApp.Settle(100);
        }
        Assert.Empty(desk.Vm.SidebarItems.OfType<ConversationRowViewModel>());

        // The import rebuilds the sidebar, yet the conversation being read must stay selected.
        await desk.Vm.ImportAsync(mail);
        Assert.StartsWith("Year-end", desk.Vm.SelectedConversation!.Topic);
        Assert.Equal("1 emails imported, 1 couldn't be read", desk.Vm.StatusText);
        // Importing the same folder again finds the message already stored and counts it apart
        // from new ones.
        await desk.Vm.ImportAsync(mail);
        Assert.Equal("0 emails imported (1 already here), 1 couldn't be read", desk.Vm.StatusText);

        var accounts = desk.Vm.SidebarItems.OfType<AccountRowViewModel>().ToList();
        // The folder's name becomes the imported account's name.
        Assert.Equal(new[] { ("Sample mail", "Imported · 5 people"), ("more", "Imported · 1 person") }, accounts.Select(a => (a.Name, a.Subtitle)));
        Assert.Contains("Zoe", desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Select(p => p.Name).Last(), StringComparison.OrdinalIgnoreCase);

        // Removed while no keyring answers: a files account has no password there to delete.
        var bus = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        // Pointing the session bus at a missing socket makes every secret-tool call fail. The
        // finally restores the old value so later tests reach the real bus.
        try
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", "unix:path=/nonexistent/bus");
            new SettingsViewModel(desk.Vm).Accounts.Single(a => a.Name == "more").RemoveCommand.Execute(null);
        }
        finally { Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus); }
        Assert.Equal(new[] { "Sample mail" }, desk.Mail.Store.Accounts().Select(a => a.Name));
        Assert.DoesNotContain(desk.Vm.SidebarItems.OfType<PersonRowViewModel>(), p => p.Name.Contains("Zoe", StringComparison.OrdinalIgnoreCase));
    }

    [AvaloniaFact]
    public async Task Search_narrows_the_rows_and_open_reveals_a_topic()
    {
        using var desk = await Desk.WithSample();
        desk.Vm.SearchText = "van";
        await TestApp.Settle();
        var found = desk.Vm.SidebarItems.OfType<ConversationRowViewModel>().Select(r => r.Topic).ToList();
        // Only one conversation matches the search, and the status line counts matches instead of
        // totals.
        Assert.Equal(new[] { "Year-end accounts 2026" }, found);
        Assert.Equal("1 matching conversations", desk.Vm.StatusText);

        desk.Vm.SearchText = "";
        await TestApp.Settle();
        // OpenTopic matches the start of a topic regardless of case, and it also selects that row
        // in the sidebar.
        desk.Vm.OpenTopic("fuel card");
        Assert.Equal("Fuel card statements", desk.Vm.SelectedConversation!.Topic);
        Assert.Equal("Fuel card statements", ((ConversationRowViewModel)desk.Vm.SelectedSidebarItem!).Topic);
    }

    [AvaloniaFact]
    public async Task The_inspector_explains_every_email_and_splits_from_a_row()
    {
        using var desk = await Desk.WithSample();
        desk.Vm.OpenTopic("Year-end");
        var conversation = desk.Vm.SelectedConversation!;
        conversation.ToggleInspectorCommand.Execute(null);
        await TestApp.Settle(100);

        var inspector = conversation.Inspector!;
        Assert.Equal(5, inspector.Rows.Count);
        // Every email gets a row: the first one, then each joined to it by a reply link or by
        // thread.
        Assert.Equal("5 emails: the first, then 4 linked by replies or thread.", inspector.Tally);
        Assert.Equal(new[] { "FIRST EMAIL", "LINKED", "LINKED", "LINKED", "LINKED" }, inspector.Rows.Select(r => r.Badge));
        Assert.Contains("Why these emails are together", desk.ShownTexts());
        Assert.Contains(inspector.Placement, desk.ShownTexts());

        // Splitting at the fourth of five rows moves that email and the one after it out. The
        // newly opened conversation therefore has two bubbles, and inspecting stays on.
        inspector.Rows[3].SplitCommand!.Execute(null);
        Assert.Equal("Split into a new conversation. It stays separate from now on.", desk.Vm.StatusText);
        Assert.Equal(2, desk.Vm.SelectedConversation!.Items.OfType<MessageBubbleViewModel>().Count());
        Assert.True(desk.Vm.SelectedConversation.IsInspecting);
    }

    [AvaloniaFact]
    public async Task A_bubble_splits_the_conversation_from_its_email_on()
    {
        using var desk = await Desk.WithSample();
        var before = desk.Vm.SelectedConversation!;
        var third = before.Items.OfType<MessageBubbleViewModel>().Last();
        // The first email has nothing before it to split from.
        Assert.False(before.Items.OfType<MessageBubbleViewModel>().First().CanSplit);
        // Splitting at the last of three bubbles opens a new conversation holding only that email,
        // while the original keeps the other two.
        third.SplitCommand!.Execute(null);

        Assert.NotEqual(before.Id, desk.Vm.SelectedConversation!.Id);
        Assert.Single(desk.Vm.SelectedConversation.Items.OfType<MessageBubbleViewModel>());
        Assert.Equal(2, desk.Mail.Store.LoadConversation(before.Id)!.Messages.Count);
    }
}
