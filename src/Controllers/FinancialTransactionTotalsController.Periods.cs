/*
 * Lists the 48 calendar months ending with the current one as period options, newest first, each
 * with its first and last date, a zero transaction count and a flag for the current month; any
 * exception becomes a 500 response.
 */
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FinancialTransactionTotalsController : ControllerBase
{
    [HttpGet("periods")]
    public async Task<IActionResult> GetPeriods()
    {
        try
        {
            var today = DateTime.Today;
            // Periods are encoded as year times 100 plus month, so March 2024 becomes 202403.
            var currentPeriod = (today.Year * 100) + today.Month;

            var periodMap = new Dictionary<int, FinancialPeriodOptionDto>();
            // Starting on day 1 keeps each AddMonths(-1) step on a valid date in every month.
            var start = new DateTime(today.Year, today.Month, 1);
            for (var i = 0; i < 48; i++)
            {
                var month = start.Year * 100 + start.Month;
                periodMap[month] = new FinancialPeriodOptionDto
                {
                    Period = month,
                    Label = FormatPeriodLabel(month),
                    MinDate = start,
                    MaxDate = new DateTime(start.Year, start.Month, DateTime.DaysInMonth(start.Year, start.Month)),
                    TransactionCount = 0,
                    IsCurrentPeriod = month == currentPeriod
                };

                start = start.AddMonths(-1);
            }

            // The descending sort puts the current month first.
            var orderedPeriods = periodMap.Values.OrderByDescending(p => p.Period).ToList();
            return Ok(orderedPeriods);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[FinancialTransactionTotals] GetPeriods error: " + ex.Message);
            return StatusCode(500, new ApiResponse<string>("Failed to load financial periods: " + ex.Message));
        }
    }
}
