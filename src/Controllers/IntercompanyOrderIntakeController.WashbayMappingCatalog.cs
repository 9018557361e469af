/*
 * Builds a washbay mapping catalog from the local database. It loads non-suspended depots first,
 * then wash type names, local-to-supplier wash type links, price list entries and per-subcode
 * price overrides, and can join the caller's transaction. A failure in the depot query propagates
 * to the caller. Each of the four later queries has its own try block, so if one fails, only its
 * part of the catalog stays empty and loading goes on.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// When transaction is null, every query runs outside any transaction on the given
        /// connection.
        /// </summary>
        private static async Task<WashbayMappingCatalog> LoadWashbayMappingCatalogAsync(
            IDbConnection localConn,
            IDbTransaction? transaction = null)
        {
            var catalog = new WashbayMappingCatalog();

            // HasPriceList is worked out per depot by EXISTS here, apart from the price list query
            // below, so a depot can report true even when that later query fails and
            // PricelistByDepot stays empty. Depots are added in ascending DepotCode order.
            var depotRows = await localConn.QueryAsync<dynamic>(
                """
                SELECT
                    d.DEPOTCODE AS DepotCode,
                    TRIM(COALESCE(d.DEPOTNAME, '')) AS DepotName,
                    UPPER(TRIM(COALESCE(d.st_onlinelink, 'N'))) AS StOnlineLink,
                    UPPER(TRIM(COALESCE(d.st_autocreate, 'N'))) AS StAutoCreate,
                    TRIM(COALESCE(d.st_supplier, '')) AS StSupplier,
                    TRIM(COALESCE(CAST(d.st_depotcode AS CHAR), '')) AS StDepotCodeRaw,
                    EXISTS(SELECT 1 FROM washbay_pricelist wp WHERE wp.DEPOTCODE = d.DEPOTCODE) AS HasPriceList
                FROM washbay_depots d
                WHERE COALESCE(d.SUSPENDED, 'N') != 'Y'
                ORDER BY d.DEPOTCODE ASC;
                """,
                transaction: transaction);

            foreach (var row in depotRows)
            {
                string depotName = Convert.ToString(row.DepotName ?? "")?.Trim() ?? "";
                string stDepotCodeRaw = Convert.ToString(row.StDepotCodeRaw ?? "")?.Trim() ?? "";
                // The TryParse result is ignored, so an empty or non-numeric value leaves
                // StDepotCode at 0: "" gives 0, "12" gives 12, "12A" gives 0.
                int.TryParse(stDepotCodeRaw, out var stDepotCode);

                // Both name forms are derived from the trimmed DepotName. The flag fields are
                // trimmed and upper-cased again in C# after SQL has done the same, and they
                // default to "N" when null.
                catalog.Depots.Add(new LocalSupplierWashbayDepotRow
                {
                    DepotCode = Convert.ToInt32(row.DepotCode ?? 0),
                    DepotName = depotName,
                    NormalizedName = NormalizeDepotName(depotName),
                    NormalizedStrippedName = StripLeadingSupplierPrefix(depotName),
                    StOnlineLink = (Convert.ToString(row.StOnlineLink ?? "N") ?? "N").Trim().ToUpperInvariant(),
                    StAutoCreate = (Convert.ToString(row.StAutoCreate ?? "N") ?? "N").Trim().ToUpperInvariant(),
                    StSupplier = Convert.ToString(row.StSupplier ?? "")?.Trim() ?? "",
                    StDepotCode = stDepotCode,
                    HasPriceList = Convert.ToBoolean(row.HasPriceList ?? false)
                });
            }

            // The empty catch swallows any exception, so a missing table or a bad value leaves
            // LocalWashTypeNames empty or partly filled, and loading still goes on.
            try
            {
                var washTypeRows = await localConn.QueryAsync<dynamic>(
                    "SELECT `NO` AS No, TRIM(COALESCE(`NAME`, '')) AS Name FROM washtypes;",
                    transaction: transaction);

                foreach (var wt in washTypeRows)
                {
                    int no = Convert.ToInt32(wt.No ?? 0);
                    // Numbers of zero or below are skipped. For duplicate numbers the first row
                    // read wins.
                    if (no > 0 && !catalog.LocalWashTypeNames.ContainsKey(no))
                    {
                        // SQL already turns a null NAME into an empty string, so a blank name is
                        // stored as "" and not as the "Wash Type #n" text.
                        catalog.LocalWashTypeNames[no] = Convert.ToString(wt.Name ?? "")?.Trim() ?? $"Wash Type #{no}";
                    }
                }
            }
            catch { }

            try
            {
                // Only links with a positive depot, local wash type and supplier wash type are
                // loaded, while SupplierDepotCode may still be 0. The LEFT JOIN keeps links whose
                // wash type has no washtypes row and labels them "Wash Type #n", for example "Wash
                // Type #7".
                var mappingRows = await localConn.QueryAsync<dynamic>(
                    """
                    SELECT
                        COALESCE(l.depotcode, 0) AS DepotCode,
                        COALESCE(l.washtype, 0) AS LocalWashType,
                        COALESCE(w.`NAME`, CONCAT('Wash Type #', l.washtype)) AS LocalWashTypeName,
                        TRIM(COALESCE(l.suppliercode, '')) AS SupplierCode,
                        COALESCE(l.supplier_washtype, 0) AS SupplierWashType,
                        COALESCE(l.supplier_depotcode, 0) AS SupplierDepotCode
                    FROM washbay_washtypes_link l
                    LEFT JOIN washtypes w ON w.`NO` = l.washtype
                    WHERE COALESCE(l.depotcode, 0) > 0
                      AND COALESCE(l.washtype, 0) > 0
                      AND COALESCE(l.supplier_washtype, 0) > 0;
                    """,
                    transaction: transaction);

                foreach (var row in mappingRows)
                {
                    catalog.WashTypeLinks.Add(new LocalWashTypeLinkRow
                    {
                        DepotCode = Convert.ToInt32(row.DepotCode ?? 0),
                        LocalWashType = Convert.ToInt32(row.LocalWashType ?? 0),
                        LocalWashTypeName = Convert.ToString(row.LocalWashTypeName ?? "")?.Trim() ?? "",
                        SupplierCode = Convert.ToString(row.SupplierCode ?? "")?.Trim() ?? "",
                        SupplierWashType = Convert.ToInt32(row.SupplierWashType ?? 0),
                        SupplierDepotCode = Convert.ToInt32(row.SupplierDepotCode ?? 0)
                    });
                }
            }
            catch { }

            try
            {
                // Rows map onto LocalWashbayPriceEntry by column alias. A null PRICECONFIRMED
                // becomes "Y", and the price columns default to 0.
                var priceListRows = await localConn.QueryAsync<LocalWashbayPriceEntry>(
                    """
                    SELECT
                        wp.AUTONO AS AutoNo,
                        wp.DEPOTCODE AS DepotCode,
                        wp.WASHTYPE AS WashType,
                        COALESCE(w.`NAME`, CONCAT('Wash Type #', wp.WASHTYPE)) AS WashTypeName,
                        wp.FROMDATE AS FromDate,
                        wp.TODATE AS ToDate,
                        COALESCE(wp.COSTPRICE, 0) AS CostPrice,
                        COALESCE(wp.STDPRICE, 0) AS StdPrice,
                        COALESCE(wp.DEBSUBPRICE, 0) AS DebSubPrice,
                        COALESCE(wp.SPECIALPRICE, 0) AS SpecialPrice,
                        UPPER(TRIM(COALESCE(wp.PRICECONFIRMED, 'Y'))) AS PriceConfirmed
                    FROM washbay_pricelist wp
                    LEFT JOIN washtypes w ON w.`NO` = wp.WASHTYPE
                    WHERE wp.DEPOTCODE > 0 AND wp.WASHTYPE > 0;
                    """,
                    transaction: transaction);

                foreach (var row in priceListRows)
                {
                    // Entries are grouped by depot code, and a list is created the first time a
                    // depot appears. Within a depot, entries keep the order the query returned
                    // them in, which no ORDER BY fixes.
                    if (!catalog.PricelistByDepot.TryGetValue(row.DepotCode, out var list))
                    {
                        list = new List<LocalWashbayPriceEntry>();
                        catalog.PricelistByDepot[row.DepotCode] = list;
                    }
                    list.Add(row);
                }
            }
            catch { }

            try
            {
                // Only overrides with a non-blank subcode and a positive price are loaded.
                // DepotCode and WashType may still come back as 0 through COALESCE.
                var subRows = await localConn.QueryAsync<LocalWashbaySubPriceOverride>(
                    """
                    SELECT
                        TRIM(COALESCE(SUBCODE, '')) AS SubCode,
                        COALESCE(DEPOTCODE, 0) AS DepotCode,
                        COALESCE(WASHTYPE, 0) AS WashType,
                        FROMDATE AS FromDate,
                        TODATE AS ToDate,
                        COALESCE(SUBPRICE, 0) AS SubPrice
                    FROM washbay_subpricelist
                    WHERE SUBCODE IS NOT NULL AND TRIM(SUBCODE) != '' AND COALESCE(SUBPRICE, 0) > 0;
                    """,
                    transaction: transaction);
                catalog.SubPriceOverrides.AddRange(subRows);
            }
            catch { }

            // The catalog may be only partly filled when any of the guarded queries failed, and
            // callers get no signal of which one it was.
            return catalog;
        }
    }
}
