using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/intercompany/order-intake")]
public partial class IntercompanyOrderIntakeController : ControllerBase
{
}
