using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// One page of employee warnings with the counts of all warnings matching the filters.
    /// </summary>
    public class EmployeeWarningsResponse
    {
        public List<EmployeeWarning> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int ActiveCount { get; set; }
        public int ExpiredCount { get; set; }
        public int SeriousFinalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
}
