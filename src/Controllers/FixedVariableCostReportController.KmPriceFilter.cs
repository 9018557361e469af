/*
 * Decides whether a price record with a positive per-kilometre price applies to a report period,
 * treating its missing start or end dates as open-ended.
 */
using System;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FixedVariableCostReportController : ControllerBase
    {
        private static bool IsPricedAndActiveInPeriod(dynamic p, DateTime sDate, DateTime eDate)
        {
            // Both bounds are inclusive, and only the record's dates are truncated to midnight.
            // For a period of 1–31 March, a record ending 1 March still passes, and one starting
            // 31 March at 15:00 passes too.
            return Convert.ToDecimal(p.KmsPrice) > 0m
                && (p.STARTDATE == null || Convert.ToDateTime(p.STARTDATE).Date <= eDate)
                && (p.ENDDATE == null || Convert.ToDateTime(p.ENDDATE).Date >= sDate);
        }
    }
}
