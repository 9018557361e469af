/*
 * Two predicates report whether a dynamic row holds a positive SUBPRICE or DEDPRICE amount.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractPriceAdjustmentsController : ControllerBase
    {
        private sealed partial class RowFilters
        {
            internal bool HasSubPrice(dynamic r)
            {
                // Null short-circuits to false before conversion, and zero or negatives also give
                // false, so 0 or -3 fail while 0.01 passes.
                return r.SUBPRICE != null && Convert.ToDecimal(r.SUBPRICE) > 0;
            }

            internal bool HasDedPrice(dynamic r)
            {
                return r.DEDPRICE != null && Convert.ToDecimal(r.DEDPRICE) > 0;
            }
        }
    }
}
