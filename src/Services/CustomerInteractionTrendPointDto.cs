namespace Talnomex.Dashboard.Backend.Services;

/// <summary>One customer in the complaint ranking: claims, claims per 100 invoices and invoiced turnover.</summary>
public class CustomerInteractionTrendPointDto
{
    public int Rank { get; set; }
    public string CustomerCode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public int TotalClaims { get; set; }
    public decimal ClaimRatePercent { get; set; }
    public decimal TotalCa { get; set; }
}
