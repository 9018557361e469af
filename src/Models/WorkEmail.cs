/*
 * Carries one user's login record together with permission switches and approval limits, all as
 * plain read/write properties. Most permission flags start as true, so a freshly constructed
 * instance grants every feature until values are loaded or set. IsReadOnly and the five flags
 * declared right after it start as false. ACCESSRIGHTS keeps raw bytes and AccessRightsString
 * shows the same data as ASCII text; no other property depends on another.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class WorkEmail
{
    /// <summary>
    /// These five text members default to empty strings rather than null, so an instance built
    /// without loaded data never returns null for them.
    /// </summary>
    public string SLNCODE { get; set; } = string.Empty;
    public string EMAIL { get; set; } = string.Empty;
    public string SLNNAME { get; set; } = string.Empty;
    public string PASSWORD { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    /// <summary>
    /// Null until assigned; AccessRightsString reads a null value as an empty string.
    /// </summary>
    public byte[]? ACCESSRIGHTS { get; set; }
    /// <summary>
    /// The nullable members from here to telegram_username stay null when no value is supplied, so
    /// an absent value can be told apart from zero or empty.
    /// </summary>
    public int? SITES { get; set; }
    public int? USERID { get; set; }
    public string? REPCODE { get; set; }
    public DateTime? lastlogindatetime { get; set; }
    public string? loginipaddress { get; set; }
    public string? logedin { get; set; }
    public string? cellnumber { get; set; }
    public long? telegram_chat_id { get; set; }
    public string? telegram_username { get; set; }
    /// <summary>
    /// Defaults to false, unlike most boolean members below.
    /// </summary>
    public bool IsReadOnly { get; set; }

    // Mobile App Specific Permissions
    public bool AccessMobileApp { get; set; }
    /// <summary>
    /// These flags and AccessMobileApp have no initializer and start as false, while
    /// AccessMobileFuelOrders and AccessMobileWashbayOrders further down start as true.
    /// </summary>
    public bool AccessMobileJobcards { get; set; }
    public bool AccessMobileDriverOrders { get; set; }
    public bool AccessMobileGpsTracking { get; set; }
    public bool AccessDeleteLoadDocuments { get; set; }

    // Helper property to read and write the ASCII permissions string
    public string AccessRightsString
    {
        // ASCII decoding turns each byte into one character; for the bytes 0x31 and 0x30 the
        // result is "10".
        get => ACCESSRIGHTS != null ? System.Text.Encoding.ASCII.GetString(ACCESSRIGHTS) : string.Empty;
        // Each character becomes one byte, and the encoder stores characters outside ASCII as '?'.
        // Assigning an empty string stores an empty array, not null, so the getter then returns
        // empty too; assigning null makes GetBytes throw.
        set => ACCESSRIGHTS = System.Text.Encoding.ASCII.GetBytes(value);
    }

    // Permission flags
    public bool AccessDashboard { get; set; } = true;
    public bool AccessMobileFuelOrders { get; set; } = true;
    public bool AccessMobileWashbayOrders { get; set; } = true;
    public bool AccessSetupMobileTracking { get; set; } = true;

    /// <summary>
    /// Category flags such as AccessCatDashboards are independent of the flags after them; setting
    /// one to false leaves AccessOverview and the rest unchanged.
    /// </summary>
    public bool AccessCatDashboards { get; set; } = true;
    public bool AccessOverview { get; set; } = true;
    public bool AccessOwnFleetStats { get; set; } = true;
    public bool AccessFuelCostVsRevenue { get; set; } = true;

    public bool AccessCatTransport { get; set; } = true;
    public bool AccessTransportPlanning { get; set; } = true;
    public bool AccessLoadsPlanner { get; set; } = true;
    public bool AccessLoadsPlanner2 { get; set; } = true;
    public bool AccessLoadsPlanner2Rates { get; set; } = true;
    public bool AccessLoadsPlanner3 { get; set; } = true;
    public bool AccessFleetLoadStatus { get; set; } = true;

    public bool AccessTransportProcessing { get; set; } = true;
    public bool AccessLogistics { get; set; } = true;
    public bool AccessTransportInvoicing { get; set; } = true;
    public bool AccessTransportInvoiceManagement { get; set; } = true;
    public bool AccessTransportReports { get; set; } = true;
    public bool AccessOverloadReport { get; set; } = true;
    public bool AccessContractFulfillmentReport { get; set; } = true;
    public bool AccessFuelRouteBenchmarking { get; set; } = true;
    public bool AccessLoadsStatus { get; set; } = true;
    public bool AccessSubsBalance { get; set; } = true;
    public bool AccessCommodityReport { get; set; } = true;
    public bool AccessRevenueVsFuel { get; set; } = true;
    /// <summary>
    /// OpsSlotReport has no Access prefix and is a separate property from AccessOpsSlotReport
    /// further down; changing one leaves the other as it was.
    /// </summary>
    public bool OpsSlotReport { get; set; } = true;
    public bool AccessStoresSalesAnalysis { get; set; } = true;
    public bool AccessVehicleSalesAnalysis { get; set; } = true;
    public bool AccessTransportVolumeReport { get; set; } = true;
    public bool AccessTransportCaptureProgressReport { get; set; } = true;

    public bool AccessCatFuel { get; set; } = true;
    public bool AccessFuelTransactionsSection { get; set; } = true;
    public bool AccessFuel { get; set; } = true;
    public bool AccessFuelNewOrder { get; set; } = true;
    public bool AccessFuelReports { get; set; } = true;
    public bool AccessDepotRevenueVsCost { get; set; } = true;

    public bool AccessCatTruckstop { get; set; } = true;
    public bool AccessTruckstopProcessing { get; set; } = true;
    public bool AccessWashbayEnquiry { get; set; } = true;
    public bool AccessWashbayFinancials { get; set; } = true;
    public bool AccessSetupWashbays { get; set; } = true;

    public bool AccessCatTolls { get; set; } = true;
    public bool AccessTollsSectionProcessing { get; set; } = true;
    public bool AccessTollsManualOrders { get; set; } = true;
    public bool AccessTollsMerchants { get; set; } = true;

    public bool AccessCatNonConformance { get; set; } = true;
    public bool AccessNonConformanceProcessing { get; set; } = true;
    public bool AccessNonConformanceReports { get; set; } = true;

    public bool AccessCatMaintenance { get; set; } = true;
    public bool AccessMaintSectionPlanner { get; set; } = true;
    public bool AccessMaintenancePlanner { get; set; } = true;
    public bool AccessMaintSectionProcessing { get; set; } = true;
    public bool AccessJobs { get; set; } = true;
    public bool AccessMaintPoApproval { get; set; } = true;
    public bool AccessMaintQuoteRequest { get; set; } = true;
    public bool AccessMaintQuoteApproval { get; set; } = true;
    /// <summary>
    /// Defaults to -1.00 instead of 0, so an unset limit stays distinguishable from a limit
    /// explicitly set to zero.
    /// </summary>
    public decimal MaxQuoteApprovalAmount { get; set; } = -1.00m;
    public bool AccessMaintInvoiceHoldRelease { get; set; } = true;
    /// <summary>
    /// Same -1.00 default as MaxQuoteApprovalAmount; the two limits are stored and set
    /// independently.
    /// </summary>
    public decimal MaxInvoiceVarianceRelease { get; set; } = -1.00m;
    public bool AccessMaintProcurementReport { get; set; } = true;
    public bool AccessPreferredSupplierSetup { get; set; } = true;
    public bool AccessMaintInvoicing { get; set; } = true;
    public bool AccessProcurement { get; set; } = true;
    public bool AccessStockAssembly { get; set; } = true;
    public bool AccessOwnFleetKilos { get; set; } = true;
    public bool AccessMaintSectionReports { get; set; } = true;
    public bool AccessMaintenance { get; set; } = true;
    public bool AccessMaintPlannedReports { get; set; } = true;

    /// <summary>
    /// AccessCatEmployee and AccessCatEmployees further down are two separate flags, each followed
    /// by its own section flags.
    /// </summary>
    public bool AccessCatEmployee { get; set; } = true;
    public bool AccessEmployeeProcessing { get; set; } = true;
    public bool AccessEmployeeActivity { get; set; } = true;
    public bool AccessEmployeeWarnings { get; set; } = true;
    public bool AccessEmployeeCounselling { get; set; } = true;

    public bool AccessCatFinancial { get; set; } = true;
    public bool AccessFinancialBankManager { get; set; } = true;

    public bool AccessCatManagementReports { get; set; } = true;
    public bool AccessVehicleGrossProfit { get; set; } = true;
    public bool AccessTwelveMonthGrossProfit { get; set; } = true;
    public bool AccessFinancialTransactionTotals { get; set; } = true;
    public bool AccessVatReport { get; set; } = true;
    public bool AccessProvisionsReport { get; set; } = true;
    public bool AccessTransactionJournalGl { get; set; } = true;

    public bool AccessCatAssets { get; set; } = true;
    public bool AccessAssetRegisterSection { get; set; } = true;
    public bool AccessAssetRegister { get; set; } = true;
    public bool AccessAssetReports { get; set; } = true;
    public bool AccessAssetExpiryReport { get; set; } = true;

    public bool AccessCatEmployees { get; set; } = true;
    public bool AccessEmployeePersonnelSection { get; set; } = true;
    public bool AccessSetupEmployees { get; set; } = true;
    public bool AccessEmployeeReports { get; set; } = true;
    public bool AccessEmployeeExpiryReport { get; set; } = true;

    public bool AccessCatCustomers { get; set; } = true;
    public bool AccessCustomerAccountsSection { get; set; } = true;
    public bool AccessSetupClients { get; set; } = true;
    public bool AccessSetupClientAgeGroups { get; set; } = true;
    public bool AccessCustomerReports { get; set; } = true;
    public bool AccessCustomerAgeAnalysis { get; set; } = true;
    public bool AccessCustomerDetailLedger { get; set; } = true;
    public bool AccessCustomerStatements { get; set; } = true;

    public bool AccessCatSuppliers { get; set; } = true;
    public bool AccessSupplierAccountsSection { get; set; } = true;
    public bool AccessSetupSuppliers { get; set; } = true;
    public bool AccessSetupSupplierAccountGroups { get; set; } = true;
    public bool AccessSetupSupplierAgeGroups { get; set; } = true;
    public bool AccessSetupSupplierCompliances { get; set; } = true;
    public bool AccessApproveBankingDetails { get; set; } = true;
    public bool AccessSupplierReports { get; set; } = true;
    public bool AccessSupplierAgeAnalysis { get; set; } = true;
    public bool AccessSupplierDetailLedger { get; set; } = true;
    public bool AccessSupplierRemittance { get; set; } = true;

    public bool AccessCatSetup { get; set; } = true;
    public bool AccessSetupSectionAssets { get; set; } = true;
    public bool AccessAssetCostingGroups { get; set; } = true;
    public bool AccessAssetGroups { get; set; } = true;
    public bool AccessAssetCategories { get; set; } = true;
    public bool AccessAssetMakesModels { get; set; } = true;
    public bool AccessAssetAxleMass { get; set; } = true;
    public bool AccessAssetUnitSetup { get; set; } = true;
    public bool AccessAssetCombinationSetup { get; set; } = true;

    public bool AccessSetupSectionCompany { get; set; } = true;
    public bool AccessSetupCompanyInfo { get; set; } = true;
    public bool AccessSetupSystemParameters { get; set; } = true;
    /// <summary>
    /// True by default like the other flags, so a new instance has user-management access until it
    /// is set otherwise.
    /// </summary>
    public bool AccessUserManagement { get; set; } = true;

    public bool AccessSetupSectionClients { get; set; } = true;
    public bool AccessSetupSectionSuppliers { get; set; } = true;

    public bool AccessSetupSectionFuel { get; set; } = true;
    public bool AccessSetupFuelDepot { get; set; } = true;

    public bool AccessSetupSectionLoads { get; set; } = true;
    public bool AccessSetupTransportContracts { get; set; } = true;
    public bool AccessSetupContractAllocations { get; set; } = true;
    public bool AccessSetupOwnFleetBudget { get; set; } = true;
    public bool AccessContractPriceAdjustments { get; set; } = true;

    public bool AccessSetupSectionMaintenance { get; set; } = true;
    public bool AccessSetupInventory { get; set; } = true;
    public bool AccessSetupStockPricing { get; set; } = true;
    public bool AccessSetupBomRecipes { get; set; } = true;
    public bool AccessSetupCategories { get; set; } = true;
    public bool AccessSetupWarehouses { get; set; } = true;
    public bool AccessSetupLocations { get; set; } = true;
    public bool AccessSetupWarranties { get; set; } = true;
    public bool AccessSetupCostDescriptions { get; set; } = true;
    public bool AccessSetupMaintBudget { get; set; } = true;
    /// <summary>
    /// Separate from AccessSetupMaintBudget, so setting up a budget and deleting one can be granted
    /// independently.
    /// </summary>
    public bool AccessDeleteMaintBudget { get; set; } = true;

    public bool AccessSetupSectionWashbays { get; set; } = true;

    public bool AccessCatAdministration { get; set; } = true;
    public bool AccessTemplateCreation { get; set; } = true;
    public bool AccessAuditLogs { get; set; } = true;
    public bool AccessArchiveTransportDocs { get; set; } = true;

    public bool AccessCatHelp { get; set; } = true;
    public bool AccessHowToGuides { get; set; } = true;
    public bool AccessBriterexOpsReport { get; set; } = true;
    /// <summary>
    /// Independent of OpsSlotReport in the transport reports group; both must be set when the two
    /// are meant to agree.
    /// </summary>
    public bool AccessOpsSlotReport { get; set; } = true;
    public bool AccessAddFuelDepotPrice { get; set; } = true;
    public bool AccessSetupTruckstops { get; set; } = true;
    public bool AccessDieselInvoicing { get; set; } = true;
    public bool AccessFuelMonthlyTrends { get; set; } = true;

    public bool AccessGetWashbayOrders { get; set; } = true;
    public bool AccessImportWashbayOrders { get; set; } = true;
    public bool AccessPmInProgress { get; set; } = true;
    public bool AccessPmJobcardsIncomplete { get; set; } = true;
    public bool AccessPmSkipped { get; set; } = true;
    public bool AccessSetupWashbayImport { get; set; } = true;

    /// <summary>
    /// The flags from here to the end follow the same rule as the rest: granted unless assigned
    /// false.
    /// </summary>
    public bool AccessApiErrors { get; set; } = true;
    public bool AccessTfnInvoiceTest { get; set; } = true;
    public bool AccessTfnBalanceDiesel { get; set; } = true;
    public bool AccessTfnBalanceWashbay { get; set; } = true;
    /// <summary>
    /// Starts at -1 like the maintenance limits, written as -1m rather than -1.00m; as decimals the
    /// two compare equal but differ in scale, so ToString gives "-1" here and "-1.00" there.
    /// </summary>
    public decimal MaxOrderConfirmAmount { get; set; } = -1m;
}
