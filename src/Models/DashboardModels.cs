/*
 * Plain data classes for a dashboard backend. They cover API connection lookups, audit entries,
 * company-wide settings, monthly diesel reports and trends, diesel order logs and transactions,
 * uploaded fuel slips and document templates. They hold values only: no class here computes
 * totals, checks values or ties fields together. The one exception is the DieselTrans.ORDERTIME
 * accessor, which turns the stored time into text when it is read. Many flags are strings with "N"
 * or "Y" defaults rather than bools. Most optional numbers are nullable, so null and zero stay
 * distinct.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Groups five lookup collections into one response object. Each starts as an empty List, so a
    /// caller that fills only some of them still returns empty sequences for the rest, not null.
    /// Typing them as IEnumerable lets any sequence, including a lazy query, be assigned.
    /// </summary>
    public class ApiConnectionsDataResponse
    {
        public IEnumerable<ApiTypeItem> Types { get; set; } = new List<ApiTypeItem>();
        public IEnumerable<ApiServerConfig> Servers { get; set; } = new List<ApiServerConfig>();
        public IEnumerable<ApiServerChildItem> Children { get; set; } = new List<ApiServerChildItem>();
        /// <summary>
        /// Subcontractors and Suppliers share the EntityLookupItem type. Only the property an item
        /// sits in tells which kind of entity it is.
        /// </summary>
        public IEnumerable<EntityLookupItem> Subcontractors { get; set; } = new List<EntityLookupItem>();
        public IEnumerable<EntityLookupItem> Suppliers { get; set; } = new List<EntityLookupItem>();
    }

    /// <summary>
    /// One recorded change to one entity. The entity is identified by a name string plus an
    /// EntityId string, so numeric keys are held as text (e.g. '100'), not as ints.
    /// </summary>
    public class AuditLog
    {
        /// <summary>
        /// Stays 0 until assigned; nothing here generates it.
        /// </summary>
        public int Id { get; set; }
        public string EntityName { get; set; } = string.Empty; // e.g. 'TLOADS', 'DIESELORDERS'
        public string EntityId { get; set; } = string.Empty;   // e.g. '100', '9001'
        public string Action { get; set; } = string.Empty;     // 'CREATE', 'UPDATE', 'DELETE'
        public string ChangedByUserCode { get; set; } = string.Empty; // EMPUSER
        public string ChangedByUserName { get; set; } = string.Empty; // EMPNAME + SURNAME
        /// <summary>
        /// Both snapshots are nullable and stay raw text; nothing in this class parses or compares
        /// them. A record can therefore carry one side only, or neither.
        /// </summary>
        public string? PreChangeValues { get; set; }  // JSON string
        public string? PostChangeValues { get; set; } // JSON string
        public string? Details { get; set; }
        public string? IpAddress { get; set; }
        /// <summary>
        /// Non-nullable, so an entry that never had it set reads as DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Flat settings record for a company. Nearly every setting is nullable, so null means "not
    /// set" and differs from an empty string, zero or a flag value. On/off switches are strings,
    /// not bools, so consumers must compare their text.
    /// </summary>
    public class CompanyInfo
    {
        public int COMPANYCODE { get; set; }
        public string? COMPANYNAME { get; set; }
        public string? ADDRESS1 { get; set; }
        public string? ADDRESS2 { get; set; }
        public string? ADDRESS3 { get; set; }
        public string? ADDRESS4 { get; set; }
        public string? ADDRESSCODE { get; set; }
        public string? POSTALADDRESS1 { get; set; }
        public string? POSTALADDRESS2 { get; set; }
        public string? POSTALADDRESS3 { get; set; }
        public string? POSTALADDRESS4 { get; set; }
        public string? POSTALCODE { get; set; }
        public string? COMPANYTEL { get; set; }
        public string? COMPANYFAX { get; set; }
        public string? COMPANYREG { get; set; }
        public string? COMPANYVAT { get; set; }
        public string? LOGOPATH { get; set; }
        /// <summary>
        /// The logo is held twice, as raw bytes in logo and as text in LogoBase64. Both are
        /// nullable, and nothing here keeps them in step, so each must be filled on its own.
        /// </summary>
        public byte[]? logo { get; set; }
        public string? LogoBase64 { get; set; }
        public string? showlogo { get; set; }
        public string? USEDIFFCOMP { get; set; }
        public string? BANKDETAILS1 { get; set; }
        public string? BANKDETAILS2 { get; set; }
        public string? BANKDETAILS3 { get; set; }
        public string? BANKDETAILS4 { get; set; }
        /// <summary>
        /// Spelled without the S its neighbours carry. Any mapping that matches columns or JSON
        /// keys by name must use this exact spelling.
        /// </summary>
        public string? BANKDETAIL5 { get; set; }
        public string? BANKDETAILS6 { get; set; }
        public string? BANKDETAILS7 { get; set; }
        public string? BANKDETAILS8 { get; set; }
        /// <summary>
        /// With System.Text.Json these two properties read and write the lower-case keys given
        /// here. Every other property follows the serializer's default naming.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("bankstatement")]
        public string? BANKSTATEMENT { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("bankstatement2")]
        public string? BANKSTATEMENT2 { get; set; }
        public string? LOADCONPREFIX { get; set; }
        public string? LOADCONTYPE { get; set; }
        public string? TRIPSHEETTYPE { get; set; }
        public string? STATEMENTTYPE { get; set; }
        public string? INSTRUCTORDER { get; set; }
        public string? JobCompType { get; set; }
        public string? jobcardtype { get; set; }
        public string? compemail { get; set; }
        public string? emailaddress { get; set; }
        public string? BTBRANCHCODE { get; set; }
        public string? BTACCOUNTNO { get; set; }
        public string? USEFINLINKSYSTEM { get; set; }
        /// <summary>
        /// Nullable ints, so an unset link system or count reads as null, not 0.
        /// </summary>
        public int? FINLINKSYSTEM { get; set; }
        public int? FINLINKSYSTEMCOUNT { get; set; }
        public string? FIN1NAME { get; set; }
        public string? FIN2NAME { get; set; }
        public string? SSCLOADCONLOADDATE { get; set; }
        public string? SSCLOADCONOFFLOADDATE { get; set; }
        public string? SSCLOADCONRECEIVEDATE { get; set; }
        public string? SSCLOADCONCOMPLETEDATE { get; set; }
        public string? allowreprint { get; set; }
        public string? allowdieselproforma { get; set; }
        public string? allowtrailerblowerfueling { get; set; }
        public string? removesubinvdocs { get; set; }
        public string? NOFUTUREINVDATE { get; set; }
        public string? UNIQUEORDER { get; set; }
        public string? orderapproval { get; set; }
        public string? maint_quotation_enabled { get; set; }
        public string? maint_quote_policy { get; set; }
        /// <summary>
        /// Threshold and tolerance amounts are nullable decimals. A null (unset) is distinct from
        /// an explicit 0.
        /// </summary>
        public decimal? maint_quote_threshold_amount { get; set; }
        public string? maint_quote_approval_enabled { get; set; }
        public string? maint_invoice_balance_check { get; set; }
        public decimal? maint_invoice_tolerance_amount { get; set; }
        public string? autocanceldieselorders { get; set; }
        public string? FORCEDIESELDRIVER { get; set; }
        public string? FORCELOADDRIVER { get; set; }
        public string? PRINTTOTALSSEND { get; set; }
        public string? PRINTLOADSAVE { get; set; }
        public string? UNIQUEWASHBAYDOCKET { get; set; }
        public string? SUBUNINVSHOW { get; set; }
        public string? monitordieselupfrontcl { get; set; }
        public string? monitorloadssub { get; set; }
        public string? monitorcancelloads { get; set; }
        public string? dieselnonretail { get; set; }
        public string? LOADCUSTOMERS { get; set; }
        public string? USEDOCKETNOINVNO { get; set; }
        public string? USEADDINFONONCON { get; set; }
        public string? NONCONDISPLAYFUEL { get; set; }
        public string? UNIQUESHORTDESC { get; set; }
        public string? washbayinvloads { get; set; }
        public string? subsoverrite { get; set; }
        public string? forcescandocs { get; set; }
        public string? linkloadsvat { get; set; }
        public string? UNIQUEWAYBILLS { get; set; }
        public string? loadcoscutoffdate { get; set; }
        public string? dieselcutoffdate { get; set; }
        public string? hidecanceloadsplanning { get; set; }
        public string? sendloadconsprocess { get; set; }
        public string? grossweightreport { get; set; }
        public string? planningshortdesc { get; set; }
        public string? loadsmustreceived { get; set; }
        public string? markmultiloadready { get; set; }
        public string? SSUNIQUECLIENTDOCKET { get; set; }
        public string? monitorvehiclechanges { get; set; }
        /// <summary>
        /// Demerit values, day counts and default order counts are nullable ints, unset until
        /// loaded.
        /// </summary>
        public int? employeedemerit { get; set; }
        public int? vehicledemerit { get; set; }
        public int? autocanceldieselordersdays { get; set; }
        public int? DEFDIESELORDERS { get; set; }
        public int? DEFLOADORDERS { get; set; }
        public string? finesbrnno { get; set; }
        public string? finesidno { get; set; }
        public string? ADD1DESC { get; set; }
        public string? ADD2DESC { get; set; }
        public string? ADD3DESC { get; set; }
        public string? ADD4DESC { get; set; }
        public string? ADD5DESC { get; set; }
        public string? ADD6DESC { get; set; }
        public string? ADD7DESC { get; set; }
        /// <summary>
        /// Nullable decimal. A missing percentage stays null rather than becoming 0.
        /// </summary>
        public decimal? DCLPERC { get; set; }
        public string? WEBSERVERADDRESS { get; set; }
        public int? WEBSERVERPORT { get; set; }
        public string? DBSERVERADDRESS { get; set; }
        public int? DBSERVERPORT { get; set; }
        public string? WEBSERVERDB { get; set; }
        public string? WEBSERVERDBUSER { get; set; }
        public string? WEBSERVERDBPASS { get; set; }
        public string? apiserverurl { get; set; }
        public string? apiserveraccount { get; set; }
        public string? apiusername { get; set; }
        public string? apipassword { get; set; }
        public string? apikey { get; set; }
        public string? smsdiesel { get; set; }
        public string? smsdieselurl { get; set; }
        public string? smsdieseluser { get; set; }
        public string? smsdieselpassword { get; set; }
        public string? diesel_dispatch_channel { get; set; }
        public string? whatsapp_enabled { get; set; }
        public string? whatsapp_provider { get; set; }
        public string? whatsapp_api_url { get; set; }
        public string? whatsapp_api_token { get; set; }
        public string? whatsapp_phone_number_id { get; set; }
        public string? whatsapp_business_account_id { get; set; }
        public decimal? whatsapp_cost_per_msg { get; set; }
        public string? telegram_enabled { get; set; }
        public string? AUTOMAILSYSTEM { get; set; }
        public string? MAILSERVER { get; set; }
        public int? MAILSERVERPORT { get; set; }
        public int? MAILSERVERPROTOCOL { get; set; }
        public string? MAILSERVERSSL { get; set; }
        public string? MAILSERVERAUTH { get; set; }
        public string? MAILSERVERUSER { get; set; }
        public string? MAILSERVERPASS { get; set; }
        public string? webdbserver { get; set; }
        public string? senddocauto { get; set; }
        public string? usenewscan { get; set; }
        public string? basescanfolder { get; set; }
        public string? ftpserver { get; set; }
        public int? ftpport { get; set; }
        public string? ftpuser { get; set; }
        public string? ftppassword { get; set; }
        public string? MISCGLFORCE { get; set; }
        public string? MISCINVLOADS { get; set; }
        public string? jobnullqty { get; set; }
        public string? joborder { get; set; }
        public string? jobcarddashb { get; set; }
        public string? CUSTMISCTYPE { get; set; }
        public string? SUPPMISCTYPE { get; set; }
        public decimal? STOCKSTDPERC { get; set; }
        public decimal? STOCKDEDPERC { get; set; }
        public decimal? STOCKSPEPERC { get; set; }
        public string? JOBCARDPREFIX { get; set; }
        public string? REQUESTPREFIX { get; set; }
        public string? ORDERSPREFIX { get; set; }
        public string? stock_costing_method { get; set; }

        /// <summary>
        /// Each external source below has a pair: a string enable flag and a nullable interval in
        /// minutes. The pairs are independent fields, and nothing here pairs them, validates the
        /// interval or rejects zero.
        /// </summary>
        public string? tfn_pull_enabled { get; set; }
        public int? tfn_pull_interval_minutes { get; set; }

        public string? ai_ingest_loads_driver { get; set; }
        public string? ai_ingest_loads_scan_upload { get; set; }
        public string? ai_ingest_loads_subcontractor { get; set; }
        public string? ai_ingest_supp_inv_jobcards { get; set; }
        public string? ai_ingest_supp_inv_misc { get; set; }
        public string? fuelu2_pull_enabled { get; set; }
        public int? fuelu2_pull_interval_minutes { get; set; }
        
        public string? fms_pull_enabled { get; set; }
        public int? fms_pull_interval_minutes { get; set; }
        public string? melnezo_pull_enabled { get; set; }
        public int? melnezo_pull_interval_minutes { get; set; }
        public string? tffl_pull_enabled { get; set; }
        public int? tffl_pull_interval_minutes { get; set; }
        public string? bbsoft_pull_enabled { get; set; }
        public int? bbsoft_pull_interval_minutes { get; set; }
        public string? rps_pull_enabled { get; set; }
        public int? rps_pull_interval_minutes { get; set; }
        public string? depotflow_pull_enabled { get; set; }
        public int? depotflow_pull_interval_minutes { get; set; }
        public string? tungsten_pull_enabled { get; set; }
        public int? tungsten_pull_interval_minutes { get; set; }
        public string? st_diesel_pull_enabled { get; set; }
        public int? st_diesel_pull_interval_minutes { get; set; }
        public string? st_washbay_pull_enabled { get; set; }
        public int? st_washbay_pull_interval_minutes { get; set; }
        /// <summary>
        /// The st_load pair is named for pushing rather than pulling, but it has the same
        /// string-flag and minutes layout as the pull pairs.
        /// </summary>
        public string? st_load_push_enabled { get; set; }
        public int? st_load_push_interval_minutes { get; set; }
        /// <summary>
        /// A single string setting next to the per-source flags. Nothing in this class links it to
        /// them; any precedence between them lives in the code that reads these values.
        /// </summary>
        public string? disable_all_api_pull { get; set; }
    }

    /// <summary>
    /// One vehicle's line in a monthly diesel report. All values are stored, not computed; nothing
    /// here derives the totals or ratios from one another.
    /// </summary>
    public class DieselMonthlyReportRow
    {
        public string FleetNo { get; set; } = string.Empty;
        public string RegistrationNo { get; set; } = string.Empty;
        public int TotalOrders { get; set; }
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Start, fallback start and end odometer readings are nullable, so a vehicle without
        /// readings keeps null rather than a false 0.
        /// </summary>
        public int? StartOdo { get; set; }
        public int? FallbackStartOdo { get; set; }
        public int? EndOdo { get; set; }
        /// <summary>
        /// Non-nullable int, so a row with no odometer data still reports 0 kilometres.
        /// </summary>
        public int TotalKilometers { get; set; }
        /// <summary>
        /// The three ratio fields are plain decimals set by whoever builds the row. They can
        /// disagree with TotalLiters and TotalKilometers if those are changed afterwards.
        /// </summary>
        public decimal KmL { get; set; }
        public decimal RKm { get; set; }
        public decimal L100km { get; set; }
    }

    /// <summary>
    /// A month's vehicle rows plus fleet-wide figures. The Fleet* properties are separate values,
    /// not sums over Rows, so they must be set alongside the rows to stay consistent.
    /// </summary>
    public class DieselMonthlyReport
    {
        /// <summary>
        /// Starts as an empty list, so a report with no vehicles serializes as an empty array
        /// rather than null.
        /// </summary>
        public List<DieselMonthlyReportRow> Rows { get; set; } = new List<DieselMonthlyReportRow>();
        public decimal FleetTotalLiters { get; set; }
        public decimal FleetTotalCost { get; set; }
        public int FleetTotalKilometers { get; set; }
        public int FleetTotalOrders { get; set; }
        public decimal FleetAverageKmL { get; set; }
        public decimal FleetAverageRKm { get; set; }
        public decimal FleetAverageL100km { get; set; }
    }

    /// <summary>
    /// One order line in a single vehicle's diesel log, with date and time carried as preformatted
    /// strings.
    /// </summary>
    public class DieselVehicleLogDto
    {
        public int ODERNO { get; set; }
        public string ORDERDATE { get; set; } = string.Empty;
        public string ORDERTIME { get; set; } = string.Empty;
        public decimal Liters { get; set; }
        public decimal Amount { get; set; }
        public string DRIVERNUMBER { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string DriverSurname { get; set; } = string.Empty;
        /// <summary>
        /// Start, end and total kilometres are plain ints. Nothing here checks that TotalKilos
        /// equals EndKilos minus StartKilos.
        /// </summary>
        public int StartKilos { get; set; }
        public int EndKilos { get; set; }
        public int TotalKilos { get; set; }
        public decimal ConsumptionL100 { get; set; }
        public decimal KmL { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public bool IsFullFill { get; set; }
        /// <summary>
        /// Invoiced and SInvoiced default to "N" and InvoiceNumber to "0". An unset line therefore
        /// reads as not invoiced with number "0", never as an empty string.
        /// </summary>
        public string Invoiced { get; set; } = "N";
        public string SInvoiced { get; set; } = "N";
        public string InvoiceNumber { get; set; } = "0";
        public string KWSORDER { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        /// <summary>
        /// Slip fields default to "N" and 0. A line with no uploaded slip still carries definite
        /// values; only the path stays null.
        /// </summary>
        public string telegram_slip_uploaded { get; set; } = "N";
        public string? telegram_slip_path { get; set; }
        public int telegram_slip_count { get; set; } = 0;
    }

    /// <summary>
    /// Minimal code and description pair. Code is 0 and Description empty until set.
    /// </summary>
    public class OperationDto
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// One month in a diesel trend series. YearMonth, Year, Month and MonthLabel are set
    /// separately, and nothing here keeps them in agreement.
    /// </summary>
    public class DieselMonthlyTrendPoint
    {
        public string YearMonth { get; set; } = string.Empty;
        public int Year { get; set; }
        public int Month { get; set; }
        public string MonthLabel { get; set; } = string.Empty;
        public decimal TotalLiters { get; set; }
        public decimal TotalCost { get; set; }
        public int TotalKilometers { get; set; }
        public int TotalOrders { get; set; }
        public decimal KmL { get; set; }
        public decimal RKm { get; set; }
        public decimal L100km { get; set; }
        /// <summary>
        /// ProvisionTotal and DailyAverage are stored values. No formula in this class produces
        /// them from the totals or day counts.
        /// </summary>
        public decimal ProvisionTotal { get; set; }
        public decimal DailyAverage { get; set; }
        /// <summary>
        /// Marks a partial month. DaysElapsed and TotalDays both default to 0, so a consumer
        /// dividing by either must handle zero.
        /// </summary>
        public bool IsCurrentMonth { get; set; }
        public int DaysElapsed { get; set; }
        public int TotalDays { get; set; }
    }

    /// <summary>
    /// Wraps the trend list. The target-typed new() gives an empty list, so a result with no months
    /// is an empty array.
    /// </summary>
    public class DieselMonthlyTrendsDto
    {
        public List<DieselMonthlyTrendPoint> Trends { get; set; } = new();
    }

    /// <summary>
    /// One uploaded fuel slip image tied to a diesel order by order_no. The lower-case names are
    /// the JSON keys System.Text.Json uses by default.
    /// </summary>
    public class DieselSlip
    {
        public int    id              { get; set; }
        public int    order_no        { get; set; }
        public string file_name       { get; set; } = string.Empty;
        public string file_path       { get; set; } = string.Empty;
        /// <summary>
        /// Stored separately from file_data, so the size stays available even when the bytes are
        /// not loaded.
        /// </summary>
        public long   file_size       { get; set; }
        public string? content_type   { get; set; }
        /// <summary>
        /// Set to the UTC time when the object is constructed. A deserialized payload that contains
        /// uploaded_at overwrites it; one that omits it keeps the construction time.
        /// </summary>
        public DateTime uploaded_at   { get; set; } = DateTime.UtcNow;
        public string? telegram_file_id { get; set; }
        public long?   telegram_chat_id { get; set; }
        public string? driver_name      { get; set; }
        /// <summary>
        /// Extracted litres, odometer, docket and depot are all nullable. A slip that yields
        /// nothing keeps nulls rather than zeros or empty strings.
        /// </summary>
        public decimal? extracted_litres { get; set; }
        public int?     extracted_odo    { get; set; }
        public string?  extracted_docket { get; set; }
        public string?  extracted_depot  { get; set; }
        /// <summary>
        /// JsonIgnore keeps the raw bytes out of System.Text.Json output and input. A serialized
        /// slip carries metadata only, and the bytes must be set in code.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public byte[]? file_data { get; set; }
    }

    /// <summary>
    /// A diesel order record with invoice, cancellation, integration and slip fields. Status flags
    /// are strings with "N" defaults rather than bools.
    /// </summary>
    public class DieselTrans
    {
        public int ODERNO { get; set; }
        /// <summary>
        /// ORDERDATE and CANCELDATE are nullable, so an order with no date or no cancellation keeps
        /// null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? ORDERDATE { get; set; }
        public string HORSEREGNO { get; set; } = string.Empty;
        public string FLEETNO { get; set; } = string.Empty;
        public decimal ORDERLITER { get; set; }
        public decimal ORDERAMOUNT { get; set; }
        public decimal INVOICELITERS { get; set; }
        public decimal INVOICEAMOUNT { get; set; }
        public decimal TOTAL { get; set; }
        public decimal SUBTOTAL { get; set; }
        public decimal VATAMOUNT { get; set; }
        public string? invoicenumber { get; set; }
        public string INVOICED { get; set; } = "N";
        public string SINVOICED { get; set; } = "N";
        public DateTime? CANCELDATE { get; set; }
        public string CANCELORDER { get; set; } = "N";
        public string CANCELBY { get; set; } = string.Empty;
        public int DEPOTCODE { get; set; }
        /// <summary>
        /// Accepts any object and stores it unchanged. On read, a TimeSpan is formatted with hours,
        /// minutes and seconds (TimeSpan 7:05:03 gives "07:05:03"). Any other value goes through
        /// its own ToString, and null stays null. The hh specifier shows only the hours part, so a
        /// span of 1 day 2 hours reads as "02:00:00". Reading back returns a string even when a
        /// TimeSpan was written.
        /// </summary>
        public object? ORDERTIME 
        { 
            get => _orderTime is TimeSpan ts ? ts.ToString(@"hh\:mm\:ss") : _orderTime?.ToString(); 
            set => _orderTime = value; 
        }
        public decimal DEPOTPRICE { get; set; }
        public string? ORDERBYCODE { get; set; }
        /// <summary>
        /// Non-nullable int, so a missing odometer reading shows as 0.
        /// </summary>
        public int ODOREADING { get; set; }
        public string? SUBCODE { get; set; }
        public string? DRIVERNUMBER { get; set; }
        public string? KWSORDER { get; set; }
        public string OILORDER { get; set; } = "N";
        public string? PASTELREF { get; set; }
        public int COSTGROUP { get; set; }
        public int VEHGROUP { get; set; }
        public string? controllernotification { get; set; }
        public string? acontrollernotification { get; set; }
        public string? controller_telegram_id { get; set; }
        public string? acontroller_telegram_id { get; set; }
        /// <summary>
        /// stsuborderno, fuelfulltype and fueltype are plain ints that default to 0 when no value
        /// is set.
        /// </summary>
        public int stsuborderno { get; set; }
        public string? externalorderno { get; set; }
        public int fuelfulltype { get; set; }
        public string? externaldocket { get; set; }
        public int fueltype { get; set; }
        public string? onlineorderno { get; set; }
        public string? tdnotp { get; set; }
        public string? fuelonlinesystem { get; set; }
        public string? CRE_INVNO { get; set; }
        public string? tfnorderno { get; set; }
        public string? tfnvirtualcardnumber { get; set; }
        public string? tfnerrormsg { get; set; }
        /// <summary>
        /// The tfnpushed and fuelu2pushed flags default to "N". Each has a nullable error message
        /// beside it that stays null until something sets it.
        /// </summary>
        public string tfnpushed { get; set; } = "N";
        public string fuelu2pushed { get; set; } = "N";
        public string? fuelu2errormsg { get; set; }
        public string? telegram_slip_path { get; set; }
        /// <summary>
        /// The slip upload flag defaults to "N" and the count to 0, matching the defaults in
        /// DieselVehicleLogDto.
        /// </summary>
        public string telegram_slip_uploaded { get; set; } = "N";
        public int telegram_slip_count { get; set; } = 0;
        /// <summary>
        /// asset_type defaults to "TRUCK" and burn_rate_lh to 0.00m. The three blower-hour fields
        /// are nullable, and nothing here computes consumed hours from before and after.
        /// </summary>
        public string asset_type { get; set; } = "TRUCK";
        public decimal burn_rate_lh { get; set; } = 0.00m;
        public decimal? blower_hours_before { get; set; }
        public decimal? blower_hours_after { get; set; }
        public decimal? blower_hours_consumed { get; set; }

        /// <summary>
        /// Holds the ORDERTIME value exactly as assigned; only the getter formats it.
        /// </summary>
        private object? _orderTime;
    }

    // ── Document Template ──────────────────
    public class DocumentTemplate
    {
        /// <summary>
        /// Stays 0 until assigned; nothing in this class numbers templates.
        /// </summary>
        public int       AutoNo       { get; set; }
        public string    Name         { get; set; } = string.Empty;
        public string?   TemplateCode { get; set; }
        public string    TemplateType { get; set; } = string.Empty;
        public string?   Description  { get; set; }
        /// <summary>
        /// Both nullable, and nothing here requires that exactly one of Content or FilePath is
        /// filled.
        /// </summary>
        public string?   Content      { get; set; }          // template content inline
        public string?   FilePath     { get; set; }          // path on disk (alternative)
        /// <summary>
        /// Defaults make a new template active but not the default one. Nothing here prevents
        /// several templates of one type from being flagged "Y".
        /// </summary>
        public string    IsDefault    { get; set; } = "N";   // Y/N flag
        public string    IsActive     { get; set; } = "Y";   // Y/N flag
        public string?   SourceSystem { get; set; }
        public string?   SourceTables { get; set; }          // comma-separated table names
        public string?   LayoutConfig { get; set; }          // JSON: custom layout config
        public string?   CreatedBy    { get; set; }
        /// <summary>
        /// CreatedAt is non-nullable and reads as DateTime.MinValue if never set. UpdatedAt stays
        /// null until a change sets it.
        /// </summary>
        public DateTime  CreatedAt    { get; set; }
        public DateTime? UpdatedAt    { get; set; }
    }
}
