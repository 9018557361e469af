/*
 * Serves the maintenance invoicing API: a 30/60/90-day aging summary of unpaid posted maintenance
 * invoices, a filtered listing of workshop documents, a batch endpoint that only answers with a
 * redirect message, and a QuestPDF renderer for a document bundle. The two read endpoints turn
 * request values into SQL text by string interpolation, run it through Sql.executeTable, and map
 * each returned row field by field into the nested DTOs. The listing runs one statement that
 * unions job-card lines, summarised maintenance invoices and credit notes, then applies the same
 * filter fragments to each part. Exceptions are caught in every endpoint: aging answers with zeros
 * and the listing with a 500 carrying the message. The PDF layout is built by a local function
 * that is tried with a logo first and rebuilt without it if rendering throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Polly;
using Polly.Extensions.Http;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Fleetwise.Classes;
using Sql = Talnomex.Fleetwise.Classes.Sql;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    /// <summary>
    /// Returns whatever the static session helper in Fleetwise.Classes.System gives back, with no
    /// change or caching.
    /// </summary>
    private string getSessionTenantID() { return Fleetwise.Classes.System.getSessionTenantID(); }

    // -----------------------------------------------------------------------
    // INTERNAL DTO FOR BILLABLE ROW MAPPING
    // -----------------------------------------------------------------------
    public class BillableRow
    {
        /// <summary>
        /// Each property is filled from the same-named column of the unified listing query, except
        /// RefNo, which comes from the DocOrderNo column aliased to RefNo in the outer select.
        /// RecID holds the job-card detail record ID and is 0 on invoice and credit rows.
        /// </summary>
        public int RecID { get; set; }
        /// <summary>
        /// "Stock" for job-card lines whose header stock type is a workshop purchase invoice,
        /// purchase credit, stock take or stock use, and "Sell" for other job-card lines. Invoice
        /// and credit rows carry an empty string.
        /// </summary>
        public string TrxType { get; set; } = "";
        /// <summary>
        /// Job-card lines carry the real job card number. Invoice rows carry a ROW_NUMBER sequence
        /// ordered by newest date, so the first invoice is 1. Credit rows carry 0.
        /// </summary>
        public int JobCardNo { get; set; }
        public DateTime DocDate { get; set; }
        public int DocNo { get; set; }
        public int EntityID { get; set; }
        public string EntityName { get; set; } = "";
        public string Vehicle { get; set; } = "";
        public double Quantity { get; set; }
        public string Description { get; set; } = "";
        public double UnitPrice { get; set; }
        public double LineTotal { get; set; }
        public int MaintenanceCategoryID { get; set; }
        public string MaintenanceCategory { get; set; } = "";
        public string PartNo { get; set; } = "";
        public string RefNo { get; set; } = "";
        public int WorkOrderRef { get; set; }
        public int TechnicianID { get; set; }
        /// <summary>
        /// The query fills this with the technician ID cast to text, "0" when no docket matches,
        /// and an empty string on invoice and credit rows.
        /// </summary>
        public string TechnicianName { get; set; } = "";
        /// <summary>
        /// Taken from the vehicle on job-card lines, defaulting to 0 when no vehicle joins. Invoice
        /// and credit rows always carry 0.
        /// </summary>
        public int ProfitCenterID { get; set; }
        /// <summary>
        /// The query supplies an empty string for every row.
        /// </summary>
        public string ProfitCenter { get; set; } = "";
        /// <summary>
        /// Odometer value from the job-card detail line, with 0 when null. Invoice and credit rows
        /// always carry 0.
        /// </summary>
        public int KmReading { get; set; }
        /// <summary>
        /// The query supplies 0 for every row.
        /// </summary>
        public int FinPeriod { get; set; }
    }

    // Aging Response Model
    public class MaintenanceAgingResponse
    {
        /// <summary>
        /// Sum of INV_AmountDue for unconfirmed invoices dated after 23:59:59 on the day 30 days
        /// before the as-of date.
        /// </summary>
        public double Current { get; set; }
        /// <summary>
        /// Amounts from invoices dated after the 60-day boundary and up to the 30-day boundary.
        /// Each boundary is 23:59:59 on the day that many days back.
        /// </summary>
        public double Days30 { get; set; }
        public double Days60 { get; set; }
        /// <summary>
        /// Everything at or before the 90-day boundary, back to startDate when one is given. The
        /// four buckets split the matching rows with no overlap, so Balance equals their sum.
        /// </summary>
        public double Days90 { get; set; }
        /// <summary>
        /// Sum of INV_AmountDue over every unconfirmed invoice that passes the branch and date
        /// filters, regardless of age.
        /// </summary>
        public double Balance { get; set; }
    }

    // The request schema for invoicing/filtering
    public class FilterRequest
    {
        /// <summary>
        /// Matched case-insensitively against ALL, QUOTES, ORDERS, DOCKETS, INVOICES, CREDITS,
        /// PURCHASESINVOICE and PURCHASESCREDIT. Any other value is used as a raw stock type
        /// exactly as sent. ProcessMaintenanceDocument compares it to "INVOICES" case-sensitively.
        /// </summary>
        public string DocType { get; set; } = "ALL";
        public string SearchTerm { get; set; } = "";
        /// <summary>
        /// Exact, case-sensitive values "Unposted", "Posted", "Open" and "Paid" add a condition.
        /// "All", an empty value or any other text leaves the posting status unfiltered.
        /// </summary>
        public string Status { get; set; } = "All";
        /// <summary>
        /// Inclusive on whole days: FromDate is applied from 00:00:00 of its date and ToDate up to
        /// 23:59:59 of its date. The time parts of the values are ignored.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }

    // =======================================================================
    // 1. GET AGING REPORT
    // =======================================================================
    [HttpGet("aging")]
    public IActionResult GetMaintenanceAging(string branchID = "1", DateTime? startDate = null, DateTime? endDate = null)
    {
        // Any exception below ends in the catch, which answers 200 with an all-zero response.
        try
        {
            // A non-numeric branchID such as "abc" gets an all-zero response instead of an error.
            // Parsing to int also means only digits reach the SQL for the branch.
            if (!int.TryParse(branchID, out int branchNo))
            {
                return Ok(new MaintenanceAgingResponse());
            }

            // The time of endDate is dropped. Without endDate the report runs as of today's date.
            DateTime asOfDate = endDate?.Date ?? DateTime.Now.Date;
            // Each bucket edge is later moved to the last second of its day. If asOfDate is day D,
            // the 30-day edge is D-30 at 23:59:59: an invoice at noon on D-30 falls in Days30, and
            // one at 00:00:01 on D-29 counts as Current.
            DateTime target30 = asOfDate.AddDays(-30);
            DateTime target60 = asOfDate.AddDays(-60);
            DateTime target90 = asOfDate.AddDays(-90);

            // The upper bound is always 23:59:59 on the as-of day. startDate, when given, becomes
            // the lower bound with its time kept. Without it, every earlier invoice is included.
            string dateCondition = startDate.HasValue
                ? $"i.INV_DateTime BETWEEN '{startDate.Value:yyyy-MM-dd HH:mm:ss}' AND '{asOfDate.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}'"
                : $"i.INV_DateTime <= '{asOfDate.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}'";

            // Only posted, non-deleted INV rows of the branch count. Their stock type must be
            // exactly MaintenanceInvoice or any letter case of workshop through LOWER. INV_CONF =
            // 0 gates every column, and IFNULL turns an empty SUM into 0.0, so a branch with no
            // matches returns one row of zeros.
            string sql = $@"
                SELECT 
                    IFNULL(SUM(CASE WHEN i.INV_CONF = 0 AND i.INV_DateTime > '{target30.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}' THEN i.INV_AmountDue ELSE 0.0 END), 0.0) as Curr,
                    IFNULL(SUM(CASE WHEN i.INV_CONF = 0 AND i.INV_DateTime <= '{target30.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}' AND i.INV_DateTime > '{target60.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}' THEN i.INV_AmountDue ELSE 0.0 END), 0.0) as Days30,
                    IFNULL(SUM(CASE WHEN i.INV_CONF = 0 AND i.INV_DateTime <= '{target60.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}' AND i.INV_DateTime > '{target90.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}' THEN i.INV_AmountDue ELSE 0.0 END), 0.0) as Days60,
                    IFNULL(SUM(CASE WHEN i.INV_CONF = 0 AND i.INV_DateTime <= '{target90.AddDays(1).AddSeconds(-1):yyyy-MM-dd HH:mm:ss}' THEN i.INV_AmountDue ELSE 0.0 END), 0.0) as Days90,
                    IFNULL(SUM(CASE WHEN i.INV_CONF = 0 THEN i.INV_AmountDue ELSE 0.0 END), 0.0) as Bal
                FROM tblSTKInvoice i
                WHERE i.INV_BranchID = {branchNo}
                  AND i.INV_Type = 'INV'
                  AND (i.INV_StockType = 'MaintenanceInvoice' OR LOWER(i.INV_StockType) = 'workshop')
                  AND i.INV_Posted = 1
                  AND i.DEL_Flag = 0
                  AND {dateCondition};
            ";

            // The aggregate query returns one row. A null table or a table with no rows still
            // produces a zero response.
            var dt = Sql.executeTable(sql, "maintenance_aging");
            if (dt == null || dt.Rows.Count == 0)
            {
                return Ok(new MaintenanceAgingResponse());
            }

            // The doubles are parsed with InvariantCulture so a '.' decimal separator is read the
            // same on any server locale. A value that fails to parse lands in the catch, which
            // returns zeros.
            var row = dt.Rows[0];
            var response = new MaintenanceAgingResponse
            {
                Current = double.Parse(row["Curr"]?.ToString() ?? "0", CultureInfo.InvariantCulture),
                Days30 = double.Parse(row["Days30"]?.ToString() ?? "0", CultureInfo.InvariantCulture),
                Days60 = double.Parse(row["Days60"]?.ToString() ?? "0", CultureInfo.InvariantCulture),
                Days90 = double.Parse(row["Days90"]?.ToString() ?? "0", CultureInfo.InvariantCulture),
                Balance = double.Parse(row["Bal"]?.ToString() ?? "0", CultureInfo.InvariantCulture)
            };

            return Ok(response);
        }
        catch (Exception ex)
        {
            // A failure and a branch with nothing owing look identical to the caller, since both
            // return 200 with zeros.
            return Ok(new MaintenanceAgingResponse { Current = 0, Days30 = 0, Days60 = 0, Days90 = 0, Balance = 0 });
        }
    }

    /// <summary>
    /// Builds up to four SQL fragments from the request: stock type, posting status, free-text
    /// search and date range. The same fragments are appended to each of the three unioned
    /// subqueries, so every fragment may only use column names that all three expose.
    /// </summary>
    [HttpPost("")]
    public IActionResult GetBillableDocuments([FromBody] FilterRequest req)
    {
        try
        {
            // Stays empty when DocType is null, empty or ALL in any case. In those cases no
            // stock-type condition is added.
            string docTypeFilter = "";
            if (!string.IsNullOrEmpty(req.DocType))
            {
                // The switch sees the upper-cased value, so "orders" maps to WorkshopOrder. An
                // unmapped value falls back to the original req.DocType, for example
                // "WorkshopStockUse" stays as typed.
                var docType = req.DocType.ToUpper();
                if (docType != "ALL")
                {
                    docType = docType switch
                    {
                        "QUOTES" => "WorkshopQuote",
                        "ORDERS" => "WorkshopOrder",
                        "DOCKETS" => "WorkshopDocket",
                        "INVOICES" => "MaintenanceInvoice",
                        "CREDITS" => "MaintenanceCreditNote",
                        "PURCHASESINVOICE" => "WorkshopPurchaseInvoice",
                        "PURCHASESCREDIT" => "WorkshopPurchaseInvoicecn",
                        _ => req.DocType
                    };
                    // The value goes through Sql.makeSafe before it is placed between quotes.
                    // INV_StockType exists in every subquery: the job-card branch aliases it from
                    // the header's JCD_StockType.
                    docTypeFilter = $" AND INV_StockType = '{Sql.makeSafe(docType)}'";
                }
            }

            // Job-card lines carry INV_Posted as a constant 0. "Unposted" therefore keeps them and
            // "Posted" removes them all, whatever the job card's real state.
            string statusFilter = "";
            if (!string.IsNullOrEmpty(req.Status) && req.Status != "All")
            {
                if (req.Status == "Unposted") statusFilter = " AND INV_Posted = 0";
                else if (req.Status == "Posted") statusFilter = " AND INV_Posted = 1";
                else if (req.Status == "Open") statusFilter = " AND INV_Posted = 1 AND INV_CONF = 0 AND (INV_AmountDue > 0 OR INV_AmountDue < 0)";
                else if (req.Status == "Paid") statusFilter = " AND INV_Posted = 1 AND INV_AmountDue = 0";
            }

            // The LIKE conditions use the Sql.makeSafe form of the term. The numeric DocNo test
            // uses the original term parsed as int: "123" matches any of the four text columns
            // containing 123, or a row whose DocNo is 123. Description is compared as stored,
            // before the unmakeSafe and URL decoding applied when rows are mapped.
            string searchFilter = "";
            if (!string.IsNullOrWhiteSpace(req.SearchTerm))
            {
                string s = Sql.makeSafe(req.SearchTerm);
                searchFilter = $" AND (EntityName LIKE '%{s}%' OR Vehicle LIKE '%{s}%' OR DocOrderNo LIKE '%{s}%' OR Description LIKE '%{s}%'";
                if (int.TryParse(req.SearchTerm, out int numTerm))
                {
                    searchFilter += $" OR DocNo = {numTerm}";
                }
                // Closes the parenthesis opened above, so the OR alternatives, including the
                // optional DocNo test, stay grouped as one AND condition.
                searchFilter += ")";
            }

            // Both bounds are applied to DocDate, which is the job-card detail date or the invoice
            // date depending on the branch. Either bound can be given alone.
            string dateFilter = "";
            if (req.FromDate.HasValue)
            {
                dateFilter += $" AND DocDate >= '{req.FromDate.Value:yyyy-MM-dd 00:00:00}'";
            }
            if (req.ToDate.HasValue)
            {
                dateFilter += $" AND DocDate <= '{req.ToDate.Value:yyyy-MM-dd 23:59:59}'";
            }

            // The first part lists non-deleted WORKSHOP job-card detail lines, taking work order
            // and technician from a docket header with the same job card number. The second part
            // gives one row per maintenance invoice: detail lines are summed for total and
            // quantity, and MAX is taken for text and unit price. The third part gives one row per
            // credit note, using the header total and the first non-blank detail text by sort
            // order. The last two only read invoices for the branch whose BranchID is 0. Each part
            // is wrapped in SELECT * so the WHERE fragments can use its aliased names.
            string sql = $@"
                SELECT COUNT(*) OVER() as TotalCount,
                    RecID, TrxType, JobCardNo, DocDate, DocNo, EntityID, EntityName, 
                    Vehicle, Quantity, Description, UnitPrice, LineTotal, 
                    MaintenanceCategoryID, MaintenanceCategory, PartNo, DocOrderNo as RefNo, 
                    WorkOrderRef, TechnicianID, TechnicianName, ProfitCenterID, ProfitCenter,
                    KmReading, FinPeriod
                FROM (
                    SELECT * FROM (
                        SELECT COUNT(*) OVER() as TotalCount,
                            d.JCD_RecordID AS RecID,
                            CASE WHEN i.JCD_StockType IN ('WorkshopPurchaseInvoice','WorkshopPurchaseInvoiceCnote','WorkshopStockTake','WorkshopStockUse') THEN 'Stock' ELSE 'Sell' END AS TrxType,
                            d.JCD_JobCardNo AS JobCardNo,
                            d.JCD_DateTime AS DocDate,
                            d.JCD_TrxNo AS DocNo,
                            d.JCD_EntityID AS EntityID,
                            e.ENT_Name AS EntityName,
                            v.VEH_Reg AS Vehicle,
                            d.JCD_Quantity AS Quantity,
                            d.JCD_Info AS Description,
                            d.JCD_UnitPrice AS UnitPrice,
                            d.JCD_Total AS LineTotal,
                            IFNULL(i.JCD_MaintenanceCategoryID, 0) AS MaintenanceCategoryID,
                            IFNULL(mc.WMC_Name, '') AS MaintenanceCategory,
                            d.JCD_PartNo AS PartNo,
                            CAST(d.JCD_JobCardNo AS CHAR) AS DocOrderNo,
                            IFNULL(c.JCR_WorkOrderRef, 0) AS WorkOrderRef,
                            IFNULL(c.JCR_TechnicianID, 0) AS TechnicianID,
                            CAST(IFNULL(c.JCR_TechnicianID, 0) AS CHAR) AS TechnicianName,
                            IFNULL(v.VEH_ProfitCenterID, 0) AS ProfitCenterID,
                            '' AS ProfitCenter,
                            IFNULL(d.JCD_KmReading, 0) AS KmReading,
                            0 AS FinPeriod,
                            i.JCD_StockType AS INV_StockType,
                            i.JCD_JobCardNo AS INV_JobCardRef,
                            0 AS INV_Posted,
                            'JobCardLine' AS LineType,
                            NULL AS DocStatus
                        FROM tblJobCardItemDetail d
                        INNER JOIN tblJCInfo i ON i.JCD_JobCardNo = d.JCD_JobCardNo AND i.JCD_BranchfleetwisecoderId = d.JCD_BranchfleetwisecoderId
                        LEFT JOIN tblJCInfo c ON c.JCD_JobCardNo = i.JCD_JobCardNo AND c.JCD_StockType = 'WorkshopDocket' AND c.DEL_Flag = 0
                        LEFT JOIN tblDataEntity e ON e.ENT_EntID = d.JCD_EntityID
                        LEFT JOIN tblVehicle v ON v.VEH_VehID = d.JCD_VehicleID AND v.VEH_BranchID = d.JCD_BranchfleetwisecoderId AND v.DEL_Flag = 0
                        LEFT JOIN tblWorkshopMaintenanceCategory mc ON mc.WMC_RecID = i.JCD_MaintenanceCategoryID
                        WHERE UPPER(IFNULL(i.JCD_kind, '')) = 'WORKSHOP'
                          AND IFNULL(i.DEL_Flag, 0) = 0
                    ) t
                    WHERE 1=1 {docTypeFilter} {statusFilter} {searchFilter} {dateFilter}

                        UNION ALL

                        SELECT * FROM (
                        SELECT COUNT(*) OVER() as TotalCount,
                            0 AS RecID,
                            '' AS TrxType,
                            ROW_NUMBER() OVER (ORDER BY dt.DocDate DESC, dt.INV_RecordID DESC) AS JobCardNo,
                            dt.DocDate,
                            dt.DocNo,
                            dt.EntityID,
                            dt.EntityName,
                            dt.Vehicle,
                            IFNULL(dt.INV_TotalQty, 0) AS Quantity,
                            IFNULL(dt.INV_Info, '') AS Description,
                            IFNULL(dt.INV_UnitPrice, 0) AS UnitPrice,
                            dt.LineTotal,
                            IFNULL(dt.INV_MaintenanceCategoryID, 0) AS MaintenanceCategoryID,
                            IFNULL(mc.WMC_Name, '') AS MaintenanceCategory,
                            '' AS PartNo,
                            dt.RefNo AS DocOrderNo,
                            0 AS WorkOrderRef,
                            0 AS TechnicianID,
                            '' AS TechnicianName,
                            0 AS ProfitCenterID,
                            '' AS ProfitCenter,
                            0 AS KmReading,
                            0 AS FinPeriod,
                            dt.INV_StockType,
                            dt.INV_JobCardNo AS INV_JobCardRef,
                            dt.INV_Posted,
                            'WorkshopDocketInvoiceLine' AS LineType,
                            NULL AS DocStatus
                        FROM (
                            SELECT 
                                i.INV_DateTime AS DocDate,
                                i.INV_TrxNo AS DocNo,
                                i.INV_EntityID AS EntityID,
                                e.ENT_Name AS EntityName,
                                v.VEH_Reg AS Vehicle,
                                i.INV_PurchaseOrder AS RefNo,
                                i.INV_RecordID,
                                i.INV_DOCNO,
                                i.INV_MaintenanceCategoryID,
                                i.INV_StockType,
                                i.INV_JobCardRef AS INV_JobCardNo,
                                i.INV_Posted,
                                i.INV_AmountDue,
                                i.INV_Kind,
                                i.INV_Type,
                                i.INV_BranchID,
                                i.DEL_Flag,
                                SUM(d.IND_Total) AS LineTotal,
                                SUM(d.IND_Quantity) AS INV_TotalQty,
                                MAX(d.IND_Info) AS INV_Info,
                                MAX(d.IND_UnitPrice) AS INV_UnitPrice
                            FROM tblSTKInvoice i
                            INNER JOIN tblSTKInvoiceDetail d
                                ON d.IND_BranchID = i.INV_BranchID
                               AND d.IND_DocNO = i.INV_DOCNO
                            LEFT JOIN tblDataEntity e ON e.ENT_EntID = i.INV_EntityID
                            LEFT JOIN tblVehicle v ON v.VEH_VehID = i.INV_VehicleID AND v.VEH_BranchID = i.INV_BranchID AND v.DEL_Flag = 0
                            GROUP BY
                                i.INV_DateTime, i.INV_TrxNo, i.INV_EntityID, e.ENT_Name, v.VEH_Reg, i.INV_PurchaseOrder,
                                i.INV_RecordID, i.INV_DOCNO, i.INV_MaintenanceCategoryID, i.INV_StockType, i.INV_JobCardRef, i.INV_Posted, i.INV_AmountDue, i.INV_Kind
                        ) dt
                        LEFT JOIN tblWorkshopMaintenanceCategory mc ON mc.WMC_RecID = dt.INV_MaintenanceCategoryID
                        WHERE dt.INV_BranchID = (SELECT BranchfleetwisecoderId FROM tblBranch WHERE BranchID = 0 AND DEL_Flag = 0)
                          AND UPPER(IFNULL(dt.INV_Kind, '')) = 'WORKSHOP'
                          AND dt.INV_Type = 'INV'
                          AND dt.INV_StockType = 'MaintenanceInvoice'
                          AND IFNULL(dt.DEL_Flag, 0) = 0
                    ) t
                    WHERE 1=1 {docTypeFilter} {statusFilter} {searchFilter} {dateFilter}

                        UNION ALL

                        SELECT * FROM (
                        SELECT COUNT(*) OVER() as TotalCount,
                            0 AS RecID,
                            '' AS TrxType,
                            0 AS JobCardNo,
                            i.INV_DateTime AS DocDate,
                            i.INV_TrxNo AS DocNo,
                            i.INV_EntityID AS EntityID,
                            e.ENT_Name AS EntityName,
                            v.VEH_Reg AS Vehicle,
                            0 AS Quantity,
                            IFNULL((
                                SELECT d.IND_Info
                                FROM tblSTKInvoiceDetail d
                                WHERE d.IND_BranchID = i.INV_BranchID
                                  AND d.IND_DocNO = i.INV_DOCNO
                                  AND IFNULL(d.DEL_Flag, 0) = 0
                                  AND TRIM(IFNULL(d.IND_Info, '')) <> ''
                                ORDER BY d.IND_SortOrder, d.IND_RecordID
                                LIMIT 1
                            ), '') AS Description,
                            0 AS UnitPrice,
                            IFNULL(i.INV_Total, 0) AS LineTotal,
                            IFNULL(i.INV_MaintenanceCategoryID, 0) AS MaintenanceCategoryID,
                            IFNULL(mc.WMC_Name, '') AS MaintenanceCategory,
                            '' AS PartNo,
                            i.INV_PurchaseOrder AS DocOrderNo,
                            0 AS WorkOrderRef,
                            0 AS TechnicianID,
                            '' AS TechnicianName,
                            0 AS ProfitCenterID,
                            '' AS ProfitCenter,
                            0 AS KmReading,
                            0 AS FinPeriod,
                            i.INV_StockType,
                            i.INV_JobCardRef AS INV_JobCardRef,
                            i.INV_Posted,
                            'WorkshopDocketInvoice' AS LineType,
                            NULL AS DocStatus
                        FROM tblSTKInvoice i
                        LEFT JOIN tblDataEntity e ON e.ENT_EntID = i.INV_EntityID
                        LEFT JOIN tblVehicle v ON v.VEH_VehID = i.INV_VehicleID AND v.VEH_BranchID = i.INV_BranchID AND v.DEL_Flag = 0
                        LEFT JOIN tblWorkshopMaintenanceCategory mc ON mc.WMC_RecID = i.INV_MaintenanceCategoryID
                        WHERE i.INV_BranchID = (SELECT BranchfleetwisecoderId FROM tblBranch WHERE BranchID = 0 AND DEL_Flag = 0)
                          AND UPPER(IFNULL(i.INV_Kind, '')) = 'WORKSHOP'
                          AND i.INV_Type = 'INV'
                          AND i.INV_StockType IN ('MaintenanceCreditNote','WorkshopPurchaseInvoiceCnote')
                          AND IFNULL(i.DEL_Flag, 0) = 0
                    ) t
                    WHERE 1=1 {docTypeFilter} {statusFilter} {searchFilter} {dateFilter}

                ) unified
                ORDER BY DocDate DESC, LineType ASC, JobCardNo ASC;
            ";

            // Results sort newest first, then by LineType text and JobCardNo, so rows sharing a
            // date group by kind. A null table yields an empty list rather than an error.
            var dt = Sql.executeTable(sql, "get_billable_docs");
            var data = new List<BillableRow>();
            if (dt != null)
            {
                // int.Parse of an empty string throws. A NULL in any numeric column reads as ""
                // through DBNull and sends the whole request to the 500 response, which is why
                // most numeric columns are wrapped in IFNULL.
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // A DocDate that is not a DateTime, such as a NULL, is replaced with the
                    // current time. Description is run through Sql.unmakeSafe and then URL
                    // decoding, so '+' becomes a space and %xx sequences become characters.
                    data.Add(new BillableRow
                    {
                        RecID = int.Parse(row["RecID"]?.ToString() ?? "0"),
                        TrxType = row["TrxType"]?.ToString() ?? "",
                        JobCardNo = int.Parse(row["JobCardNo"]?.ToString() ?? "0"),
                        DocDate = row["DocDate"] is DateTime dt2 ? dt2 : DateTime.Now,
                        DocNo = int.Parse(row["DocNo"]?.ToString() ?? "0"),
                        EntityID = int.Parse(row["EntityID"]?.ToString() ?? "0"),
                        EntityName = row["EntityName"]?.ToString() ?? "",
                        Vehicle = row["Vehicle"]?.ToString() ?? "",
                        Quantity = double.Parse(row["Quantity"]?.ToString() ?? "0", CultureInfo.InvariantCulture),
                        Description = System.Web.HttpUtility.UrlDecode(Sql.unmakeSafe(row["Description"]?.ToString() ?? "")),
                        UnitPrice = double.Parse(row["UnitPrice"]?.ToString() ?? "0", CultureInfo.InvariantCulture),
                        LineTotal = double.Parse(row["LineTotal"]?.ToString() ?? "0", CultureInfo.InvariantCulture),
                        MaintenanceCategoryID = int.Parse(row["MaintenanceCategoryID"]?.ToString() ?? "0"),
                        MaintenanceCategory = row["MaintenanceCategory"]?.ToString() ?? "",
                        PartNo = row["PartNo"]?.ToString() ?? "",
                        RefNo = row["RefNo"]?.ToString() ?? "", // Aliased in the outer select
                        WorkOrderRef = int.Parse(row["WorkOrderRef"]?.ToString() ?? "0"),
                        TechnicianID = int.Parse(row["TechnicianID"]?.ToString() ?? "0"),
                        TechnicianName = row["TechnicianName"]?.ToString() ?? "",
                        ProfitCenterID = int.Parse(row["ProfitCenterID"]?.ToString() ?? "0"),
                        ProfitCenter = row["ProfitCenter"]?.ToString() ?? "",
                        KmReading = int.Parse(row["KmReading"]?.ToString() ?? "0"),
                        FinPeriod = int.Parse(row["FinPeriod"]?.ToString() ?? "0")
                    });
                }
            }

            // The list is wrapped as { data: [...] }, with an empty array when nothing matched or
            // the table was null.
            return Ok(new { data = data });
        }
        catch (Exception ex)
        {
            // The exception message is passed back to the caller in the details field alongside a
            // fixed error text.
            return StatusCode(500, new { error = "Failed to read invoices", details = ex.Message });
        }
    }

    // =======================================================================
    // 3. BATCH CREATE ACTION (INVOICE / CREDIT NOTE / PURCHASES)
    // =======================================================================
    [HttpPost("batch-invoice")]
    public async Task<IActionResult> ProcessMaintenanceDocument([FromBody] FilterRequest req)
    {
        // Creates no document. It always answers 200 with success false and a pointer to another
        // API. targetAction is INVOICE only when DocType is exactly "INVOICES", and CREDIT for
        // anything else, including a null DocType. The method is async but awaits nothing, so it
        // completes synchronously.
        try
        {
            string targetAction = req.DocType == "INVOICES" ? "INVOICE" : "CREDIT";
            return Ok(new { success = false, error = "Use the unified bundle generator API.", targetAction = targetAction });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { success = false, error = "Failed document generation call", details = ex.Message });
        }
    }

    // =======================================================================
    // PDF MASTER ASSEMBLER ROUTINE
    // =======================================================================
    private byte[] GeneratePDFBytes(MaintenanceDocumentBundle b)
    {
        // Fetched once per call and reused by both build attempts. It is split on '\n' in the
        // banner so each stored line prints on its own line.
        var fullCompanyAddr = Fleetwise.Services.InvoiceLayout.Render(Fleetwise.Services.InvoiceLayout.KeyCompanyAddress, Fleetwise.Services.InvoiceLayout.OwnerHeaderAddressDefault);

        // Define typography colors and tags based on transaction family
        string badgeBg = "#eff6ff";
        // The defaults apply to sales documents: a blue badge and accent, and a customer heading
        // over the party card.
        string accentColor = "#2563eb";
        string entityHeading = "CUSTOMER DETAILS:";

        // The comparisons are case-sensitive. WorkshopPurchaseInvoicecn matches this first test
        // and gets the slate colours and supplier heading, so only MaintenanceCreditNote reaches
        // the rose credit colours below.
        if (b.NormDocType == "WorkshopPurchaseInvoice" || b.NormDocType == "WorkshopPurchaseInvoicecn")
        {
            badgeBg = "#f1f5f9";
            accentColor = "#475569";
            entityHeading = "SUPPLIER DETAILS:";
        }
        else if (b.NormDocType == "MaintenanceCreditNote" || b.NormDocType == "WorkshopPurchaseInvoicecn")
        {
            badgeBg = "#fff1f2";
            accentColor = "#be123c";
        }

        // The layout is declared inside a local function that captures the bundle and the chosen
        // colours. This lets it be built a second time with includeLogo false, without repeating
        // the layout.
        IDocument BuildDocument(bool includeLogo) => Document.Create(container =>
        {
            container.Page(page =>
            {
                // A4 with a 1 cm margin and a 9 pt slate default text style. Later text only sets
                // size or colour where it differs from this default.
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(1.0f, QuestPDF.Infrastructure.Unit.Centimetre);
                page.PageColor(QuestPDF.Helpers.Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1e293b"));

                // -------------------------------------------------------
                // 1. HEADER (LOGO BANNER + STATUS / TITLE STAMP)
                // -------------------------------------------------------
                page.Header().Column(colMain =>
                {
                    // Company Banner
                    colMain.Item().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            // The banner title is fixed text. The address lines come from
                            // fullCompanyAddr, using a 1.4 line height.
                            row.RelativeItem().Column(cc =>
                            {
                                cc.Item().PaddingBottom(4).Text("Workshop Manager Systems").FontSize(16).ExtraBold().FontColor("#0f172a");
                                cc.Item().DefaultTextStyle(x => x.FontSize(8.5f).FontColor("#334155").LineHeight(1.4f)).Text(line => { foreach (var l in fullCompanyAddr.Split('\n')) line.Line(l); });
                            });

                            // The branch-0 layout is loaded only when a logo is wanted. An
                            // exception thrown by the Image call itself is swallowed and leaves
                            // the 160-point column empty. An exception raised later inside
                            // GeneratePdf reaches the fallback at the end of the method.
                            if (includeLogo)
                            {
                                row.ConstantItem(160).AlignRight().Column(lc =>
                                {
                                    var layout = Fleetwise.Services.InvoiceLayout.LoadForBranch(0);
                                    if (!string.IsNullOrEmpty(layout.LogoLeftUrl))
                                    {
                                        try { lc.Item().MaxHeight(45).AlignRight().Image(layout.LogoLeftUrl); } catch { }
                                    }
                                });
                            }
                        });

                        // A single-space text line that adds vertical gap between the banner and
                        // the title stamp.
                        col.Item().PaddingTop(6).Text(" ");
                    });

                    // The title block sits above a 1.5-point rule in the accent colour. Its badge
                    // uses badgeBg and the accent colour, so sales, purchase and credit documents
                    // are told apart at a glance.
                    colMain.Item().PaddingTop(4).BorderBottom(1.5f).BorderColor(accentColor).PaddingBottom(6).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().AlignRight().Background(badgeBg).Border(1).BorderColor(accentColor).PaddingHorizontal(8).PaddingVertical(4).Text(b.DocTitle).Bold().FontSize(10.5f).FontColor(accentColor);
                            col.Item().PaddingTop(4).AlignRight().Text($"Document No: #{b.DocNo}").FontSize(10).Bold().FontColor("#0f172a");
                            col.Item().AlignRight().Text($"Date: {b.DocDate:yyyy-MM-dd}").FontSize(8.5f);
                            // Optional header lines appear only when they have content. FinPeriod
                            // and JobCardNo must be present and above zero, and the string
                            // references must be non-blank.
                            if (b.FinPeriod.HasValue && b.FinPeriod.Value > 0)
                            {
                                col.Item().AlignRight().Text($"Financial Period: {b.FinPeriod.Value}").FontSize(8).FontColor("#475569");
                            }
                            if (!string.IsNullOrWhiteSpace(b.OriginalInvNo))
                            {
                                col.Item().AlignRight().Text($"Linked Tax Invoice: #{b.OriginalInvNo}").FontSize(8.5f).Bold().FontColor("#be123c");
                            }
                            if (b.JobCardNo.HasValue && b.JobCardNo.Value > 0)
                            {
                                col.Item().AlignRight().Text($"Job Card Ref: #{b.JobCardNo.Value}").FontSize(8.5f).Bold();
                            }
                            if (!string.IsNullOrWhiteSpace(b.OrderNo))
                            {
                                col.Item().AlignRight().Text($"Order / PO Ref: #{b.OrderNo}").FontSize(8.5f).Bold();
                            }
                            if (!string.IsNullOrWhiteSpace(b.DocketNo))
                            {
                                col.Item().AlignRight().Text($"Docket / Supp Ref: {b.DocketNo}").FontSize(8).FontColor("#475569");
                            }
                        });
                    });
                });

                // -------------------------------------------------------
                // 2. CONTENT
                // -------------------------------------------------------
                page.Content().PaddingVertical(10).Column(col =>
                {
                    // Party and Workshop details grid cards
                    col.Item().Row(row =>
                    {
                        // The two cards share the width 6:6 with a fixed 10-point gap between
                        // them. When EntityName is blank, the heading line shows EntityCode
                        // instead.
                        row.RelativeItem(6).Border(1).BorderColor("#cbd5e1").Background("#f8fafc").Padding(8).Column(c =>
                        {
                            c.Item().Text(entityHeading).FontSize(7.5f).Bold().FontColor("#64748b");
                            c.Item().Text(string.IsNullOrWhiteSpace(b.EntityName) ? b.EntityCode : b.EntityName).FontSize(10).Bold().FontColor("#0f172a");
                            if (!string.IsNullOrWhiteSpace(b.EntityCode)) c.Item().Text($"Account Code: {b.EntityCode}").FontSize(8).Bold().FontColor("#334155");
                            if (!string.IsNullOrWhiteSpace(b.EntityVatNo)) c.Item().Text($"VAT Reg No: {b.EntityVatNo}").FontSize(8).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(b.EntityAddress)) c.Item().Text(b.EntityAddress).FontSize(8).FontColor("#475569");
                            if (!string.IsNullOrWhiteSpace(b.EntityContact)) c.Item().Text($"Attn: {b.EntityContact}").FontSize(8).FontColor("#475569");
                        });

                        row.ConstantItem(10);

                        row.RelativeItem(6).Border(1).BorderColor("#cbd5e1").Background("#f8fafc").Padding(8).Column(c =>
                        {
                            c.Item().Text("VEHICLE & WORKSHOP DETAILS:").FontSize(7.5f).Bold().FontColor("#64748b");
                            // Falls back to "N/A" when there is no registration. A fleet number is
                            // appended, so reg ABC with FleetNo 7 prints "ABC (Fleet: 7)".
                            string vehDesc = !string.IsNullOrWhiteSpace(b.VehicleReg) ? b.VehicleReg : "N/A";
                            if (!string.IsNullOrWhiteSpace(b.FleetNo)) vehDesc += $" (Fleet: {b.FleetNo})";
                            c.Item().Text($"Vehicle Reg: {vehDesc}").FontSize(9).Bold().FontColor("#0f172a");
                            if (!string.IsNullOrWhiteSpace(b.TrailerReg)) c.Item().Text($"Trailer Reg: {b.TrailerReg}").FontSize(8).FontColor("#334155");
                            // The odometer line is printed only for a positive reading, using N0
                            // formatting with thousands grouping.
                            if (b.KmReading > 0) c.Item().Text($"Odometer Reading: {b.KmReading:N0} KM").FontSize(8).FontColor("#334155");
                            if (!string.IsNullOrWhiteSpace(b.RefNo)) c.Item().Text($"Reference: {b.RefNo}").FontSize(8).FontColor("#334155");
                            if (!string.IsNullOrWhiteSpace(b.Reason)) c.Item().Text($"Notes / Reason: {b.Reason}").FontSize(8).FontColor(accentColor);
                        });
                    });

                    col.Item().Table(t =>
                    {
                        // Date and ref get fixed widths of 45 and 60 points. The rest is split
                        // 220:2:1:1:1.5, so the description takes about 97% of the remaining width
                        // and the numeric columns share the other 3%.
                        t.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(45);
                            cols.ConstantColumn(60);
                            cols.RelativeColumn(220);
                            cols.RelativeColumn(2);
                            cols.RelativeColumn(1);
                            cols.RelativeColumn(1);
                            cols.RelativeColumn(1.5f);
                        });

                        t.Header(uh =>
                        {
                            uh.Cell().BorderBottom(1.5f).BorderTop(1.5f).BorderColor(accentColor).Padding(6).Text("DATE").FontSize(8).Bold().FontColor("#475569");
                            // The REF header cell sets no font, so it uses the page's 9 pt default
                            // instead of the 8 pt bold slate style of the other headers.
                            uh.Cell().BorderBottom(1.5f).BorderTop(1.5f).BorderColor(accentColor).Padding(6).Text("REF");
                            uh.Cell().BorderBottom(1.5f).BorderTop(1.5f).BorderColor(accentColor).Padding(6).Text("DESCRIPTION").FontSize(8).Bold().FontColor("#475569");
                            uh.Cell().BorderBottom(1.5f).BorderTop(1.5f).BorderColor(accentColor).Padding(6).AlignRight().Text("QTY").FontSize(8).Bold().FontColor("#475569");
                            uh.Cell().BorderBottom(1.5f).BorderTop(1.5f).BorderColor(accentColor).Padding(6).AlignRight().Text("PRICE").FontSize(8).Bold().FontColor("#475569");
                            uh.Cell().BorderBottom(1.5f).BorderTop(1.5f).BorderColor(accentColor).Padding(6).AlignCenter().Text("VAT").FontSize(8).Bold().FontColor("#475569");
                            uh.Cell().BorderBottom(1.5f).BorderTop(1.5f).BorderColor(accentColor).Padding(6).AlignRight().Text("TOTAL").FontSize(8).Bold().FontColor("#475569");
                        });

                        // Each bundle line becomes one table row. The date and ref cells repeat
                        // the bundle's DocDate and RefNo on every row, because lines carry no date
                        // or ref of their own.
                        foreach (var r in b.Lines)
                        {
                            // The unit price is derived in decimal: Total 300 with Qty 4 prints
                            // 75.00. A quantity of zero or below prints the line total as the
                            // price.
                            decimal lPrice = (r.Qty > 0) ? (r.Total / r.Qty) : r.Total;
                            string lPartNo = !string.IsNullOrWhiteSpace(r.StockCode) ? $"{r.StockCode} - " : "";
                            // A non-empty category is shown in brackets, followed by the stock
                            // code when present. For example, category Brakes with code BP-1 and
                            // description Pads gives "[Brakes] BP-1 - Pads".
                            string lDesc = r.Category != "" ? $"[{r.Category}] {lPartNo}{r.Description}" : $"{lPartNo}{r.Description}";

                            t.Cell().BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4).Text(b.DocDate.ToString("yyyy-MM-dd")).FontSize(8);
                            t.Cell().BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4).Text(b.RefNo).FontSize(8);
                            t.Cell().BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4).Text(lDesc).FontSize(8);
                            t.Cell().BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4).AlignRight().Text($"{r.Qty:N2}").FontSize(8);
                            t.Cell().BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4).AlignRight().Text($"R {lPrice:N2}").FontSize(8);
                            // The VAT column prints the fixed text 15% on every line. The amounts
                            // on this page are not recalculated from it.
                            t.Cell().BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4).AlignCenter().Text("15%").FontSize(8);
                            t.Cell().BorderBottom(0.5f).BorderColor("#e2e8f0").Padding(4).AlignRight().Text($"R {r.Total:N2}").FontSize(8).Bold();
                        }
                    });

                    // Subtotal, VAT and total are printed as the bundle supplies them. Nothing
                    // here sums the lines, so the totals and line amounts only agree if the bundle
                    // was built consistently.
                    col.Item().PaddingTop(12).Row(sumRow =>
                    {
                        sumRow.RelativeItem();
                        sumRow.ConstantItem(210).Column(sumC =>
                        {
                            sumC.Item().Row(rowS =>
                            {
                                rowS.ConstantItem(120).Text("Subtotal:").FontSize(8.5f).FontColor("#475569");
                                rowS.ConstantItem(90).AlignRight().Text($"R {b.SubtotalExcl:N2}").FontSize(8.5f).Bold();
                            });
                            sumC.Item().Row(rowS =>
                            {
                                rowS.ConstantItem(120).Text("VAT Component (15%):").FontSize(8.5f).FontColor("#475569");
                                rowS.ConstantItem(90).AlignRight().Text($"R {b.VatAmount:N2}").FontSize(8.5f).Bold();
                            });
                            sumC.Item().Row(rowS =>
                            {
                                // The total label includes the upper-cased NormDocType, for
                                // example MAINTENANCEINVOICE, and is printed in the accent colour.
                                rowS.ConstantItem(120).PaddingTop(6).Text($"DOCUMENT TOTAL ({b.NormDocType.ToUpper()}):").FontSize(10).Bold().FontColor(accentColor);
                                rowS.ConstantItem(90).PaddingTop(6).AlignRight().Text($"R {b.TotalIncl:N2}").FontSize(10).ExtraBold().FontColor(accentColor);
                            });
                        });
                    });

                    // Two equal signature boxes with a 16-point gap between them: one for the
                    // workshop signatory and one for the other party.
                    col.Item().PaddingTop(22).Row(rowS =>
                    {
                        rowS.RelativeItem().Border(0.5f).BorderColor("#cbd5e1").Padding(8).Column(sc =>
                        {
                            sc.Item().AlignCenter().Text("Workshop Manager / Authorized Signatory").FontSize(8).Bold().FontColor("#475569");
                            sc.Item().PaddingTop(18).LineHorizontal(0.5f).LineColor("#94a3b8");
                            sc.Item().PaddingTop(2).AlignCenter().Text("Signature & Date").FontSize(7).FontColor("#94a3b8");
                        });
                        rowS.ConstantItem(16);
                        rowS.RelativeItem().Border(0.5f).BorderColor("#cbd5e1").Padding(8).Column(sc =>
                        {
                            sc.Item().AlignCenter().Text("Supplier / Customer Acknowledged By").FontSize(8).Bold().FontColor("#475569");
                            sc.Item().PaddingTop(18).LineHorizontal(0.5f).LineColor("#94a3b8");
                            sc.Item().PaddingTop(2).AlignCenter().Text("Signature & Date").FontSize(7).FontColor("#94a3b8");
                        });
                    });
                });

                // -------------------------------------------------------
                // 3. FOOTER
                // -------------------------------------------------------
                page.Footer().Column(footC =>
                {
                    // The footer is laid out on every page. Banking details are looked up with an
                    // empty default and printed only when non-blank, split on '\n' after a bold
                    // label.
                    var jsonResult = Fleetwise.Services.InvoiceLayout.Render(Fleetwise.Services.InvoiceLayout.KeyGlobalBankDetails, "");
                    if (!string.IsNullOrWhiteSpace(jsonResult))
                    {
                        footC.Item().PaddingBottom(6).DefaultTextStyle(x => x.FontSize(7.5f).FontColor("#475569").LineHeight(1.35f)).Text(line => { line.Span("Banking Instructions Reference: ").Bold().FontColor(accentColor); foreach(var l in jsonResult.Split('\n')) { line.Line(l); } });
                    }

                    footC.Item().BorderTop(0.5f).BorderColor("#cbd5e1").PaddingTop(4).Column(colFootLines =>
                    {
                        var footLeft = Fleetwise.Services.InvoiceLayout.Render(Fleetwise.Services.InvoiceLayout.KeyCompanyFooterLeft, "");
                        var footRight = Fleetwise.Services.InvoiceLayout.Render(Fleetwise.Services.InvoiceLayout.KeyCompanyFooterRight, "");

                        // The left and right footer row is added only when at least one side has
                        // text. An empty side still takes its half of the width.
                        if (!string.IsNullOrWhiteSpace(footLeft) || !string.IsNullOrWhiteSpace(footRight))
                        {
                            colFootLines.Item().Row(row =>
                            {
                                row.RelativeItem().Column(left => {
                                    if (!string.IsNullOrWhiteSpace(footLeft)) left.Item().DefaultTextStyle(x => x.FontSize(7).FontColor("#64748b").LineHeight(1.2f)).Text(line => { foreach(var l in footLeft.Split('\n')) line.Line(l); });
                                });
                                row.RelativeItem().AlignRight().Column(right => {
                                    if (!string.IsNullOrWhiteSpace(footRight)) right.Item().DefaultTextStyle(x => x.FontSize(7).FontColor("#64748b").LineHeight(1.2f)).Text(line => { line.AlignRight(); foreach(var l in footRight.Split('\n')) line.Line(l); });
                                });
                            });
                        }

                        // The app name and version fall back to the fixed literals when
                        // AppDataAccess returns null for them.
                        string appFoot = AppDataAccess.Instance.appName ?? "FleetWise Secure Workshop Cloud Engine";
                        string verFoot = AppDataAccess.Instance.appVersion ?? "1.0.0";
                        colFootLines.Item().PaddingTop(4).AlignCenter().DefaultTextStyle(x => x.FontSize(6.5f).FontColor("#94a3b8")).Text(text =>
                        {
                            text.Span($"{appFoot} ({verFoot}) | CONFIDENTIAL WORKSHOP RECORD | PAGE ");
                            // Inserts the page number from QuestPDF's layout, so each page shows
                            // its own number after the fixed footer text.
                            text.CurrentPageNumber();
                        });
                    });
                });
            });
        });

        // The first attempt renders with the logo. Any exception rebuilds the whole layout without
        // it, and this second build repeats the layout and footer lookups. If that attempt also
        // throws, the exception reaches the caller.
        try
        {
            return BuildDocument(true).GeneratePdf();
        }
        catch
        {
            return BuildDocument(false).GeneratePdf(); // Fallback with no logo rendering
        }
    }
}
