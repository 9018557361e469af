/*
 * Request body carrying optional loading and offloading times, gross, tare and net masses for both
 * ends, a tons figure, and a sub-invoice number, date, rate, tons and amounts. Every property is
 * nullable, so a JSON body may leave any of them out and it stays null.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

public class ApproveIngestionRequest
{
    public System.DateTime? Loadingst { get; set; }
    public System.DateTime? Loadinget { get; set; }
    public System.DateTime? Offloadingst { get; set; }
    public System.DateTime? Offloadinget { get; set; }
    public decimal? LoadGrossMass { get; set; }
    public decimal? LoadTareMass { get; set; }
    public decimal? LoadNetMass { get; set; }
    public decimal? OffGrossMass { get; set; }
    public decimal? OffTareMass { get; set; }
    public decimal? OffNetMass { get; set; }
    public decimal? CinvTons { get; set; }
    public string? SubInvoiceNo { get; set; }
    public System.DateTime? SubInvoiceDate { get; set; }
    public decimal? SubInvoiceRate { get; set; }
    public decimal? SubInvoiceTons { get; set; }
    public decimal? SubInvoiceSubtotal { get; set; }
    public decimal? SubInvoiceVat { get; set; }
    public decimal? SubInvoiceTotal { get; set; }
}
