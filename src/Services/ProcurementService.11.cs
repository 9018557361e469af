using Talnomex.Dashboard.Backend.Services.Interfaces;

namespace Talnomex.Dashboard.Backend.Services;

public partial class ProcurementService : IProcurementService
{
}
