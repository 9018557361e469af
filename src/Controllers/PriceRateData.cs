namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>The price rate the wash bay's InvoiceCustomer request carries: the vehicle class with its cost and vehicle group.</summary>
public class PriceRateData
{
    public VehClassData vehClass { get; set; }

    public class VehClassData
    {
        public int costGroup { get; set; }
        public int vehGroup { get; set; }
    }
}
