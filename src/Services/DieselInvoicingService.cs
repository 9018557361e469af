/*
 * Archives diesel orders into a history table and looks up the values diesel postings need from a
 * MySQL database: the accounting period, the GL code, the depot cost price and the linked diesel
 * account. Every method runs on the caller's open connection and transaction, so its statements
 * join the caller's unit of work, and none of them opens, commits or rolls back anything. The
 * archive step works out which columns the two tables share once per database name, caches that
 * list and reuses it. The lookups swallow errors and fall back to defaults (the calendar period,
 * an empty string, zero), whereas archiving logs the error and rethrows it.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using QRCoder;
using Dapper;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using FluentValidation;
using FluentValidation.Results;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ILogger<DieselInvoicingService> _logger;
        private readonly ITalnoMexFmsService _talnoMexFmsService;
        private readonly IDocumentSequenceService _documentSequenceService;
        /// <summary>
        /// Optional dependency that stays null when the container supplies none.
        /// </summary>
        private readonly ISupplierInvoiceValidator? _supplierInvoiceValidator;
        private readonly IProcessRunLogService? _processRunLogService;
        private readonly HttpClient _httpClient;

        public DieselInvoicingService(
            DbConnectionFactory dbConnectionFactory,
            ILogger<DieselInvoicingService> logger,
            IDocumentSequenceService documentSequenceService,
            ITalnoMexFmsService? talnoMexFmsService = null,
            ISupplierInvoiceValidator? supplierInvoiceValidator = null,
            IHttpClientFactory? httpClientFactory = null,
            IProcessRunLogService? processRunLogService = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
            _talnoMexFmsService = talnoMexFmsService;
            _documentSequenceService = documentSequenceService;
            _supplierInvoiceValidator = supplierInvoiceValidator;
            _processRunLogService = processRunLogService;
            // Uses the named "IntercompanyClient" when a factory is supplied; otherwise builds its
            // own client from the intercompany handler with a 25-second timeout.
            _httpClient = httpClientFactory?.CreateClient("IntercompanyClient") 
                         ?? new HttpClient(IntercompanyHttpHandlerHelper.CreateHandler()) { Timeout = TimeSpan.FromSeconds(25) };

            // Initialize QuestPDF License Configuration
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Copies every dieseltrans row whose ODERNO equals orderNo into dieseltranshist, using
        /// only the columns both tables have. histType 1 blanks CRE_CODE and CRE_INVNO in the copy,
        /// and histType 2 blanks INVOICENUMBER and SUBCODE; any other value copies the rows
        /// unchanged. When no rows match, nothing is inserted and no error is raised.
        /// </summary>
        public async Task ArchiveDieselOrderToHistAsync(IDbConnection conn, IDbTransaction tran, int orderNo, int histType = 0)
        {
            try
            {
                var dbName = conn.Database;
                // The cache is keyed by database name. An empty list is never stored, so a
                // database with no shared columns is queried again on every call.
                if (!_histColListsByDb.TryGetValue(dbName, out var colList) || string.IsNullOrEmpty(colList))
                {
                    // Leaves out AUTONO, auto-increment columns and generated columns, so the
                    // history table assigns its own keys and no computed column is written to.
                    var histCols = (await conn.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'dieseltranshist' 
                          AND COLUMN_NAME != 'AUTONO'
                          AND (EXTRA NOT LIKE '%auto_increment%' OR EXTRA IS NULL)
                          AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);", transaction: tran)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                    var dtranCols = (await conn.QueryAsync<string>(@"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_SCHEMA = DATABASE() 
                          AND TABLE_NAME = 'dieseltrans';", transaction: tran)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // The same list names both the insert columns and the select columns, so each
                    // value lands in the column of the same name whatever order the sets enumerate
                    // in.
                    var commonCols = histCols.Intersect(dtranCols, StringComparer.OrdinalIgnoreCase).ToList();
                    if (commonCols.Count > 0)
                    {
                        // Backtick-quotes each name, e.g. ODERNO and SUBCODE become "`ODERNO`,
                        // `SUBCODE`"; the list is later split on ", " to get the names back.
                        colList = string.Join(", ", commonCols.Select(c => $"`{c}`"));
                        _histColListsByDb[dbName] = colList;
                    }
                }

                if (!string.IsNullOrEmpty(colList))
                {
                    var cols = colList.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                    var selectCols = cols.Select(c => {
                        // The names are stored quoted, so the backticks are stripped before the
                        // case-insensitive comparison.
                        var baseName = c.Trim('`');
                        if (histType == 1 && (string.Equals(baseName, "CRE_CODE", StringComparison.OrdinalIgnoreCase) || string.Equals(baseName, "CRE_INVNO", StringComparison.OrdinalIgnoreCase)))
                        {
                            // An empty literal aliased to the column keeps the select list the
                            // same length and order as the insert list, e.g. histType 2 turns
                            // "`SUBCODE`" into "'' AS `SUBCODE`".
                            return $"'' AS {c}";
                        }
                        if (histType == 2 && (string.Equals(baseName, "INVOICENUMBER", StringComparison.OrdinalIgnoreCase) || string.Equals(baseName, "SUBCODE", StringComparison.OrdinalIgnoreCase)))
                        {
                            return $"'' AS {c}";
                        }
                        return c;
                    });
                    var selectList = string.Join(", ", selectCols);
                    // Only schema-derived names are spliced into the SQL; the order number is
                    // passed as a parameter.
                    var insertSql = $"INSERT INTO dieseltranshist ({colList}) SELECT {selectList} FROM dieseltrans WHERE ODERNO = @OrderNo;";
                    await conn.ExecuteAsync(insertSql, new { OrderNo = orderNo }, transaction: tran);
                    _logger.LogInformation("Successfully archived diesel order #{OrderNo} (histType={HistType}) to dieseltranshist in database '{Db}'.", orderNo, histType, dbName);
                }
                else
                {
                    _logger.LogWarning("No common columns found between dieseltrans and dieseltranshist in database '{Db}'.", dbName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to archive diesel order #{OrderNo} to dieseltranshist: {Message}", orderNo, ex.Message);
                // Rethrows so the failure reaches the caller, who owns the transaction.
                throw;
            }
        }

        /// <summary>
        /// Turns the transaction date into a yyyymm period number (year * 100 + month) and keeps it
        /// only if it falls after the diesel close period and up to and including the open period;
        /// otherwise the open period is used.
        /// </summary>
        public async Task<int> GetValidDieselPeriodAsync(IDbConnection conn, IDbTransaction tran, DateTime tranDate)
        {
            var iPeriod = (tranDate.Year * 100) + tranDate.Month;
            try
            {
                var monthEnd = await conn.QueryFirstOrDefaultAsync(
                    "SELECT closeperiod, openperiod FROM system_monthend WHERE systemtype = 'D' LIMIT 1", 
                    transaction: tran);
                // Reads only the first 'D' row. If that row is missing or either period is null,
                // the calendar period from the date is used unchanged.
                if (monthEnd != null && monthEnd.closeperiod != null && monthEnd.openperiod != null)
                {
                    int dCloseP = Convert.ToInt32(monthEnd.closeperiod);
                    int dOpenP = Convert.ToInt32(monthEnd.openperiod);
                    if (iPeriod > dCloseP && iPeriod <= dOpenP)
                    {
                        return iPeriod;
                    }
                    else
                    {
                        return dOpenP;
                    }
                }
            }
            catch { }
            // Also reached when the query throws, so errors also yield the calendar period.
            return iPeriod;
        }

        /// <summary>
        /// Resolves a GL code in tiers: a truck-specific code, then the first code in the cost
        /// group, then the company default for the fleet, system and value types. The result is
        /// trimmed, and it is empty when every tier finds nothing.
        /// </summary>
        public async Task<string> GetGLCodeAsync(IDbConnection conn, IDbTransaction tran, int valueType, int systemType, int fleetType, int costGroup, string regNo)
        {
            string glCode = "";
            try
            {
                // costGroup only decides whether this tier runs; the join uses the truck's own
                // costgroup from truckinfo, not the costGroup argument.
                if (!string.IsNullOrWhiteSpace(regNo) && costGroup > 0)
                {
                    var gl = await conn.ExecuteScalarAsync<string>(@"
                        SELECT cgd.glcode 
                        FROM truckinfo ti
                        LEFT OUTER JOIN costgroupsdetail cgd ON cgd.costgroupmo = ti.costgroup
                        WHERE ti.registrationo = @RegNo
                          AND cgd.fleettype = @FleetType
                          AND cgd.systemtype = @SystemType
                          AND cgd.valuetype = @ValueType
                        LIMIT 1", new 
                    { 
                        RegNo = regNo.Trim(), 
                        FleetType = fleetType, 
                        SystemType = systemType, 
                        ValueType = valueType 
                    }, transaction: tran);
                    glCode = gl ?? "";
                }
                else if (costGroup > 0)
                {
                    // With no registration, takes the first code in the cost group without
                    // filtering on fleet, system or value type.
                    var gl = await conn.ExecuteScalarAsync<string>(@"
                        SELECT cgd.glcode 
                        FROM costgroupsdetail cgd
                        WHERE cgd.costgroupmo = @CostGroup
                        LIMIT 1", new 
                    { 
                        CostGroup = costGroup 
                    }, transaction: tran);
                    glCode = gl ?? "";
                }

                // The company-wide default is used whenever the earlier tiers were skipped or
                // returned blank.
                if (string.IsNullOrWhiteSpace(glCode))
                {
                    var gl = await conn.ExecuteScalarAsync<string>(@"
                        SELECT cgd.glcode 
                        FROM companygldetail cgd
                        WHERE cgd.fleettype = @FleetType
                          AND cgd.systemtype = @SystemType
                          AND cgd.valuetype = @ValueType
                        LIMIT 1", new 
                    { 
                        FleetType = fleetType, 
                        SystemType = systemType, 
                        ValueType = valueType 
                    }, transaction: tran);
                    glCode = gl ?? "";
                }
            }
            catch { }
            // If a query throws, whatever code was found before the error is returned, which may
            // be empty.
            return (glCode ?? "").Trim();
        }

        /// <summary>
        /// Returns the confirmed cost price whose fromdate-to-todate range includes the transaction
        /// day; both ends count and the time of day is dropped. Zero means that no confirmed price
        /// covers the day or that the lookup failed.
        /// </summary>
        public async Task<decimal> GetCostPriceAsync(IDbConnection conn, IDbTransaction tran, int depotCode, DateTime tranDate)
        {
            try
            {
                var price = await conn.ExecuteScalarAsync<decimal?>(@"
                    SELECT dpl.CostPrice 
                    FROM diesel_depots dd
                    LEFT OUTER JOIN depot_price_list dpl ON dpl.DepotCode = dd.DepotCode
                    WHERE dd.Depotcode = @DepotCode
                      AND dpl.fromdate <= @TranDate
                      AND dpl.todate >= @TranDate
                      AND dpl.priceconfirmed = 'Y'
                    LIMIT 1", new { DepotCode = depotCode, TranDate = tranDate.Date }, transaction: tran);
                return price ?? 0m;
            }
            catch { return 0m; }
        }

        /// <summary>
        /// Maps a subcontractor CRNumber to its DieselLinkAccount, trimmed. Blank input returns ""
        /// without a query, and a missing row or an error also returns "".
        /// </summary>
        public async Task<string> GetDieselAccountAsync(IDbConnection conn, IDbTransaction tran, string subCode)
        {
            if (string.IsNullOrWhiteSpace(subCode)) return "";
            try
            {
                var account = await conn.ExecuteScalarAsync<string>(@"SELECT DieselLinkAccount FROM subgeneralinfo WHERE CRNumber = @SubCode LIMIT 1", new { SubCode = subCode.Trim() }, transaction: tran);
                return (account ?? "").Trim();
            }
            catch { return ""; }
        }
    }
}
