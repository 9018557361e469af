namespace Talnomex.Dashboard.Backend.Services;

public partial class AutoReportPdfService : IAutoReportPdfService
{
}
