/*
 * Serves the depot orders report. GetDepotOrders turns query-string filters into a parameterised
 * WHERE clause over the diesel transaction table and joins truck, driver, depot and sub-account
 * lookups. It reads at most 2000 rows, newest first. Each dynamic row from Dapper is mapped to a
 * FuelOrderDetailDto, where the depot's link flags decide which online ordering channel the order
 * belongs to and the cost and profit figures are settled. A free-text search then narrows the
 * mapped list in memory, and the response wraps the remaining orders with their count and their
 * liter, cost and revenue totals.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelOrdersReportController : ControllerBase
    {
        /// <summary>
        /// Returns open/canceled diesel order transactions joined with driver, truck, and depot information.
        /// </summary>
        [HttpGet("orders")]
        public async Task<IActionResult> GetDepotOrders(
            [FromQuery] int? depotCode = null,
            [FromQuery] DateTime? startDate = null,
            [FromQuery] DateTime? endDate = null,
            [FromQuery] string status = "OPEN",
            [FromQuery] string? search = null)
        {
            try
            {
                // The connection is disposed when the using block ends, both on the normal return
                // and when an exception jumps to the catch below.
                using (var conn = _dbConnectionFactory.CreateConnection())
                {
                    var today = DateTime.Today;
                    // With no dates given, the range runs from the first day of the current month
                    // to today. .Date drops any time part the caller sent, so both bounds start at
                    // midnight before the end is widened below.
                    var start = (startDate ?? new DateTime(today.Year, today.Month, 1)).Date;
                    var end = (endDate ?? today).Date;

                    // Reversed bounds are swapped rather than rejected, so a start after the end
                    // yields the same day range as the two dates given in order.
                    if (end < start)
                    {
                        var temp = start;
                        start = end;
                        end = temp;
                    }

                    // Inclusive end boundary to cover until 23:59:59
                    var inclusiveEnd = end.Date.AddDays(1).AddSeconds(-1);

                    // Only fixed SQL fragments go into this list, and every caller-supplied value
                    // is bound through dbParams, so the clause text never contains the raw inputs.
                    var queryParts = new List<string>
                    {
                        "d.ORDERDATE >= @StartDate",
                        "d.ORDERDATE <= @EndDate"
                    };
                    var dbParams = new DynamicParameters();
                    dbParams.Add("StartDate", start);
                    dbParams.Add("EndDate", inclusiveEnd);

                    // Status is trimmed and upper-cased, so " canceled" matches. Any other value,
                    // including null or a spelling such as CANCELLED, falls back to the open view.
                    bool isCanceled = (status ?? string.Empty).Trim().ToUpperInvariant() == "CANCELED";
                    if (isCanceled)
                    {
                        // The canceled view selects only rows flagged Y and ignores whether they
                        // were invoiced.
                        queryParts.Add("d.CANCELORDER = 'Y'");
                    }
                    else
                    {
                        // Open orders are those not canceled and not yet invoiced, where a null or
                        // empty INVOICED counts the same as N. The IS NULL tests are needed
                        // because a comparison with NULL matches nothing.
                        queryParts.Add("(d.CANCELORDER IS NULL OR d.CANCELORDER != 'Y')");
                        queryParts.Add("(d.INVOICED = 'N' OR d.INVOICED IS NULL OR d.INVOICED = '')");
                    }

                    // A depot code of zero, a negative code or no code at all leaves the depot
                    // filter off, so every depot is included.
                    if (depotCode.HasValue && depotCode.Value > 0)
                    {
                        queryParts.Add("d.DEPOTCODE = @DepotCode");
                        dbParams.Add("DepotCode", depotCode.Value);
                    }

                    // The conditions are joined with AND, so every one must hold. The list always
                    // carries the two date terms, so the WHERE clause is never empty.
                    var whereExpr = "WHERE " + string.Join(" AND ", queryParts);

                    // The COALESCE defaults turn missing text into empty strings or N flags and
                    // missing numbers into zero before mapping. TotalCost is liters times cost
                    // price when a positive cost price exists, otherwise the order amount: 100
                    // liters at 20.00 gives 2000.00. The descending sort with LIMIT 2000 keeps the
                    // newest orders, and the in-memory search below only looks within those rows.
                    var query = $@"
                    SELECT 
                        d.ODERNO as OrderNo,
                        d.ORDERDATE as OrderDate,
                        d.ORDERTIME as OrderTime,
                        COALESCE(NULLIF(TRIM(d.externaldocket), ''), NULLIF(TRIM(d.KWSORDER), ''), '') as DocketNo,
                        COALESCE(d.ODOREADING, 0) as OdoReading,
                        COALESCE(d.fuelfulltype, 0) as FuelFullType,
                        d.DEPOTCODE as DepotCode,
                        COALESCE(NULLIF(TRIM(dep.DEPOTNAME), ''), CONCAT('Depot #', d.DEPOTCODE)) as DepotName,
                        COALESCE(TRIM(d.HORSEREGNO), '') as RegistrationNo,
                        COALESCE(NULLIF(TRIM(d.FLEETNO), ''), t.FLEETNO, '') as FleetNo,
                        COALESCE(TRIM(d.DRIVERNUMBER), '') as DriverNumber,
                        COALESCE(NULLIF(TRIM(dr.FULLNAMES), ''), CONCAT(dr.DRIVERNAMES, ' ', dr.DRIVERSURENAME), '') as DriverName,
                        COALESCE(TRIM(d.SUBCODE), '') as SubCode,
                        COALESCE(TRIM(sg.CRNAME), d.SUBCODE, '') as SubName,
                        COALESCE(d.ORDERLITER, 0) as OrderLiters,
                        COALESCE(d.ORDERCOSTPRICE, 0) as CostPrice,
                        COALESCE(d.DEPOTPRICE, 0) as SellingPrice,
                        CASE 
                            WHEN d.ORDERCOSTPRICE > 0 THEN d.ORDERLITER * d.ORDERCOSTPRICE 
                            ELSE d.ORDERAMOUNT 
                        END as TotalCost,
                        COALESCE(d.ORDERAMOUNT, 0) as TotalRevenue,
                        COALESCE(d.INVOICED, 'N') as Invoiced,
                        COALESCE(d.SINVOICED, 'N') as SInvoiced,
                        COALESCE(d.invoicenumber, '0') as InvoiceNumber,
                        COALESCE(d.CANCELORDER, 'N') as IsCanceled,
                        d.CANCELDATE as CancelDate,
                        d.CANCELTIME as CancelTime,
                        COALESCE(TRIM(d.CANCELBY), '') as CancelBy,
                        COALESCE(TRIM(d.tfnorderno), '') as TfnOrderNo,
                        COALESCE(TRIM(d.tfnpushed), 'N') as TfnPushed,
                        COALESCE(TRIM(d.tfnerrormsg), '') as TfnErrorMsg,
                        COALESCE(TRIM(d.fuelu2pushed), 'N') as FuelU2Pushed,
                        COALESCE(TRIM(d.fuelu2errormsg), '') as FuelU2ErrorMsg,
                        COALESCE(TRIM(d.onlineorderno), '') as OnlineOrderNo,
                        COALESCE(TRIM(d.CRE_INVNO), '') as CreInvNo,
                        COALESCE(TRIM(d.PASTELREF), '') as PastelRef,
                        COALESCE(d.stsuborderno, 0) as StSubOrderNo,
                        COALESCE(TRIM(d.tfnvirtualcardnumber), '') as TfnVirtualCardNumber,
                        COALESCE(TRIM(dep.tfnonlinelink), 'N') as TfnOnlineLink,
                        COALESCE(TRIM(dep.stonlinelink), 'N') as StOnlineLink,
                        COALESCE(TRIM(dep.fuelu2Link), 'N') as FuelU2Link,
                        COALESCE(TRIM(dep.tfflonlinelink), 'N') as TfflOnlineLink,
                        COALESCE(TRIM(dep.tfnsuppliercode), '') as TfnSupplierCode,
                        COALESCE(dep.tfndepotcode, 0) as TfnDepotCode,
                        COALESCE(TRIM(d.asset_type), 'TRUCK') as AssetType,
                        COALESCE(d.burn_rate_lh, 0.00) as BurnRateLh
                    FROM dieseltrans d
                    LEFT JOIN truckinfo t ON d.HORSEREGNO = t.REGISTRATIONO
                    LEFT JOIN drivers dr ON d.DRIVERNUMBER = dr.DRIVERNO
                    LEFT JOIN diesel_depots dep ON d.DEPOTCODE = dep.DEPOTCODE
                    LEFT JOIN subgeneralinfo sg ON d.SUBCODE = sg.CRNUMBER
                    {whereExpr}
                    ORDER BY d.ORDERDATE DESC, d.ODERNO DESC
                    LIMIT 2000";

                    // Rows come back as dynamic, so each column is read by its SQL alias in the
                    // mapping below, and those aliases must match the member names used there.
                    var ordersDynamic = await conn.QueryAsync<dynamic>(query, dbParams);

                    var ordersList = ordersDynamic.ToList();

                    // Map to typed objects
                    var typedOrders = ordersList.Select(o =>
                    {
                        // Both totals are read first because GrossProfit is derived from them. A
                        // null TotalCost, which occurs when there is no positive cost price and
                        // the order amount is null, becomes zero.
                        decimal totalCost = (decimal)(o.TotalCost ?? 0m);
                        decimal totalRevenue = (decimal)(o.TotalRevenue ?? 0m);

                        string tfnOnlineLink = Convert.ToString(o.TfnOnlineLink ?? "N").Trim();
                        // A link flag counts as on when it is Y in either case, 1, or true in any
                        // case. Anything else, including the N default, counts as off. The same
                        // test is repeated for the TFFL and FuelU2 flags.
                        bool isTfnLinked = string.Equals(tfnOnlineLink, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(tfnOnlineLink, "1") || string.Equals(tfnOnlineLink, "true", StringComparison.OrdinalIgnoreCase);

                        string tfflOnlineLink = Convert.ToString(o.TfflOnlineLink ?? "N").Trim();
                        bool isTfflLinked = string.Equals(tfflOnlineLink, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(tfflOnlineLink, "1") || string.Equals(tfflOnlineLink, "true", StringComparison.OrdinalIgnoreCase);

                        string tfnOrderNo = Convert.ToString(o.TfnOrderNo ?? "").Trim();
                        string tfnVirtualCardNumber = Convert.ToString(o.TfnVirtualCardNumber ?? "").Trim();
                        string creInvNo = Convert.ToString(o.CreInvNo ?? "").Trim();

                        // An order counts as TFN-placed when its depot is not TFFL-linked and
                        // either a TFN order number or a virtual card number is present, or the
                        // depot is TFN-linked and the credit invoice number starts with ORD/. For
                        // example, a TFN-linked depot with CreInvNo ord/55 qualifies even when
                        // both TFN fields are blank.
                        bool isTfnOrder = !isTfflLinked && (!string.IsNullOrWhiteSpace(tfnOrderNo) || !string.IsNullOrWhiteSpace(tfnVirtualCardNumber) || (isTfnLinked && creInvNo.StartsWith("ORD/", StringComparison.OrdinalIgnoreCase)));

                        // TryParse leaves tfnDepotCode at zero when the value cannot be read as an
                        // integer, so an unreadable depot code maps to 0 instead of failing the
                        // request.
                        int tfnDepotCode = 0;
                        if (o.TfnDepotCode != null)
                        {
                            int.TryParse(Convert.ToString(o.TfnDepotCode), out tfnDepotCode);
                        }

                        string tfnSupplierCode = Convert.ToString(o.TfnSupplierCode ?? "").Trim();

                        string fuelU2Link = Convert.ToString(o.FuelU2Link ?? "N").Trim();
                        bool isFuelU2Linked = string.Equals(fuelU2Link, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(fuelU2Link, "1") || string.Equals(fuelU2Link, "true", StringComparison.OrdinalIgnoreCase);

                        // FuelU2 and TFFL links take priority over TFN. A depot with both TFN and
                        // FuelU2 set to Y yields IsTfnOrder false and IsFuelU2Order true, so
                        // IsTfnOrder is never true together with either of the other two channel
                        // flags.
                        bool isTfn = !isFuelU2Linked && !isTfflLinked && (isTfnOrder || isTfnLinked);

                        // IsFullFill is true for every FuelFullType other than 1, so the default
                        // of 0 counts as a full fill. GrossProfit is revenue minus cost: 2300.00
                        // revenue against 2000.00 cost gives 300.00. The trimmed link strings are
                        // passed through, so callers see the same values the channel flags were
                        // judged on.
                        return new FuelOrderDetailDto
                        {
                            OrderNo = (int)o.OrderNo,
                            OrderDate = (DateTime?)o.OrderDate,
                            OrderTime = (TimeSpan?)o.OrderTime,
                            DocketNo = (string)o.DocketNo,
                            EndOdo = Convert.ToInt32(o.OdoReading ?? 0),
                            FuelFullType = Convert.ToInt32(o.FuelFullType ?? 0),
                            IsFullFill = Convert.ToInt32(o.FuelFullType ?? 0) != 1,
                            DepotCode = (int)o.DepotCode,
                            DepotName = (string)o.DepotName,
                            RegistrationNo = (string)o.RegistrationNo,
                            FleetNo = (string)o.FleetNo,
                            DriverNumber = (string)o.DriverNumber,
                            DriverName = (string)o.DriverName,
                            SubCode = (string)o.SubCode,
                            SubName = (string)o.SubName,
                            OrderLiters = (decimal)(o.OrderLiters ?? 0m),
                            CostPrice = (decimal)(o.CostPrice ?? 0m),
                            SellingPrice = (decimal)(o.SellingPrice ?? 0m),
                            TotalCost = totalCost,
                            TotalRevenue = totalRevenue,
                            GrossProfit = totalRevenue - totalCost,
                            Invoiced = (string)o.Invoiced,
                            SInvoiced = (string)o.SInvoiced,
                            InvoiceNumber = (string)o.InvoiceNumber,
                            IsCanceled = (string)o.IsCanceled,
                            CancelDate = (DateTime?)o.CancelDate,
                            CancelTime = (TimeSpan?)o.CancelTime,
                            CancelBy = (string)o.CancelBy,
                            TfnOrderNo = (string)o.TfnOrderNo,
                            TfnPushed = (string)o.TfnPushed,
                            TfnErrorMsg = (string)o.TfnErrorMsg,
                            FuelU2Pushed = (string)o.FuelU2Pushed,
                            FuelU2ErrorMsg = (string)o.FuelU2ErrorMsg,
                            OnlineOrderNo = (string)o.OnlineOrderNo,
                            CreInvNo = (string)o.CreInvNo,
                            PastelRef = (string)o.PastelRef,
                            StSubOrderNo = Convert.ToInt32(o.StSubOrderNo ?? 0),
                            TfnVirtualCardNumber = (string)o.TfnVirtualCardNumber,
                            IsTfnOrder = isTfn,
                            IsFuelU2Order = isFuelU2Linked,
                            IsTfflOrder = isTfflLinked,
                            TfnOnlineLink = tfnOnlineLink,
                            StOnlineLink = Convert.ToString(o.StOnlineLink ?? "N").Trim(),
                            FuelU2Link = fuelU2Link,
                            TfflOnlineLink = tfflOnlineLink,
                            TfnSupplierCode = tfnSupplierCode,
                            TfnDepotCode = tfnDepotCode,
                            AssetType = Convert.ToString(o.AssetType ?? "TRUCK").Trim(),
                            BurnRateLh = Convert.ToDecimal(o.BurnRateLh ?? 0m)
                        };
                    }).ToList();

                    // Server-side search filter in memory
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        // The term is lower-cased once and each text field is lower-cased per row,
                        // so matching is a case-insensitive substring test. The order number is
                        // matched on its decimal digits, so the term 12 finds order 3120.
                        var term = search.Trim().ToLowerInvariant();
                        typedOrders = typedOrders.Where(o =>
                            o.OrderNo.ToString().Contains(term) ||
                            o.DocketNo.ToLowerInvariant().Contains(term) ||
                            o.RegistrationNo.ToLowerInvariant().Contains(term) ||
                            o.FleetNo.ToLowerInvariant().Contains(term) ||
                            o.DriverName.ToLowerInvariant().Contains(term) ||
                            o.SubName.ToLowerInvariant().Contains(term) ||
                            o.DepotName.ToLowerInvariant().Contains(term)
                        ).ToList();
                    }

                    // Totals are summed after the search filter, so they describe only the orders
                    // returned. Status echoes the normalised view rather than the raw query value.
                    return Ok(new
                    {
                        depotCode = depotCode,
                        status = isCanceled ? "CANCELED" : "OPEN",
                        count = typedOrders.Count,
                        totalLiters = typedOrders.Sum(o => o.OrderLiters),
                        totalCost = typedOrders.Sum(o => o.TotalCost),
                        totalRevenue = typedOrders.Sum(o => o.TotalRevenue),
                        orders = typedOrders
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection through mapping, is reported as a 500
                // with the exception message in detail instead of propagating to the framework.
                return StatusCode(500, new { error = "Failed to load depot order details", detail = ex.Message });
            }
        }
    }
}
