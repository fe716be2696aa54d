using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ThreadWeaver.Sync;

namespace ThreadWeaver.Tests;

/// <summary>The Microsoft stand-ins the test run starts (stubs/SignIn.cs, stubs/Graph.cs); the run's HTTPS_PROXY takes Graph's own address to them.</summary>
internal static class GraphStub
{
    public static readonly Uri Address = new(Environment.GetEnvironmentVariable("TW_STUBS_URL") ?? "http://127.0.0.1:10080");

    /// <summary>A token for one user of the stand-in, whose mailbox is their own, had the way a script has one.</summary>
    public static string Token(string user)
    {
        using var http = new HttpClient { BaseAddress = Address };
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["client_id"] = "11111111-2222-3333-4444-555555555555", ["username"] = user, ["password"] = "x", ["scope"] = "Mail.ReadWrite",
        });
        var answer = http.PostAsync("/organizations/oauth2/v2.0/token", form).Result.EnsureSuccessStatusCode();
        return JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)!["access_token"]!.GetValue<string>();
    }

    /// <summary>A client for the token's mailbox.</summary>
    public static GraphClient Client(string token) =>
        new(new HttpClient(), _ => Task.FromResult(token)) { Delay = (_, _) => Task.CompletedTask };

    /// <summary>Makes a folder under another, the way Graph does, and gives its id.</summary>
    public static string AddFolder(string token, string parent, string name) =>
        Post(token, "/v1.0/me/mailFolders/" + parent + "/childFolders", new JsonObject { ["displayName"] = name })["id"]!.GetValue<string>();

    /// <summary>Gives the stand-in a message in one of its folders, the way Graph creates one.</summary>
    public static void Add(string token, string folder, string from, string subject, string text, DateTime sent,
        string? conversation = null, string classification = "focused", string? attachment = null)
    {
        var message = new JsonObject
        {
            ["subject"] = subject, ["sentDateTime"] = sent.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["from"] = Recipient(from), ["sender"] = Recipient(from), ["toRecipients"] = new JsonArray(Recipient("user@example.test")),
            ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = text }, ["inferenceClassification"] = classification,
        };
        if (conversation != null) message["conversationId"] = conversation;
        if (attachment != null)
            message["attachments"] = new JsonArray(new JsonObject
            {
                ["name"] = attachment, ["contentType"] = "text/plain", ["contentBytes"] = Convert.ToBase64String("contents of "u8.ToArray()),
            });
        Post(token, "/v1.0/me/mailFolders/" + folder + "/messages", message);
    }

    private static JsonNode Post(string token, string path, JsonObject body)
    {
        using var http = new HttpClient { BaseAddress = Address };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return JsonNode.Parse(http.PostAsJsonAsync(path, body).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)!;
    }

    private static JsonObject Recipient(string address) =>
        new() { ["emailAddress"] = new JsonObject { ["name"] = address.Split('@')[0], ["address"] = address } };
}
