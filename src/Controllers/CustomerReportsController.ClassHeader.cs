using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class CustomerReportsController : ControllerBase
    {
    }
}
