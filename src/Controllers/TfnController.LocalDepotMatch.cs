/*
 * Picks the one depot from a dynamic collection that matches a supplier, trying stages in a fixed
 * order: exact code, normalized code, exact normalized name, then containment on names. Each stage
 * takes the first hit in collection order, so earlier depots win ties. A later stage runs only
 * when every earlier one finds nothing, and the result is null when none match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TfnController : ControllerBase
{
    private static dynamic? MatchLocalDepot(IEnumerable<dynamic> depots, string? supplierNo, string? supplierName)
    {
        string rawSupNo = supplierNo?.Trim() ?? string.Empty;
        string normSupNo = NormalizeTfnCode(rawSupNo);
        string normSupName = NormalizeDepotName(supplierName?.Trim() ?? string.Empty, false);
        // Depots with neither a TfnDepotCode nor a TfnSupplierCode are dropped here, so they can
        // never be returned, even by the name stages. ToList keeps the several FirstOrDefault
        // passes from enumerating the input again.
        var matches = depots.Where(d => !string.IsNullOrWhiteSpace(d.TfnDepotCode?.ToString()) ||
                                        !string.IsNullOrWhiteSpace(d.TfnSupplierCode?.ToString()))
                            .ToList();

        // Both code stages need a non-blank supplier number; a blank number goes straight to name
        // matching.
        if (!string.IsNullOrWhiteSpace(rawSupNo))
        {
            var exactMatch = matches.FirstOrDefault(d => string.Equals(d.TfnDepotCode?.ToString()?.Trim(), rawSupNo, StringComparison.OrdinalIgnoreCase) || 
                                                         string.Equals(d.TfnSupplierCode?.ToString()?.Trim(), rawSupNo, StringComparison.OrdinalIgnoreCase));
            if (exactMatch != null) return exactMatch;

            // Normalization can reduce a non-blank number to blank, and that case skips the
            // normalized-code stage.
            if (!string.IsNullOrWhiteSpace(normSupNo))
            {
                var normMatch = matches.FirstOrDefault(d => (!string.IsNullOrWhiteSpace(d.TfnDepotCode?.ToString()) && NormalizeTfnCode(d.TfnDepotCode?.ToString()) == normSupNo) ||
                                                            (!string.IsNullOrWhiteSpace(d.TfnSupplierCode?.ToString()) && NormalizeTfnCode(d.TfnSupplierCode?.ToString()) == normSupNo));
                if (normMatch != null) return normMatch;
            }
        }

        if (!string.IsNullOrWhiteSpace(normSupName))
        {
            var nameMatch = matches.FirstOrDefault(d => {
                string depotNameSimple = NormalizeDepotName(d.TfnDepotName?.ToString(), false);
                string depotNameLocal = NormalizeDepotName(d.DepotName?.ToString(), false);
                string depotNameStripped = NormalizeDepotName(d.DepotName?.ToString(), true);

                return (!string.IsNullOrEmpty(depotNameSimple) && depotNameSimple == normSupName) ||
                       (!string.IsNullOrEmpty(depotNameLocal) && depotNameLocal == normSupName) ||
                       (!string.IsNullOrEmpty(depotNameStripped) && depotNameStripped == normSupName);
            });
            if (nameMatch != null) return nameMatch;

            // Supplier names under four normalized characters only get the exact-name stage, which
            // keeps short strings away from containment matching.
            if (normSupName.Length >= 4)
            {
                var fuzzyMatch = matches.FirstOrDefault(d => {
                    string depotNameSimple = NormalizeDepotName(d.TfnDepotName?.ToString(), false);
                    string depotNameStripped = NormalizeDepotName(d.DepotName?.ToString(), true);
                    string depotRegion = NormalizeDepotName(d.TfnDepotRegion?.ToString(), false);

                    // Containment is checked in both directions, and the TfnDepotName value has no
                    // minimum length. For example, depot name "north" matches supplier name
                    // "northfield". The region must equal the supplier name exactly and be at
                    // least four characters.
                    return (!string.IsNullOrEmpty(depotNameSimple) && (depotNameSimple.Contains(normSupName) || normSupName.Contains(depotNameSimple))) ||
                           (!string.IsNullOrEmpty(depotNameStripped) && depotNameStripped.Length >= 4 && (depotNameStripped.Contains(normSupName) || normSupName.Contains(depotNameStripped))) ||
                           (!string.IsNullOrEmpty(depotRegion) && depotRegion.Length >= 4 && depotRegion == normSupName);
                });
                if (fuzzyMatch != null) return fuzzyMatch;
            }
        }

        return null;
    }
}
