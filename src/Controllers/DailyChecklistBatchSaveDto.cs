/*
 * Carries a batch request for one registration number over a list of dates, with Action defaulting
 * to "complete", plus optional employee, notes and a scan flag.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class DailyChecklistBatchSaveDto
    {
        public string RegNo { get; set; } = string.Empty;
        public List<DateTime> Dates { get; set; } = new List<DateTime>();
        public string Action { get; set; } = "complete";
        public string? EmployeeCode { get; set; }
        public string? ClNumber { get; set; }
        public bool IsScanned { get; set; }
        public string? Notes { get; set; }
    }
}
