// Stand-in for the WhatsApp Cloud API of graph.facebook.com (the "META" provider of
// WhatsAppGatewayService). Uploaded media go to the bucket "WhatsApp/media" and get its id; each
// message goes to "WhatsApp/messages" with the sender's phone number id and is answered with a
// message id. A message without a Bearer token, or naming a media id that was never uploaded, is
// refused as Graph would.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class WhatsAppApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/WhatsApp/{version}/{phoneNumberId}/media", async (string phoneNumberId, HttpRequest request, Store store) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return Results.Json(Error("Invalid OAuth access token."), statusCode: 401);
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Results.Json(Error("(#100) The parameter file is required."), statusCode: 400);
            var media = store.Add("WhatsApp/media", new JsonObject
            {
                ["phone_number_id"] = phoneNumberId,
                ["type"] = form["type"].ToString(),
                ["file_name"] = file.FileName,
                ["size"] = file.Length
            });
            media["media_id"] = $"media-{media["id"]}";
            return Results.Json(new JsonObject { ["id"] = media["media_id"]!.ToString() });
        });

        app.MapPost("/WhatsApp/{version}/{phoneNumberId}/messages", async (string phoneNumberId, HttpRequest request, Store store) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return Results.Json(Error("Invalid OAuth access token."), statusCode: 401);
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var mediaId = body["image"]?["id"]?.ToString();
            if (mediaId != null && !store.List("WhatsApp/media").Any(m => m["media_id"]?.ToString() == mediaId))
                return Results.Json(Error($"(#131053) Media upload error: unknown media id {mediaId}"), statusCode: 400);

            var message = store.Add("WhatsApp/messages", new JsonObject
            {
                ["phone_number_id"] = phoneNumberId,
                ["to"] = body["to"]?.ToString(),
                ["type"] = body["type"]?.ToString(),
                ["text"] = body["text"]?["body"]?.ToString() ?? body["image"]?["caption"]?.ToString(),
                ["media_id"] = mediaId,
                ["link"] = body["image"]?["link"]?.ToString()
            });
            return Results.Json(new JsonObject
            {
                ["messaging_product"] = "whatsapp",
                ["contacts"] = new JsonArray(new JsonObject { ["input"] = message["to"]?.ToString(), ["wa_id"] = message["to"]?.ToString() }),
                ["messages"] = new JsonArray(new JsonObject { ["id"] = $"wamid.{message["id"]}" })
            });
        });
    }

    private static JsonObject Error(string message) => new() { ["error"] = new JsonObject { ["message"] = message, ["type"] = "OAuthException" } };
}
