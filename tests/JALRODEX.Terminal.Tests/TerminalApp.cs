using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;

namespace JALRODEX.Terminal.Tests;

/// <summary>
/// The terminal as its Program.cs joins it, on fresh cloud and MasterFuel databases
/// (TERMINAL_TEST_CLOUD_DB / TERMINAL_TEST_MASTERFUEL_DB, default talnomex_terminal_cloud_test and
/// talnomex_terminal_masterfuel_test) loaded from Data/cloud.sql and Data/masterfuel.sql, with its
/// content root (appsettings.json, App_Data/SQLite) in a fresh folder and every "ExternalApis:*"
/// base URL pointed at the stand-in services of stubs/ExternalApis.
/// </summary>
public class TerminalApp : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string SiteApiKey = "terminal-test-site-key";
    public const string TokenSigningKey = "terminal-test-token-signing-key-0123456789";
    public static readonly string ServerConnection = "Server=127.0.0.1;Port=3306;User ID=talnomex;Password=talnomex;";
    public static readonly string CloudDb = Environment.GetEnvironmentVariable("TERMINAL_TEST_CLOUD_DB") ?? "talnomex_terminal_cloud_test";
    public static readonly string MasterFuelDb = Environment.GetEnvironmentVariable("TERMINAL_TEST_MASTERFUEL_DB") ?? "talnomex_terminal_masterfuel_test";
    public static readonly string ProjectDir = FindProjectDir();
    public readonly string ContentRoot = Path.Combine(Path.GetTempPath(), "jalrodex-terminal-test-" + Guid.NewGuid().ToString("N"));

    public WebApplication Stubs { get; private set; } = null!;
    public string StubsUrl { get; private set; } = "";

    public MySqlConnection Db(string? database = null) => new($"{ServerConnection}Database={database ?? CloudDb};");

    public async Task InitializeAsync()
    {
        foreach (var (db, file) in new[] { (CloudDb, "cloud.sql"), (MasterFuelDb, "masterfuel.sql") })
        {
            await using (var server = new MySqlConnection(ServerConnection))
                await server.ExecuteAsync($"DROP DATABASE IF EXISTS `{db}`; CREATE DATABASE `{db}`; CREATE DATABASE IF NOT EXISTS stdbserver;");
            await using var conn = Db(db);
            await conn.ExecuteAsync(File.ReadAllText(Path.Combine(ProjectDir, "Data", file)));
        }

        Stubs = ExternalApis.StubServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await Stubs.StartAsync();
        StubsUrl = Stubs.Urls.First();

        Directory.CreateDirectory(ContentRoot);
        File.Copy(Path.Combine(ProjectDir, "appsettings.json"), Path.Combine(ContentRoot, "appsettings.json"));
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", $"{ServerConnection}Database={CloudDb};");
        Environment.SetEnvironmentVariable("ConnectionStrings__StdbServerConnection", $"{ServerConnection}Database=stdbserver;");
        Environment.SetEnvironmentVariable("MasterFuelConnection__Database", MasterFuelDb);
        Environment.SetEnvironmentVariable("StdbFallbackServer", "127.0.0.1");
        Environment.SetEnvironmentVariable("AppsServerSync__SiteApiKey", SiteApiKey);
        Environment.SetEnvironmentVariable("AppsServerSync__OutboxPushIntervalSeconds", "5");
        Environment.SetEnvironmentVariable("Security__TokenSigningKey", TokenSigningKey);
        Environment.SetEnvironmentVariable("THERMAL_PRINT_SPOOL", Path.Combine(ContentRoot, "print-spool"));
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(ProjectDir, "appsettings.json")));
        if (settings.RootElement.TryGetProperty("ExternalApis", out var apis))
        {
            foreach (var api in apis.EnumerateObject())
                Environment.SetEnvironmentVariable($"ExternalApis__{api.Name}", $"{StubsUrl}/{api.Name}");
        }
        _ = Services;
        // Waits for the background service's start-up sync cycle, so it does not run beside the first tests.
        await SiteClient().PostAsync("/api/sync/trigger?forceSnapshot=false", null);

        // The company (with its Sage Online link), the terminal's depot 12 and its diesel price.
        await using var seed = Db();
        await seed.ExecuteAsync(@"
            INSERT INTO companyinfo (COMPANYCODE, COMPANYNAME, ADDRESS1, COMPANYTEL, COMPANYVAT, getsageonlinebalance, FINDBSETUP)
            VALUES (1, 'Karoo Truck Stop', '12 Depot Rd', '011 555 0101', '4012345678', 'Y',
                    '[LINKURL] https://sage.invalid/api\n[LINKCOMPANY] 55\n[LINKUSER] ktsapi\n[LINKPASSWORD] pw\n[LINKAPIKEY] key1');
            INSERT INTO washbay_depots VALUES (12, 'Karoo Main Depot', '011 555 0102', 'depot@karoo.test', 'N');
            INSERT INTO depot_price_list (depotcode, fromdate, price, stdprice, costprice) VALUES (12, '2020-01-01', 10.00, 10.00, 9.00);");
    }

    public async Task<(int Status, JsonElement Body)> PostAsync(string url, object body, HttpClient? client = null)
    {
        var response = await (client ?? CreateClient()).PostAsJsonAsync(url, body);
        var text = await response.Content.ReadAsStringAsync();
        var json = response.Content.Headers.ContentType?.MediaType?.Contains("json") == true;
        return ((int)response.StatusCode, json ? JsonDocument.Parse(text).RootElement : default);
    }

    public async Task<JsonElement> GetAsync(string url) => await CreateClient().GetFromJsonAsync<JsonElement>(url);

    /// <summary>A client that sends the site key, as the sync endpoints require.</summary>
    public HttpClient SiteClient()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Site-Api-Key", SiteApiKey);
        return client;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(ContentRoot);
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await Stubs.DisposeAsync();
        await base.DisposeAsync();
        try { Directory.Delete(ContentRoot, true); } catch { }
    }

    private static string FindProjectDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "JALRODEX", "Terminal", "JALRODEX.Terminal.csproj")))
            dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? throw new DirectoryNotFoundException("src/JALRODEX/Terminal"), "src", "JALRODEX", "Terminal");
    }
}

/// <summary>All tests share one terminal and one pair of databases, and run one after another.</summary>
[CollectionDefinition("terminal")]
public class TerminalCollection : ICollectionFixture<TerminalApp> { }
