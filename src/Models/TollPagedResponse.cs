using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// One page of toll transactions with the summary over the whole filtered set.
    /// </summary>
    public class TollPagedResponse<T> : PagedResult<T>
    {
        public TollTransactionSummary Summary { get; set; } = new();
    }
}
