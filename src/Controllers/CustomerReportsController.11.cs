using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/reports/customers")]
[Route("api/customer-reports")]
public partial class CustomerReportsController : ControllerBase
{
}
