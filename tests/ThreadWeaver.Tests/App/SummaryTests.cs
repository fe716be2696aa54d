using Avalonia.Headless.XUnit;
using ThreadWeaver.App.ViewModels;
using ThreadWeaver.Core;
using Xunit;

namespace ThreadWeaver.Tests.App;

/// <summary>"Summarise", through the conversation's view model, against the Claude stand-in the test run starts.</summary>
public sealed class SummaryTests
{
    private static void SaveKey(Desk desk, string key)
    {
        var settings = new SettingsViewModel(desk.Vm) { AiKey = key };
        settings.SaveAiKeyCommand.Execute(null);
        Assert.Null(settings.AiKeyError);
    }

    [AvaloniaFact]
    public async Task Summarise_asks_for_a_key_then_shows_and_keeps_claudes_summary_until_new_mail_arrives()
    {
        using var desk = await Desk.WithSample();
        desk.Mail.SetAiKey(null);
        desk.Vm.OpenTopic("VAT return");
        var conversation = desk.Vm.SelectedConversation!;
        Assert.Equal("Summarise", conversation.SummariseLabel);
        await conversation.SummariseCommand.ExecuteAsync(null);
        Assert.Equal("Add a Claude API key in Settings ▸ AI summaries first.", conversation.SummaryError);
        Assert.True(conversation.ShowSummaryCard);

        SaveKey(desk, "sk-ant-test-key");
        Assert.True(desk.Mail.HasAiKey);
        await conversation.SummariseCommand.ExecuteAsync(null);
        Assert.Null(conversation.SummaryError);
        Assert.StartsWith("\"VAT return Q3\": 3 emails from Mark Smith (me) and Paul Hughes", conversation.Summary);
        Assert.EndsWith("The latest, from Mark Smith (me), says: \"Great, thanks.\"", conversation.Summary);
        Assert.StartsWith("Claude Opus 5.5 · ", conversation.SummaryMeta);
        Assert.Equal("Update summary", conversation.SummariseLabel);
        Assert.Equal(conversation.Summary, desk.Mail.Store.GetSummary(conversation.Id)!.Text);

        var last = desk.Mail.Store.LoadConversation(conversation.Id)!.Messages.Last();
        desk.Mail.Store.Add(new IncomingMessage
        {
            AccountId = last.AccountId, InternetMessageId = "late@t", InReplyTo = last.InternetMessageId, Date = last.DateValue.AddDays(1),
            From = new MailAddress("Paul Hughes", "paul@hughesbuilders.example"), To = { new MailAddress("", "mark@example-accountants.example") },
            Subject = "Re: VAT return Q3", Body = "Thanks, figure received.",
        });
        desk.Vm.OpenConversation(conversation.Id);
        Assert.Equal("1 new email since this summary.", desk.Vm.SelectedConversation!.OutOfDateText);
    }

    [AvaloniaFact]
    public async Task A_refused_key_shows_claudes_error_in_the_card()
    {
        using var desk = await Desk.WithSample();
        SaveKey(desk, "not-a-real-key");
        var conversation = desk.Vm.SelectedConversation!;
        await conversation.SummariseCommand.ExecuteAsync(null);
        Assert.Equal("Claude didn't accept the API key (invalid x-api-key). Check it in Settings ▸ AI summaries.", conversation.SummaryError);
        Assert.False(conversation.HasSummary);
        desk.Mail.SetAiKey(null);
    }

    [AvaloniaFact]
    public async Task A_long_conversation_is_summarised_from_its_latest_emails()
    {
        using var desk = new Desk();
        long account = desk.Mail.Store.AddAccount("file", "Long", "me@x.test");
        for (int i = 0; i < 5; i++)
            desk.Mail.Store.Add(new IncomingMessage
            {
                AccountId = account, InternetMessageId = "long" + i, InReplyTo = i == 0 ? null : "long" + (i - 1),
                Date = new DateTime(2026, 11, 1 + i), From = new MailAddress("Ann", "ann@x.test"), To = { new MailAddress("", "me@x.test") },
                Subject = "Quarterly report", Body = "Part " + i + ". " + new string('x', 30000),
            });
        SaveKey(desk, "sk-ant-test-key");
        desk.Vm.Refresh();
        desk.Vm.OpenTopic("Quarterly report");
        var conversation = desk.Vm.SelectedConversation!;
        await conversation.SummariseCommand.ExecuteAsync(null);
        Assert.StartsWith("\"Quarterly report\": 3 emails from Ann", conversation.Summary);
        Assert.EndsWith("(Covers the latest 3 of 5 emails.)", conversation.Summary);
        desk.Mail.SetAiKey(null);
    }
}
