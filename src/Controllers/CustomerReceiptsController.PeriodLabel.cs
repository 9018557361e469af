/*
 * Formats a yyyyMM period number as a label such as "202403 (Mar 2024)", or returns the bare
 * number when it can't be read as a year and month.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class CustomerReceiptsController : ControllerBase
{
    private static string FormatPeriodLabel(int period)
    {
        if (period < 190000 || period > 210000) return period.ToString();
        var year = period / 100;
        var month = period % 100;
        // Months 0 or 13 to 99 would make the DateTime constructor throw, so they fall back to the
        // plain number; for 202400, month is 0.
        if (month < 1 || month > 12) return period.ToString();
        var date = new DateTime(year, month, 1);
        return $"{period} ({date:MMM yyyy})";
    }
}
