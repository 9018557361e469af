/*
 * Turns one dynamic invoice header into a typed thirteen-field record, normalising each field
 * through conversion helpers, and offers a check-then-fetch pair over the class's ordersMap.
 */
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceDashboardController : ControllerBase
{
    private sealed partial class fsp
    {
        internal amp<object, object, object, string, string, int, object, decimal, decimal, decimal, object, object, object> BuildInvoiceRow(dynamic h)
        {
            // The trimmed code is used both for the supplier lookup and as the stored code, so the
            // two always match.
            string supplierCode = (string)cily.SafeStr(h.SupplierCode).Trim();
            // Item1 and Item2 of this result fill the two slots right after the supplier code.
            var supplier = cimc(supplierCode, (string)cily.SafeStr(h.RawSupplierName), 0);
            return new amp<object, object, object, string, string, int, object, decimal, decimal, decimal, object, object, object>(
                cily.SafeInt(h.Id),
                cily.SafeInt(h.OrderNo),
                cily.SafeNullableInt(h.JobCardNo),
                supplierCode,
                supplier.Item1,
                supplier.Item2,
                cily.SafeStr(h.InvoiceNo),
                SafeDecimal((object)h.InvoiceTotalIncl),
                SafeDecimal((object)h.OrderTotalIncl),
                SafeDecimal((object)h.VarianceAmount),
                cily.SafeStr(h.HoldStatus),
                cily.SafeStr(h.HoldReason),
                cily.SafeStr(h.CaptureMode));
        }

        internal bool HasOrder(int id)
        {
            return ordersMap.ContainsKey(id);
        }

        /// <summary>
        /// Call HasOrder first so that only ids present in ordersMap are fetched.
        /// </summary>
        internal object GetOrder(int id)
        {
            return ordersMap[id];
        }
    }
}
