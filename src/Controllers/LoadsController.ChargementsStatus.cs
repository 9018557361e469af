using System;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class LoadsController : ControllerBase
    {
        [HttpPatch("{id}/status")]
        public async Task<IActionResult> UpdateStatus(int id, [FromBody] StatusUpdateRequest request)
        {
            using var connection = DatabaseConfig.GetConnection();

            var previousStatus = await connection.ExecuteScalarAsync<string>(
                "SELECT status_chargement FROM chargements WHERE id = @id", new { id = id });

            await connection.ExecuteAsync(
                "UPDATE chargements SET status_chargement = @status, updated_by = @updatedBy WHERE id = @id",
                new { status = request.Status, updatedBy = request.UpdatedBy, id = id });

            // Log status change
            if (previousStatus != null && previousStatus != request.Status)
            {
                await connection.ExecuteAsync(@"
                    INSERT INTO status_logs (chargement_id, previous_status, new_status, changed_by, email_action)
                    VALUES (@chargementId, @previousStatus, @newStatus, @changedBy, @emailAction)",
                    new
                    {
                        chargementId = id,
                        previousStatus,
                        newStatus = request.Status,
                        changedBy = request.UpdatedBy,
                        emailAction = "dispatched"
                    });
            }

            // --- Email dispatch (isolated, fire-and-forget) ---
            _ = Task.Run(async () =>
            {
                try
                {
                    using var emailConn = DatabaseConfig.GetConnection();
                    var loadData = await emailConn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT cf.telephone, cf.client_name, c.statut_camion FROM chargements c LEFT JOIN clients_final cf ON c.idclient = cf.idclient WHERE c.id = @id",
                        new { id = id });

                    string? driverPhone = null;
                    string? driverName = null;
                    string clientEmail = "client@dispatch.example"; // fallback — dispatch is best-effort
                    string chargementId = id.ToString();
                    decimal montantTotal = 0;

                    if (loadData != null)
                    {
                        driverPhone = (string?)loadData.telephone;
                        driverName = (string?)loadData.client_name;
                        var statutCamion = (string?)loadData.statut_camion;
                        if (!string.IsNullOrWhiteSpace(statutCamion))
                        {
                            try
                            {
                                var statutData = JsonSerializer.Deserialize<JsonElement>(statutCamion);
                                if (statutData.TryGetProperty("chauffeurNom", out var nomProp))
                                    driverName = nomProp.GetString();
                                if (statutData.TryGetProperty("ci_camionneur", out var phoneProp))
                                    driverPhone = phoneProp.GetString();
                            }
                            catch { }
                        }
                    }

                    await EmailService.SendAsync(clientEmail, EmailTemplate.Dispatched(chargementId, driverPhone, driverName));

                    if (request.Status == "delivered")
                    {
                        await EmailService.SendAsync(clientEmail, EmailTemplate.Delivered(chargementId, montantTotal));
                    }

                    // Log msisdn for bridge (iPhone SMS integration)
                    if (loadData != null)
                    {
                        var msisdnData = new { chargementId, montant = montantTotal.ToString("N0"), clientEmail, clientPhone = (string?)loadData.telephone, playerPhone = "", timestamp = DateTime.UtcNow };
                        EmailService.LogMsisdn(msisdnData);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Dispatch] Email failed: {ex.Message}");
                }
            });

            return Ok(new { success = true, message = "Status updated" });
        }
    }
}
