using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddHttpClient();
builder.Services.AddSingleton<DbConnectionFactory>();
builder.Services.AddSingleton<ISessionTokenService, SessionTokenService>();

// Each area registers its own services between its two markers.
// <platform>
builder.Services.AddSingleton<ISupportDailyPasswordService, SupportDailyPasswordService>();
builder.Services.AddAuthentication(Talnomex.Dashboard.Backend.Middleware.SessionAuthenticationHandler.SchemeName)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, Talnomex.Dashboard.Backend.Middleware.SessionAuthenticationHandler>(Talnomex.Dashboard.Backend.Middleware.SessionAuthenticationHandler.SchemeName, null);
builder.Services.AddScoped<Talnomex.Dashboard.Backend.Controllers.IAuthService, AuthService>();
builder.Services.AddScoped<IAuditService, AuditService>();
builder.Services.AddScoped<IApiErrorLogger, ApiErrorLogger>();
builder.Services.AddScoped<IProcessRunLogService, ProcessRunLogService>();
builder.Services.AddScoped<ICompanySuspensionService, CompanySuspensionService>();
builder.Services.AddSingleton<IQrCodeService, QrCodeService>();
builder.Services.AddScoped<IAutoReportPdfService, AutoReportPdfService>();
// </platform>
// <messaging>
builder.Services.AddHttpClient<ISmsGatewayService, SmsGatewayService>();
builder.Services.AddHttpClient<IWhatsAppGatewayService, WhatsAppGatewayService>();
builder.Services.AddScoped<IDieselNotificationService, DieselNotificationService>();
builder.Services.AddHttpClient<ITelegramBotService, TelegramBotService>();
// </messaging>
// <washbays>
// </washbays>
// <maintenance-invoicing>
Talnomex.Fleetwise.Classes.Sql.ConnectionString = builder.Configuration.GetConnectionString("Fleetwise") ?? builder.Configuration.GetConnectionString("DefaultConnection") ?? "";
// </maintenance-invoicing>
// <maintenance-planning>
builder.Services.AddScoped<IPreTripMaintenanceService, PreTripMaintenanceService>();
// </maintenance-planning>
// <assets-fleet>
// </assets-fleet>
// <non-conformance>
// </non-conformance>
// <intercompany-intake>
// </intercompany-intake>
// <intercompany-api>
// </intercompany-api>
// <diesel>
// </diesel>
// <fuel-tfn-pulls>
// </fuel-tfn-pulls>
// <fuel-providers>
// </fuel-providers>
// <fuel-depots>
// </fuel-depots>
// <loads>
builder.Services.AddScoped<ILoadDocumentStorageService, LoadDocumentStorageService>();
builder.Services.AddSingleton<IQrCodeService, QrCodeService>();
builder.Services.AddScoped<ILoadconPdfService, LoadconPdfService>();
// </loads>
// <contracts-invoicing>
builder.Services.AddScoped<IDocumentSequenceService, DocumentSequenceService>();
// </contracts-invoicing>
// <customers>
builder.Services.AddScoped<ReceiptDeliveryService>();
builder.Services.AddScoped<CustomerComplaintReportService>();
// </customers>
// <suppliers>
// </suppliers>
// <procurement-stock>
// </procurement-stock>
// <finance>
builder.Services.AddScoped<IBankManagerService, BankManagerService>();
// </finance>
// <ops-reports>
// </ops-reports>
// <employees>
// </employees>

var app = builder.Build();

// Request pipeline: each area adds its middleware between its markers.
// <platform-pipeline>
// </platform-pipeline>

// The schema is brought up to date on the default company database before the app listens.
using (var migrationConnection = (MySqlConnection)app.Services.GetRequiredService<DbConnectionFactory>().CreateConnection())
{
    await DbMigrationRunner.MigrateAsync(migrationConnection.ConnectionString);
}

app.MapControllers();
app.Run();

public partial class Program { }
