/*
 * Builds a customer age-analysis report as JSON for one financial period and the six periods
 * returned by GetPriorPeriod before it. It starts the company-info lookup first. It then queries
 * one customer category, or all three at once, through ExecuteCategoryAgeAnalysisAsync. Next it
 * filters the combined rows in memory, sorts them, and totals them per category and overall. Last,
 * it awaits the company lookup and returns everything in one anonymous object.
 */
using System.Data;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Text.Json;
using System.Net.Mail;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReportsController : ControllerBase
    {
        /// <summary>
        /// Every query parameter is optional; with none given, all three categories for the current
        /// calendar period are returned with no balance, group or text filter.
        /// </summary>
        [HttpGet("age-analysis")]
        public async Task<IActionResult> GetAgeAnalysis(
            [FromQuery] int? period = null,
            [FromQuery] int? customerType = null,
            [FromQuery] int? systemType = null,
            [FromQuery] string? search = null,
            [FromQuery] string balanceFilter = "ALL",
            [FromQuery] int? groupId = null)
        {
            // Any exception from here on, including from the awaited queries or the company
            // lookup, becomes the 500 response at the end.
            try
            {
                DateTime today = DateTime.Today;
                // Periods are encoded as year times 100 plus month, so month 3 of year Y becomes
                // Y*100+3 and month 12 becomes Y*100+12.
                int currentCalendarPeriod = today.Year * 100 + today.Month;
                // A missing, zero or negative period falls back to the current calendar period.
                int targetPeriod = period.HasValue && period.Value > 0 ? period.Value : currentCalendarPeriod;
                
                // Not awaited here, so the company lookup runs while the category queries execute;
                // it is awaited only just before the response is built.
                var companyInfoTask = GetCompanyInfoAsync();

                // p0 through p6 go to every category query and each also gets a label in the
                // response, so all three categories age against the same seven periods.
                var p0 = targetPeriod; // Financial Period
                var p1 = GetPriorPeriod(targetPeriod, 1); // Prior Period 1
                var p2 = GetPriorPeriod(targetPeriod, 2); // Prior Period 2
                var p3 = GetPriorPeriod(targetPeriod, 3); // Prior Period 3
                var p4 = GetPriorPeriod(targetPeriod, 4); // Prior Period 4
                var p5 = GetPriorPeriod(targetPeriod, 5); // Prior Period 5
                var p6 = GetPriorPeriod(targetPeriod, 6); // Prior Period 6

                var allResults = new List<CustomerAgeAnalysisRowDto>();

                // A positive systemType narrows every category to that one system type through the
                // @SystemType parameter; otherwise each category uses its own fixed range. Each
                // pair differs only in the table alias prefix, a for the transaction side and u
                // for the debtor side.
                string trnSysDiesel = systemType.HasValue && systemType.Value > 0 ? "a.SystemType = @SystemType" : "a.SystemType IN (1,4,6)";
                string debSysDiesel = systemType.HasValue && systemType.Value > 0 ? "u.SystemType = @SystemType" : "u.SystemType IN (1,4,6)";

                string trnSysPaint = systemType.HasValue && systemType.Value > 0 ? "a.SystemType = @SystemType" : "a.SystemType = 2";
                string debSysPaint = systemType.HasValue && systemType.Value > 0 ? "u.SystemType = @SystemType" : "u.SystemType = 2";

                string trnSysMaint = systemType.HasValue && systemType.Value > 0 ? "a.SystemType = @SystemType" : "a.SystemType >= 3";
                string debSysMaint = systemType.HasValue && systemType.Value > 0 ? "u.SystemType = @SystemType" : "u.SystemType >= 3";

                // A customerType other than 0, 1 or 2 matches no branch, so allResults stays empty
                // and the response has zero accounts and zero totals.
                if (customerType.HasValue)
                {
                    if (customerType.Value == 0)
                    {
                        allResults.AddRange(await ExecuteCategoryAgeAnalysisAsync(0, trnSysDiesel, debSysDiesel, "c.deb_code", "Customers", p0, p1, p2, p3, p4, p5, p6, systemType));
                    }
                    else if (customerType.Value == 1)
                    {
                        // For categories 1 and 2 the account-code expression takes the first
                        // Crnumber from subgeneralinfo whose link column equals the customer code;
                        // LIMIT 1 keeps it to a single value when several rows match.
                        allResults.AddRange(await ExecuteCategoryAgeAnalysisAsync(1, trnSysPaint, debSysPaint, "(SELECT s.Crnumber FROM subgeneralinfo s WHERE s.DieselLinkAccount = c.deb_Code LIMIT 1)", "Diesel", p0, p1, p2, p3, p4, p5, p6, systemType));
                    }
                    else if (customerType.Value == 2)
                    {
                        allResults.AddRange(await ExecuteCategoryAgeAnalysisAsync(2, trnSysMaint, debSysMaint, "(SELECT s.Crnumber FROM subgeneralinfo s WHERE s.MaintenanceLinkAccount = c.Deb_Code LIMIT 1)", "Maintenance", p0, p1, p2, p3, p4, p5, p6, systemType));
                    }
                }
                else
                {
                    // With no customerType, the three category queries are started without
                    // awaiting so they run concurrently.
                    var dieselTask = ExecuteCategoryAgeAnalysisAsync(0, trnSysDiesel, debSysDiesel, "c.deb_code", "Customers", p0, p1, p2, p3, p4, p5, p6, systemType);
                    var paintTask = ExecuteCategoryAgeAnalysisAsync(1, trnSysPaint, debSysPaint, "(SELECT s.Crnumber FROM subgeneralinfo s WHERE s.DieselLinkAccount = c.deb_Code LIMIT 1)", "Diesel", p0, p1, p2, p3, p4, p5, p6, systemType);
                    var maintenanceTask = ExecuteCategoryAgeAnalysisAsync(2, trnSysMaint, debSysMaint, "(SELECT s.Crnumber FROM subgeneralinfo s WHERE s.MaintenanceLinkAccount = c.Deb_Code LIMIT 1)", "Maintenance", p0, p1, p2, p3, p4, p5, p6, systemType);
                    
                    await Task.WhenAll(dieselTask, paintTask, maintenanceTask);
                    
                    // Reading Result here does not block, because WhenAll has already completed
                    // all three tasks; the append order does not matter since the list is
                    // re-sorted below.
                    allResults.AddRange(dieselTask.Result);
                    allResults.AddRange(paintTask.Result);
                    allResults.AddRange(maintenanceTask.Result);
                }

                // Drops accounts whose net, audited and unallocated amounts are all within 0.01 of
                // zero; for example net 0.005 with the other two at 0 is removed. The Where chains
                // are deferred and run only once, at the ToList below.
                var filtered = allResults.Where(r => 
                    Math.Abs(r.NetBalanceDue) > 0.01m || 
                    Math.Abs(r.TotalAuditedBalance) > 0.01m || 
                    Math.Abs(r.UnallocatedAmount) > 0.01m
                );

                // Apply age group filter
                if (groupId.HasValue && groupId.Value > 0)
                {
                    // When this filter is applied, rows with a null AgeGroup never match it; a
                    // groupId of zero or less applies no group filter.
                    filtered = filtered.Where(r => r.AgeGroup == groupId.Value);
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    // Matching is a case-insensitive substring test on the trimmed term, so "  ab
                    // " finds "XABY"; the optional contact fields are null-checked before
                    // comparison.
                    var q = search.Trim().ToLowerInvariant();
                    filtered = filtered.Where(r =>
                        r.DebCode.ToLowerInvariant().Contains(q) ||
                        r.DebName.ToLowerInvariant().Contains(q) ||
                        (r.CustomerTypeName != null && r.CustomerTypeName.ToLowerInvariant().Contains(q)) ||
                        (r.ContactPerson != null && r.ContactPerson.ToLowerInvariant().Contains(q)) ||
                        (r.TelNo != null && r.TelNo.ToLowerInvariant().Contains(q)) ||
                        (r.Email != null && r.Email.ToLowerInvariant().Contains(q))
                    );
                }

                // The comparison is exact and case-sensitive; "ALL" or any other value leaves the
                // balance filter off. Balances between -0.01 and 0.01 fall into neither filter.
                if (balanceFilter == "DEBIT_ONLY")
                {
                    filtered = filtered.Where(r => r.NetBalanceDue > 0.01m);
                }
                else if (balanceFilter == "CREDIT_ONLY")
                {
                    filtered = filtered.Where(r => r.NetBalanceDue < -0.01m);
                }

                // Sorts by category, then age group with null groups placed last by mapping them
                // to int.MaxValue, then account code; ToList runs every filter above in one pass.
                var filteredList = filtered.OrderBy(r => r.CustomerType).ThenBy(r => r.AgeGroup ?? int.MaxValue).ThenBy(r => r.DebCode).ToList();

                // One summary per category present in the filtered rows; a category with no
                // remaining rows gets no entry. Overdue here means OverdueDays of 60 or more.
                var groupSummaries = filteredList
                    .GroupBy(r => new { r.CustomerType, r.CustomerTypeName })
                    .OrderBy(g => g.Key.CustomerType)
                    .Select(g => new
                    {
                        customerType = g.Key.CustomerType,
                        customerTypeName = g.Key.CustomerTypeName,
                        totalAccounts = g.Count(),
                        overdueAccounts = g.Count(r => r.OverdueDays >= 60),
                        totalCurrent = g.Sum(r => r.CurrentAmount),
                        total30Days = g.Sum(r => r.ThirtyDays),
                        total60Days = g.Sum(r => r.SixtyDays),
                        total90Days = g.Sum(r => r.NinetyDays),
                        total120Days = g.Sum(r => r.OneTwentyDays),
                        total150Days = g.Sum(r => r.OneFiftyDays),
                        total180PlusDays = g.Sum(r => r.OneEightyPlusDays),
                        total150PlusDays = g.Sum(r => r.OneFiftyPlusDays),
                        totalAuditedBalance = g.Sum(r => r.TotalAuditedBalance),
                        totalUnallocated = g.Sum(r => r.UnallocatedAmount),
                        totalNetBalance = g.Sum(r => r.NetBalanceDue)
                    }).ToList();

                // Uses the same fields and the same 60-day overdue rule as the per-category
                // summaries, so each total equals the sum of the matching group totals.
                var summary = new CustomerAgeAnalysisSummaryDto
                {
                    TotalAccounts = filteredList.Count,
                    OverdueAccounts = filteredList.Count(r => r.OverdueDays >= 60),
                    TotalCurrent = filteredList.Sum(r => r.CurrentAmount),
                    Total30Days = filteredList.Sum(r => r.ThirtyDays),
                    Total60Days = filteredList.Sum(r => r.SixtyDays),
                    Total90Days = filteredList.Sum(r => r.NinetyDays),
                    Total120Days = filteredList.Sum(r => r.OneTwentyDays),
                    Total150Days = filteredList.Sum(r => r.OneFiftyDays),
                    Total180PlusDays = filteredList.Sum(r => r.OneEightyPlusDays),
                    Total150PlusDays = filteredList.Sum(r => r.OneFiftyPlusDays),
                    TotalAuditedBalance = filteredList.Sum(r => r.TotalAuditedBalance),
                    TotalUnallocated = filteredList.Sum(r => r.UnallocatedAmount),
                    TotalNetBalance = filteredList.Sum(r => r.NetBalanceDue)
                };

                // Any failure of the company lookup surfaces here and is handled by the catch
                // block.
                var (company, formattedCompanyAddress) = await companyInfoTask;

                // The company fields are read through dynamic access, and a missing company or
                // null field becomes an empty string. Email uses compemail, falling back to
                // emailaddress. Address parts are joined with single spaces and only the ends are
                // trimmed, so ADDRESS1 "A", an empty ADDRESS2 and ADDRESS3 "C" give "A  C" with a
                // double space.
                return Ok(new
                {
                    selectedPeriod = targetPeriod,
                    selectedPeriodLabel = FormatPeriodLabel(targetPeriod),
                    periods = new
                    {
                        p0 = p0,
                        p0Label = FormatPeriodLabel(p0),
                        p1 = p1,
                        p1Label = FormatPeriodLabel(p1),
                        p2 = p2,
                        p2Label = FormatPeriodLabel(p2),
                        p3 = p3,
                        p3Label = FormatPeriodLabel(p3),
                        p4 = p4,
                        p4Label = FormatPeriodLabel(p4),
                        p5 = p5,
                        p5Label = FormatPeriodLabel(p5),
                        p6 = p6,
                        p6Label = FormatPeriodLabel(p6)
                    },
                    company = new
                    {
                        name = (object?)Convert.ToString(company != null ? (object?)company.COMPANYNAME ?? "" : ""),
                        reg = (object?)Convert.ToString(company != null ? (object?)company.COMPANYREG ?? "" : ""),
                        vat = (object?)Convert.ToString(company != null ? (object?)company.COMPANYVAT ?? "" : ""),
                        tel = (object?)Convert.ToString(company != null ? (object?)company.COMPANYTEL ?? "" : ""),
                        fax = (object?)Convert.ToString(company != null ? (object?)company.COMPANYFAX ?? "" : ""),
                        email = (object?)Convert.ToString(company != null ? (object?)company.compemail ?? (object?)company.emailaddress ?? "" : ""),
                        address = string.Format("{0} {1} {2} {3}", company != null ? (object?)company.ADDRESS1 ?? "" : "", company != null ? (object?)company.ADDRESS2 ?? "" : "", company != null ? (object?)company.ADDRESS3 ?? "" : "", company != null ? (object?)company.ADDRESSCODE ?? "" : "").Trim(),
                        postalAddress = string.Format("{0} {1} {2}", company != null ? (object?)company.POSTALADDRESS1 ?? "" : "", company != null ? (object?)company.POSTALADDRESS2 ?? "" : "", company != null ? (object?)company.POSTALCODE ?? "" : "").Trim(),
                        coverageArea = formattedCompanyAddress
                    },
                    summary = summary,
                    groupSummaries = groupSummaries,
                    customers = filteredList
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned to the caller, alongside a fixed
                // description.
                return StatusCode(500, new { message = "Failed to calculate customer age analysis", error = ex.Message });
            }
        }
    }
}
