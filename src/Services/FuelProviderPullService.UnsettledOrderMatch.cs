namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelProviderPullService : IFuelProviderPullService
    {
        // A provider order is a candidate when it is not yet settled, names the same plate, comes from the
        // same vendor depot (when both sides name one) and was ordered within 10 days of the transaction.
        private Func<dynamic, bool> MatchesUnsettledOrder(ICollection<int> settledOrderNos, string regNo, string? vendorCode, DateTime? transDate)
        {
            return o =>
            {
                int orderNo = Convert.ToInt32(o.ODERNO);
                if (settledOrderNos.Contains(orderNo))
                    return false;

                // The stored plate is normalized before comparing, so regNo is expected to be
                // normalized already.
                string registrationNo = NormalizeReg(Convert.ToString(o.HORSEREGNO ?? ""));
                if (!string.Equals(registrationNo, regNo, StringComparison.OrdinalIgnoreCase))
                    return false;

                string depotCode = Convert.ToString(o.tungstenDepot ?? "").Trim();
                // When either side has no depot code, the depot check is skipped rather than
                // failing the match.
                if (!string.IsNullOrWhiteSpace(vendorCode) && !string.IsNullOrWhiteSpace(depotCode)
                    && !string.Equals(depotCode, vendorCode, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Without a transaction date or an order date, the ten-day window is not applied
                // at all.
                if (transDate.HasValue && o.ORDERDATE != null)
                {
                    DateTime orderDate = Convert.ToDateTime(o.ORDERDATE).Date;
                    // Dates are compared by day only and the limit is inclusive: an order on the
                    // 1st still matches a transaction on the 11th, but not on the 12th.
                    if (Math.Abs((transDate.Value.Date - orderDate).TotalDays) > 10)
                        return false;
                }

                return true;
            };
        }
    }
}
