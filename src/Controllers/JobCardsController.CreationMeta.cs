/*
 * Builds, in one GET request, everything a client needs to start a new job card: a proposed next
 * card number, the lookup lists for the form, the company's approval, quotation and invoice
 * settings, an optional per-user order limit, and recent maintenance schedules. The queries run
 * one after another on a single connection. Two information_schema probes choose between query
 * shapes, so the same code works whether or not trailerainfo has a CRNUMBER column and whether or
 * not a servicetype table exists. Everything is returned together as one anonymous object.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardsController : ControllerBase
    {
        /// <summary>
        /// userCode is optional; when it is missing or blank, the user lookup is skipped and the
        /// limit stays at -1.
        /// </summary>
        [HttpGet("creation-meta")]
        public async Task<IActionResult> GetCreationMeta([FromQuery] string? userCode = null)
        {
            // The using declaration keeps the connection open for every query below and disposes
            // it when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // COALESCE makes an empty table yield 1; with cards up to 41 present the result is 42.
            // The number is only read here, not reserved.
            var nextJobCardNo = await connection.ExecuteScalarAsync<int>(
                "SELECT COALESCE(MAX(JOBCARDNO), 0) + 1 FROM jobcards");

            // Keeps companies whose SUBTYPES is 2 or 0, plus code 999999, and drops blank names.
            // The sort puts 999999 first, then preferred companies, then the rest, each group
            // alphabetical by name. Null preference columns become 0 or '' so every row carries a
            // value.
            var companies = await connection.QueryAsync<object>(@"
                SELECT
                    CRNUMBER AS Code,
                    CRNAME AS Name,
                    COALESCE(is_preferred, 0) AS IsPreferred,
                    COALESCE(preferred_notes, '') AS PreferredNotes,
                    COALESCE(preferred_categories, '') AS PreferredCategories
                FROM subgeneralinfo
                WHERE (SUBTYPES = 2 OR CRNUMBER = '999999' OR SUBTYPES = 0)
                  AND COALESCE(CRNAME, '') != ''
                ORDER BY
                    CASE
                        WHEN CRNUMBER = '999999' THEN 0
                        WHEN COALESCE(is_preferred, 0) = 1 THEN 1
                        ELSE 2
                    END,
                    CRNAME ASC");

            // A null SUSPENDED counts as active; only an explicit 'Y' hides a row, here and in the
            // later lookups.
            var sites = await connection.QueryAsync<object>(
                "SELECT CODE AS Code, DESCRIPTION AS Name FROM sites WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC");

            // Vehicles with a null or empty registration are left out, and ties on fleet number
            // are ordered by registration.
            var vehicles = await connection.QueryAsync<object>(
                @"SELECT 
                    REGISTRATIONO AS RegNo, 
                    FLEETNO AS FleetNo, 
                    CRNUMBER AS CompanyCode,
                    CATEGORY AS Category,
                    COSTGROUP AS CostGroup,
                    SITECODE AS SiteCode
                  FROM truckinfo 
                  WHERE COALESCE(SUSPENDED, 'N') != 'Y' AND REGISTRATIONO != '' AND REGISTRATIONO IS NOT NULL 
                  ORDER BY FLEETNO ASC, REGISTRATIONO ASC");

            // The check is scoped to the current schema through DATABASE(), so the trailer query
            // below never names a column that is absent.
            var hasTrailerCrNumber = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'trailerainfo' AND COLUMN_NAME = 'CRNUMBER'") > 0;

            // Both variants return the same three columns; without CRNUMBER every trailer gets an
            // empty CompanyCode, so the response shape is unchanged.
            var trailerCompanySelect = hasTrailerCrNumber
                ? @"SELECT FLEETNO AS FleetNo, REGISTRATIONNO AS RegNo, COALESCE(CRNUMBER, '') AS CompanyCode 
                    FROM trailerainfo 
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y' AND REGISTRATIONNO != '' AND REGISTRATIONNO IS NOT NULL 
                    ORDER BY FLEETNO ASC"
                : @"SELECT FLEETNO AS FleetNo, REGISTRATIONNO AS RegNo, '' AS CompanyCode 
                    FROM trailerainfo 
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y' AND REGISTRATIONNO != '' AND REGISTRATIONNO IS NOT NULL 
                    ORDER BY FLEETNO ASC";

            var trailers = await connection.QueryAsync<object>(trailerCompanySelect);

            // Job card types have no suspended filter, so every row is listed in autono order.
            var jobcardTypes = await connection.QueryAsync<object>(
                "SELECT autono AS Code, description AS Name FROM jobcardtypes ORDER BY autono ASC");

            var costGroups = await connection.QueryAsync<object>(
                "SELECT CODE AS Code, DESCRIPTION AS Name FROM costgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC");

            // When a servicetype table exists it supplies the service types; otherwise
            // maintenance_service_types is read.
            var hasLegacyTable = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'servicetype'") > 0;

            var serviceTypes = new List<object>();

            if (hasLegacyTable)
            {
                // The table's column names are fetched so the id and name columns can be picked at
                // run time.
                var columns = await connection.QueryAsync<string>(
                    "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'servicetype'");
                var columnList = columns.ToList();

                // Picks the first column named autono, code or id in any letter case, else the
                // first listed column. For columns (ID, SERVICETYPE, RATE) this gives ID.
                var idCol = columnList.FirstOrDefault(c => c.Equals("autono", StringComparison.OrdinalIgnoreCase) || 
                                                            c.Equals("code", StringComparison.OrdinalIgnoreCase) || 
                                                            c.Equals("id", StringComparison.OrdinalIgnoreCase)) ?? columnList.First();
                
                // Same search for the name: description, name or servicetype, else the last
                // column. For (ID, SERVICETYPE, RATE) this gives SERVICETYPE; for (X, Y) it gives
                // X as id and Y as name.
                var nameCol = columnList.FirstOrDefault(c => c.Equals("description", StringComparison.OrdinalIgnoreCase) || 
                                                              c.Equals("name", StringComparison.OrdinalIgnoreCase) || 
                                                              c.Equals("servicetype", StringComparison.OrdinalIgnoreCase)) ?? columnList.Last();

                // Aliasing to Id and Name matches the other branch, so clients see one shape
                // whichever table is used.
                serviceTypes = (await connection.QueryAsync<object>(
                    $"SELECT `{idCol}` AS Id, `{nameCol}` AS Name FROM servicetype ORDER BY `{nameCol}` ASC")).ToList();
            }
            else
            {
                serviceTypes = (await connection.QueryAsync<object>(
                    "SELECT autono AS Id, name AS Name FROM maintenance_service_types ORDER BY name ASC")).ToList();
            }

            // Each category carries its GL code from its own glaccounts column.
            var categories = await connection.QueryAsync<object>(
                "SELECT CODE AS Code, DESCRIPTION AS Name, glaccounts AS GlCode FROM main_categories WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC");

            var costDescriptions = await connection.QueryAsync<object>(
                "SELECT autono AS Id, name AS Name FROM jobcostdesc WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY name ASC");

            var glAccounts = await connection.QueryAsync<object>(
                "SELECT GLCODE AS GlCode, GLDESCRIPTION AS Description FROM glaccounts WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY GLCODE ASC");

            // Reads a single companyinfo row, with COALESCE giving defaults for null columns. If
            // the table is empty, companyInfo is null and the C# defaults below apply; they match
            // the SQL ones.
            var companyInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    COALESCE(orderapproval, 'N') AS OrderApproval,
                    COALESCE(maint_quotation_enabled, 'N') AS MaintQuotationEnabled,
                    COALESCE(maint_quote_policy, 'OPTIONAL') AS MaintQuotePolicy,
                    COALESCE(maint_quote_threshold_amount, 0.00) AS MaintQuoteThresholdAmount,
                    COALESCE(maint_quote_approval_enabled, 'Y') AS MaintQuoteApprovalEnabled,
                    COALESCE(maint_invoice_balance_check, 'Y') AS MaintInvoiceBalanceCheck,
                    COALESCE(maint_invoice_tolerance_amount, 0.00) AS MaintInvoiceToleranceAmount
                FROM companyinfo
                LIMIT 1");

            // A flag is on only when its trimmed value equals Y in any case: ' y ' is true, while
            // 'N', 'YES' and '' are false.
            bool orderApprovalActive = ((string?)companyInfo?.OrderApproval ?? "N").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
            
            bool quotationEnabled = ((string?)companyInfo?.MaintQuotationEnabled ?? "N").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
            // The policy is trimmed and upper-cased, so 'optional ' becomes OPTIONAL; it is not
            // checked against any list of values.
            string quotePolicy = ((string?)companyInfo?.MaintQuotePolicy ?? "OPTIONAL").Trim().ToUpperInvariant();
            // Convert.ToDecimal accepts whatever numeric type the driver returns for the column;
            // with no row the threshold is 0.00.
            decimal quoteThresholdAmount = companyInfo?.MaintQuoteThresholdAmount != null ? Convert.ToDecimal(companyInfo.MaintQuoteThresholdAmount) : 0.00m;
            // Quote approval and, below, the invoice balance check default to Y when no row
            // exists, unlike the other two flags.
            bool quoteApprovalEnabled = ((string?)companyInfo?.MaintQuoteApprovalEnabled ?? "Y").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
            
            bool invoiceBalanceCheck = ((string?)companyInfo?.MaintInvoiceBalanceCheck ?? "Y").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
            decimal invoiceToleranceAmount = companyInfo?.MaintInvoiceToleranceAmount != null ? Convert.ToDecimal(companyInfo.MaintInvoiceToleranceAmount) : 0.00m;

            // -1 remains when there is no userCode, no matching workemail row, or a null amount,
            // since a null column maps to a decimal? with no value.
            decimal userLimit = -1.00m;
            if (!string.IsNullOrWhiteSpace(userCode))
            {
                // The trimmed code is matched, as a parameter, against either SLNCODE or EMAIL;
                // with several matches and no ORDER BY, LIMIT 1 returns any one of them.
                var userWorkEmailRow = await connection.QueryFirstOrDefaultAsync<decimal?>(
                    "SELECT maxorderconfirmamount FROM workemail WHERE SLNCODE = @Code OR EMAIL = @Code LIMIT 1",
                    new { Code = userCode.Trim() });
                if (userWorkEmailRow.HasValue)
                {
                    userLimit = userWorkEmailRow.Value;
                }
            }

            // Returns at most 100 schedules dated on or after 60 days ago, future dates included,
            // newest first; status is not filtered.
            var recentSchedules = await connection.QueryAsync<object>(@"
                SELECT 
                    ms.autono AS Id,
                    ms.fleetno AS FleetNo,
                    ms.regno AS RegNo,
                    ms.vehicletype AS VehicleType,
                    ms.scheduledate AS ScheduleDate,
                    ms.servicetypeid AS ServiceTypeId,
                    ms.servicetypename AS ServiceTypeName,
                    ms.status AS Status,
                    ms.notes AS Notes,
                    ms.estimatedkilos AS EstimatedKilos,
                    ms.trailera_fleetno AS TrailerAFleetNo,
                    ms.trailera_regno AS TrailerARegNo,
                    ms.trailerb_fleetno AS TrailerBFleetNo,
                    ms.trailerb_regno AS TrailerBRegNo
                FROM maintenance_schedules ms
                WHERE ms.scheduledate >= DATE_SUB(CURRENT_DATE(), INTERVAL 60 DAY)
                ORDER BY ms.scheduledate DESC
                LIMIT 100");

            // Sent with HTTP 200. userOrderConfirmLimit carries -1 when no limit was found.
            return Ok(new
            {
                nextJobCardNo = nextJobCardNo,
                companies = companies,
                sites = sites,
                vehicles = vehicles,
                trailers = trailers,
                jobcardTypes = jobcardTypes,
                costGroups = costGroups,
                serviceTypes = serviceTypes,
                categories = categories,
                costDescriptions = costDescriptions,
                glAccounts = glAccounts,
                orderApprovalActive = orderApprovalActive,
                quotationEnabled = quotationEnabled,
                quotePolicy = quotePolicy,
                quoteThresholdAmount = quoteThresholdAmount,
                quoteApprovalEnabled = quoteApprovalEnabled,
                invoiceBalanceCheck = invoiceBalanceCheck,
                invoiceToleranceAmount = invoiceToleranceAmount,
                userOrderConfirmLimit = userLimit,
                recentSchedules = recentSchedules
            });
        }
    }
}
