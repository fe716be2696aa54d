using Avalonia.Headless.XUnit;
using ThreadWeaver.App.Services;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;
using Xunit;

namespace ThreadWeaver.Tests.App;

/// <summary>Microsoft accounts from Settings ▸ Accounts, against the sign-in and Graph stand-ins the test run starts.</summary>
public sealed class MicrosoftAccountTests
{
    [AvaloniaFact]
    public async Task Sign_in_that_cannot_open_a_browser_is_explained_in_settings_and_adds_nothing()
    {
        using var desk = new Desk();
        var settings = new SettingsViewModel(desk.Vm);
        // PATH is saved so that the finally block can put it back even if sign-in throws;
        // otherwise every later test in the process would find no tools.
        var path = Environment.GetEnvironmentVariable("PATH");
        using var noTools = new TempFolder();
        try
        {
            // Without a browser launcher MSAL's system-browser sign-in stops at its first step.
            Environment.SetEnvironmentVariable("PATH", noTools.Path);
            await settings.SignInMicrosoftAsync(null);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.StartsWith("Unable to open a web page", settings.MicrosoftStatus);
        // A sign-in that fails must not leave a half-made account in the store.
        Assert.Empty(desk.Mail.Store.Accounts());
    }

    [AvaloniaFact]
    public void The_client_id_is_kept_and_blank_or_the_default_goes_back_to_the_built_in_one()
    {
        using var desk = new Desk();
        var settings = new SettingsViewModel(desk.Vm);
        var builtIn = desk.Mail.GraphClientId;
        settings.GraphClientId = "  11111111-2222-3333-4444-555555555555 ";
        // The value is trimmed before it is kept, and a second SettingsViewModel reads the same
        // value back, so it outlives the view model that set it.
        Assert.Equal("11111111-2222-3333-4444-555555555555", desk.Mail.GraphClientId);
        Assert.Equal("11111111-2222-3333-4444-555555555555", new SettingsViewModel(desk.Vm).GraphClientId);
        settings.GraphClientId = "";
        Assert.Equal(builtIn, desk.Mail.GraphClientId);
        settings.GraphClientId = builtIn;
        // Setting the built-in value leaves no stored graph_client_id meta value, so the stored
        // setting is only ever a departure from the default.
        Assert.Null(desk.Mail.Store.GetMeta("graph_client_id"));
    }

    [AvaloniaFact]
    public async Task A_microsoft_account_signs_in_syncs_replies_sends_and_is_signed_out_when_removed()
    {
        using var desk = new Desk();
        var settings = new SettingsViewModel(desk.Vm);
        await settings.SignInMicrosoftAsync(null);
        Assert.Equal("This client ID isn't registered for that kind of account. Check the client ID in Settings ▸ Accounts.", settings.MicrosoftStatus);
        Assert.Empty(desk.Mail.Store.Accounts());

        // The stand-in signs its own user in; their mailbox is given a message first.
        var token = GraphStub.Token("user@example.test");
        GraphStub.Add(token, "inbox", "ann@example.test", "Roof repair", "Can you come Monday?", new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc));
        settings.GraphClientId = "11111111-2222-3333-4444-555555555555";
        await settings.SignInMicrosoftAsync(null);
        Assert.Null(settings.MicrosoftStatus);
        var row = settings.Accounts.Single();
        // A Microsoft account can be signed in and synced but not edited, unlike an account with
        // settings typed in by hand.
        Assert.True(row.CanSignIn && row.CanSync && !row.CanEdit);
        Assert.Equal("Microsoft · 1 emails · user@example.test", new SettingsViewModel(desk.Vm).Accounts.Single().Detail);
        desk.Vm.OpenTopic("Roof repair");
        var conversation = desk.Vm.SelectedConversation!;
        Assert.Equal("Can you come Monday?", conversation.Items.OfType<MessageBubbleViewModel>().Single().Text);

        // Sending asks for the Mail.Send consent once; what Graph filed in Sent Items comes back with the sync.
        conversation.DraftText = "Monday works.";
        await conversation.SendCommand.ExecuteAsync(null);
        Assert.Equal("Sent.", conversation.SendStatus);
        var sent = await desk.Mail.SendNewAsync(row.Id, [new MailAddress("Bob", "bob@example.test")], "Paint", "Which colour?", null);
        Assert.Equal("Sent Items", desk.Mail.Store.LoadConversation(sent)!.Messages.Single().FolderPath);
        var roof = desk.Mail.Store.LoadConversation(conversation.Id)!.Messages;
        Assert.Equal(new[] { "Can you come Monday?", "Monday works." }, roof.Select(m => m.Text));
        Assert.True(roof[1].FromMe);

        // Started again, the app syncs with the sign-in it cached.
        GraphStub.Add(token, "inbox", "ann@example.test", "RE: Roof repair", "See you then.", new DateTime(2026, 12, 2, 9, 0, 0, DateTimeKind.Utc));
        // A second MailService on the same data folder stands for a restart; Added is 1 because
        // only the new reply is new to the store.
        using (var again = new MailService(desk.Dir.File("data")))
            Assert.Equal(1, (await again.SyncAsync(row.Id, null)).Added);

        // The home account ID has to be read before removal, because removal deletes the account
        // record that holds it.
        var home = GraphAccountSettings.FromJson(desk.Mail.Store.Account(row.Id)!.Settings)!.HomeAccountId!;
        row.RemoveCommand.Execute(null);
        Assert.Empty(desk.Mail.Store.Accounts());
        Assert.Empty(settings.Accounts);
        // A fresh GraphAuth over the same msal folder finds no cached sign-in for that home
        // account, which shows that removal signed the account out.
        await Assert.ThrowsAsync<SignInRequiredException>(() => new GraphAuth(settings.GraphClientId, desk.Dir.File("msal")).TokenAsync(home, CancellationToken.None));
    }
}
