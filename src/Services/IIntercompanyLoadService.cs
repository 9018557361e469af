using System;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Exchanges loads, invoices and credit notes with client companies over an intercompany link.
    /// </summary>
    public interface IIntercompanyLoadService
    {
        /// <summary>
        /// Gets the client's contracts.
        /// </summary>
        Task<IntercompanyClientStatusDto> GetClientContractsAsync(string debCode);

        /// <summary>
        /// Sends a load to the client.
        /// </summary>
        Task<IntercompanyLoadDispatchResult> CreateClientLoadAsync(
            int localLoadConNo,
            int contractNo,
            Controllers.CaptureLoadRequest request);

        /// <summary>
        /// Cancels the client load.
        /// </summary>
        Task<IntercompanyCancellationResult> CancelClientLoadAsync(
            int localLoadConNo,
            string reason,
            string user);

        /// <summary>
        /// Syncs load status to the client.
        /// </summary>
        Task<bool> SyncClientLoadStatusAsync(
            int localLoadConNo,
            bool isLoaded,
            bool isOffloaded,
            DateTime? offloadedDate = null);

        /// <summary>
        /// Sends a generated sales invoice to the client.
        /// </summary>
        Task<IntercompanyInvoiceDispatchResult> DispatchClientInvoiceAsync(
            int localLoadConNo,
            string invoiceNo,
            DateTime invoiceDate,
            string user,
            bool logProcessRun = true);

        /// <summary>
        /// Sends a generated credit note to the client.
        /// </summary>
        Task<IntercompanyCreditNoteDispatchResult> DispatchClientCreditNoteAsync(
            int localLoadConNo,
            string creditNoteNo,
            string originalInvoiceNo,
            DateTime creditDate,
            string creditType,
            decimal tons,
            decimal rate,
            decimal subtotal,
            decimal vat,
            decimal total,
            string? reason = null);

        /// <summary>
        /// Syncs pending client invoices and credit notes for local loads.
        /// </summary>
        Task<LoadPushSyncResultDto> SyncPendingClientLoadInvoicesAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "SYSTEM",
            CancellationToken cancellationToken = default);
    }
}
