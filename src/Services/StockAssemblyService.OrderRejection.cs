/*
 * Rejects a stock assembly order that is still awaiting approval, storing who rejected it, when
 * and why, and then writing an audit entry. The current status is read first, so the update runs
 * only after the order is known to exist and to be pending. Connection creation, current-user
 * lookup and audit logging come from members the partial class shares.
 */
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using Dapper;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;
    using Talnomex.Dashboard.Backend.Database;
    using Talnomex.Dashboard.Backend.Models;

    public partial class StockAssemblyService : IStockAssemblyService
    {
        public async Task<bool> RejectAssemblyOrderAsync(int assemblyId, RejectAssemblyRequest request, HttpContext httpContext = null)
        {
            // A missing or whitespace-only reason fails before any database work.
            if (string.IsNullOrWhiteSpace(request.Reason))
            {
                throw new ArgumentException("A rejection reason is required.");
            }

            string supervisor = GetCurrentUser(httpContext);
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                // Only orders awaiting approval may be rejected
                string currentStatus = await connection.ExecuteScalarAsync<string>(
                    "SELECT STATUS FROM stock_assembly_orders WHERE ASSEMBLY_ID = @Id;",
                    new { Id = assemblyId }
                );

                if (currentStatus == null)
                {
                    throw new KeyNotFoundException($"Assembly Order #{assemblyId} was not found.");
                }

                // The comparison ignores case, so "pending_approval" passes while "APPROVED"
                // throws.
                if (!currentStatus.Equals("PENDING_APPROVAL", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Order cannot be rejected because its current status is '{currentStatus}'.");
                }

                // Rejection reuses the approval columns to record the supervisor and the time of
                // the decision.
                string updateSql = @"
                UPDATE stock_assembly_orders SET
                    STATUS = 'REJECTED',
                    APPROVED_BY = @Supervisor,
                    APPROVED_DATE = NOW(),
                    REJECTION_REASON = @Reason
                WHERE ASSEMBLY_ID = @Id;";

                int rows = await connection.ExecuteAsync(updateSql, new { Id = assemblyId, Supervisor = supervisor, Reason = request.Reason.Trim() });
                // The audit entry is written only when a row actually changed, with the status
                // read earlier as the before-state.
                if (rows > 0)
                {
                    await _auditService.LogAsync("AssemblyOrder", assemblyId.ToString(), "REJECT", httpContext, new { Status = currentStatus }, new { Status = "REJECTED", Actor = supervisor, Reason = request.Reason.Trim() }, $"Rejected Assembly Order #{assemblyId}. Reason: {request.Reason.Trim()}");
                }

                // False means the update matched no row.
                return rows > 0;
            }
        }
    }
}
