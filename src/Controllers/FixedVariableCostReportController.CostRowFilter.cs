/*
 * Builds a predicate keeping cost rows priced above 1 whose optional start and end dates overlap
 * the given period.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Net.Http;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FixedVariableCostReportController : ControllerBase
    {
        private static Func<dynamic, bool> IsCostRowInPeriod(DateTime sDate, DateTime eDate)
        {
            // A null date leaves that side open; bounds are inclusive, so a row ending on a
            // midnight sDate still matches.
            return p => Convert.ToDecimal(p.CostPrice) > 1m
                && (p.STARTDATE == null || Convert.ToDateTime(p.STARTDATE).Date <= eDate)
                && (p.ENDDATE == null || Convert.ToDateTime(p.ENDDATE).Date >= sDate);
        }
    }
}
