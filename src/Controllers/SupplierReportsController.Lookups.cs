/*
 * Builds one GET response holding the filter options for supplier reports. It opens a single
 * database connection and runs four Dapper queries on it in turn: transaction periods, system
 * types, suppliers joined to their group, and aging groups. Period and supplier rows are turned
 * into DTOs, while system types and aging groups are returned as they are mapped. The period list
 * always includes the current calendar month, and any exception becomes a 500 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierReportsController : ControllerBase
    {
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            try
            {
                // All four queries share this connection, and the using block disposes it on
                // return or on an exception.
                using (IDbConnection conn = _dbConnectionFactory.CreateConnection())
                {
                    // 1. Fetch available periods for dropdown filtering
                    var periodQuery = @"
                    SELECT 
                        a.TRANPERIOD AS Period,
                        MIN(a.TRANDATE) AS MinDate,
                        MAX(a.TRANDATE) AS MaxDate,
                        COUNT(*) AS TransactionCount
                    FROM audittrans a
                    WHERE a.TRANPERIOD IS NOT NULL AND a.TRANPERIOD > 0 AND a.TRANPERIOD != 999912
                    GROUP BY a.TRANPERIOD
                    ORDER BY a.TRANPERIOD DESC;";

                    var periodResult = await conn.QueryAsync<dynamic>(periodQuery);
                    // The null guard lets the result be listed even if the query returns nothing,
                    // and ToList reads the rows at once so they can be looped over.
                    var periodList = (periodResult ?? new List<dynamic>()).ToList();

                    var formattedPeriods = new List<SupplierPeriodOptionDto>();
                    var today = DateTime.Today;
                    // Builds a year-month number such as yyyyMM, where year times 100 plus month 4
                    // ends in 04. It is compared with TRANPERIOD to tell whether the current month
                    // already has ledger rows.
                    var currentPeriodNum = today.Year * 100 + today.Month;
                    bool currentPeriodFoundInDb = false;

                    foreach (var p in periodList)
                    {
                        // Rows are dynamic, so Convert turns the provider's numeric type into an
                        // int before the comparison and the DTO.
                        int periodNum = Convert.ToInt32(p.Period);
                        if (periodNum == currentPeriodNum) currentPeriodFoundInDb = true;

                        formattedPeriods.Add(new SupplierPeriodOptionDto
                        {
                            Period = periodNum,
                            Label = FormatPeriodLabel(periodNum),
                            MinDate = p.MinDate != null ? Convert.ToDateTime(p.MinDate) : null,
                            MaxDate = p.MaxDate != null ? Convert.ToDateTime(p.MaxDate) : null,
                            TransactionCount = Convert.ToInt32(p.TransactionCount)
                        });
                    }

                    // Fallback stub for the current open period if not currently present in database ledger
                    if (!currentPeriodFoundInDb)
                    {
                        // The stub goes to index 0, ahead of the periods the query sorted newest
                        // first. This makes it the first entry and so the defaultPeriod. Its dates
                        // run from the first of the month to today, and it has no transactions.
                        formattedPeriods.Insert(0, new SupplierPeriodOptionDto
                        {
                            Period = currentPeriodNum,
                            Label = FormatPeriodLabel(currentPeriodNum),
                            MinDate = new DateTime(today.Year, today.Month, 1),
                            MaxDate = today,
                            TransactionCount = 0
                        });
                    }

                    // 2. Fetch System Types list for SubType name resolution fallback
                    var systemTypesQuery = @"
                    SELECT SYSTEMNO AS SystemNo, 
                           COALESCE(DESCRIPTION, '') AS Description, 
                           COALESCE(SYSTEMSECTION, '') AS Section
                    FROM systemtypes
                    ORDER BY SYSTEMNO ASC;";

                    // Dapper maps each row to the typed DTO by the aliased column names. COALESCE
                    // turns a null description or section into an empty string.
                    var systemTypesResult = await conn.QueryAsync<SystemTypeLookupDto>(systemTypesQuery);
                    var systemTypes = (systemTypesResult ?? new List<SystemTypeLookupDto>()).ToList();

                    // 3. Fetch list of suppliers for optional report isolation filters
                    var supplierQuery = @"
                    SELECT 
                        s.CRNUMBER AS CrNumber,
                        COALESCE(s.CRNAME, '') AS CrName,
                        COALESCE(s.SUBTYPES, 0) AS SubTypes,
                        COALESCE(s.SUSPENDED, 'N') AS Suspended,
                        COALESCE(s.TOTALCL, 0) AS CreditLimit,
                        s.GROUPNO AS GroupNo,
                        COALESCE(g.DESCRIPTION, '') AS GroupName
                    FROM subgeneralinfo s
                    LEFT JOIN subgroup g ON s.GROUPNO = g.AUTONO
                    ORDER BY s.CRNAME ASC;";

                    var supplierResult = await conn.QueryAsync<dynamic>(supplierQuery);
                    var supplierList = (supplierResult ?? new List<dynamic>()).ToList();

                    var suppliers = supplierList.Select(s => 
                    {
                        // GroupNo stays null when the supplier row has no GROUPNO. GroupName is an
                        // empty string when the LEFT JOIN finds no group, because of the COALESCE.
                        var dto = new SupplierLookupItemDto
                        {
                            CrNumber = Convert.ToString(s.CrNumber) ?? "",
                            CrName = Convert.ToString(s.CrName) ?? "",
                            SubTypes = Convert.ToInt32(s.SubTypes ?? 0),
                            Suspended = Convert.ToString(s.Suspended) ?? "N",
                            CreditLimit = Convert.ToDecimal(s.CreditLimit ?? 0),
                            GroupNo = s.GroupNo == null ? null : Convert.ToInt32(s.GroupNo),
                            GroupName = Convert.ToString(s.GroupName)
                        };

                        // Select corresponding SubType helper text
                        int subTypesNumeric = Convert.ToInt32(s.SubTypes ?? 0);
                        // The SubTypes value is passed as an int, with 0 used when the column is
                        // null, to fill in the display name.
                        dto.SubTypeName = ResolveSubTypeName(subTypesNumeric);

                        return dto;
                    }).ToList();

                    // 4. Fetch Aging group options for grouping filters
                    var groupsQuery = @"
                    SELECT id AS GroupId, group_code AS GroupCode, group_name AS GroupName, COALESCE(description, '') AS Description
                    FROM supplier_age_analysis_groups
                    ORDER BY group_name ASC;";

                    // Group rows stay dynamic and are serialised with their aliased column names.
                    var groupsResult = await conn.QueryAsync<dynamic>(groupsQuery);
                    var groupsList = (groupsResult ?? new List<dynamic>()).ToList();

                    // defaultPeriod is the first period in the list. That is either the inserted
                    // current-month stub or the current month found among the database periods.
                    return Ok(new
                    {
                        periods = formattedPeriods,
                        defaultPeriod = formattedPeriods.FirstOrDefault()?.Period ?? currentPeriodNum,
                        systemTypes = systemTypes,
                        suppliers = suppliers,
                        groups = groupsList
                    });
                }
            }
            catch (Exception ex)
            {
                // The client gets the exception message in details along with a fixed error text.
                return StatusCode(500, new { error = "Failed to load supplier report lookups", details = ex.Message });
            }
        }
    }
}
