using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
}
