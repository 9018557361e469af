/*
 * Serves, in one GET response, the lookup data a customer report screen needs: reporting periods,
 * customer types, system types, customers and age-analysis groups. One database connection is
 * opened, and five reads run on it in sequence, each either shaped into DTOs or passed through as
 * dynamic rows. Periods come from grouping audittrans by TRANPERIOD, and the current calendar
 * period is added when it is absent so a default always exists. Customer types start from three
 * built-in entries, which the clienttypes table replaces when it returns rows. A failure reading
 * that table is swallowed, while any other failure turns the whole response into a 500.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReportsController : ControllerBase
    {
        /// <summary>
        /// /api/reports/customers/lookups
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // The outer try covers every query except the clienttypes read, which has its own
            // handler below.
            try
            {
                using IDbConnection conn = _dbConnectionFactory.CreateConnection();

                // 1. Get Periods
                var periodsSql = @"
                    SELECT 
                        a.TRANPERIOD AS Period,
                        MIN(a.TRANDATE) AS MinDate,
                        MAX(a.TRANDATE) AS MaxDate,
                        COUNT(*) AS TransactionCount
                    FROM audittrans a
                    WHERE a.TRANPERIOD IS NOT NULL AND a.TRANPERIOD > 0 AND a.TRANPERIOD != 999912
                    GROUP BY a.TRANPERIOD
                    ORDER BY a.TRANPERIOD DESC;";
                // The rows are read as dynamic because the aggregate columns have no DTO. Each
                // field is converted explicitly in the loop below.
                var periodsData = await conn.QueryAsync<dynamic>(periodsSql);
                var periodsList = periodsData.ToList();

                var periodList = new List<CustomerPeriodOptionDto>();
                var today = DateTime.Today;
                // Periods are encoded as year times 100 plus month, so month 7 of year Y becomes
                // Y*100+7. These integers sort in calendar order, which is why the SQL can order
                // by TRANPERIOD directly.
                int currentPeriodNum = today.Year * 100 + today.Month;
                bool foundCurrentPeriod = false;

                foreach (var p in periodsList)
                {
                    // Convert.ToInt32 accepts whatever numeric type the provider returns for
                    // TRANPERIOD.
                    int periodNum = Convert.ToInt32(p.Period);
                    // This tracks whether the data already contains the current period, so the
                    // period is not added twice below.
                    if (periodNum == currentPeriodNum)
                    {
                        foundCurrentPeriod = true;
                    }

                    periodList.Add(new CustomerPeriodOptionDto
                    {
                        Period = periodNum,
                        Label = FormatPeriodLabel(periodNum),
                        MinDate = p.MinDate == null ? null : Convert.ToDateTime(p.MinDate),
                        MaxDate = p.MaxDate == null ? null : Convert.ToDateTime(p.MaxDate),
                        TransactionCount = Convert.ToInt32(p.TransactionCount)
                    });
                }

                // Ensure current period is in the dropdown list for defaults
                if (!foundCurrentPeriod)
                {
                    // The current period goes at index 0 with zero transactions and a range from
                    // the first of this month to today. Because defaultPeriod takes the first
                    // entry, it becomes the default in this case. When the period is present, the
                    // default is instead the highest period the query returned.
                    periodList.Insert(0, new CustomerPeriodOptionDto
                    {
                        Period = currentPeriodNum,
                        Label = FormatPeriodLabel(currentPeriodNum),
                        MinDate = new DateTime(today.Year, today.Month, 1),
                        MaxDate = today,
                        TransactionCount = 0
                    });
                }

                // 2. Get Customer Types
                var customerTypesList = new List<CustomerTypeLookupDto>
                {
                    new CustomerTypeLookupDto { TypeNo = 0, Description = "Customers" },
                    new CustomerTypeLookupDto { TypeNo = 1, Description = "Diesel" },
                    new CustomerTypeLookupDto { TypeNo = 2, Description = "Maintenance" }
                };

                // If this query throws, the catch leaves the three built-in types in place instead
                // of failing the request.
                try
                {
                    var ctSql = @"
                        SELECT NUMBER AS TypeNo, 
                               COALESCE(DESCRIPTION, '') AS Description
                        FROM clienttypes
                        ORDER BY NUMBER ASC;";
                    var ctRecords = await conn.QueryAsync<dynamic>(ctSql);
                    var ctData = ctRecords.ToList();

                    // An empty clienttypes table keeps the built-in list. Any rows replace it
                    // entirely rather than merging with it.
                    if (ctData.Count > 0)
                    {
                        customerTypesList.Clear();
                        foreach (var ct in ctData)
                        {
                            int typeNo = Convert.ToInt32(ct.TypeNo);
                            // The ?? guard keeps desc non-null for the case-insensitive
                            // comparisons that follow. The SQL already turns a NULL description
                            // into an empty string.
                            string desc = Convert.ToString(ct.Description) ?? "";

                            // Map original descriptions like 'CLIENTS' to 'Customers'
                            if (desc.Equals("CLIENTS", StringComparison.OrdinalIgnoreCase)) desc = "Customers";
                            else if (desc.Equals("DIESEL", StringComparison.OrdinalIgnoreCase)) desc = "Diesel";
                            else if (desc.Equals("MAINTENANCE", StringComparison.OrdinalIgnoreCase)) desc = "Maintenance";

                            customerTypesList.Add(new CustomerTypeLookupDto
                            {
                                TypeNo = typeNo,
                                Description = desc
                            });
                        }
                    }
                }
                catch
                {
                    // If error querying clienttypes, keep default hardcoded 3 types
                }

                // 3. Get System Types
                var systemTypesSql = @"
                    SELECT SYSTEMNO AS SystemNo, 
                           COALESCE(DESCRIPTION, '') AS Description, 
                           COALESCE(SYSTEMSECTION, '') AS Section
                    FROM systemtypes
                    ORDER BY SYSTEMNO ASC;";
                // Dapper maps the aliased columns SystemNo, Description and Section onto the DTO
                // properties by name.
                var systemTypes = (await conn.QueryAsync<SystemTypeLookupDto>(systemTypesSql)).ToList();

                // 4. Get Customers
                var clientsSql = @"
                    SELECT 
                        c.DEB_CODE AS DebCode,
                        c.DEB_NAME AS DebName,
                        COALESCE(ci.deb_type, 0) AS CustomerType,
                        CASE 
                            WHEN COALESCE(ci.deb_type, 0) = 1 THEN 'Diesel'
                            WHEN COALESCE(ci.deb_type, 0) = 2 THEN 'Maintenance'
                            ELSE 'Customers'
                        END AS CustomerTypeName,
                        COALESCE(c.CREDITLIMIT, 0) AS CreditLimit,
                        COALESCE(c.SUSPENDED, 'N') AS Suspended
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    ORDER BY c.DEB_NAME ASC;";
                // CustomerTypeName is computed in SQL from deb_type and does not read clienttypes.
                // A client with no clients_info row gets type 0 and the name Customers.
                var clients = (await conn.QueryAsync<CustomerLookupItemDto>(clientsSql)).ToList();

                // 5. Get Age Analysis Groups
                var groupsSql = @"
                    SELECT id AS GroupId, group_code AS GroupCode, group_name AS GroupName, COALESCE(description, '') AS Description
                    FROM client_age_analysis_groups
                    ORDER BY group_name ASC;";
                // The group rows stay dynamic and are serialized with the column aliases as
                // property names.
                var groupsData = await conn.QueryAsync<dynamic>(groupsSql);
                var groupsList = groupsData.ToList();

                // The anonymous object's property names become the JSON keys the client reads. The
                // ?? fallback only applies if periodList is empty, which the insertion above
                // prevents.
                return Ok(new
                {
                    periods = periodList,
                    defaultPeriod = periodList.FirstOrDefault()?.Period ?? currentPeriodNum,
                    customerTypes = customerTypesList,
                    systemTypes = systemTypes,
                    customers = clients,
                    ageAnalysisGroups = groupsList
                });
            }
            catch (Exception ex)
            {
                // The exception message goes back to the caller in the detail field.
                return StatusCode(500, new { message = "Failed to load customer report lookups", detail = ex.Message });
            }
        }
    }
}
