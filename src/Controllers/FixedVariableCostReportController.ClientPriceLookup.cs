/*
 * Resolves the slot, km and kg rates for a contract on a given load date from a client's price
 * rows. ResolveContractRates builds a ClientPriceLookup, whose constructor computes fallback slot
 * and km rates, and GetRates then picks the contract's row for the date and replaces slot and km
 * rates that are too low with those fallbacks.
 */
using System;
using System.Linq;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FixedVariableCostReportController : ControllerBase
    {
        /// <summary>
        /// A new lookup is built on every call, so the fallback rates are worked out again each
        /// time.
        /// </summary>
        private static (decimal SlotRate, decimal KmRate, decimal KgRate) ResolveContractRates(
            List<dynamic> priceRows,
            int contractNo,
            DateTime loadDt)
            => new ClientPriceLookup(priceRows).GetRates(contractNo, loadDt);

        private sealed partial class ClientPriceLookup
        {
            private readonly List<dynamic> clientPriceRows;
            private readonly decimal defaultSlotRate;
            private readonly decimal defaultKmRate;

            // The rows come newest start date first, so the defaults are the client's most
            // recent positive slot and km prices, as in GetReport.
            internal ClientPriceLookup(List<dynamic> priceRows)
            {
                clientPriceRows = priceRows;
                // If no row has a positive price, FirstOrDefault gives 0m, so the fallback is
                // zero.
                defaultSlotRate = priceRows.Select(p => (decimal)Convert.ToDecimal(p.CostPrice)).FirstOrDefault(r => r > 0);
                defaultKmRate = priceRows.Select(p => (decimal)Convert.ToDecimal(p.KmsPrice)).FirstOrDefault(r => r > 0);
            }

            internal (decimal SlotRate, decimal KmRate, decimal KgRate) GetRates(
                int contractNo,
                DateTime loadDt)
            {
                var matchingRows = clientPriceRows
                    .Where(p => Convert.ToInt32(p.CONTRACTNO) == contractNo)
                    .ToList();

                // A null start or end date counts as open, both bounds are inclusive, and only the
                // date part is compared. Because rows are newest first, the newest row that covers
                // the date wins.
                var datedRow = matchingRows.FirstOrDefault(p =>
                    (p.STARTDATE == null || Convert.ToDateTime(p.STARTDATE).Date <= loadDt.Date) &&
                    (p.ENDDATE == null || Convert.ToDateTime(p.ENDDATE).Date >= loadDt.Date));

                // If no row covers the date, the contract's newest row is used anyway.
                var priceRow = datedRow ?? matchingRows.FirstOrDefault();

                // A contract with no rows gets the fallback rates and a kg rate of 0.
                if (priceRow == null)
                    return (
                        defaultSlotRate,
                        defaultKmRate,
                        0m);

                decimal slotRate = Convert.ToDecimal(priceRow.CostPrice);

                decimal kmRate = Convert.ToDecimal(priceRow.KmsPrice);

                decimal kgRate = Convert.ToDecimal(priceRow.TollPrice);

                // A slot rate must be above 1 to be kept, while a km rate only needs to be above
                // 0. For example, CostPrice 1, KmsPrice 0 and TollPrice 0.5 give (defaultSlotRate,
                // defaultKmRate, 0.5).
                return (
                    slotRate > 1 ? slotRate : defaultSlotRate,
                    kmRate > 0 ? kmRate : defaultKmRate,
                    kgRate);
            }
        }
    }
}
