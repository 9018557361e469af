using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Combined with the route, every action is answered under api/intercompany/v1.
    /// </summary>
    [ApiController]
    [Route("api/intercompany/v1")]
    public partial class IntercompanyApiController: ControllerBase
    {
    }
}
