/*
 * Carries bulk fuel order data between a service and its callers: lookup data for depots, tanks,
 * suppliers and the company; order records with their delivery, invoice, cancel and audit details;
 * paged order lists with summary totals; and request bodies for saving, canceling, delivering and
 * invoicing an order. Most types only hold properties, and most of their strings default to empty
 * so readers need no null checks. The nullable members, such as several date strings, the logo,
 * the detail objects and the tank allocation input, may be absent. Tank capacity, the formatted
 * order number and the order status are computed from other properties.
 */
namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Stock figures for one tank, tied to its depot by DepotCode.
    /// </summary>
    public class BulkFuelDepotTankDto
    {
        public int TankNo { get; set; }
        public string TankName { get; set; } = string.Empty;
        public int DepotCode { get; set; }
        public decimal TankSize { get; set; }
        public decimal OpeningStock { get; set; }
        public decimal DeliveredStock { get; set; }
        public decimal OrderedStock { get; set; }
        public decimal CurrentStock { get; set; }
        public decimal PurchaseStock { get; set; }
        public decimal PurchaseDiff { get; set; }
        public decimal SaleStock { get; set; }
        public decimal OwnStock { get; set; }
        public decimal StockBalance { get; set; }
        /// <summary>
        /// Held as a string flag rather than a bool, defaulting to "N".
        /// </summary>
        public string Suspended { get; set; } = "N";
        /// <summary>
        /// Subtracts CurrentStock from TankSize and floors the result at zero, so an overfilled
        /// tank reports 0 and not a negative value. Example: size 20000 with stock 12000 gives
        /// 8000, and with stock 21500 gives 0.
        /// </summary>
        public decimal AvailableCapacity => Math.Max(0, TankSize - CurrentStock);
    }

    /// <summary>
    /// Depot record for lookups, with its default supplier, price, delivery address, ledger codes
    /// and tanks.
    /// </summary>
    public class BulkFuelDepotLookupDto
    {
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        /// <summary>
        /// String flag defaulting to "Y".
        /// </summary>
        public string StockControl { get; set; } = "Y";
        public string DefaultSupplierCode { get; set; } = string.Empty;
        public string DefaultSupplierName { get; set; } = string.Empty;
        public decimal CurrentCostPrice { get; set; }
        /// <summary>
        /// Defaults to "B", the same letter FormattedOrderNo on the order falls back to when its
        /// own prefix is blank.
        /// </summary>
        public string BulkPrefix { get; set; } = "B";
        public string DelvAddress1 { get; set; } = string.Empty;
        public string DelvAddress2 { get; set; } = string.Empty;
        public string DelvAddress3 { get; set; } = string.Empty;
        public string DelvAddress4 { get; set; } = string.Empty;
        public string DelvAddressCode { get; set; } = string.Empty;
        /// <summary>
        /// Stored as set and not built from the address parts here, so changing DelvAddress1 to
        /// DelvAddress4 does not update it.
        /// </summary>
        public string FormattedDeliveryAddress { get; set; } = string.Empty;
        public string ContactPerson { get; set; } = string.Empty;
        public string ContactTel { get; set; } = string.Empty;
        public string WholesaleLicense { get; set; } = string.Empty;
        public string InventoryGl { get; set; } = string.Empty;
        public string CostGl { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so a depot without tanks serializes as [] and not null.
        /// </summary>
        public List<BulkFuelDepotTankDto> Tanks { get; set; } = new();
    }

    /// <summary>
    /// Supplier record for lookups, with separate street and postal address lines.
    /// </summary>
    public class BulkFuelSupplierLookupDto
    {
        public string CrNumber { get; set; } = string.Empty;
        public string CrName { get; set; } = string.Empty;
        public int SubTypes { get; set; }
        public string SubTypeName { get; set; } = string.Empty;
        public string ContactPerson { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string VatNo { get; set; } = string.Empty;
        public string TelNo1 { get; set; } = string.Empty;
        public string TelNo2 { get; set; } = string.Empty;
        public string FaxNo { get; set; } = string.Empty;
        public string Address1 { get; set; } = string.Empty;
        public string Address2 { get; set; } = string.Empty;
        public string Address3 { get; set; } = string.Empty;
        public string Address4 { get; set; } = string.Empty;
        public string AddressCode { get; set; } = string.Empty;
        public string Postal1 { get; set; } = string.Empty;
        public string Postal2 { get; set; } = string.Empty;
        public string Postal3 { get; set; } = string.Empty;
        public string Postal4 { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string AccountingCode { get; set; } = string.Empty;
        /// <summary>
        /// Stored text, not derived from the address or postal fields above.
        /// </summary>
        public string FormattedAddress { get; set; } = string.Empty;
    }

    public class BulkFuelCompanyProfileDto
    {
        /// <summary>
        /// Defaults to 1 when no company code is set.
        /// </summary>
        public int CompanyCode { get; set; } = 1;
        public string CompanyName { get; set; } = string.Empty;
        public string Address1 { get; set; } = string.Empty;
        public string Address2 { get; set; } = string.Empty;
        public string Address3 { get; set; } = string.Empty;
        public string Address4 { get; set; } = string.Empty;
        public string AddressCode { get; set; } = string.Empty;
        public string PostalAddress1 { get; set; } = string.Empty;
        public string PostalAddress2 { get; set; } = string.Empty;
        public string PostalAddress3 { get; set; } = string.Empty;
        public string PostalAddress4 { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string CompanyTel { get; set; } = string.Empty;
        public string CompanyFax { get; set; } = string.Empty;
        public string CompanyReg { get; set; } = string.Empty;
        public string CompanyVat { get; set; } = string.Empty;
        public string CompEmail { get; set; } = string.Empty;
        /// <summary>
        /// Nullable with no empty default, unlike the other strings here, so a missing logo stays
        /// null.
        /// </summary>
        public string? LogoBase64 { get; set; }
    }

    /// <summary>
    /// Bundles everything a caller needs to fill the order screens in one response. Company starts
    /// as an empty profile, so it is not null unless a caller assigns null.
    /// </summary>
    public class BulkFuelLookupsResponse
    {
        public int DefaultPeriod { get; set; }
        public List<BulkFuelDepotLookupDto> Depots { get; set; } = new();
        public List<BulkFuelSupplierLookupDto> Suppliers { get; set; } = new();
        public BulkFuelCompanyProfileDto Company { get; set; } = new();
        public List<int> OpenPeriods { get; set; } = new();
    }

    /// <summary>
    /// Cost price found for a depot. Dates travel as strings, and Source defaults to "NONE".
    /// </summary>
    public class DepotCostPriceLookupDto
    {
        public int DepotCode { get; set; }
        public decimal CostPrice { get; set; }
        public decimal StdPrice { get; set; }
        public bool PriceConfirmed { get; set; }
        public string OrderDate { get; set; } = string.Empty;
        public string? FromDate { get; set; }
        public string? ToDate { get; set; }
        public string Source { get; set; } = "NONE";
    }

    /// <summary>
    /// Per-tank view of an order, pairing the tank's size and stock with the liters delivered and
    /// invoiced into it.
    /// </summary>
    public class BulkFuelTankAllocationDto
    {
        public int TankNo { get; set; }
        public string TankName { get; set; } = string.Empty;
        public decimal TankSize { get; set; }
        public decimal CurrentStock { get; set; }
        public decimal DeliveredLiters { get; set; }
        public decimal InvoicedLiters { get; set; }
    }

    /// <summary>
    /// One audit transaction linked to an order, with amounts, quantity, period, user and reason.
    /// </summary>
    public class BulkFuelAuditTransDto
    {
        public int AutoNo { get; set; }
        public string TranType { get; set; } = string.Empty;
        public string? TranDate { get; set; }
        public string TranNo { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal SubTotal { get; set; }
        public decimal VatAmount { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public string TranUser { get; set; } = string.Empty;
        public string LinkedInvNo { get; set; } = string.Empty;
        public int TranPeriod { get; set; }
        public string? SystemDateTime { get; set; }
        public string FinCode { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// One bulk order across its life. Delivery, invoice and cancel fields sit beside the order
    /// fields and are filled as the order moves on.
    /// </summary>
    public class BulkFuelOrderDto
    {
        public int BulkOrderNo { get; set; }
        public string BulkPrefix { get; set; } = "B";
        /// <summary>
        /// Trims the prefix, or uses "B" when it is null or blank, then pads the number to at least
        /// five digits. Example: prefix " X " with order 42 gives "X00042", and a blank prefix
        /// gives "B00042". Numbers longer than five digits are not cut, so 123456 gives "B123456".
        /// </summary>
        public string FormattedOrderNo => $"{(string.IsNullOrWhiteSpace(BulkPrefix) ? "B" : BulkPrefix.Trim())}{BulkOrderNo:D5}";
        public int DepotCode { get; set; }
        public string DepotName { get; set; } = string.Empty;
        public string SupplierCode { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string? OrderDate { get; set; }
        public string? OrderTime { get; set; }
        public string OrderUser { get; set; } = string.Empty;
        public string? RequestedDeliveryDate { get; set; }
        public decimal OrderLiters { get; set; }
        public decimal OrderPrice { get; set; }
        public decimal OrderAmount { get; set; }
        public bool Delivered { get; set; }
        public string? DeliveredDate { get; set; }
        public string DeliveredUser { get; set; } = string.Empty;
        public string DeliveryNumber { get; set; } = string.Empty;
        public decimal TotalLitersDelivered { get; set; }
        public decimal DeliveredPrice { get; set; }
        public decimal DeliveredAmount { get; set; }
        public bool Invoiced { get; set; }
        public string? InvoiceDate { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string InvoiceUser { get; set; } = string.Empty;
        public decimal TotalLitersInvoiced { get; set; }
        public decimal InvoicePrice { get; set; }
        public decimal InvoiceAmount { get; set; }
        public bool Canceled { get; set; }
        public string? CancelDate { get; set; }
        public string CancelUser { get; set; } = string.Empty;
        public string CancelReason { get; set; } = string.Empty;
        public string Remarks { get; set; } = string.Empty;
        /// <summary>
        /// Computed from the three flags in a fixed order of precedence, so a flag set later in the
        /// order's life is hidden by one checked earlier. Example: Delivered and Invoiced both true
        /// gives "INVOICED", and Canceled with Invoiced true gives "CANCELED".
        /// </summary>
        public string Status
        {
            get
            {
                if (Canceled) return "CANCELED";
                if (Invoiced) return "INVOICED";
                if (Delivered) return "DELIVERED";
                return "ORDERED";
            }
        }
        /// <summary>
        /// These detail objects are nullable and stay null unless filled.
        /// </summary>
        public BulkFuelDepotLookupDto? DepotDetails { get; set; }
        public BulkFuelSupplierLookupDto? SupplierDetails { get; set; }
        public BulkFuelCompanyProfileDto? CompanyDetails { get; set; }
        public BulkFuelAuditTransDto? AuditTransaction { get; set; }
        /// <summary>
        /// Starts empty, so an order with no per-tank split reports [] and not null.
        /// </summary>
        public List<BulkFuelTankAllocationDto> TankAllocations { get; set; } = new();
    }

    /// <summary>
    /// Counts, liters and values grouped by order stage for the summary shown beside a list.
    /// </summary>
    public class BulkFuelSummaryStatsDto
    {
        public int TotalOrders { get; set; }
        public int PendingDeliveryCount { get; set; }
        public decimal PendingDeliveryLiters { get; set; }
        public decimal PendingDeliveryValue { get; set; }
        public int PendingInvoiceCount { get; set; }
        public decimal PendingInvoiceLiters { get; set; }
        public decimal PendingInvoiceValue { get; set; }
        public int InvoicedCount { get; set; }
        public decimal InvoicedLiters { get; set; }
        public decimal InvoicedValue { get; set; }
        public int CanceledCount { get; set; }
    }

    /// <summary>
    /// One page of orders. TotalRecords counts every match, while Items holds only the rows for
    /// Page at PageSize.
    /// </summary>
    public class BulkFuelOrderListResponse
    {
        public int TotalRecords { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public List<BulkFuelOrderDto> Items { get; set; } = new();
        public BulkFuelSummaryStatsDto Summary { get; set; } = new();
    }

    /// <summary>
    /// Body for creating or saving an order.
    /// </summary>
    public class SaveBulkFuelOrderRequest
    {
        /// <summary>
        /// DateTime.Today is read when the object is constructed, so an omitted date becomes the
        /// server's local date with no time part.
        /// </summary>
        public DateTime OrderDate { get; set; } = DateTime.Today;
        public int DepotCode { get; set; }
        public string SupplierCode { get; set; } = string.Empty;
        public decimal OrderLiters { get; set; }
        public decimal OrderPrice { get; set; }
        public DateTime RequestedDeliveryDate { get; set; } = DateTime.Today;
        public string? Remarks { get; set; }
        /// <summary>
        /// Flag asking that the depot's price list also be updated from OrderPrice.
        /// </summary>
        public bool UpdateDepotPriceList { get; set; }
    }

    public class CancelBulkFuelOrderRequest
    {
        public string CancelReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Liters for one tank in a delivery.
    /// </summary>
    public class TankDeliveryInputDto
    {
        public int TankNo { get; set; }
        public decimal Liters { get; set; }
    }

    /// <summary>
    /// Body for recording a delivery against an order.
    /// </summary>
    public class CaptureBulkDeliveryRequest
    {
        public DateTime DeliveredDate { get; set; } = DateTime.Today;
        public string DeliveryNumber { get; set; } = string.Empty;
        public decimal DeliveredLiters { get; set; }
        public decimal DeliveredPrice { get; set; }
        public string? Remarks { get; set; }
        /// <summary>
        /// Nullable, unlike the list properties elsewhere in this file, so callers must tell an
        /// absent split from an empty one.
        /// </summary>
        public List<TankDeliveryInputDto>? TankAllocations { get; set; }
    }

    /// <summary>
    /// Body for recording a supplier invoice against an order.
    /// </summary>
    public class CaptureBulkInvoiceRequest
    {
        public DateTime InvoiceDate { get; set; } = DateTime.Today;
        public string InvoiceNumber { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so the period and VAT can be left out.
        /// </summary>
        public int? TranPeriod { get; set; }
        public decimal InvoicedLiters { get; set; }
        public decimal InvoicePrice { get; set; }
        public decimal? VatAmount { get; set; }
        public string? DeliveryNumber { get; set; }
        /// <summary>
        /// Optional value that can be sent to override a financial code.
        /// </summary>
        public string? FinCodeOverride { get; set; }
        public string? Remarks { get; set; }
    }

    /// <summary>
    /// Outcome of an order operation, carrying the order number and, when filled, the resulting
    /// order.
    /// </summary>
    public class BulkFuelOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int BulkOrderNo { get; set; }
        public BulkFuelOrderDto? Order { get; set; }
    }
}
