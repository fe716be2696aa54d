/*
 * Integration tests for IMAP and POP3 accounts, run against local servers started for the test
 * run. The Servers helper seeds their mailboxes and captures sent mail. The tests cover adding an
 * account through the settings dialog, editing it, replying, starting a new conversation,
 * background sync, removal, and POP3. Mail arrives asynchronously, so assertions on the status
 * line or on conversation contents poll through Until instead of checking once.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.App.Views;
using ThreadWeaver.Sync;
using Xunit;
using static ThreadWeaver.Tests.Sync.Eml;

namespace ThreadWeaver.Tests.App;

/// <summary>IMAP and POP3 mailboxes from the app, against the servers the test run starts.</summary>
public sealed class ServerAccountTests
{
    /// <summary>
    /// A fixed time gives the seeded messages predictable dates and ordering.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 1, 9, 0, 0);

    /// <summary>
    /// Polls every 50 ms, up to seconds × 20 times (300 polls, about 15 s, by default), then fails
    /// the test if the condition still doesn't hold.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds = 15)
    {
        for (int i = 0; i < seconds * 20 && !done(); i++) await TestApp.Settle(50);
        Assert.True(done());
    }

    /// <summary>Fills the dialog in for one of the test server's mailboxes.</summary>
    private static void Fill(AddAccountViewModel model, string user, string password)
    {
        model.Address = user + "@example.test";
        model.Host = "127.0.0.1";
        model.SecurityIndex = 2;
        // The reading port follows the form's protocol, so the same helper fills both POP3 and
        // IMAP forms.
        model.Port = model.IsPop3 ? 10110 : 10143;
        model.Password = password;
        model.SmtpHost = "127.0.0.1";
        model.SmtpSecurityIndex = 2;
        model.SmtpPort = 10587;
    }

    /// <summary>A desk with one IMAP account added, synced and its password in the keyring.</summary>
    private static async Task<(Desk Desk, long Account)> WithMailbox(string user)
    {
        // The second message replies to the first and carries an attachment. That gives a
        // two-email conversation for later tests to reply to and download from.
        Servers.Append(user, "INBOX",
            Message("a1@" + user, "Ann Lee <ann@example.test>", user + "@example.test", "Garden plans", "Roses this year?", Day),
            Message("a2@" + user, "Ann Lee <ann@example.test>", user + "@example.test", "Re: Garden plans", "Price list attached.", Day.AddHours(3), "a1@" + user, "prices.txt"));
        var desk = new Desk();
        // Adds the account straight through the mail service, skipping the dialog, and syncs it
        // before returning.
        long id = await desk.Mail.AddServerAccountAsync(Servers.Settings(user), Servers.Password, CancellationToken.None);
        await desk.Vm.SyncAccountAsync(id);
        return (desk, id);
    }

    [AvaloniaFact]
    public async Task Settings_add_an_imap_mailbox_that_is_tested_saved_and_synced()
    {
        Servers.Append("app", "INBOX", Message("s1@t", "Bob Stone <bob@example.test>", "app@example.test", "Boat trip", "Saturday at 10?", Day));
        using var desk = new Desk();
        var settings = desk.Window.CreateSettingsWindow(0);
        // Settings is shown for real so its Add buttons exist in the visual tree and it can own
        // the dialog.
        settings.Show();
        var kinds = Desk.Shown<Button>(settings).Where(b => (b.Content as string) == "Add").ToList();
        // Clicking the IMAP kind's Add button opens AddAccountWindow as a window owned by
        // settings.
        kinds.First(b => ((AccountKindViewModel)b.DataContext!).Kind == "imap").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestApp.Settle(100);
        var dialog = Assert.IsType<AddAccountWindow>(settings.OwnedWindows.Single());
        var model = (AddAccountViewModel)dialog.DataContext!;

        // This address is refused before any connection is tried, with a note saying why.
        model.Address = "me@outlook.com";
        Assert.False(model.CanAct);
        Assert.StartsWith("Microsoft has switched off password sign-in", model.Note);

        Fill(model, "app", "");
        Assert.True(model.CanAct);
        // Adding with a blank password fails at once with a prompt, marked as an error.
        await model.AddCommand.ExecuteAsync(null);
        Assert.Equal(("Enter the password.", true), (model.Status, model.StatusIsError));
        model.Password = "wrong";
        // A wrong password reaches the server and comes back as a connection error.
        await model.TestCommand.ExecuteAsync(null);
        Assert.StartsWith("Couldn't connect: ", model.Status);
        Assert.True(model.StatusIsError);

        model.Password = Servers.Password;
        await model.TestCommand.ExecuteAsync(null);
        // A successful test counts the folders found and also confirms that sending works.
        Assert.Equal("Signed in. 2 folders to read. Sending works too.", model.Status);
        await model.AddCommand.ExecuteAsync(null);
        // Adding syncs in the background, so the test waits on the status line rather than on the
        // command.
        await Until(() => desk.Vm.StatusText == "app@example.test: 1 new emails");

        var account = desk.Mail.Store.Accounts().Single();
        Assert.Equal(("imap", "app@example.test"), (account.Kind, account.Address));
        // The password ends up in the keyring under the account's target.
        Assert.Equal(Servers.Password, SecretStore.Load(SecretStore.TargetFor(account.Id)));
        Assert.Contains("Bob Stone", desk.Vm.SidebarItems.OfType<PersonRowViewModel>().Select(p => p.Name));
        // A successful add closes the settings window.
        Assert.False(settings.IsVisible);
    }

    [AvaloniaFact]
    public async Task Editing_changes_the_servers_and_keeps_the_saved_password()
    {
        var (desk, id) = await WithMailbox("edit");
        using var _ = desk;
        // Passing an existing account opens the form in edit mode, filled from the saved settings,
        // with Save as its button label.
        var model = new AddAccountViewModel(desk.Mail, desk.Mail.Store.Account(id)!);
        Assert.Equal(("127.0.0.1", 10143, 2, 10587), (model.Host, model.Port, model.SecurityIndex, model.SmtpPort));
        Assert.Equal("Save", model.SaveLabel);
        model.Host = "localhost";
        // Saving only a host change must leave the stored password in place and report the same
        // account id.
        await model.AddCommand.ExecuteAsync(null);

        Assert.Equal("localhost", ServerSettings.FromJson(desk.Mail.Store.Account(id)!.Settings)!.Host);
        Assert.Equal(Servers.Password, desk.Mail.SavedPassword(id));
        Assert.Equal(id, model.AddedAccountId);
    }

    [AvaloniaFact]
    public async Task A_reply_goes_out_through_submission_and_joins_its_conversation()
    {
        var (desk, id) = await WithMailbox("reply");
        using var _ = desk;
        desk.Vm.OpenTopic("Garden plans");
        var conversation = desk.Vm.SelectedConversation!;
        Assert.True(conversation.CanCompose);
        // The reply goes to the other person in the conversation, from this account, under the
        // thread's subject.
        Assert.Equal("To Ann Lee · from reply@example.test · subject \"Garden plans\"", conversation.ComposeHint);

        conversation.DraftText = "Roses it is.";
        await conversation.SendCommand.ExecuteAsync(null);
        Assert.Equal("Sent.", conversation.SendStatus);

        var sent = Assert.Single(Servers.Received("Roses it is."));
        // The reply answers the newest email in the thread, a2, and is addressed to that email's
        // sender.
        Assert.Equal(("a2@reply", "ann@example.test"), (sent.InReplyTo, sent.To.Mailboxes.Single().Address));
        // The sent reply joins the conversation asynchronously, so the test waits for a third
        // bubble.
        await Until(() => desk.Vm.SelectedConversation!.Items.OfType<MessageBubbleViewModel>().Count() == 3);
        Assert.Equal("ME", desk.Vm.SelectedConversation!.Items.OfType<MessageBubbleViewModel>().Last().Label);
    }

    [AvaloniaFact]
    public async Task A_new_conversation_suggests_people_sends_and_opens()
    {
        // With no accounts, the new-conversation dialog reports that there is nothing to send
        // from.
        using (var empty = new Desk())
            Assert.True(((NewConversationViewModel)empty.Window.CreateNewConversationWindow().DataContext!).HasNoAccounts);

        Servers.Append("compose", "INBOX", Message("b1@compose", "\"Stone, Bob\" <bob@example.test>", "compose@example.test", "Boat trip", "Saturday?", Day));
        var (desk, id) = await WithMailbox("compose");
        using var _ = desk;
        // The task completes only once the dialog is done, so it is awaited after Send.
        var opened = desk.Window.NewConversationAsync();
        await TestApp.Settle(100);
        var dialog = Assert.IsType<NewConversationWindow>(desk.Window.OwnedWindows.Single());
        var model = (NewConversationViewModel)dialog.DataContext!;
        Assert.Equal(new[] { "compose@example.test  (IMAP)" }, model.Accounts);

        model.ToText = "an";
        // Typing "an" matches exactly one known person.
        var suggestion = Assert.Single(model.Suggestions);
        suggestion.PickCommand.Execute(null);
        // Picking replaces the typed fragment with the full name and address, followed by a
        // separator ready for the next recipient.
        Assert.Equal("Ann Lee <ann@example.test>, ", model.ToText);
        // A name with a comma in it would read as two recipients; the address goes alone.
        model.ToText += "bob";
        Assert.Single(model.Suggestions).PickCommand.Execute(null);
        Assert.Equal("Ann Lee <ann@example.test>, bob@example.test, ", model.ToText);
        model.Subject = "Allotment";
        model.Body = "Plot 12 is free.";
        // Sending to the two recipients opens the new conversation and reports it on the status
        // line.
        await model.SendCommand.ExecuteAsync(null);
        await opened;

        Assert.Equal(2, Assert.Single(Servers.Received("Plot 12 is free.")).To.Mailboxes.Count());
        Assert.Equal("Allotment", desk.Vm.SelectedConversation!.Topic);
        Assert.Equal("Sent. The new conversation is open.", desk.Vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Background_sync_brings_new_mail_in_and_the_account_can_be_synced_and_removed()
    {
        var (desk, id) = await WithMailbox("bg");
        using var _ = desk;
        desk.Vm.OpenTopic("Garden plans");
        var withFile = desk.Vm.SelectedConversation!.Items.OfType<MessageBubbleViewModel>().Last();
        // Downloads the attachment carried by the reply.
        await withFile.DownloadCommand.ExecuteAsync(null);
        Assert.Equal("prices.txt", withFile.Attachments.Single().Name);

        Servers.Append("bg", "INBOX", Message("n1@bg", "Carol <carol@example.test>", "bg@example.test", "Choir", "Thursday instead.", Day.AddDays(1)));
        // Background sync must pick up the message appended after the first sync, without any
        // click.
        desk.Vm.StartBackgroundSync();
        await Until(() => desk.Vm.StatusText == "bg@example.test: 1 new emails", 20);

        var settings = new SettingsViewModel(desk.Vm);
        var row = settings.Accounts.Single();
        // A server account can be synced and edited, but the browser sign-in action isn't offered
        // for it.
        Assert.True(row.CanSync && row.CanEdit && !row.CanSignIn);
        row.SyncCommand.Execute(null);
        await Until(() => desk.Vm.StatusText == "bg@example.test: up to date");
        // Removing the account also clears its keyring entry and, with no mail left, brings back
        // the welcome card.
        row.RemoveCommand.Execute(null);
        Assert.Empty(settings.Accounts);
        Assert.Empty(desk.Mail.Store.Accounts());
        Assert.Null(SecretStore.Load(SecretStore.TargetFor(id)));
        Assert.True(desk.Vm.ShowWelcome);
    }

    [AvaloniaFact]
    public async Task A_pop3_mailbox_is_tested_and_added_like_imap()
    {
        Servers.Append("pop2", "INBOX", Message("pp1@t", "ann@example.test", "pop2@example.test", "Hello from POP", "One.", Day));
        using var desk = new Desk();
        var model = new AddAccountViewModel(desk.Mail, "pop3");
        // A new POP3 form starts on port 995 before Fill replaces it.
        Assert.Equal(995, model.Port);
        Fill(model, "pop2", Servers.Password);
        await model.TestCommand.ExecuteAsync(null);
        // For POP3 the test counts emails on the server instead of folders.
        Assert.Equal("Signed in. 1 email on the server. Sending works too.", model.Status);
        await model.AddCommand.ExecuteAsync(null);
        Assert.Equal("pop3", desk.Mail.Store.Account(model.AddedAccountId)!.Kind);
    }
}
