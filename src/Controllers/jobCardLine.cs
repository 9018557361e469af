namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>A job card line row (table jobline) that the wash bay's InvoiceCustomer endpoint inserts.</summary>
public class jobCardLine
{
    public string jobno { get; set; }
    public string issueno { get; set; }
    public string orderno { get; set; }
    public int dinoraveno { get; set; }
    public int raveissueno { get; set; }
    public int opno { get; set; }
    public string description { get; set; }
    public decimal qty { get; set; }
    public decimal unitprice { get; set; }
    public int taxcode { get; set; }
    public string transdate { get; set; }
    public string remarks { get; set; }
    public string repster { get; set; }
    public string repsterdesc { get; set; }
    public int costgroup { get; set; }
    public int jobcategory { get; set; }
    public int vehgroup { get; set; }
    public decimal issuedqty { get; set; }
    public decimal retqty { get; set; }
    public decimal rvdunchdqty { get; set; }
    public decimal rvdqty { get; set; }
    public decimal rvdunissdqty { get; set; }
    public decimal taxrate { get; set; }
    public string retardremarks { get; set; }
}
