/*
 * Builds a trimmed, upper-invariant key from the code, or from the name when the code is blank.
 */
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceDashboardController : ControllerBase
{
    internal static string NormalizeCodeOrName(string code, string name)
    {
        // Blank code with a null name gives an empty string.
        if (string.IsNullOrWhiteSpace(code)) return (name ?? string.Empty).Trim().ToUpperInvariant();
        return code.Trim().ToUpperInvariant();
    }
}
