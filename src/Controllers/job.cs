namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>A job card row (table job) that the wash bay's InvoiceCustomer endpoint inserts.</summary>
public class job
{
    public string jobno { get; set; }
    public int jobnotype { get; set; }
    public string orderno { get; set; }
    public string issueno { get; set; }
    public string regno { get; set; }
    public string workshop { get; set; }
    public string vehicleclass { get; set; }
    public string servtype { get; set; }
    public string inputby { get; set; }
    public string jobdate { get; set; }
    public string forcurrency { get; set; }
    public decimal forexrate { get; set; }
    public decimal overallcost { get; set; }
    public decimal discount { get; set; }
    public int jobstatus { get; set; }
    public int jobtype { get; set; }
    public string mileageday { get; set; }
    public string opordno { get; set; }
    public string remarks { get; set; }
    public string payby { get; set; }
    public string mobile { get; set; }
    public int quoted { get; set; }
    public string location { get; set; }
    public string RcptNo { get; set; }
    public string code { get; set; }
    public string driverscontact { get; set; }
}
