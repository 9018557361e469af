namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// A credit note line of a statement reconciliation.
    /// </summary>
    public class LinkedCreditNoteDto : LinkedTransactionDto
    {
    }
}
