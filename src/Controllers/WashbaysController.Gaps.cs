using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

// Members the other pieces of the controller call and that no piece declares.
public partial class WashbaysController : ControllerBase
{
    /// <summary>
    /// Signs in to TFN (through the TFN service) with the stored API server, read as sync-depots
    /// reads it, and returns its base URL, customer number and access token; null when nothing is
    /// configured or the sign-in fails.
    /// </summary>
    private async Task<(string BaseUrl, string CustomerNumber, string AccessToken)?> GetTfnAuthContextAsync(IDbConnection connection)
    {
        if (_tfnService == null) return null;
        try
        {
            var api = await connection.QueryFirstOrDefaultAsync(
                @"SELECT apino, apiurl, apiuser, apipassword, apiaccount
                      FROM apiservers
                      WHERE apino = 1 OR UPPER(apiurl) LIKE '%TFN%'
                      ORDER BY apino ASC LIMIT 1");
            string baseUrl = (api?.apiurl?.ToString()?.Trim() ?? "").TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;

            string customerNumber = api?.apiaccount?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(customerNumber))
            {
                customerNumber = await connection.QueryFirstOrDefaultAsync<string>(
                    @"SELECT apiaccountno FROM apiserverschild
                          WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND TRIM(apiaccountno) != ''
                          ORDER BY (TRIM(subcontractorno) = '999999') DESC LIMIT 1") ?? "";
            }

            string user = api?.apiuser?.ToString()?.Trim() ?? "";
            string password = api?.apipassword?.ToString()?.Trim() ?? "";
            var token = await _tfnService.GetAccessTokenAsync(baseUrl, user, password, customerNumber);
            if (token == null || string.IsNullOrWhiteSpace(token.AccessToken)) return null;

            return (baseUrl, customerNumber, token.AccessToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Live TFN prices of one depot's wash products, read through the pricing breakdown. Null when
    /// TFN can't be reached or prices none of the products above zero.
    /// </summary>
    private async Task<(double Price, double BasePrice, List<(string Code, string Title, double Price)> Products, List<(DateTime? StartDate, DateTime? EndDate, double Price, string Status)> SpecialPrices)?> FetchLiveTfnPricingDataAsync(
        IDbConnection connection, int depotNumber, string? productCode = null)
    {
        var live = await FetchAPINGPriceAndBreakdownAsync(connection, depotNumber, productCode ?? "");
        if (live == null || live.Value.Price <= 0) return null;

        var products = live.Value.Breakdown.Select(b => (b.ProductCode, b.ProductTitle, b.Price)).ToList();
        // The pricing answer, as the breakdown reads it, carries no dated special prices.
        return (live.Value.Price, live.Value.Price, products, new List<(DateTime? StartDate, DateTime? EndDate, double Price, string Status)>());
    }

    /// <summary>
    /// Writes the tenant's washbay master data (depots, wash types, price list) to a local JSON
    /// file, the offline snapshot that order capture refreshes.
    /// </summary>
    private async Task ExportAllWashbayDataToLocalJson(string databaseName)
    {
        using var connection = _dbConnectionFactory.CreateConnectionForDatabase(databaseName);
        var snapshot = new
        {
            database = databaseName,
            exportedAt = DateTime.Now,
            depots = await connection.QueryAsync("SELECT * FROM washbay_depots;"),
            washTypes = await connection.QueryAsync("SELECT * FROM washtypes;"),
            priceList = await connection.QueryAsync("SELECT * FROM washbay_pricelist;")
        };

        var folder = Path.Combine(AppContext.BaseDirectory, "offline-cache");
        Directory.CreateDirectory(folder);
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder, $"washbays_{databaseName}.json"), JsonSerializer.Serialize(snapshot));
    }
}
