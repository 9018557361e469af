/*
 * Builds the row list for one automatic PDF report by choosing a SQL query from numeric report-ID
 * ranges, running it through Dapper and turning each result into an AutoReportItem. Driver
 * document reports (IDs 0–49) and vehicle reports (200–213) share one parameter set, an optional
 * company filter and a per-report day threshold from GetReportThreshold. Maintenance schedule
 * reports (216–218) and every other ID run fixed, unscoped queries with no threshold. Whichever
 * query runs, the rows come back sorted by days remaining, so the most urgent or longest-overdue
 * items come first.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class AutoReportPdfService : IAutoReportPdfService
    {
        /// <summary>
        /// Returns items with Code, Title, Company, DocumentRef, ExpiryDate and DaysRemaining
        /// filled in, with null text columns turned into empty strings; conn must already be usable
        /// for QueryAsync, and companyCode is trimmed before binding only when it narrows the
        /// scope.
        /// </summary>
        private async Task<List<AutoReportItem>> FetchReportRowsAsync(System.Data.IDbConnection conn, int reportId, string companyCode, string ownCompanyName)
        {
            var results = new List<AutoReportItem>();
            // Captured once so every row in the call measures days against the same midnight, even
            // if the loop runs past a date change.
            var today = DateTime.Today;

            // Stays empty for the all-companies scope, so the interpolated WHERE clauses below get
            // nothing appended.
            string companyWhereClause = "";
            var queryParams = new DynamicParameters();
            // A null, empty or whitespace own-company name falls back to "Own Fleet"; the queries
            // show this value as the company for rows whose CRNUMBER is '999999' and that have no
            // named subgeneralinfo row.
            queryParams.Add("OwnCompanyName", string.IsNullOrWhiteSpace(ownCompanyName) ? "Own Fleet" : ownCompanyName.Trim());

            // CompanyCode is added only here, and both the driver and the truck filters refer to
            // @CompanyCode only under this same condition, so a parameter is never referenced
            // without being bound.
            if (!IsAllCompaniesScope(companyCode))
            {
                // subgeneralinfo is joined on trimmed CRNUMBER, so matching on sg.CRNUMBER as well
                // lets a driver whose stored number has extra spaces still match when a company
                // row exists.
                companyWhereClause = " AND (d.CRNUMBER = @CompanyCode OR sg.CRNUMBER = @CompanyCode) ";
                queryParams.Add("CompanyCode", companyCode.Trim());
            }

            // IDs 0–49 split three ways: 30–35 induction, 36–41 training, and everything else in
            // this range read from a column on the drivers table.
            if (reportId >= 0 && reportId <= 49)
            {
                if (reportId >= 30 && reportId <= 35)
                {
                    // Dates on or before '1990-01-01' are excluded, and LIMIT 250 is applied in
                    // SQL before the C# threshold check, so the result holds at most the 250
                    // earliest dates and may hold fewer after filtering.
                    string sql = $@"
                        SELECT 
                            TRIM(d.DRIVERNO) AS Code,
                            COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) AS Title,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), CASE WHEN d.CRNUMBER = '999999' THEN @OwnCompanyName ELSE d.CRNUMBER END) AS Company,
                            'Induction Certificate' AS DocumentRef,
                            di.DRIVERINDUCTIONEXPDATE AS ExpiryDate
                        FROM driversinduction di
                        JOIN drivers d ON d.DRIVERNO = di.DRIVERNO
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                        WHERE di.DRIVERINDUCTIONEXPDATE IS NOT NULL AND di.DRIVERINDUCTIONEXPDATE > '1990-01-01' {companyWhereClause}
                        ORDER BY di.DRIVERINDUCTIONEXPDATE ASC LIMIT 250";
                    
                    var rows = (await conn.QueryAsync<dynamic>(sql, queryParams)).ToList();
                    foreach (var item in rows)
                    {
                        // Convert.ToDateTime normalises whatever date type the driver returns for
                        // the dynamic column; only the date part is used below.
                        DateTime? expiry = item.ExpiryDate != null ? (DateTime?)Convert.ToDateTime(item.ExpiryDate) : null;
                        // Whole days from today to expiry, for example an expiry 10 days ahead
                        // gives 10 and one 5 days past gives -5; a missing date gives 999, which
                        // only a threshold of -1 or at least 999 lets through.
                        int days = expiry.HasValue ? (expiry.Value.Date - today).Days : 999;
                        int threshold = GetReportThreshold(reportId);
                        // A threshold of -1 keeps every row; otherwise a row is kept when its day
                        // count is at or below the threshold, so overdue items with negative
                        // counts pass any non-negative threshold.
                        if (threshold == -1 || days <= threshold)
                        {
                            results.Add(new AutoReportItem {
                                Code = item.Code ?? "",
                                Title = item.Title ?? "",
                                Company = item.Company ?? "",
                                DocumentRef = item.DocumentRef ?? "",
                                ExpiryDate = expiry,
                                DaysRemaining = days
                            });
                        }
                    }
                }
                else if (reportId >= 36 && reportId <= 41)
                {
                    // Same shape as the induction query, but it reads expiry dates from
                    // drivertrainingmatrix, so one driver can appear once per training record.
                    string sql = $@"
                        SELECT 
                            TRIM(d.DRIVERNO) AS Code,
                            COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) AS Title,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), CASE WHEN d.CRNUMBER = '999999' THEN @OwnCompanyName ELSE d.CRNUMBER END) AS Company,
                            'Training Certification' AS DocumentRef,
                            dtm.EXPDATE AS ExpiryDate
                        FROM drivertrainingmatrix dtm
                        JOIN drivers d ON d.DRIVERNO = dtm.DRIVERNO
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                        WHERE dtm.EXPDATE IS NOT NULL AND dtm.EXPDATE > '1990-01-01' {companyWhereClause}
                        ORDER BY dtm.EXPDATE ASC LIMIT 250";
                    
                    var rows = (await conn.QueryAsync<dynamic>(sql, queryParams)).ToList();
                    foreach (var item in rows)
                    {
                        DateTime? expiry = item.ExpiryDate != null ? (DateTime?)Convert.ToDateTime(item.ExpiryDate) : null;
                        int days = expiry.HasValue ? (expiry.Value.Date - today).Days : 999;
                        int threshold = GetReportThreshold(reportId);
                        if (threshold == -1 || days <= threshold)
                        {
                            results.Add(new AutoReportItem {
                                Code = item.Code ?? "",
                                Title = item.Title ?? "",
                                Company = item.Company ?? "",
                                DocumentRef = item.DocumentRef ?? "",
                                ExpiryDate = expiry,
                                DaysRemaining = days
                            });
                        }
                    }
                }
                else
                {
                    // These defaults also cover IDs 42–49, which match none of the range checks
                    // below and so report medical certificate dates.
                    string expiryColumn = "d.DRIVERMEDICALEXPDATE";
                    string docRef = "Medical Certificate";
                    // Each block of six IDs maps to one expiry column and label, for example ID 8
                    // selects d.DRIVERLICENSEEXPDATE with "Driver License".
                    if (reportId >= 0 && reportId <= 5) { expiryColumn = "d.DRIVERMEDICALEXPDATE"; docRef = "Medical Certificate"; }
                    else if (reportId >= 6 && reportId <= 11) { expiryColumn = "d.DRIVERLICENSEEXPDATE"; docRef = "Driver License"; }
                    else if (reportId >= 12 && reportId <= 17) { expiryColumn = "d.DRIVERPDPEXPDATE"; docRef = "PrDP Permit"; }
                    else if (reportId >= 18 && reportId <= 23) { expiryColumn = "d.DRIVERPASSPORTEXPDATE"; docRef = "Passport"; }
                    else if (reportId >= 24 && reportId <= 29) { expiryColumn = "d.DRIVERWORKSPERMITEXPDATE"; docRef = "Work Permit"; }
                    
                    // Both the column and the label are fixed strings from the branch above and
                    // are placed straight into the SQL text; only the company values travel as
                    // bound parameters.
                    string sql = $@"
                        SELECT 
                            TRIM(d.DRIVERNO) AS Code,
                            COALESCE(NULLIF(TRIM(d.FULLNAMES), ''), CONCAT(TRIM(COALESCE(d.DRIVERNAMES, '')), ' ', TRIM(COALESCE(d.DRIVERSURENAME, '')))) AS Title,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), CASE WHEN d.CRNUMBER = '999999' THEN @OwnCompanyName ELSE d.CRNUMBER END) AS Company,
                            '{docRef}' AS DocumentRef,
                            {expiryColumn} AS ExpiryDate
                        FROM drivers d
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(d.CRNUMBER)
                        WHERE {expiryColumn} IS NOT NULL AND {expiryColumn} > '1990-01-01' {companyWhereClause}
                        ORDER BY {expiryColumn} ASC LIMIT 250";
                    
                    var rows = (await conn.QueryAsync<dynamic>(sql, queryParams)).ToList();
                    foreach (var item in rows)
                    {
                        DateTime? expiry = item.ExpiryDate != null ? (DateTime?)Convert.ToDateTime(item.ExpiryDate) : null;
                        int days = expiry.HasValue ? (expiry.Value.Date - today).Days : 999;
                        int threshold = GetReportThreshold(reportId);
                        if (threshold == -1 || days <= threshold)
                        {
                            results.Add(new AutoReportItem {
                                Code = item.Code ?? "",
                                Title = item.Title ?? "",
                                Company = item.Company ?? "",
                                DocumentRef = item.DocumentRef ?? "",
                                ExpiryDate = expiry,
                                DaysRemaining = days
                            });
                        }
                    }
                }
            }
            else if (reportId >= 200 && reportId <= 213)
            {
                // Same company rule as the driver filter, applied to the truck's CRNUMBER instead;
                // it relies on CompanyCode having been added to queryParams earlier.
                string truckWhere = "";
                if (!IsAllCompaniesScope(companyCode)) truckWhere = " AND (t.CRNUMBER = @CompanyCode OR sg.CRNUMBER = @CompanyCode) ";

                // IDs 206–211 read permit expiry dates; 200–205, 212 and 213 read the truck COF
                // date.
                if (reportId >= 206 && reportId <= 211)
                {
                    // Permits are the driving table and truckinfo is LEFT JOINed on upper-cased,
                    // trimmed registration, so a permit with no matching truck still appears with
                    // Code falling back to REGNO; under a company scope, such unmatched permits
                    // drop out because t.CRNUMBER is null.
                    string sql = $@"
                        SELECT 
                            COALESCE(TRIM(t.FLEETNO), TRIM(p.REGNO)) AS Code,
                            CONCAT(TRIM(p.REGNO), ' (', COALESCE(t.MAKE, 'Vehicle'), ')') AS Title,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), CASE WHEN t.CRNUMBER = '999999' THEN @OwnCompanyName ELSE t.CRNUMBER END) AS Company,
                            'Cross-Border / Road Permit' AS DocumentRef,
                            p.EXPDATE AS ExpiryDate
                        FROM permitexpdates p
                        LEFT JOIN truckinfo t ON UPPER(TRIM(t.REGISTRATIONO)) = UPPER(TRIM(p.REGNO))
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(t.CRNUMBER)
                        WHERE p.EXPDATE IS NOT NULL AND p.EXPDATE > '1990-01-01' {truckWhere}
                        ORDER BY p.EXPDATE ASC LIMIT 250";
                    
                    var rows = (await conn.QueryAsync<dynamic>(sql, queryParams)).ToList();
                    foreach (var item in rows)
                    {
                        DateTime? expiry = item.ExpiryDate != null ? (DateTime?)Convert.ToDateTime(item.ExpiryDate) : null;
                        // The permit and COF branches share the driver loop's day arithmetic and
                        // threshold rule, so a report's threshold behaves the same for vehicles as
                        // for drivers.
                        int days = expiry.HasValue ? (expiry.Value.Date - today).Days : 999;
                        int threshold = GetReportThreshold(reportId);
                        if (threshold == -1 || days <= threshold)
                        {
                            results.Add(new AutoReportItem {
                                Code = item.Code ?? "",
                                Title = item.Title ?? "",
                                Company = item.Company ?? "",
                                DocumentRef = item.DocumentRef ?? "",
                                ExpiryDate = expiry,
                                DaysRemaining = days
                            });
                        }
                    }
                }
                else
                {
                    // Only trucks with a COF date after the 1990 cutoff are listed, earliest
                    // first, with the make defaulting to 'Fleet' in the title.
                    string sql = $@"
                        SELECT 
                            TRIM(t.FLEETNO) AS Code,
                            CONCAT(TRIM(t.REGISTRATIONO), ' (', COALESCE(t.MAKE, 'Fleet'), ')') AS Title,
                            COALESCE(NULLIF(TRIM(sg.CRNAME), ''), CASE WHEN t.CRNUMBER = '999999' THEN @OwnCompanyName ELSE t.CRNUMBER END) AS Company,
                            'COF / License Disk' AS DocumentRef,
                            t.COFDATE AS ExpiryDate
                        FROM truckinfo t
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(t.CRNUMBER)
                        WHERE t.COFDATE IS NOT NULL AND t.COFDATE > '1990-01-01' {truckWhere}
                        ORDER BY t.COFDATE ASC LIMIT 250";
                    
                    var rows = (await conn.QueryAsync<dynamic>(sql, queryParams)).ToList();
                    foreach (var item in rows)
                    {
                        DateTime? expiry = item.ExpiryDate != null ? (DateTime?)Convert.ToDateTime(item.ExpiryDate) : null;
                        int days = expiry.HasValue ? (expiry.Value.Date - today).Days : 999;
                        int threshold = GetReportThreshold(reportId);
                        if (threshold == -1 || days <= threshold)
                        {
                            results.Add(new AutoReportItem {
                                Code = item.Code ?? "",
                                Title = item.Title ?? "",
                                Company = item.Company ?? "",
                                DocumentRef = item.DocumentRef ?? "",
                                ExpiryDate = expiry,
                                DaysRemaining = days
                            });
                        }
                    }
                }
            }
            else if (reportId >= 216 && reportId <= 218)
            {
                // Lists schedules from 30 days before the current database date onward, ignoring
                // company scope and report thresholds; Company comes only from vehicletype, where
                // 0 means own fleet and any other value means subs fleet.
                string maintSql = @"
                    SELECT 
                        ms.fleetno AS Code,
                        CONCAT(ms.regno, ' • ', ms.servicetypename) AS Title,
                        CASE WHEN ms.vehicletype = 0 THEN 'OWN FLEET' ELSE 'SUBS FLEET' END AS Company,
                        CONCAT('Planner #', ms.autono) AS DocumentRef,
                        ms.scheduledate AS ExpiryDate
                    FROM maintenance_schedules ms
                    WHERE ms.scheduledate >= DATE_SUB(CURRENT_DATE(), INTERVAL 30 DAY)
                    ORDER BY ms.scheduledate ASC LIMIT 200";
                
                // Called without parameters because this SQL binds none.
                var rows = (await conn.QueryAsync<dynamic>(maintSql)).ToList();
                foreach (var item in rows)
                {
                    DateTime? expiry = item.ExpiryDate != null ? (DateTime?)Convert.ToDateTime(item.ExpiryDate) : null;
                    // A missing schedule date counts as 0 days here rather than 999, and overdue
                    // schedules yield counts down to about -30 because of the date window.
                    int days = expiry.HasValue ? (expiry.Value.Date - today).Days : 0;
                    results.Add(new AutoReportItem {
                        Code = item.Code ?? "",
                        Title = item.Title ?? "",
                        Company = item.Company ?? "",
                        DocumentRef = item.DocumentRef ?? "",
                        ExpiryDate = expiry,
                        DaysRemaining = days
                    });
                }
            }
            else
            {
                // The fallback for every ID outside the ranges above, including negatives and 42
                // and up outside 200–213 and 216–218; it lists creditors that are not suspended
                // and have diesel allowed, capped at 150, with the balance formatted to two
                // decimals in SQL.
                string debtSql = @"
                    SELECT 
                        CRNUMBER AS Code,
                        CRNAME AS Title,
                        'CREDITOR' AS Company,
                        CONCAT('Balance: R ', FORMAT(COALESCE(CURRENTBALANCE, 0), 2)) AS DocumentRef,
                        CURRENT_DATE() AS ExpiryDate
                    FROM subgeneralinfo 
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y' AND COALESCE(DIESELALLOW, 'N') = 'Y' LIMIT 150";
                
                var rows = (await conn.QueryAsync<dynamic>(debtSql)).ToList();
                foreach (var item in rows)
                {
                    // The SQL ExpiryDate column is ignored; each creditor gets today's date and
                    // zero days, so the final sort keeps them in query order.
                    results.Add(new AutoReportItem {
                        Code = item.Code ?? "",
                        Title = item.Title ?? "",
                        Company = item.Company ?? "",
                        DocumentRef = item.DocumentRef ?? "",
                        ExpiryDate = DateTime.Today,
                        DaysRemaining = 0
                    });
                }
            }

            // OrderBy is stable, so rows with equal day counts keep the order in which the query
            // returned them.
            return results.OrderBy(r => r.DaysRemaining).ToList();
        }
    }
}
