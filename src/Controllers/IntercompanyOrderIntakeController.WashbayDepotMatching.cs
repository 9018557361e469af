/*
 * Matches a partner's remote washbay depot and wash type to entries in the local mapping catalog.
 * The partner's supplier codes are first gathered into a case-insensitive set, and that set
 * narrows both depot and wash-type matching. Depot matching tries several rules in a fixed order
 * and returns the first hit; within a rule, online-linked depots come first, then depots with a
 * price list, then the lowest local depot code. The matched local depot code then drives wash-type
 * resolution, which reports the rule that produced its result.
 */
using System.Data;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    /// <summary>
    /// A null partner, or a missing or blank field, adds nothing, so the set can be empty. Two
    /// codes differing only by case collapse into one entry.
    /// </summary>
    private static HashSet<string> BuildPartnerWashbaySupplierCodes(dynamic partner)
    {
        HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (partner != null)
        {
            // The inner null-coalescing gives Convert.ToString a non-null value, and Trim keeps
            // padded codes from failing to match.
            string sourceCode = Convert.ToString(partner.washbay_supplier_code ?? "")?.Trim() ?? "";
            string supplierCode = Convert.ToString(partner.supplier_code ?? "")?.Trim() ?? "";

            if (!string.IsNullOrWhiteSpace(sourceCode))
            {
                codes.Add(sourceCode);
            }

            if (!string.IsNullOrWhiteSpace(supplierCode))
            {
                codes.Add(supplierCode);
            }
        }

        return codes;
    }

    /// <summary>
    /// Returns null when no rule matches. The rules run in this order: supplier-owned depots with
    /// the remote code; any depot with that code that is online-linked, has no supplier, or is tied
    /// by a wash-type link; wash-type links naming the remote code, mapped back to their depots;
    /// and last, a normalized-name match among supplier-owned depots.
    /// </summary>
    private static LocalSupplierWashbayDepotRow? MatchLocalSupplierWashbayDepot(
        WashbayMappingCatalog catalog,
        int remoteDepotCode,
        string remoteDepotName,
        HashSet<string> partnerSupplierCodes)
    {
        // An empty partner set leaves this list empty, which turns off both the first rule and the
        // name rule.
        List<LocalSupplierWashbayDepotRow> supplierDepots = partnerSupplierCodes.Count > 0
            ? catalog.Depots.Where(
                    (LocalSupplierWashbayDepotRow d) =>
                        !string.IsNullOrWhiteSpace(d.StSupplier) && partnerSupplierCodes.Contains(d.StSupplier))
                .ToList()
            : new List<LocalSupplierWashbayDepotRow>();

        if (remoteDepotCode > 0 && supplierDepots.Count > 0)
        {
            // Example: two depots share the remote code, one with link "N" and a price list, one
            // with link "Y" and no price list; the "Y" depot wins because the online flag is
            // sorted first.
            LocalSupplierWashbayDepotRow? supplierMatch = supplierDepots
                .Where((LocalSupplierWashbayDepotRow d) => d.StDepotCode == remoteDepotCode)
                .OrderBy((LocalSupplierWashbayDepotRow d) => d.StOnlineLink == "Y" ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.HasPriceList ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.DepotCode)
                .FirstOrDefault();
            if (supplierMatch != null)
            {
                return supplierMatch;
            }
        }

        // A remote code of zero or less skips all three code-based rules, leaving only the name
        // match.
        if (remoteDepotCode > 0)
        {
            LocalSupplierWashbayDepotRow? codeMatch = catalog.Depots
                .Where(
                    (LocalSupplierWashbayDepotRow d) =>
                        d.StDepotCode == remoteDepotCode &&
                        (d.StOnlineLink == "Y" ||
                         string.IsNullOrWhiteSpace(d.StSupplier) ||
                         catalog.WashTypeLinks.Any(
                             (LocalWashTypeLinkRow l) =>
                                 l.DepotCode == d.DepotCode &&
                                 (l.SupplierDepotCode == remoteDepotCode || partnerSupplierCodes.Contains(l.SupplierCode)))))
                .OrderBy((LocalSupplierWashbayDepotRow d) => d.StOnlineLink == "Y" ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.HasPriceList ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.DepotCode)
                .FirstOrDefault();
            if (codeMatch != null)
            {
                return codeMatch;
            }
        }

        if (remoteDepotCode > 0)
        {
            // With no partner codes, any link for this remote code qualifies. Links whose local
            // depot is missing from the catalog map to null and are filtered out before sorting.
            LocalSupplierWashbayDepotRow? washTypeMatch = catalog.WashTypeLinks
                .Where(
                    (LocalWashTypeLinkRow l) =>
                        l.SupplierDepotCode == remoteDepotCode &&
                        (partnerSupplierCodes.Count == 0 ||
                         string.IsNullOrWhiteSpace(l.SupplierCode) ||
                         partnerSupplierCodes.Contains(l.SupplierCode)))
                .Select(
                    (LocalWashTypeLinkRow l) =>
                        catalog.Depots.FirstOrDefault(
                            (LocalSupplierWashbayDepotRow d) => d.DepotCode == l.DepotCode))
                .Where((LocalSupplierWashbayDepotRow? d) => d != null)
                .OrderBy((LocalSupplierWashbayDepotRow d) => d.StOnlineLink == "Y" ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.HasPriceList ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.DepotCode)
                .FirstOrDefault();
            if (washTypeMatch != null)
            {
                return washTypeMatch;
            }
        }

        // The name is compared against both the full and the stripped normalized depot names.
        string normRemote = NormalizeDepotName(remoteDepotName);
        if (!string.IsNullOrEmpty(normRemote) && supplierDepots.Count > 0)
        {
            LocalSupplierWashbayDepotRow? byName = supplierDepots
                .Where(
                    (LocalSupplierWashbayDepotRow d) =>
                        d.NormalizedName == normRemote || d.NormalizedStrippedName == normRemote)
                .OrderBy((LocalSupplierWashbayDepotRow d) => d.StOnlineLink == "Y" ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.HasPriceList ? 0 : 1)
                .ThenBy((LocalSupplierWashbayDepotRow d) => d.DepotCode)
                .FirstOrDefault();
            if (byName != null)
            {
                return byName;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a code, name and source of "LINK", "PRICELIST_NAME" or "NONE"; a zero code with an
    /// empty name means no mapping.
    /// </summary>
    private static (int Code, string Name, string Source) ResolveSingleWashTypeMapping(
        WashbayMappingCatalog catalog,
        int localDepotCode,
        int remoteDepotCode,
        int remoteWashType,
        string remoteWashTypeName,
        HashSet<string> partnerSupplierCodes)
    {
        if (localDepotCode <= 0 || remoteWashType <= 0)
        {
            return (0, string.Empty, "NONE");
        }

        // Links owned by a partner supplier come first. After that, a link for the exact remote
        // depot beats a generic link with supplier depot 0, and a link for any other depot comes
        // last.
        LocalWashTypeLinkRow? link = catalog.WashTypeLinks
            .Where((LocalWashTypeLinkRow l) => l.DepotCode == localDepotCode && l.SupplierWashType == remoteWashType)
            .OrderBy(
                (LocalWashTypeLinkRow l) =>
                    !string.IsNullOrWhiteSpace(l.SupplierCode) && partnerSupplierCodes.Contains(l.SupplierCode) ? 0 : 1)
            .ThenBy((LocalWashTypeLinkRow l) => l.SupplierDepotCode == remoteDepotCode ? 0 : l.SupplierDepotCode == 0 ? 1 : 2)
            .FirstOrDefault();
        // A link whose local wash type is zero or less is treated as no link and falls through to
        // the price-list check.
        if (link != null && link.LocalWashType > 0)
        {
            // The name comes from the link, then from the catalog lookup, then from a generated
            // label such as "Wash Type #7".
            string linkName = !string.IsNullOrWhiteSpace(link.LocalWashTypeName)
                ? link.LocalWashTypeName
                : catalog.LocalWashTypeNames.TryGetValue(
                          link.LocalWashType,
                          out string? mapped)
                    ? mapped
                    : $"Wash Type #{link.LocalWashType}";
            return (link.LocalWashType, linkName, "LINK");
        }

        string normRemoteWt = NormalizeDepotName(remoteWashTypeName);
        if (!string.IsNullOrEmpty(normRemoteWt) &&
            catalog.PricelistByDepot.TryGetValue(
                localDepotCode,
                out List<LocalWashbayPriceEntry>? priceList))
        {
            // Only the first price entry with a matching normalized name is checked; if its wash
            // type is not positive, the result is "NONE".
            LocalWashbayPriceEntry? byName = priceList.FirstOrDefault(
                (LocalWashbayPriceEntry p) =>
                    NormalizeDepotName(p.WashTypeName) == normRemoteWt);
            if (byName != null && byName.WashType > 0)
            {
                return (byName.WashType, byName.WashTypeName, "PRICELIST_NAME");
            }
        }

        return (0, string.Empty, "NONE");
    }
}
