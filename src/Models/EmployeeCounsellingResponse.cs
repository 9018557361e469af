using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// One page of counselling and briefing sessions with the summary counts of all matching rows.
    /// </summary>
    public class EmployeeCounsellingResponse
    {
        public List<EmployeeCounsellingDto> Items { get; set; } = new();
        public CounsellingSummaryDto Summary { get; set; } = new();
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
}
