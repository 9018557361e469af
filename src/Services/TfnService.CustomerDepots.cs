using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace Talnomex.Dashboard.Backend.Services;

// The washbay depot sync (WashbaysController, tfn/sync-depots) calls this without credentials.
public partial class TfnService
{
    /// <summary>
    /// All depots of the customer that the process's TFN login (the newest token the service holds)
    /// belongs to, from TFN's depot list (api/Depots), each in an XML document of its own under the
    /// element names the depot sync reads (DepotNumber, ..., ProductPrice/ProductCode). Empty when
    /// the service holds no live login.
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
        var depots = new List<XmlNode>();
        foreach (XmlNode source in document.DocumentElement!.ChildNodes)
        {
            var depot = new XmlDocument();
            var root = depot.AppendChild(depot.CreateElement("Depot"))!;
            void Add(XmlNode parent, string name, string? value) { if (!string.IsNullOrEmpty(value)) parent.AppendChild(depot.CreateElement(name))!.InnerText = value; }
            foreach (var (name, from) in new[] { ("DepotNumber", "Number"), ("DepotId", "DepotID"), ("DepotTitle", "Title"), ("GPSLatitude", "GPSLatitude"), ("GPSLongitude", "GPSLongitude"), ("MarketingCategory", "MarketingCategory"), ("MarketingCategoryName", "MarketingCategoryName") })
                Add(root, name, source[from]?.InnerText);
            // The sync reads the customer as a whole number: the child part of a "master/child" number.
            Add(root, "CustomerNumber", GetAlternateCustomerNumber(key[3]) ?? key[3]);
            foreach (XmlNode product in source["Products"]?.ChildNodes.Cast<XmlNode>() ?? Enumerable.Empty<XmlNode>())
            {
                var price = root.AppendChild(depot.CreateElement("ProductPrice"))!;
                Add(price, "ProductCode", product["ProductCode"]?.InnerText);
                Add(price, "ProductTitle", product["ProductTitle"]?.InnerText);
            }
            depots.Add(root);
        }
        return depots;
    }
}
