/*
 * Turns a DataSnap-style JSON reply into a TWashbayDepotsJson by unwrapping the first element of a
 * "result" array, which may be a JSON-encoded string or an object. Any other shape is deserialized
 * from the full text instead. Blank or malformed input gives null rather than an exception.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Polly;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        private static TWashbayDepotsJson? ParseDataSnapWashbayDepots(string jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
                return null;

            try
            {
                // The document is disposed at the end of the try, so every use of root and its
                // elements stays inside this block.
                using var doc = JsonDocument.Parse(jsonString);
                var root = doc.RootElement;

                // DataSnap typical shape: { "result": [ "STRING_JSON" ] }
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("result", out var resultProp) &&
                    resultProp.ValueKind == JsonValueKind.Array)
                {
                    // An empty array yields a default element of kind Undefined, so neither branch
                    // below matches and the root fallback runs.
                    var first = resultProp.EnumerateArray().FirstOrDefault();
                    if (first.ValueKind == JsonValueKind.String)
                    {
                        // The string holds JSON text, which is parsed a second time here.
                        var inner = first.GetString() ?? "{}";
                        return JsonSerializer.Deserialize<TWashbayDepotsJson>(
                            inner,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }

                    // Sometimes result may be array of objects
                    if (first.ValueKind == JsonValueKind.Object)
                    {
                        return JsonSerializer.Deserialize<TWashbayDepotsJson>(
                            first.GetRawText(),
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                }

                // Fallback: try parsing the root object directly
                return JsonSerializer.Deserialize<TWashbayDepotsJson>(
                    jsonString,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                // Both parse and deserialize errors end here as null.
                return null;
            }
        }

    }
}
