/*
 * Carries the fields for changing a user account: contact details, a password, a free-text rights
 * string, a Telegram chat id, a long run of yes/no permission flags and three decimal money
 * limits. Every member is a nullable auto-property with no logic. A property that is never set
 * therefore stays null, which the type keeps apart from an explicit false, zero or empty string.
 * The class does no validation, defaulting or cross-checking between fields.
 */
namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Has only the implicit public parameterless constructor and public setters, so any subset of
    /// properties can be filled in any order without affecting the others.
    /// </summary>
    public class UpdateUserRequest
    {
        /// <summary>
        /// Null and an empty string are distinct values here, and no email format check is applied
        /// in this type.
        /// </summary>
        public string? Email { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Holds the password text exactly as set; this type applies no hashing, length or strength
        /// rule.
        /// </summary>
        public string? Password { get; set; }
        public string? CellNumber { get; set; }
        /// <summary>
        /// A nullable long keeps the full 64-bit signed range, so large or negative chat ids fit
        /// without truncation, and null stays distinct from 0.
        /// </summary>
        public long? TelegramChatId { get; set; }
        /// <summary>
        /// Free-form text with no parsing or format here; nothing in this type links it to the
        /// boolean Access flags below.
        /// </summary>
        public string? AccessRights { get; set; }
        /// <summary>
        /// Each flag from here on has three states (true, false, null) and is independent of every
        /// other flag, since none of the setters touch any other property.
        /// </summary>
        public bool? AccessDashboard { get; set; }
        public bool? AccessMobileApp { get; set; }
        public bool? AccessMobileFuelOrders { get; set; }
        public bool? AccessMobileWashbayOrders { get; set; }
        public bool? AccessMobileJobcards { get; set; }
        public bool? AccessMobileDriverOrders { get; set; }
        public bool? AccessMobileGpsTracking { get; set; }
        public bool? AccessSetupMobileTracking { get; set; }
        /// <summary>
        /// The Cat flags head runs of page flags by position only; setting a category flag to true
        /// leaves the flags listed after it null or unchanged.
        /// </summary>
        public bool? AccessCatDashboards { get; set; }
        public bool? AccessOverview { get; set; }
        public bool? AccessOwnFleetStats { get; set; }
        public bool? AccessFuelCostVsRevenue { get; set; }
        public bool? AccessCatTransport { get; set; }
        public bool? AccessTransportPlanning { get; set; }
        public bool? AccessLoadsPlanner { get; set; }
        /// <summary>
        /// LoadsPlanner, LoadsPlanner2, LoadsPlanner2Rates and LoadsPlanner3 are four separate
        /// properties, so granting one grants none of the others.
        /// </summary>
        public bool? AccessLoadsPlanner2 { get; set; }
        public bool? AccessLoadsPlanner2Rates { get; set; }
        public bool? AccessLoadsPlanner3 { get; set; }
        public bool? AccessFleetLoadStatus { get; set; }
        public bool? AccessTransportProcessing { get; set; }
        public bool? AccessLogistics { get; set; }
        public bool? AccessTransportInvoicing { get; set; }
        public bool? AccessTransportInvoiceManagement { get; set; }
        public bool? AccessTransportReports { get; set; }
        public bool? AccessOverloadReport { get; set; }
        public bool? AccessContractFulfillmentReport { get; set; }
        public bool? AccessFuelRouteBenchmarking { get; set; }
        public bool? AccessLoadsStatus { get; set; }
        public bool? AccessSubsBalance { get; set; }
        public bool? AccessCommodityReport { get; set; }
        public bool? AccessRevenueVsFuel { get; set; }
        /// <summary>
        /// This property has no Access prefix and is separate from AccessOpsSlotReport further
        /// down; a value set on one never appears on the other, so the exact property name decides
        /// which one is filled.
        /// </summary>
        public bool? OpsSlotReport { get; set; }
        public bool? AccessStoresSalesAnalysis { get; set; }
        public bool? AccessVehicleSalesAnalysis { get; set; }
        public bool? AccessCatFuel { get; set; }
        public bool? AccessFuelTransactionsSection { get; set; }
        public bool? AccessFuel { get; set; }
        public bool? AccessFuelNewOrder { get; set; }
        public bool? AccessFuelReports { get; set; }
        public bool? AccessDepotRevenueVsCost { get; set; }
        public bool? AccessCatTruckstop { get; set; }
        public bool? AccessTruckstopProcessing { get; set; }
        public bool? AccessWashbayEnquiry { get; set; }
        public bool? AccessWashbayFinancials { get; set; }
        public bool? AccessSetupWashbays { get; set; }
        public bool? AccessCatTolls { get; set; }
        public bool? AccessTollsSectionProcessing { get; set; }
        public bool? AccessTollsManualOrders { get; set; }
        public bool? AccessTollsMerchants { get; set; }
        public bool? AccessCatNonConformance { get; set; }
        public bool? AccessNonConformanceProcessing { get; set; }
        public bool? AccessNonConformanceReports { get; set; }
        public bool? AccessCatMaintenance { get; set; }
        public bool? AccessMaintSectionPlanner { get; set; }
        public bool? AccessMaintenancePlanner { get; set; }
        public bool? AccessMaintSectionProcessing { get; set; }
        public bool? AccessJobs { get; set; }
        public bool? AccessMaintPoApproval { get; set; }
        public bool? AccessMaintQuoteRequest { get; set; }
        public bool? AccessMaintQuoteApproval { get; set; }
        /// <summary>
        /// A nullable decimal with no sign or range check here, so zero or negative amounts are
        /// kept as given, and null stays distinct from 0.
        /// </summary>
        public decimal? MaxQuoteApprovalAmount { get; set; }
        public bool? AccessMaintInvoiceHoldRelease { get; set; }
        /// <summary>
        /// Like the quote limit above, this decimal accepts any value including zero or negatives,
        /// with null kept apart from 0.
        /// </summary>
        public decimal? MaxInvoiceVarianceRelease { get; set; }
        public bool? AccessMaintProcurementReport { get; set; }
        public bool? AccessPreferredSupplierSetup { get; set; }
        public bool? AccessMaintInvoicing { get; set; }
        public bool? AccessProcurement { get; set; }
        public bool? AccessStockAssembly { get; set; }
        public bool? AccessOwnFleetKilos { get; set; }
        public bool? AccessMaintSectionReports { get; set; }
        public bool? AccessMaintenance { get; set; }
        public bool? AccessMaintPlannedReports { get; set; }
        /// <summary>
        /// AccessCatEmployee and the later AccessCatEmployees are two distinct flags that differ
        /// only by the trailing s, and setting one leaves the other untouched.
        /// </summary>
        public bool? AccessCatEmployee { get; set; }
        public bool? AccessEmployeeProcessing { get; set; }
        public bool? AccessEmployeeActivity { get; set; }
        public bool? AccessEmployeeWarnings { get; set; }
        public bool? AccessEmployeeCounselling { get; set; }
        public bool? AccessCatFinancial { get; set; }
        public bool? AccessFinancialBankManager { get; set; }
        public bool? AccessCatManagementReports { get; set; }
        public bool? AccessVehicleGrossProfit { get; set; }
        public bool? AccessTwelveMonthGrossProfit { get; set; }
        public bool? AccessFinancialTransactionTotals { get; set; }
        public bool? AccessVatReport { get; set; }
        public bool? AccessProvisionsReport { get; set; }
        public bool? AccessTransactionJournalGl { get; set; }
        public bool? AccessCatAssets { get; set; }
        public bool? AccessAssetRegisterSection { get; set; }
        public bool? AccessAssetRegister { get; set; }
        public bool? AccessAssetReports { get; set; }
        public bool? AccessAssetExpiryReport { get; set; }
        /// <summary>
        /// Separate from AccessCatEmployee above; each flag is read and written on its own.
        /// </summary>
        public bool? AccessCatEmployees { get; set; }
        public bool? AccessEmployeePersonnelSection { get; set; }
        public bool? AccessSetupEmployees { get; set; }
        public bool? AccessEmployeeReports { get; set; }
        public bool? AccessEmployeeExpiryReport { get; set; }
        public bool? AccessCatCustomers { get; set; }
        public bool? AccessCustomerAccountsSection { get; set; }
        public bool? AccessSetupClients { get; set; }
        public bool? AccessSetupClientAgeGroups { get; set; }
        public bool? AccessCustomerReports { get; set; }
        public bool? AccessCustomerAgeAnalysis { get; set; }
        public bool? AccessCustomerDetailLedger { get; set; }
        public bool? AccessCustomerStatements { get; set; }
        public bool? AccessCatSuppliers { get; set; }
        public bool? AccessSupplierAccountsSection { get; set; }
        public bool? AccessSetupSuppliers { get; set; }
        public bool? AccessSetupSupplierAccountGroups { get; set; }
        public bool? AccessSetupSupplierAgeGroups { get; set; }
        public bool? AccessSetupSupplierCompliances { get; set; }
        public bool? AccessApproveBankingDetails { get; set; }
        public bool? AccessSupplierReports { get; set; }
        public bool? AccessSupplierAgeAnalysis { get; set; }
        public bool? AccessSupplierDetailLedger { get; set; }
        public bool? AccessSupplierRemittance { get; set; }
        public bool? AccessCatSetup { get; set; }
        public bool? AccessSetupSectionAssets { get; set; }
        public bool? AccessAssetCostingGroups { get; set; }
        public bool? AccessAssetGroups { get; set; }
        public bool? AccessAssetCategories { get; set; }
        public bool? AccessAssetMakesModels { get; set; }
        public bool? AccessAssetAxleMass { get; set; }
        public bool? AccessAssetUnitSetup { get; set; }
        public bool? AccessAssetCombinationSetup { get; set; }
        public bool? AccessSetupSectionCompany { get; set; }
        public bool? AccessSetupCompanyInfo { get; set; }
        public bool? AccessSetupSystemParameters { get; set; }
        /// <summary>
        /// Just one more independent flag; this type gives it no special handling compared with the
        /// others.
        /// </summary>
        public bool? AccessUserManagement { get; set; }
        public bool? AccessSetupSectionClients { get; set; }
        public bool? AccessSetupSectionSuppliers { get; set; }
        public bool? AccessSetupSectionFuel { get; set; }
        public bool? AccessSetupFuelDepot { get; set; }
        public bool? AccessSetupSectionLoads { get; set; }
        public bool? AccessSetupTransportContracts { get; set; }
        public bool? AccessSetupContractAllocations { get; set; }
        public bool? AccessSetupOwnFleetBudget { get; set; }
        public bool? AccessContractPriceAdjustments { get; set; }
        public bool? AccessSetupSectionMaintenance { get; set; }
        public bool? AccessSetupInventory { get; set; }
        public bool? AccessSetupStockPricing { get; set; }
        public bool? AccessSetupBomRecipes { get; set; }
        public bool? AccessSetupCategories { get; set; }
        public bool? AccessSetupWarehouses { get; set; }
        public bool? AccessSetupLocations { get; set; }
        public bool? AccessSetupWarranties { get; set; }
        public bool? AccessSetupCostDescriptions { get; set; }
        public bool? AccessSetupMaintBudget { get; set; }
        /// <summary>
        /// Delete rights on the maintenance budget are a flag of their own, so a true
        /// AccessSetupMaintBudget says nothing about this value.
        /// </summary>
        public bool? AccessDeleteMaintBudget { get; set; }
        public bool? AccessSetupSectionWashbays { get; set; }
        public bool? AccessCatAdministration { get; set; }
        public bool? AccessTemplateCreation { get; set; }
        public bool? AccessAuditLogs { get; set; }
        public bool? AccessArchiveTransportDocs { get; set; }
        public bool? AccessDeleteLoadDocuments { get; set; }
        public bool? AccessCatHelp { get; set; }
        public bool? AccessHowToGuides { get; set; }
        /// <summary>
        /// From here the flags follow no category heading; declaration order has no effect inside
        /// this type, so new flags can be placed anywhere without changing behaviour.
        /// </summary>
        public bool? AccessBriterexOpsReport { get; set; }
        /// <summary>
        /// Separate from OpsSlotReport near the top; both can be set at once to different values.
        /// </summary>
        public bool? AccessOpsSlotReport { get; set; }
        public bool? AccessAddFuelDepotPrice { get; set; }
        public bool? AccessSetupTruckstops { get; set; }
        public bool? AccessDieselInvoicing { get; set; }
        public bool? AccessFuelMonthlyTrends { get; set; }
        public bool? AccessGetWashbayOrders { get; set; }
        public bool? AccessImportWashbayOrders { get; set; }
        public bool? AccessPmInProgress { get; set; }
        public bool? AccessPmJobcardsIncomplete { get; set; }
        public bool? AccessPmSkipped { get; set; }
        public bool? AccessSetupWashbayImport { get; set; }
        public bool? AccessApiErrors { get; set; }
        /// <summary>
        /// The Tfn flags are three independent booleans like the rest, with no shared state between
        /// them.
        /// </summary>
        public bool? AccessTfnInvoiceTest { get; set; }
        public bool? AccessTfnBalanceDiesel { get; set; }
        public bool? AccessTfnBalanceWashbay { get; set; }
        /// <summary>
        /// The third decimal limit, again with no range check here; it sits apart from the two
        /// maintenance limits and does not affect them.
        /// </summary>
        public decimal? MaxOrderConfirmAmount { get; set; }
    }
}
