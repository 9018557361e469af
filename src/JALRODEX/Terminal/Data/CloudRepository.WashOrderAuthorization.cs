/*
 * Loads washbay debtor and vehicle lookups from MySQL through Dapper, searches pending washbay
 * orders, and authorizes one order onto a bay. Debtor loading tries progressively smaller queries,
 * can enrich the rows on the same connection, and always ends with a CASH entry present. The order
 * search normalizes free text, runs one filtered query, then attaches wash types, trailers and
 * tariff-based amounts to each result. Authorization reuses that search, on a connection of its
 * own, to confirm the order is still pending. It then flags the order busy in washbaytrans,
 * inserts a washbayauthorized row, and builds a job from the order. Depot scoping comes from
 * _settings.DepotCode throughout.
 */
using Dapper;
using MySqlConnector;
using System.Data;
using JALRODEX.Terminal.Core.Models;
using Microsoft.Extensions.Caching.Memory;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// When includeFullCreditBreakdown is false, only the columns selected by whichever query
        /// succeeds are filled.
        /// </summary>
        public async Task<List<WashbayDebtorLookup>> GetWashbayDebtorsAsync(bool includeFullCreditBreakdown = true)
        {
            using var conn = CreateConnection();

            List<WashbayDebtorLookup> debtors;
            // The bare catch means any failure of the full query, not only a missing column, moves
            // to the shorter query. If that one also throws, the exception propagates to the
            // caller.
            try
            {
                var sql = @"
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
              AND UPPER(TRIM(COALESCE(suspended, 'N'))) != 'Y'
              AND TRIM(COALESCE(crname, '')) != ''
            ORDER BY crname ASC;";

                // Debtors with subtypes 0 or 1 are kept, and a null subtypes counts as 0. A null
                // suspended counts as 'N', so only rows explicitly marked 'Y' are dropped, and
                // blank names are excluded. Codes and names come back trimmed.
                debtors = (await conn.QueryAsync<WashbayDebtorLookup>(sql)).ToList();
            }
            catch
            {
                // Fallback query without new columns if missing
                var sql = @"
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
                  AND UPPER(TRIM(COALESCE(suspended, 'N'))) != 'Y'
                  AND TRIM(COALESCE(crname, '')) != ''
                ORDER BY crname ASC;";

                // This query selects fewer columns, so properties it does not select, such as
                // SageOnlineBalance or DclPerc, keep whatever the model initializes them to.
                debtors = (await conn.QueryAsync<WashbayDebtorLookup>(sql)).ToList();
            }

            // An empty result triggers one more query that drops the subtypes filter and reads
            // only code, name and process. Errors in it are swallowed, which leaves the list
            // empty.
            if (debtors.Count == 0)
            {
                try
                {
                    var sqlMin = @"
                SELECT 
                    TRIM(crnumber) AS SubCode,
                    TRIM(COALESCE(crname, '')) AS SubName,
                    COALESCE(fuelmanprocess, 2) AS FuelmanProcess
                FROM subgeneralinfo
                WHERE UPPER(TRIM(COALESCE(suspended, 'N'))) != 'Y'
                  AND TRIM(COALESCE(crname, '')) != ''
                ORDER BY crname ASC;";
                    debtors = (await conn.QueryAsync<WashbayDebtorLookup>(sqlMin)).ToList();
                }
                catch { }
            }

            // Enrichment is skipped for an empty list and runs on the connection already open
            // here.
            if (includeFullCreditBreakdown && debtors.Count > 0)
            {
                await EnrichDebtorsWithCheckBalanceAsync(conn, debtors);
            }

            // Prepend Cash Customer if not present
            if (!debtors.Any(d => string.Equals(d.SubCode, "CASH", StringComparison.OrdinalIgnoreCase)))
            {
                // The CASH entry is inserted at index 0, so it heads the list, but only when no
                // row's trimmed code equals CASH ignoring case. Its FuelmanProcess of 2 matches
                // the SQL default.
                debtors.Insert(0, new WashbayDebtorLookup
                {
                    SubCode = "CASH",
                    SubName = "WALK-IN / CASH CUSTOMER",
                    FuelmanProcess = 2
                });
            }

            return debtors;
        }

        public async Task<List<WashbayVehicleLookup>> GetDebtorVehiclesAsync(string subCode)
        {
            // A null or blank code returns an empty list without opening a connection.
            if (string.IsNullOrWhiteSpace(subCode)) return new List<WashbayVehicleLookup>();

            using var conn = CreateConnection();
            // Codes match ignoring case and surrounding spaces: the column is trimmed and
            // uppercased, and the parameter is trimmed and uppercased. Rows without a registration
            // are skipped.
            var sql = @"
            SELECT 
                TRIM(registrationo) AS RegistrationNo,
                TRIM(COALESCE(fleetno, '')) AS FleetNo,
                TRIM(COALESCE(crnumber, '')) AS SubCode
            FROM truckinfo
            WHERE UPPER(TRIM(crnumber)) = UPPER(@SubCode)
              AND TRIM(COALESCE(registrationo, '')) != ''
            ORDER BY registrationo ASC;";

            return (await conn.QueryAsync<WashbayVehicleLookup>(sql, new { SubCode = subCode.Trim() })).ToList();
        }

        public async Task<List<WashbayPendingOrder>> SearchPendingWashbayOrdersAsync(string? searchRef = null, string? vehicleReg = null)
        {
            using var conn = CreateConnection();

            // The authorized-table schema is ensured before any order query runs on this
            // connection.
            await EnsureWashbayAuthorizedSchemaAsync(conn);

            string cleanSearch = (searchRef ?? string.Empty).Trim();
            // The regex strips an optional prefix such as "WASHBAY", "FUEL" or "DIESEL", then
            // "VOUCHER" or "ORDER" and a "#", but only when digits alone remain. For example,
            // "Fuel Order # 1234" becomes "1234". Text like "ABC123" does not match and stays as
            // it is.
            string cleanSearchNoPrefix = System.Text.RegularExpressions.Regex.Replace(cleanSearch, @"^(?:(?:WASHBAY|FUEL|DIESEL)\s+)?(?:VOUCHER|ORDER)?\s*#?\s*(?=\d+$)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            // The compact form removes spaces and hyphens and uppercases the text, so "ab-12 cd"
            // becomes "AB12CD". The SQL compacts HORSEREGNO the same way before its LIKE match.
            string normalizedOrderSearch = cleanSearch.Replace(" ", "").Replace("-", "").ToUpperInvariant();
            string cleanReg = (vehicleReg ?? string.Empty).Trim();
            string normalizedReg = cleanReg.Replace(" ", "").Replace("-", "").ToUpperInvariant();

            int orderRefInt;
            // A failed parse leaves 0, and the SQL guard @OrderRefInt > 0 then turns off the
            // order-number and sub-order matches.
            int.TryParse(cleanSearchNoPrefix, out orderRefInt);

            // The query keeps orders that are not cancelled, invoiced, completed or busy. A
            // DepotCode of 0 searches every depot. Empty search and registration texts match
            // everything, and only the 30 highest order numbers are returned.
            var sql = @"
            SELECT 
                w.ORDERNO AS OrderNo,
                TRIM(COALESCE(w.HORSEREGNO, '')) AS HorseRegNo,
                TRIM(COALESCE(w.FLEETNO, '')) AS FleetNo,
                w.ORDERDATE AS OrderDate,
                COALESCE(w.DEPOTCODE, @DepotCode) AS DepotCode,
                COALESCE(w.DEPOTPRICE, 0) AS DepotPrice,
                COALESCE(w.AMOUNT, w.DEPOTPRICE, 0) AS Amount,
                TRIM(COALESCE(w.SUBCODE, '')) AS SubCode,
                TRIM(COALESCE(s.CRNAME, w.SUBCODE, 'Walk-In')) AS SubName,
                TRIM(COALESCE(w.DOCKET, '')) AS Docket,
                TRIM(COALESCE(w.PASTELREF, '')) AS PastelRef,
                TRIM(COALESCE(CAST(w.stsuborderno AS CHAR), '')) AS StSubOrderNo,
                TRIM(COALESCE(w.externalorderno, '')) AS ExternalOrderNo,
                TRIM(COALESCE(w.DRIVER, '')) AS DriverName,
                COALESCE(w.busywash, 'N') AS BusyWash
            FROM washbaytrans w
            LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(w.SUBCODE)
            WHERE COALESCE(w.CANCELORDER, 'N') = 'N'
              AND COALESCE(w.CINVOICED, 'N') = 'N'
              AND COALESCE(w.ORDERCOMP, 'N') = 'N'
              AND COALESCE(w.busywash, 'N') = 'N'
              AND (w.DEPOTCODE = @DepotCode OR @DepotCode = 0)
              AND (
                  @CleanSearch = ''
                  OR (@OrderRefInt > 0 AND (w.ORDERNO = @OrderRefInt OR w.stsuborderno = @OrderRefInt))
                  OR w.PASTELREF = @CleanSearch
                  OR w.DOCKET = @CleanSearch
                  OR w.externalorderno = @CleanSearch
                  OR w.externalorderno = @NormalizedOrderSearch
                  OR w.HORSEREGNO LIKE CONCAT('%', @CleanSearch, '%')
                  OR (@CompactSearch != '' AND REPLACE(REPLACE(UPPER(w.HORSEREGNO), ' ', ''), '-', '') LIKE CONCAT('%', @CompactSearch, '%'))
              )
              AND (
                  @CleanReg = ''
                  OR w.HORSEREGNO LIKE CONCAT('%', @CleanReg, '%')
                  OR (@CompactReg != '' AND REPLACE(REPLACE(UPPER(w.HORSEREGNO), ' ', ''), '-', '') LIKE CONCAT('%', @CompactReg, '%'))
              )
            ORDER BY w.ORDERNO DESC
            LIMIT 30;";

            // The parameter names cross over. NormalizedOrderSearch receives the prefix-stripped
            // text and is compared to externalorderno, while CompactSearch receives the space- and
            // hyphen-free text.
            var orders = (await conn.QueryAsync<WashbayPendingOrder>(sql, new
            {
                DepotCode = _settings.DepotCode,
                CleanSearch = cleanSearch,
                NormalizedOrderSearch = cleanSearchNoPrefix,
                CompactSearch = normalizedOrderSearch,
                OrderRefInt = orderRefInt,
                CleanReg = cleanReg,
                CompactReg = normalizedReg
            })).ToList();

            if (orders.Count > 0)
            {
                // Dapper expands IN @OrderIds into one parameter per id, so both follow-up queries
                // cover only the returned orders.
                int[] orderIds = orders.Select(o => o.OrderNo).ToArray();

                // Attach wash types per order
                const string washTypesSql = @"
                SELECT wot.ORDERNO, wot.WASHTYPE, COALESCE(wt.`NAME`, CONCAT('Wash Type #', wot.WASHTYPE)) AS WashTypeName
                FROM washordertypes wot
                LEFT JOIN washtypes wt ON wt.`NO` = wot.WASHTYPE
                WHERE wot.ORDERNO IN @OrderIds;";

                var washTypesRows = (await conn.QueryAsync<dynamic>(washTypesSql, new { OrderIds = orderIds })).ToList();

                // Attach trailer registrations ordered by position
                const string trailerSql = @"
                SELECT WASHBAYORDER AS OrderNo, TRIM(TRAILERREGNO) AS TrailerRegNo, TRAILERPOS
                FROM washbaytrailers
                WHERE WASHBAYORDER IN @OrderIds
                ORDER BY TRAILERPOS ASC;";

                var trailerRows = (await conn.QueryAsync<dynamic>(trailerSql, new { OrderIds = orderIds })).ToList();

                // Tariffs are read once for the depot and shared across every order in the loop.
                var activeTariffs = await GetActiveWashTypesForDepotAsync(_settings.DepotCode);

                foreach (var ord in orders)
                {
                    // Types
                    var ordTypes = washTypesRows.Where(x => (int)x.ORDERNO == ord.OrderNo).ToList();
                    // Type ids are de-duplicated. Names are trimmed, with blanks and duplicates
                    // removed, and an order with no names gets the summary "Standard Truck Wash".
                    ord.WashTypeIds = ordTypes.Select(x => (int)x.WASHTYPE).Distinct().ToList();
                    ord.WashTypeNames = ordTypes.Select(x => ((string)x.WashTypeName).Trim()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
                    ord.WashTypesSummary = ord.WashTypeNames.Count > 0 ? string.Join(", ", ord.WashTypeNames) : "Standard Truck Wash";

                    // Trailers
                    ord.TrailerRegNos = trailerRows
                        .Where(t => (int)t.OrderNo == ord.OrderNo && !string.IsNullOrWhiteSpace((string)t.TrailerRegNo))
                        .Select(t => (string)t.TrailerRegNo)
                        .ToList();

                    // Fix zero amount if missing: calculate from wash types tariffs
                    if (ord.Amount <= 0 && ord.WashTypeIds.Count > 0)
                    {
                        // The amount is recomputed only when it is zero or negative and the order
                        // has wash types. It sums EffectivePrice over matching active tariffs, so
                        // types 1 and 3 priced 150 and 200 give 350. When no tariff matches, the
                        // sum is 0.
                        ord.Amount = activeTariffs.Where(t => ord.WashTypeIds.Contains(t.WashTypeId)).Sum(t => t.EffectivePrice);
                    }
                }
            }

            return orders;
        }

        public async Task<WashbayJob> AuthorizeWashPerOrderAsync(AuthorizeWashOrderRequest request)
        {
            using var conn = CreateConnection();

            await EnsureWashbayAuthorizedSchemaAsync(conn);

            // Find the original order to verify it's still pending
            var pendingOrders = await SearchPendingWashbayOrdersAsync(request.OrderNo.ToString());
            // The text search can also match other orders by sub-order number, docket or
            // registration, so the exact OrderNo is selected. Busy orders are excluded by the
            // search, which makes re-authorizing a busy order throw.
            var order = pendingOrders.FirstOrDefault(o => o.OrderNo == request.OrderNo);

            if (order == null)
                throw new InvalidOperationException($"Washbay Order #{request.OrderNo} was not found or is already authorized/completed.");

            // The request's driver, trimmed, wins when it is given. Otherwise the order's driver
            // is kept.
            string finalDriverName = !string.IsNullOrWhiteSpace(request.DriverName) ? request.DriverName.Trim() : order.DriverName;
            // A bay number of zero or less falls back to bay 1.
            int bayNo = request.BayNumber > 0 ? request.BayNumber : 1;
            // With no attendant given, the name is derived from the bay, e.g. "Bay 2 Attendant".
            // The update that follows sets busywash to 'Y', keeps any existing TIMEIN, and
            // overwrites DRIVER only when the final name is non-empty.
            string finalAttendant = !string.IsNullOrWhiteSpace(request.AttendantName) ? request.AttendantName.Trim() : $"Bay {bayNo} Attendant";

            // Set busywash flag in washbaytrans natively
            await conn.ExecuteAsync(@"
            UPDATE washbaytrans
            SET busywash = 'Y',
                TIMEIN = COALESCE(TIMEIN, CURTIME()),
                DRIVER = CASE WHEN @DriverName != '' THEN @DriverName ELSE DRIVER END
            WHERE ORDERNO = @OrderNo;",
                new
                {
                    OrderNo = order.OrderNo,
                    DriverName = finalDriverName
                });

            // Insert into washbayauthorized
            var insertBaySql = @"
            INSERT INTO washbayauthorized (
                washorder, depotcode, bayno, preauthbay, processdate, preauthdatetime,
                is_non_order, washtypes_codes, washtypes_names, washstatus,
                supervisor, attendant, drivername, completed, invoicecompleted, invoiceamount
            ) VALUES (
                @OrderNo, @DepotCode, @BayNo, @BayNo, NOW(), NOW(),
                'N', @WtCodes, @WtNames, 'AUTHORIZED',
                0, @Attendant, @DriverName, 'N', 'N', @Amount
            );
            SELECT LAST_INSERT_ID();";

            // Wash type ids are comma-joined, so [1, 3] becomes "1,3" and an empty list becomes
            // "".
            string wtCodesStr = string.Join(",", order.WashTypeIds);
            string wtNamesStr = string.IsNullOrWhiteSpace(order.WashTypesSummary) ? "Truck Wash" : order.WashTypesSummary;

            // ExecuteScalar returns LAST_INSERT_ID from the same command, and that value becomes
            // the job id. The stored names are cut to 250 characters, and preauthbay repeats
            // bayno. The row starts as AUTHORIZED, not completed and not invoiced, with the
            // order's amount.
            int bayInsertId = await conn.ExecuteScalarAsync<int>(insertBaySql, new
            {
                OrderNo = order.OrderNo,
                DepotCode = _settings.DepotCode,
                BayNo = bayNo,
                WtCodes = wtCodesStr,
                WtNames = wtNamesStr.Length > 250 ? wtNamesStr.Substring(0, 250) : wtNamesStr,
                Attendant = finalAttendant,
                DriverName = finalDriverName,
                Amount = order.Amount
            });

            // A blank docket falls back to "ORD-" plus the order number. ServiceTypeName holds the
            // untruncated names, and CreatedAt uses local application time rather than the
            // database's NOW().
            return new WashbayJob
            {
                JobId = bayInsertId,
                OrderNo = order.OrderNo,
                DocketNumber = !string.IsNullOrWhiteSpace(order.Docket) ? order.Docket : $"ORD-{order.OrderNo}",
                VehicleReg = order.HorseRegNo,
                FleetNo = order.FleetNo,
                TrailerRegNos = order.TrailerRegNos,
                SubCode = order.SubCode,
                TransporterName = order.SubName,
                IsNonOrder = false,
                WashTypeIds = order.WashTypeIds,
                ServiceTypeName = wtNamesStr,
                Price = order.Amount,
                BayNumber = bayNo,
                Status = "AUTHORIZED",
                CreatedAt = DateTime.Now,
                AttendantName = finalAttendant,
                DriverName = finalDriverName
            };
        }
    }
}
