/*
 * Declares cashbook work: paged transaction queries and a summary, pulling payments from
 * Evolution, per-row and batch edits of marker, status, system type, allocation and account,
 * posting to Unalltrans, notes, deletion and remittance linking. Single-row marker, status and
 * system type edits return bool while their batch forms return an int. Every change takes the user
 * name as a string except notes and delete.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IBankManagerService
    {
        /// <summary>
        /// Paging and filters come in one query object and return a paged result.
        /// </summary>
        Task<PagedResult<EvoCashbookDto>> GetTransactionsAsync(CashbookQueryParams query);
        Task<CashbookSummaryDto> GetSummaryAsync();
        /// <summary>
        /// Defaults look back 30 days and use a batch size of 100.
        /// </summary>
        Task<PullPaymentsResultDto> PullPaymentsFromEvolutionAsync(int lookbackDays = 30, int batchSize = 100);

        // Marker/Status toggles
        Task<bool> ToggleMarkerAsync(long id, string marker, string user);
        /// <summary>
        /// Batch counterpart of the marker toggle, returning an int instead of a bool.
        /// </summary>
        Task<int> BatchUpdateMarkerAsync(List<long> ids, string marker, string user);
        Task<bool> UpdateStatusAsync(long id, string status, string user);
        Task<int> BatchUpdateStatusAsync(List<long> ids, string status, string user);

        // Allocation & account
        Task<bool> UpdateAllocationAsync(long id, string orderNo, string invoiceNumber, string user);
        Task<bool> UpdateAccountAsync(long id, string accountCode, string accountName, string user);
        /// <summary>
        /// Entry type and search both default to null.
        /// </summary>
        Task<IEnumerable<AccountLookupDto>> GetAccountsAsync(string entryType = null, string search = null);

        // System type
        Task<bool> UpdateSystemTypeAsync(long id, int systemType, string user);
        Task<int> BatchUpdateSystemTypeAsync(List<long> ids, int systemType, string user);
        Task<IEnumerable<SystemTypeLookupDto>> GetSystemTypesAsync();

        // Posting / batch operations
        Task<PostResultDto> PostToUnalltransAsync(long id, string user);
        /// <summary>
        /// The batch form returns one aggregate BatchPostResultDto for all ids.
        /// </summary>
        Task<BatchPostResultDto> BatchPostToUnalltransAsync(List<long> ids, string user);
        Task<bool> UpdateNotesAsync(long id, string notes);
        Task<bool> DeleteTransactionAsync(long id);

        // Remittance linking
        Task<IEnumerable<RemittanceLookupDto>> GetRemittancesAsync(string subcode = null, string search = null, bool onlyUnpaid = false);
        Task<ImportPaymentsResultDto> ImportPaymentsAsync(ImportPaymentsRequest request, string user);
        /// <summary>
        /// The remittance number is nullable, and marking as paid is a separate flag.
        /// </summary>
        Task<bool> LinkRemittanceAsync(long id, int? remittanceNo, bool markAsPaid, string user);
    }

}
