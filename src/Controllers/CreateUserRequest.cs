/*
 * Carries the values a client supplies when creating a user: identity and contact strings, an
 * optional Telegram chat id, a free-form rights string, and a long set of boolean access flags and
 * decimal limits grouped by dashboard area. Every member is a public settable auto-property with
 * an initializer, so a body that omits a field keeps that initializer. Because most flags start
 * true, a client must send false explicitly to withhold an area. The class holds no logic, and how
 * each flag or limit is enforced is left to the code that reads the request.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Request body for creating a user.
/// </summary>
public class CreateUserRequest
{
    // ── Identity ──────────────────────────────────────────────────────────────
    public string UserCode { get; set; } = string.Empty;
    /// <summary>
    /// Like the other identity strings, starts as an empty string rather than null, so an omitted
    /// value reads as empty. No format or uniqueness check happens in this type.
    /// </summary>
    public string Email    { get; set; } = string.Empty;
    public string Name     { get; set; } = string.Empty;
    /// <summary>
    /// Held exactly as the client sends it; this type applies no hashing, trimming or strength
    /// rule.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Plain text with no number format enforced here; an omitted value stays empty.
    /// </summary>
    public string CellNumber { get; set; } = string.Empty;

    /// <summary>
    /// A free-form string carried alongside the boolean flags. Its format is not constrained here,
    /// and it defaults to empty.
    /// </summary>
    public string AccessRights { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a request that leaves this out produces a user with dashboard access.
    /// </summary>
    public bool AccessDashboard { get; set; } = true;

    /// <summary>
    /// Nullable, so an omitted value stays null, which keeps "no chat id" distinct from any numeric
    /// id, including 0.
    /// </summary>
    public long? TelegramChatId { get; set; }

    // ── Mobile ────────────────────────────────────────────────────────────────
    public bool AccessMobileApp            { get; set; }
    /// <summary>
    /// The first four mobile flags have no initializer and default to false, while the three below
    /// default to true. Omitting every mobile field therefore enables fuel orders, washbay orders
    /// and mobile tracking setup while AccessMobileApp itself stays false; any dependency between
    /// them is up to the reader of the request.
    /// </summary>
    public bool AccessMobileJobcards       { get; set; }
    public bool AccessMobileDriverOrders   { get; set; }
    public bool AccessMobileGpsTracking    { get; set; }
    public bool AccessMobileFuelOrders     { get; set; } = true;
    public bool AccessMobileWashbayOrders  { get; set; } = true;
    public bool AccessSetupMobileTracking  { get; set; } = true;

    // ── Statistics ────────────────────────────────────────────────────────────
    public bool AccessCatDashboards        { get; set; } = true;
    /// <summary>
    /// Statistics flags all default to true, so leaving them out grants every statistics view.
    /// </summary>
    public bool AccessOverview             { get; set; } = true;
    public bool AccessOwnFleetStats        { get; set; } = true;
    public bool AccessFuelCostVsRevenue    { get; set; } = true;

    // ── Transport ─────────────────────────────────────────────────────────────
    public bool AccessCatTransport         { get; set; } = true;
    public bool AccessTransportPlanning    { get; set; } = true;
    public bool AccessLoadsPlanner         { get; set; } = true;
    /// <summary>
    /// Each planner variant has its own flag, and the rates flag below is separate again. Granting
    /// one planner does not imply the others here.
    /// </summary>
    public bool AccessLoadsPlanner2        { get; set; } = true;
    public bool AccessLoadsPlanner2Rates   { get; set; } = true;
    public bool AccessLoadsPlanner3        { get; set; } = true;
    public bool AccessFleetLoadStatus      { get; set; } = true;
    public bool AccessTransportProcessing  { get; set; } = true;
    public bool AccessLogistics            { get; set; } = true;
    public bool AccessTransportInvoicing   { get; set; } = true;
    public bool AccessTransportInvoiceManagement { get; set; } = true;
    public bool AccessTransportReports     { get; set; } = true;
    public bool AccessOverloadReport       { get; set; } = true;
    public bool AccessContractFulfillmentReport { get; set; } = true;
    public bool AccessFuelRouteBenchmarking { get; set; } = true;
    public bool AccessLoadsStatus          { get; set; } = true;
    public bool AccessSubsBalance          { get; set; } = true;
    public bool AccessCommodityReport      { get; set; } = true;
    public bool AccessRevenueVsFuel        { get; set; } = true;
    /// <summary>
    /// Unlike its neighbours, this name has no Access prefix. It is a separate property from
    /// AccessOpsSlotReport under Ops / Reports; both default to true, and each is sent and read
    /// under its own name.
    /// </summary>
    public bool OpsSlotReport              { get; set; } = true;
    public bool AccessStoresSalesAnalysis  { get; set; } = true;
    public bool AccessVehicleSalesAnalysis { get; set; } = true;
    /// <summary>
    /// The only Transport flag without an initializer, so it defaults to false and deletion of load
    /// documents must be requested explicitly.
    /// </summary>
    public bool AccessDeleteLoadDocuments  { get; set; }

    // ── Fuel ──────────────────────────────────────────────────────────────────
    public bool AccessCatFuel              { get; set; } = true;
    /// <summary>
    /// The Fuel category flag and the section and page flags under it are independent booleans;
    /// this type does not make a page flag depend on its category flag.
    /// </summary>
    public bool AccessFuelTransactionsSection { get; set; } = true;
    public bool AccessFuel                 { get; set; } = true;
    public bool AccessFuelNewOrder         { get; set; } = true;
    public bool AccessFuelReports          { get; set; } = true;
    public bool AccessDepotRevenueVsCost   { get; set; } = true;

    // ── Truckstop ─────────────────────────────────────────────────────────────
    public bool AccessCatTruckstop         { get; set; } = true;
    /// <summary>
    /// Both Truckstop flags default to true. AccessSetupTruckstops sits separately under Fuel
    /// extras.
    /// </summary>
    public bool AccessTruckstopProcessing  { get; set; } = true;

    // ── Washbay ───────────────────────────────────────────────────────────────
    public bool AccessWashbayEnquiry       { get; set; } = true;
    /// <summary>
    /// Washbay flags default to true. Further washbay flags appear under Washbay extras and PM.
    /// </summary>
    public bool AccessWashbayFinancials    { get; set; } = true;
    public bool AccessSetupWashbays        { get; set; } = true;

    // ── Tolls ─────────────────────────────────────────────────────────────────
    public bool AccessCatTolls             { get; set; } = true;
    /// <summary>
    /// Toll flags default to true, so merchants and manual orders are granted unless false is sent.
    /// </summary>
    public bool AccessTollsSectionProcessing { get; set; } = true;
    public bool AccessTollsManualOrders    { get; set; } = true;
    public bool AccessTollsMerchants       { get; set; } = true;

    // ── Non-Conformance ───────────────────────────────────────────────────────
    public bool AccessCatNonConformance    { get; set; } = true;
    public bool AccessNonConformanceProcessing { get; set; } = true;
    public bool AccessNonConformanceReports { get; set; } = true;

    // ── Maintenance ───────────────────────────────────────────────────────────
    public bool AccessCatMaintenance       { get; set; } = true;
    public bool AccessMaintSectionPlanner  { get; set; } = true;
    public bool AccessMaintenancePlanner   { get; set; } = true;
    public bool AccessMaintSectionProcessing { get; set; } = true;
    public bool AccessJobs                 { get; set; } = true;
    public bool AccessMaintPoApproval      { get; set; } = true;
    public bool AccessMaintQuoteRequest    { get; set; } = true;
    public bool AccessMaintQuoteApproval   { get; set; } = true;
    /// <summary>
    /// Defaults to -1.00, a negative value distinct from zero. What a negative limit means is
    /// decided where the amount is read, so changing the default to 0 would change what a caller
    /// gets by omitting the field.
    /// </summary>
    public decimal MaxQuoteApprovalAmount  { get; set; } = -1.00m;
    public bool AccessMaintInvoiceHoldRelease { get; set; } = true;
    /// <summary>
    /// Pairs with AccessMaintInvoiceHoldRelease above and uses the same -1.00 default as the quote
    /// limit.
    /// </summary>
    public decimal MaxInvoiceVarianceRelease  { get; set; } = -1.00m;
    public bool AccessMaintProcurementReport  { get; set; } = true;
    public bool AccessPreferredSupplierSetup  { get; set; } = true;
    public bool AccessMaintInvoicing       { get; set; } = true;
    public bool AccessProcurement          { get; set; } = true;
    public bool AccessStockAssembly        { get; set; } = true;
    /// <summary>
    /// -1m compares equal to -1.00m even though the decimal scale differs: ToString gives "-1" here
    /// and "-1.00" for the two limits above. Code that compares numbers sees one value, while code
    /// that formats text does not.
    /// </summary>
    public decimal MaxOrderConfirmAmount   { get; set; } = -1m;
    public bool AccessOwnFleetKilos        { get; set; } = true;
    public bool AccessMaintSectionReports  { get; set; } = true;
    public bool AccessMaintenance          { get; set; } = true;
    public bool AccessMaintPlannedReports  { get; set; } = true;

    // ── Employees ─────────────────────────────────────────────────────────────
    public bool AccessCatEmployee          { get; set; } = true;
    /// <summary>
    /// These Employees flags are distinct from the Personnel group further down, which has its own
    /// category flag.
    /// </summary>
    public bool AccessEmployeeProcessing   { get; set; } = true;
    public bool AccessEmployeeActivity     { get; set; } = true;
    public bool AccessEmployeeWarnings     { get; set; } = true;
    public bool AccessEmployeeCounselling  { get; set; } = true;

    // ── Financial ─────────────────────────────────────────────────────────────
    public bool AccessCatFinancial         { get; set; } = true;
    /// <summary>
    /// Financial and management-report category flags are separate booleans in one group and both
    /// default to true.
    /// </summary>
    public bool AccessFinancialBankManager { get; set; } = true;
    public bool AccessCatManagementReports { get; set; } = true;
    public bool AccessVehicleGrossProfit   { get; set; } = true;
    public bool AccessTwelveMonthGrossProfit { get; set; } = true;
    public bool AccessFinancialTransactionTotals { get; set; } = true;
    public bool AccessVatReport            { get; set; } = true;
    public bool AccessProvisionsReport     { get; set; } = true;
    public bool AccessTransactionJournalGl { get; set; } = true;

    // ── Asset Management ──────────────────────────────────────────────────────
    public bool AccessCatAssets                { get; set; } = true;
    /// <summary>
    /// Asset flags default to true. Asset setup pages such as groups and categories are gated
    /// separately under Setup.
    /// </summary>
    public bool AccessAssetRegisterSection     { get; set; } = true;
    public bool AccessAssetRegister            { get; set; } = true;
    public bool AccessAssetReports             { get; set; } = true;
    public bool AccessAssetExpiryReport        { get; set; } = true;

    // ── Personnel ─────────────────────────────────────────────────────────────
    public bool AccessCatEmployees             { get; set; } = true;
    /// <summary>
    /// AccessCatEmployees (plural) is a different property from AccessCatEmployee in the Employees
    /// group, and each is set on its own.
    /// </summary>
    public bool AccessEmployeePersonnelSection { get; set; } = true;
    public bool AccessSetupEmployees           { get; set; } = true;
    public bool AccessEmployeeReports          { get; set; } = true;
    public bool AccessEmployeeExpiryReport     { get; set; } = true;

    // ── Customers ─────────────────────────────────────────────────────────────
    public bool AccessCatCustomers             { get; set; } = true;
    /// <summary>
    /// Customer flags default to true, covering setup, age analysis, ledger and statements unless
    /// false is sent.
    /// </summary>
    public bool AccessCustomerAccountsSection  { get; set; } = true;
    public bool AccessSetupClients             { get; set; } = true;
    public bool AccessSetupClientAgeGroups     { get; set; } = true;
    public bool AccessCustomerReports          { get; set; } = true;
    public bool AccessCustomerAgeAnalysis      { get; set; } = true;
    public bool AccessCustomerDetailLedger     { get; set; } = true;
    public bool AccessCustomerStatements       { get; set; } = true;

    // ── Suppliers ─────────────────────────────────────────────────────────────
    public bool AccessCatSuppliers             { get; set; } = true;
    public bool AccessSupplierAccountsSection  { get; set; } = true;
    public bool AccessSetupSuppliers           { get; set; } = true;
    public bool AccessSetupSupplierAccountGroups { get; set; } = true;
    public bool AccessSetupSupplierAgeGroups   { get; set; } = true;
    public bool AccessSetupSupplierCompliances { get; set; } = true;
    /// <summary>
    /// Defaults to true like its neighbours, so approval of banking details is granted to a new
    /// user unless the request sends false.
    /// </summary>
    public bool AccessApproveBankingDetails    { get; set; } = true;
    public bool AccessSupplierReports          { get; set; } = true;
    public bool AccessSupplierAgeAnalysis      { get; set; } = true;
    public bool AccessSupplierDetailLedger     { get; set; } = true;
    public bool AccessSupplierRemittance       { get; set; } = true;

    // ── Setup ─────────────────────────────────────────────────────────────────
    public bool AccessCatSetup                 { get; set; } = true;
    /// <summary>
    /// The Setup group mixes section flags (AccessSetupSection…) with page flags under them; each
    /// is an independent boolean.
    /// </summary>
    public bool AccessSetupSectionAssets       { get; set; } = true;
    public bool AccessAssetCostingGroups       { get; set; } = true;
    public bool AccessAssetGroups              { get; set; } = true;
    public bool AccessAssetCategories          { get; set; } = true;
    public bool AccessAssetMakesModels         { get; set; } = true;
    public bool AccessAssetAxleMass            { get; set; } = true;
    public bool AccessAssetUnitSetup           { get; set; } = true;
    public bool AccessAssetCombinationSetup    { get; set; } = true;
    public bool AccessSetupSectionCompany      { get; set; } = true;
    public bool AccessSetupCompanyInfo         { get; set; } = true;
    public bool AccessSetupSystemParameters    { get; set; } = true;
    /// <summary>
    /// Defaults to true, so a created user whose request omits this flag gets user-management
    /// access.
    /// </summary>
    public bool AccessUserManagement           { get; set; } = true;
    public bool AccessSetupSectionClients      { get; set; } = true;
    public bool AccessSetupSectionSuppliers    { get; set; } = true;
    public bool AccessSetupSectionFuel         { get; set; } = true;
    public bool AccessSetupFuelDepot           { get; set; } = true;
    public bool AccessSetupSectionLoads        { get; set; } = true;
    public bool AccessSetupTransportContracts  { get; set; } = true;
    public bool AccessSetupContractAllocations { get; set; } = true;
    public bool AccessSetupOwnFleetBudget      { get; set; } = true;
    public bool AccessContractPriceAdjustments { get; set; } = true;
    public bool AccessSetupSectionMaintenance  { get; set; } = true;
    public bool AccessSetupInventory           { get; set; } = true;
    public bool AccessSetupStockPricing        { get; set; } = true;
    public bool AccessSetupBomRecipes          { get; set; } = true;
    public bool AccessSetupCategories          { get; set; } = true;
    public bool AccessSetupWarehouses          { get; set; } = true;
    public bool AccessSetupLocations           { get; set; } = true;
    public bool AccessSetupWarranties          { get; set; } = true;
    public bool AccessSetupCostDescriptions    { get; set; } = true;
    public bool AccessSetupMaintBudget         { get; set; } = true;
    /// <summary>
    /// Unlike AccessDeleteLoadDocuments, this delete flag defaults to true.
    /// </summary>
    public bool AccessDeleteMaintBudget        { get; set; } = true;
    public bool AccessSetupSectionWashbays     { get; set; } = true;
    /// <summary>
    /// Administration and Help category flags sit under the Setup heading but are separate
    /// categories with their own page flags below.
    /// </summary>
    public bool AccessCatAdministration        { get; set; } = true;
    public bool AccessTemplateCreation         { get; set; } = true;
    public bool AccessAuditLogs                { get; set; } = true;
    public bool AccessArchiveTransportDocs     { get; set; } = true;
    public bool AccessCatHelp                  { get; set; } = true;
    public bool AccessHowToGuides              { get; set; } = true;

    // ── Ops / Reports ─────────────────────────────────────────────────────────
    public bool AccessBriterexOpsReport           { get; set; } = true;
    /// <summary>
    /// Separate from the unprefixed OpsSlotReport in the Transport group.
    /// </summary>
    public bool AccessOpsSlotReport            { get; set; } = true;

    // ── Fuel extras ───────────────────────────────────────────────────────────
    public bool AccessAddFuelDepotPrice        { get; set; } = true;
    /// <summary>
    /// Truckstop setup is placed here rather than in the Truckstop group, and it defaults to true.
    /// </summary>
    public bool AccessSetupTruckstops          { get; set; } = true;
    public bool AccessDieselInvoicing          { get; set; } = true;
    public bool AccessFuelMonthlyTrends        { get; set; } = true;

    // ── Washbay extras ────────────────────────────────────────────────────────
    public bool AccessGetWashbayOrders         { get; set; } = true;
    /// <summary>
    /// Both washbay order flags default to true, independently of AccessWashbayEnquiry.
    /// </summary>
    public bool AccessImportWashbayOrders      { get; set; } = true;

    // ── PM ────────────────────────────────────────────────────────────────────
    public bool AccessPmInProgress             { get; set; } = true;
    public bool AccessPmJobcardsIncomplete     { get; set; } = true;
    public bool AccessPmSkipped                { get; set; } = true;
    /// <summary>
    /// A washbay setup flag placed under the PM heading, defaulting to true like the PM flags.
    /// </summary>
    public bool AccessSetupWashbayImport       { get; set; } = true;

    // ── API diagnostics ───────────────────────────────────────────────────────
    public bool AccessApiErrors               { get; set; } = true;
    /// <summary>
    /// All four diagnostic flags default to true, so a request that omits them grants them.
    /// </summary>
    public bool AccessTfnInvoiceTest          { get; set; } = true;
    public bool AccessTfnBalanceDiesel        { get; set; } = true;
    public bool AccessTfnBalanceWashbay       { get; set; } = true;
}
