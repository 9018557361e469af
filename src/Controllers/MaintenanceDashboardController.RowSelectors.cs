/*
 * Turns raw rows into anonymous result objects through two selector factories that each capture
 * lookup data once and return a lambda applied per row. The invoice selector attaches any invoices
 * found for a row's order number. The month selector turns a (year, month) key into cost,
 * distance, hours and a projection of the month's cost.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceDashboardController : ControllerBase
{
    private static Func<dynamic, object> InvoiceRowSelector(List<(string InvoiceNo, int OrderNo, string InvoiceType, string SupplierName, int IsPreferred, object InvoiceDate, decimal TotalIncl, string Approved)> jcInvoices)
    {
        return o =>
        {
            int ordNo = SafeInt((object)o.OrderNo);
            // Every invoice whose order number matches is kept, so invoices A1 and A2 on order 5
            // give "A1, A2" and the first match's date; with no match the row's own invoice number
            // and date are used.
            var matches = jcInvoices.Where(i => i.OrderNo == ordNo).ToList();
            string invoiceNos = matches.Count > 0
                ? string.Join(", ", matches.Select(i => i.InvoiceNo))
                : SafeStr((object)o.InvoiceNo).Trim();
            object invoiceDate = matches.Count > 0
                ? matches[0].InvoiceDate
                : (object)o.InvoiceDate;
            return new
            {
                OrderNo = ordNo,
                SupplierName = SafeStr((object)o.SupplierName),
                IsPreferred = SafeInt((object)o.IsPreferred) == 1,
                TotalIncl = SafeDecimal((object)o.TotalIncl),
                Approved = string.Equals(SafeStr((object)o.Approved), "Y", StringComparison.OrdinalIgnoreCase),
                InvoiceNo = invoiceNos,
                InvoiceDate = invoiceDate
            };
        };
    }

    private static Func<(int, int), object> MonthRowSelector(
        Dictionary<(int, int), object> costDict,
        Dictionary<(int, int), object> kmDict,
        Dictionary<(int, int), object> hoursDict)
    {
        return p =>
        {
            int year = p.Item1;
            int month = p.Item2;
            // A month missing from any dictionary counts as zero; dynamic lets the stored values
            // keep their own numeric types.
            dynamic cost = costDict.TryGetValue(p, out var costValue) ? costValue : 0m;
            dynamic km = kmDict.TryGetValue(p, out var kmValue) ? kmValue : 0d;
            dynamic hours = hoursDict.TryGetValue(p, out var hoursValue) ? hoursValue : 0d;
            // Cost per km is computed only when km is positive, so a month with no distance gives
            // 0 rather than dividing by zero.
            double costPerKm = km > 0 ? (double)(cost / (decimal)km) : 0d;
            int daysInMonth = DateTime.DaysInMonth(year, month);
            bool isCurrentMonth = year == DateTime.Today.Year && month == DateTime.Today.Month;
            // The current month counts days so far, clamped to 1 through the month's length; other
            // months use every day. Cost 300 on day 10 of a 30-day month gives 30 a day and a
            // projection of 900.
            int daysElapsed = isCurrentMonth ? Math.Max(1, Math.Min(DateTime.Today.Day, daysInMonth)) : daysInMonth;
            decimal dailyAvg = daysElapsed > 0 ? cost / daysElapsed : 0m;
            decimal projectedCost = Math.Round(dailyAvg * daysInMonth, 2);
            string label = new DateTime(year, month, 1).ToString("MMM yyyy");
            return new
            {
                Year = year,
                Month = month,
                Label = label,
                Cost = (object)cost,
                Km = (object)Math.Round(km, 0),
                CostPerKm = Math.Round(costPerKm, 4),
                Hours = (object)Math.Round(hours, 2),
                ProjectedCost = projectedCost,
                DailyAvg = Math.Round(dailyAvg, 2),
                IsCurrentMonth = isCurrentMonth,
                DaysElapsed = daysElapsed,
                DaysInMonth = daysInMonth
            };
        };
    }
}
