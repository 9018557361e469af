/*
 * Plain data classes for intercompany work: a contract lookup row, a client link status holding a
 * list of those rows, and result objects for load dispatch, cancellation, invoice dispatch and
 * credit note dispatch. Each result pairs a Success flag with client-side identifiers that are
 * nullable and stay null when no client record is known. The classes hold no behaviour, so any
 * rules linking their fields are kept by the code that fills them.
 */
namespace Talnomex.Dashboard.Backend.Services
{
    public class IntercompanyContractLookupDto
    {
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = string.Empty;
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public int CommoditiesNo { get; set; }
        public string CommodityName { get; set; } = string.Empty;
        public string ShortDesc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Contracts starts as an empty list, so a status for an unlinked client can be returned with
    /// no contracts and read without a null check.
    /// </summary>
    public class IntercompanyClientStatusDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string ClientSystem { get; set; } = string.Empty;
        public bool IsLinked { get; set; }
        public string? Message { get; set; }
        public string ServerAccount { get; set; } = string.Empty;
        public string WebDbServer { get; set; } = string.Empty;
        public List<IntercompanyContractLookupDto> Contracts { get; set; } = new();
    }

    /// <summary>
    /// ClientLoadConNo is nullable, so a failed or unlinked dispatch can leave it null instead of
    /// reporting zero.
    /// </summary>
    public class IntercompanyLoadDispatchResult
    {
        public bool Success { get; set; }
        public int? ClientLoadConNo { get; set; }
        public string? ClientSystem { get; set; }
        public string? Message { get; set; }
    }

    public class IntercompanyCancellationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool IsLinked { get; set; }
        public int? ClientLoadConNo { get; set; }
        public string? ClientSystem { get; set; }
    }

    public class IntercompanyInvoiceDispatchResult
    {
        public bool Success { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool IsLinked { get; set; }
        public int LocalLoadConNo { get; set; }
        public int? ClientLoadConNo { get; set; }
        public string? ClientSystem { get; set; }
        public string? CarrierAccount { get; set; }
        public int DocumentsUploadedCount { get; set; }
        /// <summary>
        /// DocumentsUploaded is an alias with no storage of its own: reading or writing it goes to
        /// DocumentsUploadedCount, so setting either to 3 makes both read 3. A serializer that
        /// writes every public property writes both names with the same value.
        /// </summary>
        public int DocumentsUploaded { get => DocumentsUploadedCount; set => DocumentsUploadedCount = value; }
    }

    /// <summary>
    /// CreditorCreditPosted and SubLoadReopened start false and are set independently of Success,
    /// so a partial outcome can be recorded.
    /// </summary>
    public class IntercompanyCreditNoteDispatchResult
    {
        public bool Success { get; set; }
        public string OriginalInvoiceNo { get; set; } = string.Empty;
        public string CreditNoteNo { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool IsLinked { get; set; }
        public int LocalLoadConNo { get; set; }
        public int? ClientLoadConNo { get; set; }
        public string? ClientSystem { get; set; }
        public string? CarrierAccount { get; set; }
        public bool CreditorCreditPosted { get; set; }
        public bool SubLoadReopened { get; set; }
    }
}
