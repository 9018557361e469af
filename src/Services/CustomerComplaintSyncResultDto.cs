namespace Talnomex.Dashboard.Backend.Services;

public class CustomerComplaintSyncResultDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string? CustomerCode { get; set; }
    public int SnapshotRows { get; set; }
}
