using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace Talnomex.Dashboard.Backend.Services;

// The washbay depot sync (WashbaysController, tfn/sync-depots) calls this without credentials.
public partial class TfnService
{
    /// <summary>
    /// All depots of the customer that the process's TFN login (the newest token the service holds)
    /// belongs to, each as the XML element of one depot from TFN's depot list (api/Depots). Empty
    /// when the service holds no live login.
    /// </summary>
    public static async Task<List<XmlNode>> FetchAllCustomerDepotsAsync()
    {
        var login = _tokenCache.Where(t => t.Value.Expiry > DateTime.UtcNow).OrderByDescending(t => t.Value.Expiry).FirstOrDefault();
        if (login.Key == null) return new List<XmlNode>();

        // The cache key is "{base address}|{user}|{password hash}|{customer number}".
        var key = login.Key.Split('|');
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{key[0]}/api/Depots?customerNumber={Uri.EscapeDataString(key[3])}&api-version=3");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", login.Value.Token);
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsByteArrayAsync();
        using var reader = JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max);
        var document = new XmlDocument();
        document.Load(reader);
        return document.DocumentElement!.ChildNodes.Cast<XmlNode>().ToList();
    }
}
