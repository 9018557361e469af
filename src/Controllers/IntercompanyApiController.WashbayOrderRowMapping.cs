/*
 * Builds one export record per order row: it trims and defaults the row's fields, then attaches
 * that order's wash-type and trailer lists from dictionaries keyed by order number.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Projects a raw order row into the export shape, trimming text fields, defaulting
        /// missing numbers to zero and attaching the order's wash types and trailer charges.
        /// </summary>
        private static object MapOrderRow(
            dynamic r,
            Dictionary<int, List<object>> washTypesByOrder,
            Dictionary<int, List<object>> trailersByOrder)
        {
            // Converted once so the same integer is both the output field and the key for both
            // dictionary lookups.
            int orderId = Convert.ToInt32(r.orderNo);
            // Text fields turn null into empty and are trimmed, so "  AB12 " becomes "AB12". Null
            // numbers become zero and a null invoiced flag becomes "N". Dates pass through
            // unconverted and may stay null. An order missing from a lookup gets a new empty list,
            // while a matched list is attached as the same instance.
            return new
            {
                orderId,
                orderDate = r.orderDate,
                horseRegNo = Convert.ToString(r.horseRegNo ?? "")?.Trim() ?? "",
                fleetNo = Convert.ToString(r.fleetNo ?? "")?.Trim() ?? "",
                depotCode = Convert.ToInt32(r.depotCode ?? 0),
                depotName = Convert.ToString(r.depotName ?? "")?.Trim() ?? "",
                depotPrice = Convert.ToDecimal(r.depotPrice ?? 0m),
                amount = Convert.ToDecimal(r.amount ?? 0m),
                cInvoiced = Convert.ToString(r.cInvoiced ?? "N")?.Trim() ?? "N",
                cInvNo = Convert.ToString(r.cInvNo ?? "")?.Trim() ?? "",
                cInvDate = r.cInvDate,
                cInvExcl = Convert.ToDecimal(r.cInvExcl ?? 0m),
                subCode = Convert.ToString(r.subCode ?? "")?.Trim() ?? "",
                docketNo = Convert.ToString(r.docketNo ?? "")?.Trim() ?? "",
                driver = Convert.ToString(r.driver ?? "")?.Trim() ?? "",
                pastelRef = Convert.ToString(r.pastelRef ?? "")?.Trim() ?? "",
                stSubOrderNo = Convert.ToString(r.stSubOrderNo ?? "")?.Trim() ?? "",
                washTypes = washTypesByOrder.TryGetValue(orderId, out var washTypes) ? washTypes : new List<object>(),
                trailers = trailersByOrder.TryGetValue(orderId, out var trailers) ? trailers : new List<object>()
            };
        }
    }
}
