using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Each action added here answers under both route prefixes below.
/// </summary>
[ApiController]
[Route("api/reports/customers")]
[Route("api/customer-reports")]
public partial class CustomerReportsController : ControllerBase
{
}
