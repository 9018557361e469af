using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// How one TFN read method fared in a dry-run pull: the call made, its reply and the transaction
/// it matched, if any.
/// </summary>
public class TfnPullMethodResult
{
    public int MethodIndex { get; set; }
    public string MethodId { get; set; } = string.Empty;
    public string MethodName { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public int HttpStatusCode { get; set; }
    public string RawPayload { get; set; } = string.Empty;
    public bool Success { get; set; }
    public bool Matched { get; set; }
    public int TotalItemsRetrieved { get; set; }
    public string StatusBadge { get; set; } = string.Empty;
    public string StatusBadgeColor { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public TfnTransactionDetailsDto? MatchedTransaction { get; set; }
    public List<string> Diagnostics { get; set; } = new List<string>();
}
