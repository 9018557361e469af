using System.Text.Json;
using Talnomex.Dashboard.Backend.Features.Orders;
using Talnomex.Dashboard.Backend.Infrastructure.Auth;
using Talnomex.Dashboard.Backend.Infrastructure.Http;
using MySqlConnector;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/reports/suppliers")]
[Route("api/supplier-reports")]
public partial class SupplierReportsController : ControllerBase
{
}
