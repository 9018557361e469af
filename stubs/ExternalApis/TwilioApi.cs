// Stand-in for the Twilio Messages API of api.twilio.com (the "TWILIO" WhatsApp provider of
// WhatsAppGatewayService). Each message (From, To, Body, MediaUrl) goes to the bucket
// "Twilio/messages" under its account SID and is answered as a queued message; a request whose
// Basic credentials do not name the account in the URL is refused.
using System.Text;
using System.Text.Json.Nodes;

namespace ExternalApis;

public class TwilioApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/Twilio/2010-04-01/Accounts/{accountSid}/Messages.json", async (string accountSid, HttpRequest request, Store store) =>
        {
            var auth = request.Headers.Authorization.ToString();
            string user = "";
            if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try { user = Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6).Trim())).Split(':')[0]; } catch { }
            }
            if (string.IsNullOrEmpty(accountSid) || user != accountSid)
                return Results.Json(new JsonObject { ["code"] = 20003, ["message"] = "Authenticate", ["status"] = 401 }, statusCode: 401);

            var form = await request.ReadFormAsync();
            if (string.IsNullOrWhiteSpace(form["To"]) || string.IsNullOrWhiteSpace(form["From"]))
                return Results.Json(new JsonObject { ["code"] = 21604, ["message"] = "A 'To' and 'From' phone number is required.", ["status"] = 400 }, statusCode: 400);

            var message = store.Add("Twilio/messages", new JsonObject
            {
                ["account_sid"] = accountSid,
                ["from"] = form["From"].ToString(),
                ["to"] = form["To"].ToString(),
                ["body"] = form["Body"].ToString(),
                ["media_url"] = form["MediaUrl"].ToString()
            });
            return Results.Json(new JsonObject
            {
                ["sid"] = $"SM{message["id"]}",
                ["account_sid"] = accountSid,
                ["from"] = message["from"]?.ToString(),
                ["to"] = message["to"]?.ToString(),
                ["body"] = message["body"]?.ToString(),
                ["status"] = "queued"
            }, statusCode: 201);
        });
    }
}
