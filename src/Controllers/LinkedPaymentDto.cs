namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// A payment line of a statement reconciliation.
    /// </summary>
    public class LinkedPaymentDto : LinkedTransactionDto
    {
    }
}
