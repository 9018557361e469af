/*
 * Serves the dashboard's notification endpoints: a count summary, scheduled PDF reports stored in
 * usernotification, memos in usermessages, and a user directory read from workemail. Each action
 * resolves the caller with GetCallerUserCode and opens its own connection from the factory. Most
 * actions call TableExistsAsync first, so a database without a table returns empty results instead
 * of an error. Read endpoints catch query failures and return zero counts or empty lists, while
 * most write endpoints let failures propagate. Listing reports also purges rows older than seven
 * days before reading.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/notifications")]
    [Authorize]
    public class NotificationsController : ControllerBase
    {
        /// <summary>
        /// Injected factory. Each action creates its own connection and disposes it with `using
        /// var`, so no connection is shared between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        public NotificationsController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Resolves the identity used in every user filter below. Sources are tried in this order:
        /// authenticated name, X-User-Code header, X-User-Email header, userCode query value, then
        /// the literal "SUPPORT". The first non-blank source wins and is trimmed, so a request with
        /// no name and header X-User-Code " ab12 " yields "ab12".
        /// </summary>
        private string GetCallerUserCode()
        {
            if (!string.IsNullOrWhiteSpace(User?.Identity?.Name))
                return User.Identity.Name.Trim();
            // A header can carry several values, and StringValues.ToString joins them with commas,
            // so two X-User-Code values "a" and "b" produce "a,b".
            if (Request.Headers.TryGetValue("X-User-Code", out StringValues userCode) && !string.IsNullOrWhiteSpace(userCode))
                return userCode.ToString().Trim();
            if (Request.Headers.TryGetValue("X-User-Email", out StringValues email) && !string.IsNullOrWhiteSpace(email))
                return email.ToString().Trim();
            if (Request.Query.TryGetValue("userCode", out StringValues qUserCode) && !string.IsNullOrWhiteSpace(qUserCode))
                return qUserCode.ToString().Trim();
            return "SUPPORT";
        }

        /// <summary>
        /// Looks the table up in the current schema (DATABASE(), MySQL syntax) and compares names
        /// case-insensitively. Any exception, such as missing access to INFORMATION_SCHEMA, is
        /// returned as false, so callers treat the table as absent.
        /// </summary>
        private static async Task<bool> TableExistsAsync(IDbConnection conn, string tableName)
        {
            try
            {
                var sql = @"
                    SELECT COUNT(1) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = LOWER(@TableName)";
                var count = await conn.ExecuteScalarAsync<int>(sql, new { TableName = tableName });
                return count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the badge counts from three independent blocks. Each block has its own existence
        /// check and try/catch, so a failure in one leaves only that count at 0.
        /// </summary>
        [HttpGet("summary")]
        public async Task<IActionResult> GetSummary()
        {
            var userCode = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();

            // 1. Unviewed scheduled reports (within 7 days)
            int unviewedReports = 0;
            if (await TableExistsAsync(conn, "usernotification"))
            {
                try
                {
                    // Counts reports addressed to the caller or to 'ALL' that are not viewed, with
                    // NULL counted as 'N', and dated within the last 7 calendar days.
                    var rSql = @"
                        SELECT COUNT(*) FROM usernotification 
                        WHERE (UNUSER = @UserCode OR UNUSER = 'ALL')
                          AND COALESCE(UNVIEWED, 'N') = 'N'
                          AND UNDATE >= DATE_SUB(CURRENT_DATE(), INTERVAL 7 DAY)";
                    unviewedReports = await conn.ExecuteScalarAsync<int>(rSql, new { UserCode = userCode });
                }
                catch { }
            }

            // 2. Unread memos & priority emails
            int unreadMessages = 0;
            int urgentMessages = 0;
            if (await TableExistsAsync(conn, "usermessages"))
            {
                try
                {
                    var mCountSql = @"
                        SELECT COUNT(*) FROM usermessages 
                        WHERE (to_user = @UserCode OR to_user = 'ALL')
                          AND is_read = 0 
                          AND is_deleted_by_recipient = 0";
                    unreadMessages = await conn.ExecuteScalarAsync<int>(mCountSql, new { UserCode = userCode });

                    // This counts a subset of the previous query's rows, which is why
                    // urgentMessages is not added into totalUnread.
                    var mUrgentSql = @"
                        SELECT COUNT(*) FROM usermessages 
                        WHERE (to_user = @UserCode OR to_user = 'ALL')
                          AND is_read = 0 
                          AND priority = 'URGENT'
                          AND is_deleted_by_recipient = 0";
                    urgentMessages = await conn.ExecuteScalarAsync<int>(mUrgentSql, new { UserCode = userCode });
                }
                catch { }
            }

            // 3. Documents in the ingestion queue pending verification
            int pendingSubVerifications = 0;
            if (await TableExistsAsync(conn, "document_ingestion_queue"))
            {
                try
                {
                    // Not filtered by user, so every caller gets the same queue count.
                    var queueSql = @"
                        SELECT COUNT(*) FROM document_ingestion_queue 
                        WHERE status = 'PENDING_VERIFICATION'";
                    pendingSubVerifications = await conn.ExecuteScalarAsync<int>(queueSql);
                }
                catch { }
            }

            // Example: 2 unviewed reports, 3 unread messages of which 1 is urgent, and 0 queued
            // documents give totalUnread 5 and hasUrgentActions true.
            return Ok(new
            {
                userCode,
                unviewedReports,
                unreadMessages,
                urgentMessages,
                pendingSubVerifications,
                totalUnread = unviewedReports + unreadMessages + pendingSubVerifications,
                hasUrgentActions = urgentMessages > 0 || pendingSubVerifications > 0
            });
        }

        // ======================================================
        // REPORTS (Scheduled PDFs)
        // ======================================================
        [HttpGet("reports")]
        public async Task<IActionResult> GetReports()
        {
            var userCode = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();

            // A missing table returns the same empty shape the client gets after a query failure.
            if (!await TableExistsAsync(conn, "usernotification"))
            {
                return Ok(new { data = new List<object>() });
            }

            // The purge runs on every listing call and deletes old rows for all users, not only
            // the caller. An error in the purge or the select falls through to the catch and
            // returns an empty list.
            try
            {
                // Cleanup records older than 7 days automatically
                await conn.ExecuteAsync(@"
                    DELETE FROM usernotification 
                    WHERE UNDATE < DATE_SUB(CURRENT_DATE(), INTERVAL 7 DAY)");

                // HasPdf is computed as 1 or 0 so the listing never carries the PDF bytes. Rows
                // come newest first by date and then time, capped at 100.
                var sql = @"
                    SELECT 
                        AUTONO AS Id,
                        UNDATE AS ReportDate,
                        UNTIME AS ReportTime,
                        UNUSER AS UserCode,
                        COALESCE(UNVIEWED, 'N') AS Viewed,
                        UNVDATE AS ViewedDate,
                        UNVTIME AS ViewedTime,
                        COALESCE(UNDESCRIPTION, 'Scheduled Report') AS Description,
                        CASE WHEN UNREPORT IS NOT NULL AND LENGTH(UNREPORT) > 0 THEN 1 ELSE 0 END AS HasPdf
                    FROM usernotification
                    WHERE (UNUSER = @UserCode OR UNUSER = 'ALL')
                    ORDER BY UNDATE DESC, UNTIME DESC
                    LIMIT 100";

                var items = await conn.QueryAsync(sql, new { UserCode = userCode });
                return Ok(new { data = items.ToList() });
            }
            catch
            {
                return Ok(new { data = new List<object>() });
            }
        }

        /// <summary>
        /// With download=true the PDF is sent as an attachment. Otherwise it is sent inline so a
        /// browser can show it in place. Opening it also marks the report viewed.
        /// </summary>
        [HttpGet("reports/{id}/pdf")]
        public async Task<IActionResult> GetReportPdf(int id, [FromQuery] bool download = false)
        {
            var userCode = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();
            var report = await conn.QueryFirstOrDefaultAsync(@"
                SELECT AUTONO, UNDESCRIPTION, UNREPORT, UNVIEWED 
                FROM usernotification 
                WHERE AUTONO = @Id", new { Id = id });

            // Only a NULL blob gives 404. A zero-length blob passes this check and is returned as
            // an empty file.
            if (report == null || report.UNREPORT == null)
            {
                return NotFound(new { message = "Report document not found or empty." });
            }

            // Mark as viewed automatically when downloaded/loaded
            await conn.ExecuteAsync(@"
                UPDATE usernotification 
                SET UNVIEWED = 'Y', UNVDATE = CURRENT_DATE(), UNVTIME = CURRENT_TIME() 
                WHERE AUTONO = @Id AND UNUSER = @UserCode", new { Id = id, UserCode = userCode });

            // The dynamic row exposes the blob column as object, so it is cast to byte[] for
            // File().
            byte[] pdfData = (byte[])report.UNREPORT;
            string desc = report.UNDESCRIPTION ?? $"Report_{id}";
            // Removes characters that are invalid in file names on the host OS and turns spaces
            // into underscores. For example, "Sales/Q1 Report" becomes "SalesQ1_Report.pdf". A
            // NULL description falls back to "Report_{id}".
            string safeDesc = string.Concat(desc.Split(System.IO.Path.GetInvalidFileNameChars())).Replace(" ", "_") + ".pdf";

            if (download)
            {
                return File(pdfData, "application/pdf", safeDesc);
            }
            else
            {
                // The header is set by hand because passing a file name to File() would make the
                // response an attachment rather than inline.
                Response.Headers["Content-Disposition"] = $"inline; filename=\"{safeDesc}\"";
                return File(pdfData, "application/pdf");
            }
        }

        /// <summary>
        /// Runs the same update as the PDF endpoint. Only rows whose UNUSER equals the caller
        /// exactly are changed, so rows addressed to 'ALL' stay unviewed. The success message is
        /// returned even when no row matched.
        /// </summary>
        [HttpPost("reports/{id}/viewed")]
        public async Task<IActionResult> MarkReportViewed(int id)
        {
            var userCode = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();
            await conn.ExecuteAsync(@"
                UPDATE usernotification 
                SET UNVIEWED = 'Y', UNVDATE = CURRENT_DATE(), UNVTIME = CURRENT_TIME() 
                WHERE AUTONO = @Id AND UNUSER = @UserCode", new { Id = id, UserCode = userCode });
            return Ok(new { message = "Report marked as viewed" });
        }

        [HttpDelete("reports/{id}")]
        public async Task<IActionResult> DeleteReport(int id)
        {
            var userCode = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();
            // success reports whether a row matched both the id and the caller, so an unknown id
            // returns success false with a 200 status.
            var rows = await conn.ExecuteAsync("DELETE FROM usernotification WHERE AUTONO = @Id AND UNUSER = @UserCode", new { Id = id, UserCode = userCode });
            return Ok(new { success = rows > 0, message = "Report removed" });
        }

        // ======================================================
        // MESSAGES & MEMOS
        // ======================================================
        [HttpGet("messages")]
        public async Task<IActionResult> GetMessages([FromQuery] string folder = "inbox")
        {
            var userCode = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();

            // Anything other than "sent" in any letter case, including null or an unknown value,
            // is treated as the inbox.
            string currentFolder = folder?.ToLowerInvariant() == "sent" ? "sent" : "inbox";

            if (!await TableExistsAsync(conn, "usermessages"))
            {
                return Ok(new { folder = currentFolder, data = new List<object>() });
            }

            try
            {
                var messages = new List<object>();
                if (currentFolder == "sent")
                {
                    // The sent view resolves the recipient's display name through workemail and
                    // falls back to the raw code when there is no match. It hides messages the
                    // sender soft-deleted.
                    var sql = @"
                        SELECT 
                            m.id,
                            m.from_user,
                            m.to_user,
                            COALESCE(w.SLNNAME, m.to_user) AS to_user_name,
                            m.subject,
                            m.message,
                            m.priority,
                            m.reference_no,
                            m.is_read,
                            m.created_at,
                            m.read_at
                        FROM usermessages m
                        LEFT JOIN workemail w ON m.to_user = w.SLNCODE
                        WHERE m.from_user = @UserCode AND m.is_deleted_by_sender = 0
                        ORDER BY m.created_at DESC LIMIT 100";
                    messages = (await conn.QueryAsync(sql, new { UserCode = userCode })).ToList();
                }
                else
                {
                    // The inbox includes broadcasts to 'ALL', resolves the sender's name, and
                    // hides messages the recipient soft-deleted.
                    var sql = @"
                        SELECT 
                            m.id,
                            m.from_user,
                            COALESCE(w.SLNNAME, m.from_user) AS from_user_name,
                            m.to_user,
                            m.subject,
                            m.message,
                            m.priority,
                            m.reference_no,
                            m.is_read,
                            m.created_at,
                            m.read_at
                        FROM usermessages m
                        LEFT JOIN workemail w ON m.from_user = w.SLNCODE
                        WHERE (m.to_user = @UserCode OR m.to_user = 'ALL')
                          AND m.is_deleted_by_recipient = 0
                        ORDER BY m.created_at DESC LIMIT 100";
                    messages = (await conn.QueryAsync(sql, new { UserCode = userCode })).ToList();
                }

                return Ok(new { folder = currentFolder, data = messages });
            }
            catch
            {
                return Ok(new { folder = currentFolder, data = new List<object>() });
            }
        }

        /// <summary>
        /// Request body for SendMessage. ToUser and Message default to empty strings so model
        /// binding never leaves them null.
        /// </summary>
        public class SendMessageDto
        {
            public string ToUser { get; set; } = string.Empty;
            public string? Subject { get; set; }
            public string Message { get; set; } = string.Empty;
            /// <summary>
            /// Any value other than URGENT in any letter case is stored as NORMAL. See the
            /// normalization in SendMessage.
            /// </summary>
            public string Priority { get; set; } = "NORMAL"; // NORMAL or URGENT
            public string? ReferenceNo { get; set; }
        }

        [HttpPost("messages")]
        public async Task<IActionResult> SendMessage([FromBody] SendMessageDto dto)
        {
            // Validation runs before a connection is opened, so bad input never touches the
            // database.
            if (string.IsNullOrWhiteSpace(dto.ToUser) || string.IsNullOrWhiteSpace(dto.Message))
                return BadRequest(new { message = "Recipient and message body are required." });

            var fromUser = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();

            if (!await TableExistsAsync(conn, "usermessages"))
            {
                return BadRequest(new { message = "Message service is not initialized on this database." });
            }

            // Both statements run as one batch on the same connection, so LAST_INSERT_ID returns
            // the id generated by this insert.
            var sql = @"
                INSERT INTO usermessages (from_user, to_user, subject, message, priority, reference_no, is_read, created_at)
                VALUES (@FromUser, @ToUser, @Subject, @Message, @Priority, @ReferenceNo, 0, NOW());
                SELECT LAST_INSERT_ID();";

            // Inputs are normalized before storage. A null subject becomes "Quick Memo", but a
            // whitespace-only subject trims to an empty string. Priority "urgent" is stored as
            // "URGENT", and "high" is stored as "NORMAL".
            var newId = await conn.ExecuteScalarAsync<int>(sql, new
            {
                FromUser = fromUser,
                ToUser = dto.ToUser.Trim(),
                Subject = dto.Subject?.Trim() ?? "Quick Memo",
                Message = dto.Message.Trim(),
                Priority = string.Equals(dto.Priority, "URGENT", StringComparison.OrdinalIgnoreCase) ? "URGENT" : "NORMAL",
                ReferenceNo = dto.ReferenceNo?.Trim()
            });

            return Ok(new { success = true, messageId = newId, message = "Message dispatched to recipient!" });
        }

        [HttpPost("messages/{id}/read")]
        public async Task<IActionResult> MarkMessageRead(int id)
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            // A missing table returns 200 with no body, unlike the message object returned after a
            // successful update.
            if (!await TableExistsAsync(conn, "usermessages")) return Ok();

            await conn.ExecuteAsync(@"
                UPDATE usermessages 
                SET is_read = 1, read_at = NOW() 
                WHERE id = @Id", new { Id = id });
            return Ok(new { message = "Message marked as read" });
        }

        [HttpDelete("messages/{id}")]
        public async Task<IActionResult> DeleteMessage(int id, [FromQuery] string folder = "inbox")
        {
            var userCode = GetCallerUserCode();
            using var conn = _dbConnectionFactory.CreateConnection();
            if (!await TableExistsAsync(conn, "usermessages")) return Ok();

            // Deletion is soft and per side. The row stays, and only the sender or recipient flag
            // is set, so the other party still sees the message. Each branch also requires the
            // caller to be that side's user.
            if (folder?.ToLowerInvariant() == "sent")
            {
                await conn.ExecuteAsync(@"
                    UPDATE usermessages SET is_deleted_by_sender = 1 
                    WHERE id = @Id AND from_user = @UserCode", new { Id = id, UserCode = userCode });
            }
            else
            {
                await conn.ExecuteAsync(@"
                    UPDATE usermessages SET is_deleted_by_recipient = 1 
                    WHERE id = @Id AND to_user = @UserCode", new { Id = id, UserCode = userCode });
            }
            return Ok(new { message = "Message deleted" });
        }

        [HttpGet("users")]
        public async Task<IActionResult> GetUsers()
        {
            using var conn = _dbConnectionFactory.CreateConnection();
            if (!await TableExistsAsync(conn, "workemail"))
            {
                return Ok(new { data = new List<object>() });
            }

            try
            {
                // Blank or NULL names fall back to the code, but sorting still uses the raw
                // SLNNAME, so those users sort by their empty or NULL value and not by the
                // displayed code.
                var sql = @"
                    SELECT 
                        SLNCODE AS Code,
                        COALESCE(NULLIF(TRIM(SLNNAME), ''), SLNCODE) AS Name,
                        EMAIL AS Email
                    FROM workemail
                    ORDER BY SLNNAME ASC";
                var users = await conn.QueryAsync(sql);
                return Ok(new { data = users.ToList() });
            }
            catch
            {
                return Ok(new { data = new List<object>() });
            }
        }
    }
}
