/*
 * Turns raw database cell values into strings, ints, nullable ints and decimals, mapping null and
 * DBNull to empty, zero or null. The helpers are static and share no state.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers {
    public partial class MaintenanceDashboardController : ControllerBase {
        private static string SafeStr(object val) {
            if (val == null || val == DBNull.Value) return string.Empty;
            // Byte arrays are decoded as UTF-8 text, because Convert.ToString would give back only
            // the type name.
            if (val is byte[] bytes) { return System.Text.Encoding.UTF8.GetString(bytes); }
            return Convert.ToString(val) ?? string.Empty;
        }
        private static int SafeInt(object val) {
            if (val == null || val == DBNull.Value) return 0;
            return Convert.ToInt32(val);
        }
        private static int? SafeNullableInt(object val) {
            // Returning null keeps a missing value distinct from zero, unlike SafeInt.
            if (val == null || val == DBNull.Value) return null;
            return Convert.ToInt32(val);
        }
        private static decimal SafeDecimal(object val) {
            if (val == null || val == DBNull.Value) return 0m;
            return Convert.ToDecimal(val);
        }
    }
}
