using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class EmployeeWarningsController : ControllerBase
    {

    }
}
