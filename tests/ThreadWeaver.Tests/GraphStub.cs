using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ThreadWeaver.Sync;

namespace ThreadWeaver.Tests;

/// <summary>The Graph stand-in the test run starts (stubs/Graph.cs), reached the way GraphClient reaches Graph.</summary>
internal static class GraphStub
{
    public static readonly Uri Address = new(Environment.GetEnvironmentVariable("TW_STUBS_URL") ?? "http://127.0.0.1:10080");

    /// <summary>A client for one mailbox of the stand-in (each token has its own), its Graph root sent to the stand-in.</summary>
    public static GraphClient Client(string token) =>
        new(new HttpClient(new ToStandIn()), _ => Task.FromResult(token)) { Delay = (_, _) => Task.CompletedTask };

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
        using var http = new HttpClient { BaseAddress = Address };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        http.PostAsJsonAsync("/v1.0/me/mailFolders/" + folder + "/messages", message).Result.EnsureSuccessStatusCode();
    }

    private static JsonObject Recipient(string address) =>
        new() { ["emailAddress"] = new JsonObject { ["name"] = address.Split('@')[0], ["address"] = address } };

    private sealed class ToStandIn : DelegatingHandler
    {
        public ToStandIn() : base(new HttpClientHandler()) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            if (request.RequestUri!.Host == "graph.microsoft.com")
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = Address.Scheme, Host = Address.Host, Port = Address.Port }.Uri;
            return base.SendAsync(request, cancel);
        }
    }
}
