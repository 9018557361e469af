namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// The filters of a supplier invoice search, handed by reference to the clause builders of
/// MaintenanceInvoicingController: which filters are set, and the date bounds.
/// </summary>
public struct SupplierInvoicesSearchParams
{
    public bool hasSuppFilter;
    public bool hasInvFilter;
    public bool hasOrderFilter;
    public DateTime? dateFrom;
    public DateTime? dateTo;
}
