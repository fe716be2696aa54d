using Avalonia.Headless.XUnit;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.Core;
using ThreadWeaver.Sync;
using Xunit;

namespace ThreadWeaver.Tests.App;

/// <summary>Microsoft accounts from Settings ▸ Accounts. Microsoft's sign-in can't be reached from here, so it is followed to where it fails.</summary>
public sealed class MicrosoftAccountTests
{
    [AvaloniaFact]
    public async Task Sign_in_that_cannot_open_a_browser_is_explained_in_settings_and_adds_nothing()
    {
        using var desk = new Desk();
        var settings = new SettingsViewModel(desk.Vm);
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
        Assert.Empty(desk.Mail.Store.Accounts());
    }

    [AvaloniaFact]
    public void The_client_id_is_kept_and_blank_or_the_default_goes_back_to_the_built_in_one()
    {
        using var desk = new Desk();
        var settings = new SettingsViewModel(desk.Vm);
        var builtIn = desk.Mail.GraphClientId;
        settings.GraphClientId = "  11111111-2222-3333-4444-555555555555 ";
        Assert.Equal("11111111-2222-3333-4444-555555555555", desk.Mail.GraphClientId);
        Assert.Equal("11111111-2222-3333-4444-555555555555", new SettingsViewModel(desk.Vm).GraphClientId);
        settings.GraphClientId = "";
        Assert.Equal(builtIn, desk.Mail.GraphClientId);
        settings.GraphClientId = builtIn;
        Assert.Null(desk.Mail.Store.GetMeta("graph_client_id"));
    }

    [AvaloniaFact]
    public async Task A_microsoft_account_offers_sign_in_again_and_is_removed_with_its_mail()
    {
        using var desk = new Desk();
        long id = desk.Mail.Store.AddAccount("graph", "user@example.test", "user@example.test");
        desk.Mail.Store.SetAccountSettings(id, new GraphAccountSettings { ClientId = desk.Mail.GraphClientId, HomeAccountId = "uid.tid", Address = "user@example.test" }.ToJson());
        desk.Mail.Store.Add(new IncomingMessage
        {
            AccountId = id, InternetMessageId = "g1@t", SourceRef = "graph:msg-1", Date = new DateTime(2026, 12, 1),
            From = new MailAddress("Ann", "ann@example.test"), To = { new MailAddress("", "user@example.test") }, Subject = "Hello", Body = "Hi.",
        });
        var settings = new SettingsViewModel(desk.Vm);
        var row = settings.Accounts.Single();
        Assert.True(row.CanSignIn && row.CanSync && !row.CanEdit);
        Assert.Equal("Microsoft · 1 emails · user@example.test", row.Detail);

        row.RemoveCommand.Execute(null);
        Assert.Empty(desk.Mail.Store.Accounts());
        Assert.Empty(settings.Accounts);
        await TestApp.Settle(50);
        Assert.True(desk.Vm.ShowWelcome);
    }
}
