namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>A workshop service order row (table service) that the wash bay's InvoiceCustomer endpoint inserts.</summary>
public class service
{
    public int orderno { get; set; }
    public string workshop { get; set; }
    public string fixrejobno { get; set; }
    public string description { get; set; }
    public string regno { get; set; }
    public string servtype { get; set; }
    public string vehicleclass { get; set; }
    public string modtype { get; set; }
    public int taxcode { get; set; }
    public decimal taxrate { get; set; }
    public string inputby { get; set; }
    public string forcurrency { get; set; }
    public int jobtype { get; set; }
    public int quoted { get; set; }
    public int trailer { get; set; }
    public int trace { get; set; }
    public string readytime { get; set; }
}
