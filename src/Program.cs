using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

var builder = WebApplication.CreateBuilder(args);

// Parameters and body fields the code treats as optional stay optional (nullable annotations aside).
builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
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
builder.Services.AddScoped<Talnomex.Dashboard.Backend.Controllers.IRoleAccessService, RoleAccessService>();
builder.Services.AddScoped<IAuditService, AuditService>();
builder.Services.AddScoped<IApiErrorLogger, ApiErrorLogger>();
builder.Services.AddScoped<IProcessRunLogService, ProcessRunLogService>();
builder.Services.AddScoped<ICompanySuspensionService, CompanySuspensionService>();
builder.Services.AddSingleton<IQrCodeService, QrCodeService>();
builder.Services.AddScoped<IAutoReportPdfService, AutoReportPdfService>();
builder.Services.AddSingleton<IAntiBruteForceService, AntiBruteForceService>();
builder.Services.AddHostedService<AutoMailingBackgroundService>();
// </platform>
// <messaging>
builder.Services.AddHttpClient<ISmsGatewayService, SmsGatewayService>();
builder.Services.AddHttpClient<IWhatsAppGatewayService, WhatsAppGatewayService>();
builder.Services.AddScoped<IDieselNotificationService, DieselNotificationService>();
builder.Services.AddHttpClient<ITelegramBotService, TelegramBotService>();
// </messaging>
// <washbays>
builder.Services.AddHttpClient<IWashbayInvoicingService, WashbayInvoicingService>();
// </washbays>
// <maintenance-invoicing>
Talnomex.Fleetwise.Classes.Sql.ConnectionString = builder.Configuration.GetConnectionString("Fleetwise") ?? builder.Configuration.GetConnectionString("DefaultConnection") ?? "";
// </maintenance-invoicing>
// <maintenance-planning>
builder.Services.AddScoped<IPreTripMaintenanceService, PreTripMaintenanceService>();
builder.Services.AddHostedService<PreTripDailyDispatchBackgroundService>();
// </maintenance-planning>
// <assets-fleet>
// </assets-fleet>
// <non-conformance>
// </non-conformance>
// <intercompany-intake>
builder.Services.AddHttpClient<IIntercompanyLoadService, IntercompanyLoadService>();
// </intercompany-intake>
// <intercompany-api>
builder.Services.AddHostedService<IntercompanyDieselSyncBackgroundService>();
// </intercompany-api>
// <diesel>
builder.Services.AddHttpClient<IGeminiDocumentExtractionService, GeminiDocumentExtractionService>();
builder.Services.AddScoped<ISupplierInvoiceValidator, SupplierInvoiceValidator>();
builder.Services.AddHostedService<DocumentIngestionWorker>();
builder.Services.AddScoped<IDieselInvoicingService, DieselInvoicingService>();
// </diesel>
// <fuel-tfn-pulls>
builder.Services.AddHttpClient<ITfnService, TfnService>();
builder.Services.AddHttpClient<IFuelProviderPullService, FuelProviderPullService>();
builder.Services.AddHostedService<FuelProviderPullBackgroundService>();
builder.Services.AddHostedService<TfnTransactionPullBackgroundService>();
// </fuel-tfn-pulls>
// <fuel-providers>
builder.Services.AddScoped<IMelnezoService, MelnezoService>();
builder.Services.AddHttpClient<ITungstenService, TungstenService>();
builder.Services.AddHttpClient<IRpsService, RpsService>();
builder.Services.AddHttpClient<ITdnService, TdnService>();
builder.Services.AddHttpClient<ITalnoMexFmsService, TalnoMexFmsService>();
builder.Services.AddHttpClient<IBbsoftService, BbsoftService>();
builder.Services.AddHttpClient<IDepotFlowService, DepotFlowService>();
builder.Services.AddHttpClient<IFuelU2Service, FuelU2Service>();
builder.Services.AddHostedService<FuelU2TransactionPullBackgroundService>();
// </fuel-providers>
// <fuel-depots>
builder.Services.AddScoped<ISupplyDataService, SupplyDataService>();
builder.Services.AddScoped<IBulkFuelService, BulkFuelService>();
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy(nameof(Talnomex.Dashboard.Backend.Constants.Permissions.Configuration.EditDepotFuel), policy => policy.RequireRole("staff"));
    options.AddPolicy("diesel_depot.access", policy => policy.RequireRole("staff"));
});
Talnomex.Dashboard.Backend.Services.SqlServerHelpers.SqlServerHelpers.Configuration = builder.Configuration;
// </fuel-depots>
// <loads>
builder.Services.AddScoped<ILoadDocumentStorageService, LoadDocumentStorageService>();
builder.Services.AddScoped<ILoadconPdfService, LoadconPdfService>();
builder.Services.AddScoped<IFtpDocumentStoreService, FtpDocumentStoreService>();
// The archive job keeps its status in the service, so one instance serves every request; it gets its
// own audit writer, as the shared one is registered per request.
builder.Services.AddSingleton<IArchiveTransportDocsService>(sp =>
    ActivatorUtilities.CreateInstance<ArchiveTransportDocsService>(sp, ActivatorUtilities.CreateInstance<AuditService>(sp)));
// </loads>
// <contracts-invoicing>
builder.Services.AddScoped<IDocumentSequenceService, DocumentSequenceService>();
builder.Services.AddScoped<IDocumentPdfService, DocumentPdfService>();
builder.Services.AddScoped<ITaxInvoicePdfService, TaxInvoicePdfService>();
Talnomex.Dashboard.Backend.Services.Sql.SqlService.ConnectionString = builder.Configuration.GetConnectionString("TransportSqlServer");
// </contracts-invoicing>
// <customers>
builder.Services.AddScoped<ReceiptDeliveryService>();
builder.Services.AddScoped<CustomerComplaintReportService>();
// </customers>
// <suppliers>
// </suppliers>
// <procurement-stock>
builder.Services.AddScoped<IInventoryService, InventoryService>();
builder.Services.AddScoped<IStockAssemblyService, StockAssemblyService>();
builder.Services.AddScoped<IProcurementService, ProcurementService>();
// </procurement-stock>
// <finance>
builder.Services.AddScoped<IBankManagerService, BankManagerService>();
builder.Services.AddScoped<IFlexCelReportService, FlexCelReportService>();
// </finance>
// <ops-reports>
// </ops-reports>
// <employees>
builder.Services.AddScoped<IDriverDocumentStorageService, DriverDocumentStorageService>();
// </employees>

var app = builder.Build();

// Request pipeline: each area adds its middleware between its markers.
// <platform-pipeline>
app.UseMiddleware<Talnomex.Dashboard.Backend.Middleware.AntiBruteForceMiddleware>();
// </platform-pipeline>

// The schema is brought up to date on the default company database before the app listens.
using (var migrationConnection = (MySqlConnection)app.Services.GetRequiredService<DbConnectionFactory>().CreateConnection())
{
    await DbMigrationRunner.MigrateAsync(migrationConnection.ConnectionString);
}

app.MapControllers();
app.Run();

public partial class Program { }
