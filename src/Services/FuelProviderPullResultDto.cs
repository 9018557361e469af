using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Summary of one fuel-provider pull run over open orders: which provider and process ran, what
/// was checked, settled, cancelled or left pending, and the errors met on the way.
/// </summary>
public class FuelProviderPullResultDto
{
    public bool Success { get; set; }
    public string Status { get; set; } = "SUCCESS";
    public string ProviderKey { get; set; } = string.Empty;
    public string ProcessKey { get; set; } = string.Empty;
    public int ApiNo { get; set; }
    public int OpenOrdersChecked { get; set; }
    public int FetchedCount { get; set; }
    public int ProcessedCount { get; set; }
    public int MatchedOrdersCount { get; set; }
    public int CancelledCount { get; set; }
    public int PendingCount { get; set; }
    public int ErrorCount { get; set; }
    public List<string> GeneratedInvoiceNumbers { get; set; } = new List<string>();
    public List<string> Errors { get; set; } = new List<string>();
    public string Message { get; set; } = string.Empty;
}
