/*
 * Serves two read-only GET endpoints for fuel depots, one returning a single depot by id and one
 * listing all depots, each backed by a stored procedure run through
 * SqlServerHelpers.TryExecSpAsync. Each request opens a SqlLoggingContext, picks a target
 * environment from the caller's claims and headers, runs the procedure with that context, and
 * records on the context either the row count or the error. Rows are mapped to objects with Id,
 * Nombre and Descripcion, and every response uses the same success/message/data envelope, with
 * data set to an empty array on 404 and 500.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Services.SqlServerHelpers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers
{

    public partial class FuelDepotsController : ControllerBase   
    {
        // GET api/FuelDepots/{id}
        [HttpGet("{id}")]

        public async Task<IActionResult> GetFuelDepotById(int id)
        {
            long idDepot = Convert.ToInt64(id);

            // objeto anónimo esperando {"sp": "...", "params": {...}}
            var body = new { sp = "sp_ObtenerDepositoPorId", @params = new { id = idDepot } };
            // The logging context lives until the method ends, so every return path, including the
            // catch, can still call SetResult or SetError on it, and it is also handed to the
            // helper as logContext.
            using var _ = new SqlLoggingContext(HttpContext, Request.Path, body);
            try
            {
                // The header override applies only when the user has both the id and type claims
                // with these exact values. For example, such a caller sending x-subscription-env
                // "qa" gets environment "QA". Any other caller gets the uppercased GroupSid claim,
                // or "DEFAULT" when that claim is absent.
                var isTalnomex = HttpContext.User.Claims.Any(c => c.Type == "id" && c.Value == "1898") &&
                                  HttpContext.User.Claims.Any(c => c.Type == "type" && c.Value == "3");
                var impersonated = HttpContext.Request.Headers["x-subscription-env"].FirstOrDefault();
                var environment = isTalnomex && !string.IsNullOrEmpty(impersonated)
                    ? impersonated.ToUpper()
                    : HttpContext.User.FindFirstValue(System.Security.Claims.ClaimTypes.GroupSid)?.ToUpper() ?? "DEFAULT";
                // The route id is passed as the procedure parameter "id", widened to long.
                var (ok, data, error) = await SqlServerHelpers.TryExecSpAsync(
                    "sp_ObtenerDepositoPorId",
                    new Dictionary<string, object> { { "id", idDepot } },
                    logContext: _, environment: environment);
                // A failed call logs the helper's error, or "SP failed" when the error is null,
                // and returns 500 with that same possibly null error as the message.
                if (!ok) { _.SetError(error ?? "SP failed"); return StatusCode(500, new { success = false, message = error, data = Array.Empty<object>() }); }

                // Si el SP devuelve 0 filas
                if (data is not DataTable dt || dt.Rows.Count == 0)
                {
                    // A result that is not a DataTable is handled the same way as an empty table:
                    // it is logged as zero rows and returns 404.
                    _.SetResult(0);
                    return NotFound(new
                    {
                        success = false,
                        message = $"No se encontró el Depósito con id {id}",
                        data = Array.Empty<object>()
                    });
                }

                // Only the first row is read and any further rows are ignored. A DBNull Id makes
                // Convert.ToInt64 throw, which lands in the catch as a 500, while DBNull text
                // columns become empty strings.
                var row = dt.Rows[0];

                // Un registro
                var depotById = new
                {
                    Id = Convert.ToInt64(row["Id"]),
                    Nombre = Convert.ToString(row["Nombre"]),

                    Descripcion = Convert.ToString(row["Descripcion"])

                };
                // Registramos la cantidad de registros devueltos (1)
                _.SetResult(1);

                return Ok(new
                {
                    success = true,
                    message = "Registro obtenido correctamente",
                    data = depotById
                });
            }
            catch (Exception ex)
            {
                // Registramos el error en SqlLogging
                _.SetError(ex.Message);
                // The exception message is both logged and returned to the client in the body.
                return StatusCode(500, new
                {
                    success = false,
                    message = ex.Message,
                    data = Array.Empty<object>()
                });
            }
        }


        // GET api/FuelDepots
        [HttpGet]
        public async Task<IActionResult> GetFuelDepots()
        {
            var body = new { sp = "sp_ObtenerDepositosCombustibles" };
            using var _ = new SqlLoggingContext(HttpContext, Request.Path, body);
            try
            {
                // Detectar ambiente: Talnomex puede usar x-subscription-env
                var isTalnomex = HttpContext.User.Claims.Any(c => c.Type == "id" && c.Value == "1898") &&
                                  HttpContext.User.Claims.Any(c => c.Type == "type" && c.Value == "3");
                var impersonated = HttpContext.Request.Headers["x-subscription-env"].FirstOrDefault();
                var environment = isTalnomex && !string.IsNullOrEmpty(impersonated)
                    ? impersonated.ToUpper()
                    : HttpContext.User.FindFirstValue(System.Security.Claims.ClaimTypes.GroupSid)?.ToUpper() ?? "DEFAULT";

                // This procedure is called without a parameter dictionary.
                var (ok, data, error) = await SqlServerHelpers.TryExecSpAsync(
                    body.sp,
                    logContext: _,
                    environment: environment);
                if (!ok) { _.SetError(error ?? "SP failed"); return StatusCode(500, new { success = false, message = error, data = Array.Empty<object>() }); }

                // A null or non-DataTable result counts as zero rows, so it takes the 404 path
                // below.
                var dt = data as DataTable;
                var rowCount = dt?.Rows.Count ?? 0;
                _.SetResult(rowCount);

                if (rowCount == 0)
                {
                    _.SetResult(rowCount);
                    return NotFound(new
                    {
                        success = false,
                        message = "No se encontraron datos",
                        data = Array.Empty<object>()
                    });
                }

                // Lista
                var depots = new List<object>();

                // dt cannot be null here, because a null dt gives rowCount 0 and has already
                // returned.
                foreach (DataRow row in dt!.Rows)
                {
                    depots.Add(new
                    {
                        Id = Convert.ToInt64(row["Id"]),
                        Nombre = Convert.ToString(row["Nombre"]),
                        Descripcion = Convert.ToString(row["Descripcion"])
                    });
                }
                // Each row adds exactly one item, so this count matches rowCount, for example 5
                // rows give "Registros obtenidos: 5".
                _.SetResult(depots.Count);

                return Ok(new
                {
                    success = true,
                    message = $"Registros obtenidos: {depots.Count}",
                    data = depots
                });
            }

            catch (Exception ex)
            {
                _.SetError(ex.Message);
                // As in the single-depot endpoint, mapping errors such as a DBNull Id end up here
                // as a 500.
                return StatusCode(500, new
                {
                    success = false,
                    message = ex.Message,
                    data = Array.Empty<object>()
                });
            }

        }



    }
}
