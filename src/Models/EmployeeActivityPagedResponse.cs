using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// One page of employee activity rows with the filtered total and the open and completed counts.
    /// </summary>
    public class EmployeeActivityPagedResponse
    {
        public List<EmployeeActivity> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int OpenCount { get; set; }
        public int CompletedCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
}
