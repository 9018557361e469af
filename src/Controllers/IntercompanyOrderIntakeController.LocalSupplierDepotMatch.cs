using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        // Resolves the local depot that stands for the remote supplier's depot. It matches on
        // the remote depot code first. Failing that, it matches on the normalized depot name
        // among the depots this Store does business with. Depots linked online and depots
        // with a price list come first. Returns null when nothing matches.
        private static object MatchLocalSupplierDepot(
            System.Collections.Generic.List<dynamic> depots, int remoteDepotCode,
            string remoteDepotName, string partnerSupplierCode)
        {
            // A null partner code becomes empty, which later blocks priced depots in the name
            // match.
            var supp = (partnerSupplierCode ?? string.Empty).Trim();

            // 1. Remote supplier already told us exactly which depot they are - match on its code.
            if (remoteDepotCode > 0)
            {
                // The first pass only takes depots linked to the supplier online. Among those,
                // store-linked depots rank first, then priced ones, then the lowest code, so ties
                // resolve the same way every time.
                var exact = depots
                    .Where(d => d.IsSupOnlineLink == "Y" && Convert.ToInt32(d.DepotCode) == remoteDepotCode)
                    .OrderBy(d => string.Equals(Convert.ToString(d.StOnlineLink ?? ""), "Y", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(d => Convert.ToInt32(d.HasPriceList ?? 0) > 0 ? 0 : 1)
                    .ThenBy(d => Convert.ToInt32(d.DepotCode))
                    .FirstOrDefault();
                if (exact != null) return exact;

                // The second pass drops the link requirement, so any depot with this code can
                // match, with priced depots first.
                var byCode = depots
                    .Where(d => Convert.ToInt32(d.DepotCode) == remoteDepotCode)
                    .OrderBy(d => Convert.ToInt32(d.HasPriceList ?? 0) > 0 ? 0 : 1)
                    .ThenBy(d => Convert.ToInt32(d.DepotCode))
                    .FirstOrDefault();
                if (byCode != null) return byCode;
            }

            // 2. Match on the depot name among the depots this Store does business with.
            string targetNorm = NormalizeDepotName(remoteDepotName);
            // A name that normalizes to blank cannot match anything, so the method falls through
            // to null.
            if (!string.IsNullOrWhiteSpace(targetNorm))
            {
                // Unpriced depots linked to the supplier are always kept. Priced ones are kept
                // only when their OnlineCode equals the partner supplier code, so an empty code
                // drops every priced depot here.
                var kept = depots
                    .Where(d => d.IsSupOnlineLink == "Y"
                        && (Convert.ToInt32(d.HasPriceList ?? 0) == 0
                            || (!string.IsNullOrWhiteSpace(supp) && Convert.ToString(d.OnlineCode ?? "").Trim() == supp)))
                    .ToList();

                var nextActive = kept
                    .Where(d => NormalizeDepotName(Convert.ToString(d.DepotName) ?? "") == targetNorm)
                    .OrderBy(d => string.Equals(Convert.ToString(d.StOnlineLink ?? ""), "Y", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(d => Convert.ToInt32(d.HasPriceList ?? 0) > 0 ? 0 : 1)
                    .ThenBy(d => Convert.ToInt32(d.DepotCode))
                    .FirstOrDefault();
                if (nextActive != null) return nextActive;
            }

            return null;
        }
    }
}
