// Stand-in for Anthropic's Messages API (Claude), which ThreadWeaver's summaries call. It answers
// POST /v1/messages in the API's shape. There is no model behind it: the "summary" is worked out
// from the conversation it is sent (who wrote, how many emails, over what dates, and the opening of
// the latest one). Like the real API it refuses a request without an x-api-key, or with a key that
// isn't shaped like an Anthropic key (sk-ant-…), or without an anthropic-version header.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ThreadWeaver.Stubs;

public static class Claude
{
    public static void Map(WebApplication app) => app.MapPost("/v1/messages", async (HttpRequest request) =>
    {
        var key = request.Headers["x-api-key"].ToString();
        if (key.Length == 0) return Error(401, "authentication_error", "x-api-key header is required");
        if (!key.StartsWith("sk-ant-", StringComparison.Ordinal)) return Error(401, "authentication_error", "invalid x-api-key");
        if (request.Headers["anthropic-version"].Count == 0) return Error(400, "invalid_request_error", "anthropic-version header is required");

        var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
        var model = body?["model"]?.GetValue<string>();
        var messages = body?["messages"] as JsonArray;
        if (string.IsNullOrEmpty(model) || messages is null || messages.Count == 0)
            return Error(400, "invalid_request_error", "model and messages are required");
        var text = string.Join("\n", messages.Select(m => Content(m?["content"])));
        var summary = Summarise(text);
        return Results.Json(new
        {
            id = "msg_" + Guid.NewGuid().ToString("N")[..24],
            type = "message",
            role = "assistant",
            model,
            content = new[] { new { type = "text", text = summary } },
            stop_reason = "end_turn",
            stop_sequence = (string?)null,
            usage = new { input_tokens = text.Length / 4, output_tokens = summary.Length / 4 },
        });
    });

    // A message's content is a string, or a list of blocks of which the text ones count.
    private static string Content(JsonNode? content) => content switch
    {
        JsonValue v => v.GetValue<string>(),
        JsonArray blocks => string.Join("\n", blocks.Select(b => b?["text"]?.GetValue<string>() ?? "")),
        _ => "",
    };

    /// <summary>What the conversation is, who wrote in it, over what dates, and how the latest email opens.</summary>
    private static string Summarise(string text)
    {
        var topic = Regex.Match(text, @"^Conversation: (.+)$", RegexOptions.Multiline).Groups[1].Value.Trim();
        var headers = Regex.Matches(text, @"^--- (.+?) · from (.+?) to (.*)$", RegexOptions.Multiline);
        if (headers.Count == 0)
        {
            var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return "A message of " + words.Length + " words that opens: \"" + string.Join(" ", words.Take(20)) + "\".";
        }
        var writers = headers.Select(h => h.Groups[2].Value).Distinct().ToList();
        var last = headers[^1];
        var latest = text[(last.Index + last.Length)..].Trim();
        var opening = Regex.Match(latest, @"^.*?[.!?](\s|$)", RegexOptions.Singleline).Value.Trim();
        if (opening.Length == 0 || opening.Length > 200) opening = latest.Length > 200 ? latest[..200] + "…" : latest;
        return (topic.Length > 0 ? "\"" + topic + "\": " : "") + headers.Count + (headers.Count == 1 ? " email" : " emails")
            + " from " + Join(writers) + ", " + headers[0].Groups[1].Value + (headers.Count > 1 ? " to " + last.Groups[1].Value : "")
            + ". The latest, from " + last.Groups[2].Value + ", says: \"" + opening.Replace('\n', ' ') + "\"";
    }

    private static string Join(List<string> names) =>
        names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];

    private static IResult Error(int status, string type, string message) =>
        Results.Json(new { type = "error", error = new { type, message } }, statusCode: status);
}
