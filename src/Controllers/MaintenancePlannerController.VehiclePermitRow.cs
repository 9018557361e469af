using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenancePlannerController : ControllerBase
{
    // Builds one vehicle row: identifiers, the highest km limit found under the
    // fleet number or registration number, and the permits of both keys merged
    // (permits of the fleet number are added only when their code is not yet present).
    private static object BuildVehiclePermitRow(dynamic v, Dictionary<string, decimal> maxKmMap, Dictionary<string, List<object>> permitsMap)
    {
        // Null identifiers become empty strings so the lookups below skip them.
        string rego = v.RegistrationNo as string ?? "";
        string fleet = v.FleetNo as string ?? "";

        // Starts at zero, so a vehicle with no km limit under either key reports 0. Example: fleet
        // 12000, rego 15000 gives 15000.
        decimal maxKm = 0m;
        if (!string.IsNullOrEmpty(fleet) && maxKmMap.TryGetValue(fleet, out var fleetKm))
            maxKm = Math.Max(maxKm, fleetKm);
        if (!string.IsNullOrEmpty(rego) && maxKmMap.TryGetValue(rego, out var regoKm))
            maxKm = Math.Max(maxKm, regoKm);

        var permits = new List<dynamic>();
        if (!string.IsNullOrEmpty(rego) && permitsMap.TryGetValue(rego, out var regoPermits))
            permits.AddRange(regoPermits);
        if (!string.IsNullOrEmpty(fleet) && permitsMap.TryGetValue(fleet, out var fleetPermits))
        {
            foreach (dynamic item in fleetPermits)
            {
                // Registration-number permits are added first, so when both keys hold the same
                // permit code, the registration entry is kept and the fleet entry is skipped.
                // Duplicates within one key's list are not removed.
                if (!permits.Any(x => (bool)(x.PermitCode == item.PermitCode)))
                    permits.Add(item);
            }
        }

        return new
        {
            v.FleetNo,
            v.RegistrationNo,
            v.VehicleType,
            v.CrNumber,
            v.VehGroup,
            v.CofDate,
            MaxKm = maxKm,
            Permits = permits.Select(p => new { p.PermitCode, p.PermitName, p.PermitExpDate, p.DaysLeft }).ToList()
        };
    }
}
