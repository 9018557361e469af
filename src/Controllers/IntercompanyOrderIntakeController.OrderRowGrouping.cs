using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        // Group the rows by order number in memory so one request shows with its item lines.
        private Dictionary<object, List<object>> GroupOrderRows(IEnumerable<dynamic> rows)
        {
            // Sorting first creates the groups in ascending order number, and the stable sort
            // keeps each order's item lines in input order. Order numbers that are not numeric
            // throw.
            return rows
                .OrderBy(r => Convert.ToInt32(r.ORDERNO))
                .GroupBy(t => Convert.ToInt32(t.ORDERNO))
                .ToDictionary(g => g.Key, g => g.ToList());
        }
    }
}
