using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Core.Models;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Forecourt;
using Talnomex.Dashboard.Backend.Services;

// The forecourt terminal: its API controllers, the cloud company database (CloudRepository), the
// local SQLite mirror with its outbox (LocalSqliteRepository) kept in step by LocalSyncHostedService,
// the MasterFuel database and the pump controller. Settings are read under the names that
// SetupController writes back to appsettings.json.
var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

// Request fields the client leaves out stay null (e.g. OpenShiftRequest.TankReadings), as the models say.
builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<ISessionTokenService, SessionTokenService>();

builder.Services.AddSingleton(sp =>
{
    var accessor = sp.GetRequiredService<IHttpContextAccessor>();
    var settings = new CloudDbSettings(
        rawConnectionString: config.GetConnectionString("DefaultConnection"),
        explicitStdbConnectionString: config.GetConnectionString("StdbServerConnection"),
        depotCode: config.GetValue("DepotCode", 12),
        // An Apps Server call names its company database in the X-Company-Database header.
        activeDatabaseResolver: () => accessor.HttpContext?.Request.Headers["X-Company-Database"].FirstOrDefault());
    config.GetSection("DepotPolicies").Bind(settings.DepotPolicies);
    settings.DepotPolicies.DepotCode = settings.DepotCode;
    settings.FallbackStdbServer = config["StdbFallbackServer"] ?? settings.FallbackStdbServer;
    return settings;
});
builder.Services.AddSingleton(_ =>
{
    var sync = config.GetSection("AppsServerSync").Get<AppsServerSyncSettings>() ?? new AppsServerSyncSettings();
    sync.DeploymentMode = config["DeploymentMode"] ?? sync.DeploymentMode;
    return sync;
});
builder.Services.AddSingleton(_ => config.GetSection("MasterFuelConnection").Get<MasterFuelDbSettings>() ?? new MasterFuelDbSettings());
SageOnlineService.BaseUrl = config["ExternalApis:SageOnline"] ?? string.Empty;

builder.Services.AddSingleton<CloudRepository>();
builder.Services.AddSingleton(_ => new LocalSqliteDatabase(builder.Environment.ContentRootPath));
builder.Services.AddSingleton<LocalSqliteRepository>();
builder.Services.AddSingleton<MasterFuelRepository>();
builder.Services.AddSingleton<AppsServerSyncClient>();
builder.Services.AddSingleton<LocalSyncHostedService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<LocalSyncHostedService>());
builder.Services.AddSingleton<MasterFuelForecourtService>();

var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program { }
