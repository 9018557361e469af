/*
 * Totals balance rows, held as dynamic objects, for one account code under a system type filter
 * and an optional debtor or creditor side filter, returning open balance, invoice count and a
 * drafts flag. A second helper tests a period lookup against a given year-month value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReceiptsController : ControllerBase
    {
        // ─── Balance summary helpers ─────────────────────────────────────────
        // Totals the balance rows of one account that pass the system type filter
        // and, when given, the DEBTOR (DI/DD) or CREDITOR (CI/CD) side filter.
        private static (decimal OpenBalance, int InvoiceCount, bool HasDrafts) GetBalDetails(
            List<dynamic> rawBalances, string code, Func<int, bool> sysFilter, string sideFilter = null)
        {
            var matches = rawBalances.Where(b =>
            {
                // Only the stored code is trimmed, so a caller-supplied code with surrounding
                // spaces matches nothing; case is ignored.
                string accountCode = Convert.ToString(b.AccountCode ?? "").Trim();
                if (!string.Equals(accountCode, code, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Rows missing SystemType are tested as type 1.
                int systemType = Convert.ToInt32(b.SystemType ?? 1);
                if (!sysFilter(systemType))
                    return false;

                // A missing TranType defaults to DI, so such rows pass the DEBTOR filter; any
                // other sideFilter value, including null, applies no side check.
                string tranType = Convert.ToString(b.TranType ?? "DI");
                if (sideFilter == "DEBTOR" && tranType != "DI" && tranType != "DD")
                    return false;
                if (sideFilter == "CREDITOR" && tranType != "CI" && tranType != "CD")
                    return false;

                return true;
            }).ToList();

            // Rounding is to even at the midpoint, so 10.005 becomes 10.00; with no matches all
            // three results are zero or false.
            decimal openBalance = Math.Round(matches.Sum(m => (decimal)Convert.ToDecimal(m.OpenBal ?? 0)), 2);
            int invoiceCount = matches.Sum(m => (int)Convert.ToInt32(m.InvCount ?? 0));
            bool hasDrafts = matches.Sum(m => (int)Convert.ToInt32(m.DraftCount ?? 0)) > 0;

            return (openBalance, invoiceCount, hasDrafts);
        }

        private static bool IsCurrentPeriod(PeriodLookupDto p, int currentYearMonth)
        {
            return p.Period == currentYearMonth;
        }
    }
}
