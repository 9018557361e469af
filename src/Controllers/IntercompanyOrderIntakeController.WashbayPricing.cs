/*
 * Prices a wash-bay order line by trimming a supplier prefix from depot names, choosing a price
 * column by price type, and looking up date-effective override and pricelist rows. Both lookups
 * keep rows whose from-date is missing or on or before the order date and whose to-date is
 * missing, has a year up to 1900 or from 9000, or is on or after it. The methods are static and
 * share no state, so callers pass in the loaded lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        private static string StripLeadingSupplierPrefix(string depotName)
        {
            if (string.IsNullOrWhiteSpace(depotName)) return string.Empty;
            var t = depotName.Trim();
            var dash = t.IndexOf('-');
            // For "AB-North" the dash sits at index 2, so only "North" is normalized; a dash at
            // index 0, at 12 or later, or at the end keeps the whole name.
            if (dash > 0 && dash < 12 && dash + 1 < t.Length)
                return NormalizeDepotName(t.Substring(dash + 1));
            return NormalizeDepotName(t);
        }

        private static decimal ResolveWashbayPriceForType(
            int priceType,
            decimal costPrice,
            decimal stdPrice,
            decimal debSubPrice,
            decimal specialPrice)
        {
            // For example, type 2 with debSubPrice 0, stdPrice 0 and costPrice 5 returns 5, while
            // type 0 uses only costPrice and gives 0 rather than the standard price.
            var fallbackPrice = stdPrice > 0 ? stdPrice : costPrice > 0 ? costPrice : 0m;
            return priceType switch
            {
                0 => costPrice > 0 ? costPrice : 0m,
                1 => fallbackPrice,
                2 => debSubPrice > 0 ? debSubPrice : fallbackPrice,
                3 => specialPrice > 0 ? specialPrice : fallbackPrice,
                _ => fallbackPrice
            };
        }

        private static decimal? FindSubWashbayPriceOverride(
            List<LocalWashbaySubPriceOverride> overrides,
            string subCode,
            int depotCode,
            int washType,
            DateTime orderDate)
        {
            // Blank, "999999" or "0" sub codes and non-positive depot or wash types never get an
            // override.
            if (string.IsNullOrWhiteSpace(subCode) || subCode == "999999" || subCode == "0" || depotCode <= 0 || washType <= 0)
                return null;
            var trimmedSub = subCode.Trim();
            var hit = overrides
                .Where(o =>
                    string.Equals(o.SubCode, trimmedSub, StringComparison.OrdinalIgnoreCase) &&
                    o.DepotCode == depotCode &&
                    o.WashType == washType &&
                    (!o.FromDate.HasValue || o.FromDate.Value.Date <= orderDate.Date) &&
                    (!o.ToDate.HasValue || o.ToDate.Value.Year <= 1900 || o.ToDate.Value.Year >= 9000 || o.ToDate.Value.Date >= orderDate.Date))
                .OrderByDescending(o => o.FromDate ?? DateTime.MinValue)
                .FirstOrDefault();
            // The newest matching row decides, so a zero SubPrice there gives null instead of an
            // older positive price.
            return hit is { SubPrice: > 0 } ? hit.SubPrice : null;
        }

        private static LocalWashbayPriceEntry? FindEffectiveWashbayPriceEntry(
            Dictionary<int, List<LocalWashbayPriceEntry>> pricelistByDepot,
            int depotCode,
            int localWashType,
            DateTime orderDate)
        {
            // A depot with no pricelist entry gives null.
            if (depotCode <= 0 || localWashType <= 0 || !pricelistByDepot.TryGetValue(depotCode, out var list))
                return null;
            return list
                .Where(p =>
                    p.WashType == localWashType &&
                    (!p.FromDate.HasValue || p.FromDate.Value.Date <= orderDate.Date) &&
                    (!p.ToDate.HasValue || p.ToDate.Value.Year <= 1900 || p.ToDate.Value.Year >= 9000 || p.ToDate.Value.Date >= orderDate.Date))
                .OrderBy(p => p.PriceConfirmed == "Y" ? 0 : 1)
                .ThenByDescending(p => p.FromDate ?? DateTime.MinValue)
                .ThenByDescending(p => p.AutoNo)
                .FirstOrDefault();
        }
    }
}
