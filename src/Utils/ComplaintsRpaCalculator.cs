namespace Talnomex.Dashboard.Backend.Utils;

/// <summary>Labels for where complaint figures come from: the synced monthly snapshots, or none yet.</summary>
public static class ComplaintsRpaCalculator
{
    public const string SourceModeSnapshots = "SNAPSHOTS";
    public const string SourceModeLiveFallback = "LIVE_FALLBACK";
}
