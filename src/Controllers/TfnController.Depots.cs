/*
 * Serves a GET endpoint that returns the TFN depot list. Caller-supplied credentials are used only
 * when all three are present; otherwise stored credentials are looked up through a database
 * connection. The request is then validated and handed to the TFN service.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

public partial class TfnController
{
    /// <summary>GET api/tfn/depots - return TFN depots list (environment/username/password/customerNumber optional).</summary>
    [HttpGet("depots")]
    public async Task<IActionResult> GetDepots(
        [FromQuery] string environment = "LIVE",
        [FromQuery] string username = null,
        [FromQuery] string password = null,
        [FromQuery] string customerNumber = null)
    {
        // If any one credential is blank, all three and the environment are replaced, so
        // environment=TEST without a password runs with the resolved environment.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(customerNumber))
        {
            // The connection lives only for the lookup and is disposed when this block ends.
            using var conn = _dbConnectionFactory.CreateConnection();
            var creds = await ResolveTfnApiCredentialsAsync(conn, null, null);
            username = creds.Username;
            password = creds.Password;
            customerNumber = creds.CustomerNumber;
            environment = creds.Environment;
        }

        // The lookup can still return blanks, so this check answers 400 before the service is
        // called.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(customerNumber))
            return BadRequest(new { error = "TFN credentials (Username, Password, Customer Number) could not be resolved from supplierapiaccessinfo or apiservers." });

        List<TfnDepotDto> list = await _tfnService.GetDepotsAsync(environment, username, password, customerNumber);
        return Ok(list);
    }
}
