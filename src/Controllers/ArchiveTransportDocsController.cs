/*
 * Exposes HTTP endpoints for an archive job over transport documents: a preview for a cut-off
 * date, starting the job, reading its status and asking it to stop. Each action checks its input,
 * hands off to the injected IArchiveTransportDocsService and turns the result into an HTTP
 * response. The controller holds no job state of its own, so all job progress and state live in
 * the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class StartArchiveRequest
    {
        public string CutoffDate { get; set; } = string.Empty;
    }

    [ApiController]
    [Route("api/[controller]")]
    [Route("api/archive-transport-docs")]
    public class ArchiveTransportDocsController : ControllerBase
    {
        private readonly IArchiveTransportDocsService _archiveService;

        public ArchiveTransportDocsController(IArchiveTransportDocsService archiveService)
        {
            _archiveService = archiveService;
        }

        /// <summary>
        /// Given a cut-off date, returns the archive preview.
        /// </summary>
        [HttpGet("preview")]
        public async Task<IActionResult> GetPreview([FromQuery] string cutoffDate)
        {
            // DateTime.TryParse accepts any format the current culture can read, not only
            // YYYY-MM-DD.
            if (string.IsNullOrWhiteSpace(cutoffDate) || !DateTime.TryParse(cutoffDate, out var parsedDate))
            {
                return BadRequest(new { error = "Valid cutoffDate parameter (YYYY-MM-DD) is required." });
            }

            try
            {
                // Taking .Date drops any time of day, so the service always receives midnight of
                // the given day.
                var preview = await _archiveService.GetPreviewAsync(parsedDate.Date);
                return Ok(preview);
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes a 500 response whose body carries the
                // exception message.
                return StatusCode(500, new { error = "Error generating archive preview", details = ex.Message });
            }
        }

        /// <summary>
        /// Start the asynchronous archive job.
        /// </summary>
        [HttpPost("start")]
        [Authorize(Roles = "staff")]
        public async Task<IActionResult> StartArchive([FromBody] StartArchiveRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.CutoffDate) || !DateTime.TryParse(request.CutoffDate, out var parsedDate))
            {
                return BadRequest(new { error = "Valid CutoffDate (YYYY-MM-DD) must be specified." });
            }

            // Get user details from the signed-in session; the audit entry looks up the name for the code
            string userCode = User.Identity?.Name ?? string.Empty;
            // The user name starts as a copy of the code, and each one falls back on its own, so a
            // session with no name is recorded as ADMIN and Administrator.
            string userName = userCode;

            if (string.IsNullOrWhiteSpace(userCode))
            {
                userCode = "ADMIN";
            }
            if (string.IsNullOrWhiteSpace(userName))
            {
                userName = "Administrator";
            }

            // The service returns false when a job is already running, and this is reported to the
            // caller as 409 Conflict.
            bool started = await _archiveService.StartArchiveJobAsync(parsedDate.Date, userCode, userName);
            if (!started)
            {
                return Conflict(new { error = "An archive job is already in progress. Wait for it to finish or cancel it." });
            }

            return Ok(new { message = "Archive job started successfully.", status = _archiveService.GetJobStatus() });
        }

        /// <summary>
        /// Gets active/last archive job execution status.
        /// </summary>
        [HttpGet("status")]
        public IActionResult GetStatus()
        {
            var status = _archiveService.GetJobStatus();
            return Ok(status);
        }

        /// <summary>
        /// Request job cancellation.
        /// </summary>
        [HttpPost("cancel")]
        public IActionResult Cancel()
        {
            bool cancelled = _archiveService.CancelJob();
            // The response is 200 even when nothing was cancelled, so callers must check the
            // success flag.
            return Ok(new { success = cancelled, message = cancelled ? "Cancellation signal sent." : "No running job to cancel." });
        }
    }
}
