/*
 * Turns a MySqlConnector exception into a short sentence a user can read. FormatFriendlyMySqlError
 * tests the message against patterns in a fixed order: value too long, value cannot be null, value
 * out of range, duplicate entry, and foreign key failure. For the column-based patterns it passes
 * the quoted column name to a mapping method. That method looks up a set phrase by the lower-cased
 * name, or falls back to GetFriendlyColumnLabel to build a label from the name itself. A message
 * that matches none of the patterns is reduced to its first line.
 */
#nullable enable
using System;
using System.Text.RegularExpressions;

namespace Talnomex.Dashboard.Backend.Database
{
    public static class DbErrorHelper
    {
        // Converts raw MySQL exception message into a friendly, full-sentence message
        public static string FormatFriendlyMySqlError(MySqlConnector.MySqlException myEx)
        {
            // A null exception gets a generic sentence instead of being inspected.
            if (myEx == null)
                return "An unexpected database error occurred.";

            // A null message becomes empty, so the matching below still runs and ends in "Database
            // operation failed."
            var raw = myEx.Message ?? string.Empty;

            // Common patterns we want to convert
            // 1) Data too long for column 'X'
            var m = Regex.Match(raw, "Data too long for column '([^']+)'", RegexOptions.IgnoreCase);
            // The checks run in order and the first match returns, so a message that fits several
            // patterns is reported by the earliest one.
            if (m.Success)
            {
                var col = m.Groups[1].Value.Trim();
                return MapColumnToFriendlyTooLong(col);
            }

            // 2) Column 'X' cannot be null
            m = Regex.Match(raw, "Column '([^']+)' cannot be null", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var col = m.Groups[1].Value.Trim();
                return MapColumnToFriendlyRequired(col);
            }

            // 3) Out of range value for column 'X'
            m = Regex.Match(raw, "Out of range value for column '([^']+)'", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var col = m.Groups[1].Value.Trim();
                // For example, column "orderLiter" gives "Value for Order Liter is out of
                // allowable range".
                return "Value for " + GetFriendlyColumnLabel(col) + " is out of allowable range";
            }

            // 4) Duplicate entry
            if (raw.Contains("Duplicate entry", StringComparison.OrdinalIgnoreCase))
            {
                // This matches the phrase anywhere in the message and does not name the duplicated
                // column or value.
                return "A record with this reference or number already exists.";
            }

            // 5) Foreign key / constraint problems
            if (raw.Contains("foreign key constraint fails", StringComparison.OrdinalIgnoreCase))
            {
                return "Referenced record does not exist or cannot be modified.";
            }

            // Fallback: return first line of the original message (avoid overly technical content)
            var firstLine = raw.Split(new[] { "\r\n", "\n", " at " }, StringSplitOptions.None)[0].Trim();
            // Only text before the first CRLF, LF or " at " is kept, so "Timeout at step 2"
            // becomes "Timeout". A result that is empty or only whitespace gets the generic
            // sentence.
            return string.IsNullOrWhiteSpace(firstLine) ? "Database operation failed." : firstLine;
        }

        // Column-specific templates for "too long" errors
        public static string MapColumnToFriendlyTooLong(string col)
        {
            // Lower-casing makes the lookup case-insensitive. Any name not listed falls through to
            // the generic label.
            return col.ToLowerInvariant() switch
            {
                "externaldocket" => "External docket is too long",
                "externalorderno" => "External order is too long",
                "kwsorder" => "Docket number is too long",
                "pastelref" => "Pastel reference is too long",
                "horseregno" => "Vehicle registration is too long",
                "fleetno" => "Fleet number is too long",
                "drivernumber" => "Driver number is too long",
                "subcode" => "Subcontractor code is too long",
                "controllernotification" => "Controller notification is too long",
                "acontrollernotification" => "Assistant controller notification is too long",
                "costgroup" => "Costing centre code is too long",
                "vehgroup" => "Vehicle group code is too long",
                "depotcode" => "Depot code is too long",
                "cancelby" => "Cancelled by is too long",
                "oilorder" => "Oil order is too long",
                "onlineorderno" => "Online order number is too long",
                "tfnorderno" => "TFN order number is too long",
                "tfnvirtualcardnumber" => "Virtual card number is too long",
                "stsuborderno" => "Subcontractor order number is too long",
                _ => GetFriendlyColumnLabel(col) + " is too long"
            };
        }

        public static string MapColumnToFriendlyRequired(string col)
        {
            return col.ToLowerInvariant() switch
            {
                "horseregno" => "Vehicle registration is required",
                "fleetno" => "Fleet number is required",
                "depotcode" => "Depot is required",
                "orderliter" => "Order litres is required",
                "depotprice" => "Depot price is required",
                _ => GetFriendlyColumnLabel(col) + " is required"
            };
        }

        // Make a friendly column label (e.g., "Vehicle registration")
        public static string GetFriendlyColumnLabel(string col)
        {
            // Empty or whitespace names become "Field".
            if (string.IsNullOrWhiteSpace(col)) return "Field";

            // Replace underscores and split camelCase
            var label = col.Replace("_", " ");
            // Insert space between a lowercase and an uppercase letter
            label = Regex.Replace(label, "([a-z])([A-Z])", "$1 $2");
            // Title-case each word
            label = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(label.ToLowerInvariant());
            // Worked example: "externalDocket_no" becomes "externalDocket no", then "external
            // Docket no", and finally "External Docket No". The split on case changes happens
            // before lower-casing, so an all-lowercase name such as "depotcode" stays one word,
            // "Depotcode". Title-casing follows the current culture.
            return label;
        }
    }
}
