/*
 * Reads depot, fuel depot, pending fuel order and fuel debtor data from MySQL through Dapper, and
 * also sniffs image bytes for a MIME type. The depot lookups discard database exceptions and fall
 * back to a depot built from the configured `_settings.DepotPolicies`, so callers always get a
 * usable object or list. Choosing a fuel depot writes the selection back into the shared
 * `DepotPolicies`. `ResolveFuelDepotCodeAsync` also sets `_fuelDepotValidated`, so its later calls
 * skip the query. `FindOrdersAsync` takes its depot filter from that resolution.
 * `GetFuelDebtorsAsync` tries a wide query, then a narrower one, then `GetWashbayDebtorsAsync`,
 * and can finish with a balance enrichment pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Transactions;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using JALRODEX.Terminal.Core.Models;
using MySqlConnector;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Compares the leading magic bytes in the order JPEG, PNG, BMP, GIF, and returns the first
        /// match. Each length guard stops a short array from being indexed past its end. Anything
        /// unmatched, including an empty array, falls through to PNG.
        /// </summary>
        private static string DetectImageMimeType(byte[] bytes)
        {
            // JPEG starts with FF D8 FF
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                return "image/jpeg";
            }

            // PNG starts with 89 50 4E 47
            if (bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                return "image/png";
            }

            // BMP starts with 'B' 'M'
            if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D)
            {
                return "image/bmp";
            }

            // GIF starts with 'G' 'I' 'F'
            if (bytes.Length >= 3 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
            {
                return "image/gif";
            }

            // For example, a two-byte array 0x42 0x4D returns image/bmp, while the bytes 0x47 0x49
            // alone fail the three-byte GIF check and end up here as image/png.
            return "image/png"; // Default fallback
        }

        /// <summary>
        /// Looks up one washbay depot by code. A missing row and any exception both lead to the
        /// synthesized fallback below, so this never returns null.
        /// </summary>
        public async Task<WashbayDepot> GetDepotSettingsAsync(int depotCode)
        {
            try
            {
                using var conn = CreateConnection();
                const string sql = @"SELECT DEPOTCODE as DepotCode, DEPOTNAME as DepotName, DEPOTTEL as DepotTel, DEPOTEMAIL as DepotEmail, SUSPENDED as Suspended
                  FROM washbay_depots 
                  WHERE DEPOTCODE = @DepotCode LIMIT 1;";
                var depot = await conn.QueryFirstOrDefaultAsync<WashbayDepot>(sql, new { DepotCode = depotCode });
                // The SELECT only fills the name, contact and suspended columns, so every policy
                // and fuel field must be overlaid from settings before the depot is returned.
                if (depot != null)
                {
                    ApplyPolicies(depot, _settings.DepotPolicies);
                    await PopulateFuelDepotInfoAsync(conn, depot);
                    return depot;
                }
            }
            catch
            {
            }

            // For depot code 7 the fallback is named "Depot 7" and carries only the configured
            // policies, with no phone, email or suspended value.
            var fallback = new WashbayDepot
            {
                DepotCode = depotCode,
                DepotName = $"Depot {depotCode}"
            };
            ApplyPolicies(fallback, _settings.DepotPolicies);
            // Uses a new connection because the first one may be the one that failed. An error
            // here is ignored so that the fallback is still returned.
            try
            {
                using var conn2 = CreateConnection();
                await PopulateFuelDepotInfoAsync(conn2, fallback);
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Matches the depot's `FuelDepotCode` (just copied from policies) against the fuel depot
        /// list, falling back to the first entry, which is the alphabetically first name. It stores
        /// the choice on both the depot and the shared policies, so later resolution sees the same
        /// code. An empty list leaves both untouched.
        /// </summary>
        private async Task PopulateFuelDepotInfoAsync(IDbConnection conn, WashbayDepot depot)
        {
            var fuelDepots = await GetAllFuelDepotsAsync();
            if (fuelDepots.Count > 0)
            {
                var selectedFuelDepot = fuelDepots.FirstOrDefault(f => f.DepotCode == depot.FuelDepotCode) ?? fuelDepots[0];
                depot.FuelDepotCode = selectedFuelDepot.DepotCode;
                depot.FuelDepotName = selectedFuelDepot.DepotName;
                _settings.DepotPolicies.FuelDepotCode = depot.FuelDepotCode;
                _settings.DepotPolicies.FuelDepotName = depot.FuelDepotName;
            }
        }

        /// <summary>
        /// Returns the cached policy code once it has been validated and is positive. Otherwise it
        /// repeats the same selection as `PopulateFuelDepotInfoAsync`. When no fuel depots can be
        /// read, it returns `EffectiveFuelDepotCode` without setting the flag, so the next call
        /// queries again.
        /// </summary>
        private async Task<int> ResolveFuelDepotCodeAsync()
        {
            if (_fuelDepotValidated && _settings.DepotPolicies.FuelDepotCode > 0)
            {
                return _settings.DepotPolicies.FuelDepotCode;
            }

            var fuelDepots = await GetAllFuelDepotsAsync();
            if (fuelDepots.Count > 0)
            {
                var selectedFuelDepot = fuelDepots.FirstOrDefault(f => f.DepotCode == _settings.DepotPolicies.FuelDepotCode)
                    ?? fuelDepots[0];
                _settings.DepotPolicies.FuelDepotCode = selectedFuelDepot.DepotCode;
                _settings.DepotPolicies.FuelDepotName = selectedFuelDepot.DepotName;
                _fuelDepotValidated = true;
                return selectedFuelDepot.DepotCode;
            }

            return _settings.EffectiveFuelDepotCode;
        }

        /// <summary>
        /// The preferred query keeps only depots with `fuelonlinesystem = 'Y'`. The fallback query
        /// runs only when none match, and takes every named depot. Both queries drop blank names
        /// and sort by name. Any exception yields an empty list, which callers treat as having no
        /// fuel depots.
        /// </summary>
        public async Task<List<WashbayDepot>> GetAllFuelDepotsAsync()
        {
            const string sqlPreferred = @"
                SELECT 
                    depotcode AS DepotCode,
                    TRIM(COALESCE(depotname, CONCAT('Fuel Depot ', depotcode))) AS DepotName
                FROM diesel_depots
                WHERE fuelonlinesystem = 'Y'
                  AND TRIM(COALESCE(depotname, '')) <> ''
                ORDER BY depotname ASC;";

            const string sqlFallback = @"
                SELECT 
                    depotcode AS DepotCode,
                    TRIM(COALESCE(depotname, CONCAT('Fuel Depot ', depotcode))) AS DepotName
                FROM diesel_depots
                WHERE TRIM(COALESCE(depotname, '')) <> ''
                ORDER BY depotname ASC;";

            // Both queries share this one connection, so the fallback needs no second open.
            try
            {
                using var conn = CreateConnection();
                var preferred = await conn.QueryAsync<WashbayDepot>(sqlPreferred);
                var preferredList = preferred.ToList();
                if (preferredList.Count > 0)
                {
                    return preferredList;
                }

                var fallback = await conn.QueryAsync<WashbayDepot>(sqlFallback);
                var fallbackList = fallback.ToList();
                return fallbackList;
            }
            catch
            {
                return new List<WashbayDepot>();
            }
        }

        /// <summary>
        /// Lists non-suspended depots with non-blank names, sorted by name. If the query fails or
        /// returns nothing, it falls back to a one-item list holding the configured depot from
        /// `GetDepotSettingsAsync`, so the result is never empty.
        /// </summary>
        public async Task<List<WashbayDepot>> GetAllDepotsAsync()
        {
            const string sql = @"
                SELECT 
                    DEPOTCODE AS DepotCode,
                    TRIM(COALESCE(DEPOTNAME, CONCAT('Depot ', DEPOTCODE))) AS DepotName,
                    COALESCE(DEPOTTEL, '') AS DepotTel,
                    COALESCE(DEPOTEMAIL, '') AS DepotEmail,
                    COALESCE(SUSPENDED, 'N') AS Suspended
                FROM washbay_depots
                WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                  AND TRIM(COALESCE(DEPOTNAME, '')) != ''
                ORDER BY DEPOTNAME ASC;";

            try
            {
                using var conn = CreateConnection();
                var dbDepots = await conn.QueryAsync<WashbayDepot>(sql);
                var dbList = dbDepots.ToList();
                if (dbList.Count > 0)
                {
                    return dbList;
                }
            }
            catch
            {
            }

            var fallbackDepot = await GetDepotSettingsAsync(_settings.DepotCode);
            return new List<WashbayDepot> { fallbackDepot };
        }

        /// <summary>
        /// Copies every policy field from the source onto the target. A `WashbayCount` of zero or
        /// less becomes 2, and a `SlipPrintCount` of zero or less becomes 1.
        /// </summary>
        public static void ApplyPolicies(WashbayDepot target, WashbayDepot source)
        {
            target.FuelDepotCode = source.FuelDepotCode;
            target.FuelDepotName = source.FuelDepotName;
            target.EnableForecourt = source.EnableForecourt;
            target.EnableConnectedPumps = source.EnableConnectedPumps;
            target.EnableYardAccess = source.EnableYardAccess;
            target.EnableWashbay = source.EnableWashbay;
            target.EnableShopPos = source.EnableShopPos;
            target.EnableShifts = source.EnableShifts;
            target.EnableGuardScanner = source.EnableGuardScanner;
            target.EnableSlipCenter = source.EnableSlipCenter;
            target.WashbayCount = source.WashbayCount > 0 ? source.WashbayCount : 2;
            target.SlipPrintCount = source.SlipPrintCount > 0 ? source.SlipPrintCount : 1;
            // Must come after `SlipPrintCount` is set, because the labels are normalized against
            // the target's final count. For example, a source count of 0 normalizes the labels for
            // 1 copy.
            target.SlipCopyLabels = WashbayDepot.NormalizeSlipCopyLabels(source.SlipCopyLabels, target.SlipPrintCount);
            target.RefuelGraceHours = source.RefuelGraceHours;
            target.GateClearanceGraceMins = source.GateClearanceGraceMins;
            target.OverstayBillingMode = source.OverstayBillingMode;
            target.Tier1HourlyRate = source.Tier1HourlyRate;
            target.Tier2DayRate = source.Tier2DayRate;
            target.Tier3ExtendedRate = source.Tier3ExtendedRate;
            target.WalkinFacilityRate = source.WalkinFacilityRate;
        }

        /// <summary>
        /// Searches open fuel orders by reference and/or vehicle registration. Each input is
        /// prepared in several forms so the SQL can match exact references, numeric order numbers
        /// and registrations typed with or without separators.
        /// </summary>
        public async Task<IEnumerable<FuelOrder>> FindOrdersAsync(string? searchRef = null, string? vehicleReg = null)
        {
            using var conn = CreateConnection();
            var cleanSearch = (searchRef ?? string.Empty).Trim();
            // Strips an optional prefix such as "FUEL ORDER #", but only when digits alone remain
            // after it. For example, "Fuel Order # 1234" becomes "1234", while "ORDER ABC" stays
            // unchanged because the lookahead needs digits through to the end.
            var normalizedOrderSearch = Regex.Replace(cleanSearch, @"^(?:(?:WASHBAY|FUEL|DIESEL)\s+)?(?:VOUCHER|ORDER)?\s*#?\s*(?=\d+$)", "", RegexOptions.IgnoreCase).Trim();
            // Removes spaces and hyphens and uppercases, so "ab 12-cd" becomes "AB12CD". This is
            // compared with HORSEREGNO after the same clean-up in SQL.
            var compactSearch = cleanSearch.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            var cleanReg = (vehicleReg ?? string.Empty).Trim();
            var compactReg = cleanReg.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            var orderRefInt = 0;
            // A failed parse leaves 0, and the SQL guard `@OrderRefInt > 0` then turns off
            // order-number matching.
            int.TryParse(normalizedOrderSearch, out orderRefInt);

            // A resolved code of 0 disables the depot filter through `OR @DepotCode = 0`.
            var depotCode = await ResolveFuelDepotCodeAsync();

            // Only orders that are not cancelled, not invoiced and not mid-dispense are returned.
            // The reference block and the registration block are ANDed, and each one matches
            // everything when its cleaned input is empty. At most 30 rows are returned, highest
            // order number first.
            const string sql = @"
            SELECT 
                d.ODERNO as OrderNo,
                TRIM(COALESCE(d.HORSEREGNO, '')) as HorseRegNo,
                TRIM(COALESCE(d.FLEETNO, '')) as FleetNo,
                d.ORDERDATE as OrderDate,
                d.ORDERTIME as OrderTime,
                COALESCE(d.ORDERLITER, 0) as OrderLiters,
                COALESCE(d.DEPOTPRICE, 0) as DepotPrice,
                COALESCE(d.ORDERAMOUNT, 0) as OrderAmount,
                COALESCE(d.INVOICELITERS, 0) as InvoiceLiters,
                COALESCE(d.INVOICEPRICE, 0) as InvoicePrice,
                COALESCE(d.INVOICEAMOUNT, 0) as InvoiceAmount,
                TRIM(COALESCE(d.INVOICENUMBER, '')) as InvoiceNumber,
                COALESCE(d.ODOREADING, 0) as OdoReading,
                TRIM(COALESCE(d.SUBCODE, '')) as SubCode,
                TRIM(COALESCE(s.CRNAME, d.SUBCODE, '')) as SubName,
                TRIM(COALESCE(d.DIESELCODE, '')) as DieselCode,
                TRIM(COALESCE(d.DRIVERNUMBER, '')) as DriverNumber,
                COALESCE(d.CANCELORDER, 'N') as CancelOrder,
                COALESCE(d.INVOICED, 'N') as Invoiced,
                COALESCE(d.DEPOTCODE, @DepotCode) as DepotCode,
                COALESCE(d.DIESELTYPE, 1) as DieselType,
                COALESCE(d.stsuborderno, 0) as StSubOrderNo,
                TRIM(COALESCE(d.onlineorderno, '')) as OnlineOrderNo,
                TRIM(COALESCE(d.externalorderno, '')) as ExternalOrderNo,
                TRIM(COALESCE(d.KWSORDER, '')) as DocketRef,
                COALESCE(d.MANUALTRAN, 'N') as ManualTran,
                COALESCE(d.busydispense, 'N') as BusyDispense,
                COALESCE(s.fuelmanprintslipprice, 'N') as FuelmanPrintSlipPrice
            FROM dieseltrans d
            LEFT JOIN subgeneralinfo s ON TRIM(d.SUBCODE) = TRIM(s.CRNUMBER)
            WHERE COALESCE(d.CANCELORDER, 'N') = 'N' 
              AND COALESCE(d.INVOICED, 'N') = 'N'
              AND COALESCE(d.busydispense, 'N') = 'N'
              AND (d.DEPOTCODE = @DepotCode OR @DepotCode = 0)
              AND (
                  @CleanSearch = ''
                  OR (@OrderRefInt > 0 AND (d.ODERNO = @OrderRefInt OR d.stsuborderno = @OrderRefInt))
                  OR d.onlineorderno = @CleanSearch
                  OR d.onlineorderno = @NormalizedOrderSearch
                  OR d.externalorderno = @CleanSearch
                  OR d.externalorderno = @NormalizedOrderSearch
                  OR d.KWSORDER = @CleanSearch
                  OR d.HORSEREGNO LIKE CONCAT('%', @CleanSearch, '%')
                  OR (@CompactSearch != '' AND REPLACE(REPLACE(UPPER(d.HORSEREGNO), ' ', ''), '-', '') LIKE CONCAT('%', @CompactSearch, '%'))
              )
              AND (
                  @CleanReg = ''
                  OR d.HORSEREGNO LIKE CONCAT('%', @CleanReg, '%')
                  OR (@CompactReg != '' AND REPLACE(REPLACE(UPPER(d.HORSEREGNO), ' ', ''), '-', '') LIKE CONCAT('%', @CompactReg, '%'))
              )
            ORDER BY d.ODERNO DESC
            LIMIT 30;";

            // There is no try/catch here, unlike the depot lookups, so query errors propagate to
            // the caller.
            var results = await conn.QueryAsync<FuelOrder>(sql, new
            {
                DepotCode = depotCode,
                CleanSearch = cleanSearch,
                NormalizedOrderSearch = normalizedOrderSearch,
                CompactSearch = compactSearch,
                OrderRefInt = orderRefInt,
                CleanReg = cleanReg,
                CompactReg = compactReg
            });
            return results;
        }

        /// <summary>
        /// Passing empty search and registration values yields the 30 newest open orders for the
        /// resolved fuel depot.
        /// </summary>
        public async Task<IEnumerable<FuelOrder>> GetRecentPendingOrdersAsync()
        {
            return await FindOrdersAsync(string.Empty, string.Empty);
        }

        /// <summary>
        /// Loads debtors that are of subtype 0 or 1, allowed diesel, not suspended and have a name,
        /// sorted by name.
        /// </summary>
        public async Task<List<WashbayDebtorLookup>> GetFuelDebtorsAsync(bool includeFullCreditBreakdown = true)
        {
            using var conn = CreateConnection();

            const string sqlLite = @"
            SELECT 
                TRIM(crnumber) AS SubCode,
                TRIM(COALESCE(crname, '')) AS SubName,
                COALESCE(fuelmanprocess, 2) AS FuelmanProcess,
                COALESCE(UpfrontCL, 0) AS UpfrontCreditLimit,
                COALESCE(extralimit, 0) AS ExtraLimit,
                COALESCE(CurrentBalance, 0) AS CurrentBalance,
                COALESCE(sageonlinebalance, 0) AS SageOnlineBalance,
                COALESCE(DCLperc, 0) AS DclPerc,
                TRIM(COALESCE(dclarrangement, 'N')) AS DclArrangement,
                TRIM(COALESCE(diesellinkaccount, '')) AS DieselLinkAccount,
                COALESCE(dieselpricetype, 1) AS DieselPriceType,
                COALESCE(fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice
            FROM subgeneralinfo
            WHERE COALESCE(subtypes, 0) IN (0, 1)
              AND COALESCE(dieselallow, 'N') = 'Y'
              AND UPPER(TRIM(COALESCE(suspended, 'N'))) != 'Y'
              AND TRIM(COALESCE(crname, '')) != ''
            ORDER BY crname ASC;";

            const string sqlLegacy = @"
                SELECT 
                    TRIM(crnumber) AS SubCode,
                    TRIM(COALESCE(crname, '')) AS SubName,
                    COALESCE(fuelmanprocess, 2) AS FuelmanProcess,
                    COALESCE(UpfrontCL, 0) AS UpfrontCreditLimit,
                    COALESCE(extralimit, 0) AS ExtraLimit,
                    COALESCE(CurrentBalance, 0) AS CurrentBalance,
                    COALESCE(fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice
                FROM subgeneralinfo
                WHERE COALESCE(subtypes, 0) IN (0, 1)
                  AND COALESCE(dieselallow, 'N') = 'Y'
                  AND UPPER(TRIM(COALESCE(suspended, 'N'))) != 'Y'
                  AND TRIM(COALESCE(crname, '')) != ''
                ORDER BY crname ASC;";

            List<WashbayDebtorLookup> list;
            // If the wider `sqlLite` query throws for any reason, the narrower `sqlLegacy` query
            // is tried. That leaves the balance, DCL, link-account and price-type properties at
            // their defaults. An exception from the second query is not caught.
            try
            {
                var results = await conn.QueryAsync<WashbayDebtorLookup>(sqlLite);
                list = results.ToList();
            }
            catch
            {
                var results = await conn.QueryAsync<WashbayDebtorLookup>(sqlLegacy);
                list = results.ToList();
            }

            // An empty fuel debtor list falls back to the washbay debtor lookup, called with
            // `false`.
            if (list.Count == 0)
            {
                list = await GetWashbayDebtorsAsync(false);
            }

            // Enrichment runs only when requested and when there are rows. It reuses the open
            // connection.
            if (includeFullCreditBreakdown && list.Count > 0)
            {
                await EnrichDebtorsWithCheckBalanceAsync(conn, list);
            }

            return list;
        }
    }
}
