using System;
using System.Linq;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/transport/reports/fixed-variable-cost")]
    public partial class FixedVariableCostReportController : ControllerBase
    {
        private sealed partial class ClientPriceLookup
        {
            internal (decimal SlotRate, decimal KmRate, decimal KgRate) GetRates(
                int contractNo,
                DateTime loadDt)
            {
                var matchingRows = clientPriceRows
                    .Where(p => Convert.ToInt32(p.CONTRACTNO) == contractNo)
                    .ToList();

                // A null start or end date leaves that side open; comparisons ignore time of day.
                var datedRow = matchingRows.FirstOrDefault(p =>
                    (p.STARTDATE == null || Convert.ToDateTime(p.STARTDATE).Date <= loadDt.Date) &&
                    (p.ENDDATE == null || Convert.ToDateTime(p.ENDDATE).Date >= loadDt.Date));

                // When no row covers the load date, the first row for the contract is used
                // regardless of its dates.
                var priceRow = datedRow ?? matchingRows.FirstOrDefault();

                // With no row for the contract, the toll rate is 0.
                if (priceRow == null)
                    return (
                        defaultSlotRate,
                        defaultKmRate,
                        0m);

                decimal slotRate = Convert.ToDecimal(priceRow.CostPrice);

                decimal kmRate = Convert.ToDecimal(priceRow.KmsPrice);

                decimal kgRate = Convert.ToDecimal(priceRow.TollPrice);

                // A slot price of 1 or less and a km price of 0 or less fall back to the defaults;
                // the toll price passes through as stored, even when zero.
                return (
                    slotRate > 1 ? slotRate : defaultSlotRate,
                    kmRate > 0 ? kmRate : defaultKmRate,
                    kgRate);
            }
        }
    }
}
