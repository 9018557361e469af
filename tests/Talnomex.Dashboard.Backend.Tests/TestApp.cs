using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Tests;

/// <summary>
/// The backend as Program.cs joins it, on a fresh company database (TALNOMEX_TEST_DB, default
/// talnomex_test) loaded from src/Database/schema.sql on the local MariaDB, with every
/// "ExternalApis:*" base URL pointed at the stand-in services of stubs/ExternalApis.
/// </summary>
public class TestApp : WebApplicationFactory<Program>, IAsyncLifetime
{
    public static readonly string ServerConnection = Environment.GetEnvironmentVariable("TALNOMEX_TEST_SERVER") ?? "Server=127.0.0.1;Port=3306;User ID=talnomex;Password=talnomex;";
    public static readonly string DatabaseName = Environment.GetEnvironmentVariable("TALNOMEX_TEST_DB") ?? "talnomex_test";
    public static readonly string SrcDir = FindSrcDir();

    public WebApplication Stubs { get; private set; } = null!;
    public string StubsUrl { get; private set; } = "";

    public string ConnectionString(string? database = null) => $"{ServerConnection}Database={database ?? DatabaseName};";

    public MySqlConnection Db(string? database = null) => new(ConnectionString(database));

    /// <summary>Drops and creates a company database and loads the schema into it.</summary>
    public async Task CreateCompanyDatabaseAsync(string database)
    {
        await using (var server = new MySqlConnection(ServerConnection))
        {
            await server.ExecuteAsync($"DROP DATABASE IF EXISTS `{database}`; CREATE DATABASE `{database}`;");
        }
        await using var db = Db(database);
        await db.ExecuteAsync(File.ReadAllText(Path.Combine(SrcDir, "Database", "schema.sql")));
    }

    public async Task InitializeAsync()
    {
        await CreateCompanyDatabaseAsync(DatabaseName);
        await using (var server = new MySqlConnection(ServerConnection))
        {
            await server.ExecuteAsync("CREATE DATABASE IF NOT EXISTS stdbserver;");
        }
        await using (var stdb = Db("stdbserver"))
        {
            await stdb.ExecuteAsync(File.ReadAllText(Path.Combine(SrcDir, "Database", "stdbserver.sql")));
        }

        Stubs = ExternalApis.StubServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await Stubs.StartAsync();
        StubsUrl = Stubs.Urls.First();

        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", ConnectionString());
        Environment.SetEnvironmentVariable("ConnectionStrings__StdbServerConnection", ConnectionString("stdbserver"));
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(SrcDir, "appsettings.json")));
        if (settings.RootElement.TryGetProperty("ExternalApis", out var apis))
        {
            foreach (var api in apis.EnumerateObject())
                Environment.SetEnvironmentVariable($"ExternalApis__{api.Name}", $"{StubsUrl}/{api.Name}");
        }
        Environment.SetEnvironmentVariable("OilMarketingApi__BaseUrl", $"{StubsUrl}/OilMarketing");
        _ = Services; // starts the program: DbMigrationRunner.MigrateAsync runs before it listens
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(SrcDir);
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await Stubs.DisposeAsync();
        await base.DisposeAsync();
    }

    private static string FindSrcDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "Database", "schema.sql")))
            dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? throw new DirectoryNotFoundException("src/Database/schema.sql"), "src");
    }
}

/// <summary>All tests share one program and one database, and run one after another.</summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<TestApp> { }
