/*
 * Describes one selectable VAT period: its date range, sales and expense transaction counts, VAT
 * totals and a current-period flag. MinDate and MaxDate are nullable and may be left unset.
 */
namespace Talnomex.Dashboard.Backend.Models;

public class VatPeriodOptionDto
{
    public int Period { get; set; }
    public string Label { get; set; } = string.Empty;
    public DateTime? MinDate { get; set; }
    public DateTime? MaxDate { get; set; }
    public int SalesTransactionCount { get; set; }
    public int ExpenseTransactionCount { get; set; }
    public int TotalTransactionCount { get; set; }
    public decimal SalesVatTotal { get; set; }
    public decimal ExpenseVatTotal { get; set; }
    public decimal NetVatTotal { get; set; }
    public bool IsCurrentPeriod { get; set; }
}
