// Stand-in for the depot's thermal slip printer (an 80mm receipt printer behind the Windows print
// spooler), a device this machine does not have. Each print job is written, one file per copy with
// its copy label on top, to the spool folder App_Data/print-spool under the program's base folder
// (THERMAL_PRINT_SPOOL overrides it), so a run shows what would have been printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace JALRODEX.Terminal.Core.Engines
{
    public static class ThermalPrinterService
    {
        public static string SpoolFolder =>
            Environment.GetEnvironmentVariable("THERMAL_PRINT_SPOOL") is { Length: > 0 } dir
                ? dir
                : Path.Combine(AppContext.BaseDirectory, "App_Data", "print-spool");

        /// <summary>Spools <paramref name="copies"/> copies of the slip text; false when nothing could be spooled.</summary>
        public static async Task<bool> PrintSlipDirectlyAsync(
            string slipText,
            byte[]? logoBytes,
            IEnumerable<string>? copyLabels = null,
            int copies = 1,
            string? csvBody = null,
            string? jobTitle = null,
            string? printerName = null)
        {
            if (string.IsNullOrWhiteSpace(slipText)) return false;
            try
            {
                Directory.CreateDirectory(SpoolFolder);
                var labels = copyLabels?.ToList() ?? new List<string>();
                var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var safeTitle = string.Concat((jobTitle ?? "Slip").Select(c => char.IsLetterOrDigit(c) ? c : '_'));
                for (var i = 0; i < Math.Max(1, copies); i++)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"[{printerName ?? "DEFAULT THERMAL PRINTER"}] {jobTitle}");
                    if (i < labels.Count && !string.IsNullOrWhiteSpace(labels[i])) sb.AppendLine($"*** {labels[i]} ***");
                    sb.Append(slipText);
                    if (!string.IsNullOrEmpty(csvBody)) sb.AppendLine().Append(csvBody);
                    await File.WriteAllTextAsync(Path.Combine(SpoolFolder, $"{stamp}_{safeTitle}_{i + 1}.txt"), sb.ToString());
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
