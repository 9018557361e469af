/*
 * Admin HTTP endpoints for the IP bans held by the anti-brute-force service: one reports stats,
 * active bans and recent incidents, and three change bans (unban one IP, clear all, ban one IP
 * manually). Each change endpoint checks that the service field is set, calls the service, then
 * writes an audit entry through the audit service. A failed audit write is swallowed, so the ban
 * change already made stands and the response still reports success.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Validators;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanySetupController : ControllerBase
    {
        #region Anti-Brute Force Security Management

        [HttpGet("security/brute-force/status")]
        public IActionResult GetAntiBruteForceStatus()
        {
            // A missing service is answered with HTTP 200 and success false rather than an error
            // status, so callers must check the success flag.
            if (_antiBruteForceService == null)
            {
                return Ok(new { success = false, message = "Anti-Brute Force Service is not registered." });
            }

            var stats = _antiBruteForceService.GetStats();
            var activeBans = _antiBruteForceService.GetActiveBans();
            // The incident list is requested with a limit of 50 entries.
            var recentIncidents = _antiBruteForceService.GetRecentIncidents(50);

            return Ok(new
            {
                success = true,
                stats = stats,
                activeBans = activeBans,
                recentIncidents = recentIncidents
            });
        }

        [HttpPost("security/brute-force/unban")]
        public async Task<IActionResult> UnbanIp([FromBody] UnbanIpRequestDto dto)
        {
            // Input is validated before the service check, so a blank IP gets 400 even when the
            // service is absent.
            if (dto == null || string.IsNullOrWhiteSpace(dto.IpAddress))
            {
                return BadRequest(new { success = false, message = "IP Address is required to unban." });
            }

            if (_antiBruteForceService == null)
            {
                return Ok(new { success = false, message = "Anti-Brute Force Service is not registered." });
            }

            // The service receives the trimmed IP, but the audit entry and response message use
            // the raw value as sent.
            var unbanned = _antiBruteForceService.UnbanIp(dto.IpAddress.Trim());
            // By this point the unban has already been applied; an exception from the audit write
            // is ignored and does not change the response.
            try
            {
                await _auditService.LogAsync(
                    "AntiBruteForce",
                    dto.IpAddress,
                    "UNBAN",
                    HttpContext,
                    null,
                    null,
                    $"Manually unbanned IP {dto.IpAddress}",
                    null,
                    null
                );
            }
            catch { }

            // Success stays true even when the IP was not banned; the unbanned flag and message
            // tell the two cases apart.
            return Ok(new
            {
                success = true,
                unbanned = unbanned,
                message = unbanned ? $"IP {dto.IpAddress} was successfully unbanned." : $"IP {dto.IpAddress} was not in the active ban list."
            });
        }

        [HttpPost("security/brute-force/clear-all")]
        public async Task<IActionResult> ClearAllBans()
        {
            if (_antiBruteForceService == null)
            {
                return Ok(new { success = false, message = "Anti-Brute Force Service is not registered." });
            }

            // All bans are cleared before auditing, so a failed audit still leaves them cleared.
            _antiBruteForceService.ClearAllBans();
            try
            {
                await _auditService.LogAsync(
                    "AntiBruteForce",
                    "ALL",
                    "CLEAR_ALL",
                    HttpContext,
                    null,
                    null,
                    "Cleared all active Anti-Brute Force bans",
                    null,
                    null
                );
            }
            catch { }

            return Ok(new { success = true, message = "All active IP bans have been cleared." });
        }

        [HttpPost("security/brute-force/ban")]
        public async Task<IActionResult> ManuallyBanIp([FromBody] ManualBanRequestDto dto)
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.IpAddress))
            {
                return BadRequest(new { success = false, message = "IP Address is required." });
            }

            if (_antiBruteForceService == null)
            {
                return Ok(new { success = false, message = "Anti-Brute Force Service is not registered." });
            }

            // Zero or negative minutes fall back to 15, so -5 gives 15 and 30 stays 30.
            var duration = dto.DurationMinutes <= 0 ? 15 : dto.DurationMinutes;
            // A blank reason becomes the default text, and any other reason is trimmed.
            var reason = string.IsNullOrWhiteSpace(dto.Reason) ? "Manual administrator block" : dto.Reason.Trim();

            // The ban is applied before auditing, so a failed audit write does not undo it.
            _antiBruteForceService.BanIpManually(dto.IpAddress.Trim(), TimeSpan.FromMinutes(duration), reason);
            try
            {
                await _auditService.LogAsync(
                    "AntiBruteForce",
                    dto.IpAddress,
                    "MANUAL_BAN",
                    HttpContext,
                    null,
                    null,
                    $"Manually banned IP {dto.IpAddress} for {duration}m. Reason: {reason}",
                    null,
                    null
                );
            }
            catch { }

            return Ok(new { success = true, message = $"IP {dto.IpAddress} has been banned for {duration} minutes." });
        }

        #endregion
    }
}
