// Stand-in for the Telegram Bot API of api.telegram.org that TelegramBotService calls. Bots live in
// the bucket "Telegram/bots" (items {"token", "id", "username", "first_name"}) and files a driver
// sent in "Telegram/files" (items {"file_id", "file_path", "content_base64"}), both put in the Store
// by the person or test running it. What the bot sends is kept in "Telegram/messages",
// "Telegram/photos" and "Telegram/callbacks", webhook changes in "Telegram/webhooks". A Markdown
// text whose * or _ marks are left open outside `code` is refused as Telegram does, so the
// service's plain-text retry runs.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ExternalApis;

public class TelegramApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/Telegram/{bot:regex(^bot.)}/getMe", (string bot, Store store) =>
        {
            var me = store.List("Telegram/bots").LastOrDefault(b => b["token"]?.ToString() == Token(bot));
            if (me == null) return Results.Json(Fail(401, "Unauthorized"), statusCode: 401);
            return Results.Json(Ok(new JsonObject
            {
                ["id"] = me["id"]?.DeepClone(),
                ["is_bot"] = true,
                ["first_name"] = me["first_name"]?.ToString(),
                ["username"] = me["username"]?.ToString()
            }));
        });

        app.MapPost("/Telegram/{bot:regex(^bot.)}/sendMessage", async (string bot, HttpRequest request, Store store) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var text = body["text"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(text)) return Results.Json(Fail(400, "Bad Request: message text is empty"), statusCode: 400);
            var parseMode = body["parse_mode"]?.ToString();
            if (parseMode == "Markdown" && !MarkdownClosed(text))
                return Results.Json(Fail(400, "Bad Request: can't parse entities: can't find end of the entity"), statusCode: 400);

            var message = store.Add("Telegram/messages", new JsonObject
            {
                ["token"] = Token(bot),
                ["chat_id"] = body["chat_id"]?.ToString(),
                ["text"] = text,
                ["parse_mode"] = parseMode,
                ["reply_markup"] = body["reply_markup"]?.DeepClone()
            });
            return Results.Json(Ok(new JsonObject { ["message_id"] = message["id"]?.DeepClone(), ["chat"] = new JsonObject { ["id"] = message["chat_id"]?.ToString() }, ["text"] = text }));
        });

        app.MapPost("/Telegram/{bot:regex(^bot.)}/sendPhoto", async (string bot, HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            var photo = form.Files["photo"];
            if (photo == null || photo.Length == 0) return Results.Json(Fail(400, "Bad Request: there is no photo in the request"), statusCode: 400);
            var caption = form["caption"].ToString();
            if (form["parse_mode"] == "Markdown" && !MarkdownClosed(caption))
                return Results.Json(Fail(400, "Bad Request: can't parse entities: can't find end of the entity"), statusCode: 400);

            var message = store.Add("Telegram/photos", new JsonObject
            {
                ["token"] = Token(bot),
                ["chat_id"] = form["chat_id"].ToString(),
                ["caption"] = caption,
                ["file_name"] = photo.FileName,
                ["size"] = photo.Length,
                ["reply_markup"] = string.IsNullOrEmpty(form["reply_markup"]) ? null : JsonNode.Parse(form["reply_markup"].ToString())
            });
            return Results.Json(Ok(new JsonObject { ["message_id"] = message["id"]?.DeepClone(), ["chat"] = new JsonObject { ["id"] = message["chat_id"]?.ToString() } }));
        });

        app.MapPost("/Telegram/{bot:regex(^bot.)}/answerCallbackQuery", async (string bot, HttpRequest request, Store store) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            store.Add("Telegram/callbacks", new JsonObject { ["token"] = Token(bot), ["callback_query_id"] = body["callback_query_id"]?.ToString(), ["text"] = body["text"]?.ToString() });
            return Results.Json(new JsonObject { ["ok"] = true, ["result"] = true });
        });

        app.MapPost("/Telegram/{bot:regex(^bot.)}/setWebhook", async (string bot, HttpRequest request, Store store) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var url = body["url"]?.ToString() ?? "";
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return Results.Json(Fail(400, "Bad Request: bad webhook: An HTTPS URL must be provided for webhook"), statusCode: 400);
            store.Add("Telegram/webhooks", new JsonObject { ["token"] = Token(bot), ["url"] = url, ["secret_token"] = body["secret_token"]?.ToString() });
            return Results.Json(new JsonObject { ["ok"] = true, ["result"] = true, ["description"] = "Webhook was set" });
        });

        app.MapPost("/Telegram/{bot:regex(^bot.)}/deleteWebhook", (string bot, Store store) =>
        {
            store.Add("Telegram/webhooks", new JsonObject { ["token"] = Token(bot), ["url"] = "" });
            return Results.Json(new JsonObject { ["ok"] = true, ["result"] = true, ["description"] = "Webhook was deleted" });
        });

        app.MapGet("/Telegram/{bot:regex(^bot.)}/getWebhookInfo", (string bot, Store store) =>
        {
            var hook = store.List("Telegram/webhooks").LastOrDefault(w => w["token"]?.ToString() == Token(bot));
            return Results.Json(Ok(new JsonObject
            {
                ["url"] = hook?["url"]?.ToString() ?? "",
                ["has_custom_certificate"] = false,
                ["pending_update_count"] = 0
            }));
        });

        app.MapGet("/Telegram/{bot:regex(^bot.)}/getFile", (string bot, string file_id, Store store) =>
        {
            var file = store.List("Telegram/files").LastOrDefault(f => f["file_id"]?.ToString() == file_id);
            if (file == null) return Results.Json(Fail(400, "Bad Request: invalid file_id"), statusCode: 400);
            return Results.Json(Ok(new JsonObject
            {
                ["file_id"] = file_id,
                ["file_path"] = file["file_path"]?.ToString(),
                ["file_size"] = Convert.FromBase64String(file["content_base64"]?.ToString() ?? "").Length
            }));
        });

        app.MapGet("/Telegram/file/{bot:regex(^bot.)}/{**filePath}", (string bot, string filePath, Store store) =>
        {
            var file = store.List("Telegram/files").LastOrDefault(f => f["file_path"]?.ToString() == filePath);
            return file == null ? Results.NotFound() : Results.Bytes(Convert.FromBase64String(file["content_base64"]?.ToString() ?? ""));
        });
    }

    /// <summary>The token of a "bot&lt;token&gt;" path segment (matched whole: a token may itself contain "bot").</summary>
    private static string Token(string segment) => segment.Substring(3);

    private static JsonObject Ok(JsonNode result) => new() { ["ok"] = true, ["result"] = result };

    private static JsonObject Fail(int code, string description) => new() { ["ok"] = false, ["error_code"] = code, ["description"] = description };

    /// <summary>Legacy Markdown: every * and _ outside `code` spans must be closed again.</summary>
    private static bool MarkdownClosed(string text)
    {
        var outsideCode = Regex.Replace(text, "`[^`]*`", "");
        return outsideCode.Count(c => c == '`') == 0 && outsideCode.Count(c => c == '*') % 2 == 0 && outsideCode.Count(c => c == '_') % 2 == 0;
    }
}
