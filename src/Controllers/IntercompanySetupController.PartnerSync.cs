/*
 * Pulls a partner's depots, fuel prices, washbay depots, wash prices and open-contract count into
 * the local database, then records the outcome on the partner row. SyncPartner loads the
 * intercompany_partners row and takes one of two paths. A direct-database path, entered only when
 * the mode string is DIRECT_DB and a database name is set, reads remote tables through a second
 * connection. Otherwise a non-blank api_url selects an HTTP path that calls three JSON endpoints
 * with a bearer token. Each path runs depots, then washbays, then contracts, each in its own try
 * block, so a failed section is logged and later sections still run. The three counters these
 * sections fill feed the status text saved to the partner, the audit entry and the response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanySetupController : ControllerBase
    {
        /// <summary>
        /// Handles POST sync-partner/{id}. It returns 404 when no partner row has that id, and 200
        /// with success false when the direct-database token check fails. It returns 500 with the
        /// exception message when something outside the per-section try blocks throws. Otherwise it
        /// returns 200 with success true and the three counts, even if some sections only logged
        /// warnings.
        /// </summary>
        [HttpPost("sync-partner/{id}")]
        public async Task<IActionResult> SyncPartner(int id)
        {
            try
            {
                // The local connection is shared by every step below, including the depot
                // transaction on the HTTP path, and is disposed when the method returns.
                using (var conn = _dbConnectionFactory.CreateConnection())
                {
                    // Runs before the lookup. An exception from it, like one from the lookup
                    // itself, reaches the outer catch and yields a 500.
                    await EnsurePartnerTableExistsAsync(conn);
                    // The row is a Dapper dynamic, so the columns used below (connection_mode,
                    // api_url, supplier_code, washbay_supplier_code, api_key, api_secret) are read
                    // by name at the point of use.
                    var partner = await conn.QueryFirstOrDefaultAsync(
                        "SELECT * FROM intercompany_partners WHERE id = @Id LIMIT 1;",
                        new { Id = id }
                    );

                    // A missing id stops here, before any local data is changed, and no sync
                    // status is written.
                    if (partner == null) return NotFound(new { success = false, message = "Partner not found." });

                    // A null connection_mode counts as TOKEN_API. The comparison ignores case, and
                    // any value other than REST_API becomes TOKEN_API: rest_api gives REST_API,
                    // while an empty string or any other text gives TOKEN_API.
                    string connMode = (partner.connection_mode ?? "TOKEN_API")?.ToString() ?? "TOKEN_API";
                    string connModeStr = string.Equals(connMode, "REST_API", StringComparison.OrdinalIgnoreCase) ? "REST_API" : "TOKEN_API";
                    string dbName = "";
                    // The trailing slash is removed so that appending /api/intercompany/v1/...
                    // below yields exactly one slash between the base and the path.
                    string apiUrl = (Convert.ToString(partner.api_url) ?? "").TrimEnd('/');
                    string supplierCode = Convert.ToString(partner.supplier_code) ?? "NAS001";
                    // Washbay rows are tagged with this code instead of supplierCode. When the
                    // column is blank or whitespace, the fuel supplier code is used for both.
                    string washbaySupplierCode = Convert.ToString(partner.washbay_supplier_code);
                    if (string.IsNullOrWhiteSpace(washbaySupplierCode)) washbaySupplierCode = supplierCode;

                    // These counters are the only results reported back. Each section sets or adds
                    // to its own counter, and a section that throws partway keeps whatever count
                    // it had reached.
                    int syncedDepots = 0;
                    int syncedWashbays = 0;
                    int syncedContracts = 0;
                    // The direct-database path requires both the DIRECT_DB mode string and a
                    // non-blank database name. Otherwise a non-blank api_url selects the HTTP
                    // path. With neither, no section runs, all counters stay 0, and only the
                    // status update below happens.
                    if (string.Equals(connModeStr, "DIRECT_DB", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(dbName))
                    {
                        // The remote connection is opened explicitly and disposed at the end of
                        // this block, after the contract count. All remote reads in the three
                        // sections go through it, while all writes go to conn.
                        using (var remoteConn = _dbConnectionFactory.CreateConnectionForDatabase(dbName))
                        {
                            remoteConn.Open();
                            string remoteApiKey = (Convert.ToString(partner.api_key) ?? "").Trim();

                            // Item1 decides whether the sync continues, Item2 becomes the abort
                            // message, and Item5 is the preferred partner code for the pricing
                            // lookup below.
                            var targetCheck = await ValidateTargetDatabaseTokenAsync(remoteConn, remoteApiKey, dbName, "");
                            if (!targetCheck.Item1)
                            {
                                string errMsg = "Sync aborted: " + targetCheck.Item2;
                                // The failure is still recorded on the partner row with a
                                // timestamp, so the last sync status shows why nothing was copied.
                                // No local depot or washbay data has been touched at this point.
                                await conn.ExecuteAsync(@"
                            UPDATE intercompany_partners
                            SET last_sync_date = NOW(),
                                last_sync_status = @SyncStatus
                            WHERE id = @Id;",
                                    new { Id = id, SyncStatus = errMsg }
                                );
                                // Returns 200 rather than an error status, with success false and
                                // zero counts, so callers must check the success flag.
                                return Ok(new { success = false, message = errMsg, syncedDepots = 0, syncedWashbays = 0, syncedContracts = 0 });
                            }

                            try
                            {
                                // The partner code is the trimmed Item5 when it has text, else the
                                // trimmed supplier code, else empty. For example, Item5 ' 1234 '
                                // gives '1234'; a blank Item5 with supplier code 'ABC ' gives
                                // 'ABC'.
                                string detectedPartner = !string.IsNullOrWhiteSpace(targetCheck.Item5) ? targetCheck.Item5.Trim() : (!string.IsNullOrWhiteSpace(supplierCode) ? supplierCode.Trim() : "");
                                
                                // These defaults apply when no subgeneralinfo row is found: not
                                // linked, price type 1 and custom price 0. While isSubLinked stays
                                // false, every computed selling price below is 0 regardless of
                                // type.
                                bool isSubLinked = false;
                                int subPriceType = 1;
                                decimal subCustomPrice = 0m;
                                // The code 999999 is handled like an empty code: no lookup is
                                // made, and the partner code is cleared, so per-depot overrides
                                // are not read either.
                                if (!string.IsNullOrWhiteSpace(detectedPartner) && detectedPartner != "999999")
                                {
                                    // If this query throws, the catch leaves isSubLinked false and
                                    // the code uncleared. The per-depot override query still runs,
                                    // but every computed price stays 0.
                                    try
                                    {
                                        // Matches the code against either CRNUMBER or CRNAME after
                                        // trimming the stored values; the parameter itself is
                                        // already trimmed. Only the first matching row is used,
                                        // and a null DIESELPRICETYPE or dieselcustomprice keeps
                                        // the default.
                                        var subconfig = await remoteConn.QueryFirstOrDefaultAsync(@"
                                    SELECT DIESELPRICETYPE, dieselcustomprice 
                                    FROM subgeneralinfo 
                                    WHERE TRIM(CRNUMBER) = @SubCode OR TRIM(CRNAME) = @SubCode
                                    LIMIT 1",
                                            new { SubCode = detectedPartner }
                                        );

                                        if (subconfig != null)
                                        {
                                            isSubLinked = true;
                                            if (subconfig.DIESELPRICETYPE != null) subPriceType = Convert.ToInt32(subconfig.DIESELPRICETYPE);
                                            if (subconfig.dieselcustomprice != null) subCustomPrice = Convert.ToDecimal(subconfig.dieselcustomprice);
                                        }
                                        else
                                        {
                                            detectedPartner = ""; // Clear since it did not match any sub!
                                        }
                                    }
                                    catch { /* Ignore */ }
                                }
                                else
                                {
                                    detectedPartner = ""; // Clear for standard 999999
                                }

                                // Query per-depot pricetype/customprice overrides
                                var depotArrangements = new Dictionary<int, (int pt, decimal cp)>();
                                // Overrides are read only for a code that survived the lookup
                                // above. Each map entry is keyed by remote depot code.
                                if (!string.IsNullOrWhiteSpace(detectedPartner))
                                {
                                    try
                                    {
                                        var subDepotRows = await remoteConn.QueryAsync(@"
                                    SELECT depotcode, COALESCE(pricetype, 1) AS pricetype, COALESCE(customprice, 0) AS customprice
                                    FROM subsdepotprice
                                    WHERE TRIM(crnumber) = @SubCode",
                                            new { SubCode = detectedPartner }
                                        );
                                        foreach (var sdr in subDepotRows)
                                        {
                                            int sdCode = Convert.ToInt32(sdr.depotcode);
                                            // Codes of 0 or below are dropped. When one depot has
                                            // several rows, only the first one returned is kept,
                                            // since later rows fail the ContainsKey test. The
                                            // query's COALESCE turns a missing pricetype into 1
                                            // and a missing customprice into 0.
                                            if (sdCode > 0 && !depotArrangements.ContainsKey(sdCode))
                                            {
                                                depotArrangements[sdCode] = (
                                                    Convert.ToInt32(sdr.pricetype),
                                                    Convert.ToDecimal(sdr.customprice)
                                                );
                                            }
                                        }
                                    }
                                    catch { /* Ignore */ }
                                }

                                // 1. Gather remote depots
                                var remoteDepots = new List<dynamic>();
                                // Each depot source is queried in its own try block, so a missing
                                // table or column in one source still leaves the rows from the
                                // other source.
                                try
                                {
                                    // st_depots rows carry their own standard and cost prices.
                                    // Depots with a null or empty name are excluded.
                                    var indDepots = await remoteConn.QueryAsync(@"
                                SELECT 
                                    DepotCode AS DEPOTCODE, 
                                    DepotName AS DEPOTNAME, 
                                    COALESCE(DepotTel, '') AS DEPOTTEL, 
                                    COALESCE(DepotEmail, '') AS DEPOTEMAIL,
                                    COALESCE(StdPrice, 0) AS STDPRICE, 
                                    COALESCE(CostPrice, 0) AS COSTPRICE
                                FROM st_depots
                                WHERE DepotName IS NOT NULL AND DepotName != '';");
                                    var indList = indDepots.ToList();
                                    if (indList.Any()) remoteDepots.AddRange(indList);
                                }
                                catch { /* Ignore standard query failure */ }

                                try
                                {
                                    var contDepots = await remoteConn.QueryAsync(@"
                                SELECT 
                                    DEPOTCODE, DEPOTNAME, 
                                    COALESCE(DEPOTTEL, '') AS DEPOTTEL, 
                                    COALESCE(DEPOTEMAIL, '') AS DEPOTEMAIL,
                                    0 AS STDPRICE, 
                                    0 AS COSTPRICE
                                FROM diesel_depots
                                WHERE DEPOTNAME IS NOT NULL AND DEPOTNAME != '';");
                                    var contList = contDepots.ToList();
                                    foreach (var c in contList)
                                    {
                                        int code = Convert.ToInt32(c.DEPOTCODE);
                                        // diesel_depots rows come in with both prices forced to 0
                                        // and are added only when no st_depots row has the same
                                        // code, so for a shared code the st_depots row wins. For a
                                        // depot known only here, indStd and indCost are 0, so
                                        // every price-type branch below gives a stdprice of 0.
                                        if (!remoteDepots.Any(x => Convert.ToInt32(x.DEPOTCODE) == code))
                                        {
                                            remoteDepots.Add(c);
                                        }
                                    }
                                }
                                catch { /* Ignore */ }

                                // The local delete happens only when at least one remote depot was
                                // found. An unreachable or empty remote therefore leaves the
                                // existing local depots for this supplier in place; otherwise they
                                // are rebuilt from remoteDepots in the loop.
                                if (remoteDepots.Any())
                                {
                                    // Clear old depots mapped to this supplier
                                    await conn.ExecuteAsync("DELETE FROM st_depots WHERE TRIM(suppliercode) = TRIM(@SupplierCode);", new { SupplierCode = supplierCode });

                                    foreach (var d in remoteDepots)
                                    {
                                        int dCode = Convert.ToInt32(d.DEPOTCODE);
                                        string dName = Convert.ToString(d.DEPOTNAME) ?? "";
                                        
                                        // Determine effective pricing arrangements: per-depot override > global sub default
                                        int effectivePriceType = subPriceType;
                                        decimal effectiveCustomPrice = subCustomPrice;
                                        // A per-depot override type of 0 or more replaces the
                                        // global type; a null override pricetype was already
                                        // turned into 1 by the query. Example: global type 1 with
                                        // custom price 2.5 and an override row (4, 0) give
                                        // effective type 4 with custom price 2.5, because a zero
                                        // override custom price keeps the global value.
                                        if (depotArrangements.TryGetValue(dCode, out var dArr))
                                        {
                                            if (dArr.pt >= 0)
                                            {
                                                effectivePriceType = dArr.pt; // Zero = Free Pass, >= 0 valid
                                            }
                                            if (dArr.cp != 0m)
                                            {
                                                effectiveCustomPrice = dArr.cp;
                                            }
                                        }

                                        // These are the remote row's own prices; for diesel_depots
                                        // rows both are 0.
                                        var indStd = Convert.ToDecimal(d.STDPRICE ?? 0m);
                                        var indCost = Convert.ToDecimal(d.COSTPRICE ?? 0m);

                                        decimal finalStd = 0m;
                                        // Only types 0, 4 and 1 yield a non-zero depot stdprice.
                                        // Types 2 and 3 are priced per fuel in the price-list loop
                                        // below but give 0 on the depot row. Example for type 4:
                                        // cost 150.0 and custom price 3.5 give 153.5, while a cost
                                        // of 0 gives 0 rather than 3.5.
                                        if (!isSubLinked)
                                        {
                                            finalStd = 0m; // Unlinked = 0
                                        }
                                        else if (effectivePriceType == 0)
                                        {
                                            // Free Pass: set to diesel depot price directly
                                            finalStd = indCost > 0m ? indCost : 0m;
                                        }
                                        else if (effectivePriceType == 4)
                                        {
                                            // Customized: set to cost + customprice (in cents)
                                            finalStd = indCost > 0m ? (indCost + effectiveCustomPrice) : 0m;
                                        }
                                        else if (effectivePriceType == 1)
                                        {
                                            // Independent Price: set to independent price
                                            finalStd = indStd > 0m ? indStd : 0m;
                                        }
                                        else
                                        {
                                            // Fallback for Contract Prices, Time-Based, etc: set to 0
                                            finalStd = 0m;
                                        }

                                        // Math.Round uses banker's rounding by default, so
                                        // 12.34565 becomes 12.3456 and 12.34575 becomes 12.3458.
                                        finalStd = Math.Round(finalStd, 4);

                                        // autono is set to the remote depot code, so local depot
                                        // numbers mirror the remote ones. If the insert hits an
                                        // existing unique key, only the name and prices are
                                        // rewritten, and that row keeps its own suppliercode.
                                        // costprice stores the remote cost unchanged; only
                                        // stdprice reflects the price type.
                                        await conn.ExecuteAsync(@"
                                    INSERT INTO st_depots (autono, depotname, suppliercode, stdprice, costprice)
                                    VALUES (@AutoNo, @DepotName, @SupplierCode, @StdPrice, @CostPrice)
                                    ON DUPLICATE KEY UPDATE 
                                        depotname = VALUES(depotname),
                                        stdprice = VALUES(stdprice),
                                        costprice = VALUES(costprice);",
                                            new
                                            {
                                                AutoNo = dCode,
                                                DepotName = dName,
                                                SupplierCode = supplierCode,
                                                StdPrice = finalStd,
                                                CostPrice = indCost
                                            }
                                        );
                                        // Counted as soon as the depot row is written, even if its
                                        // price list below fails.
                                        syncedDepots++;

                                        // Read depot_price_list actual floating price
                                        try
                                        {
                                            // Takes confirmed rows, or rows with a null
                                            // confirmation, whose date range covers today. A null
                                            // bound or a 9999-12-31 end counts as open. Rows come
                                            // newest FROMDATE first, then highest AUTONO. A
                                            // failure here is swallowed for this depot only: its
                                            // depot row stays written and the loop moves on.
                                            var priceList = await remoteConn.QueryAsync(@"
                                        SELECT fueltype, STDPRICE, COSTPRICE, SPECIALPRICE, DEDSUBPRICE
                                        FROM depot_price_list
                                        WHERE DEPOTCODE = @DepotCode AND (PRICECONFIRMED = 'Y' OR PRICECONFIRMED IS NULL)
                                          AND (FROMDATE IS NULL OR DATE(FROMDATE) <= CURRENT_DATE())
                                          AND (TODATE IS NULL OR DATE(TODATE) >= CURRENT_DATE() OR TODATE = '9999-12-31')
                                        ORDER BY FROMDATE DESC, AUTONO DESC;",
                                                new { DepotCode = dCode }
                                            );
                                            var plList = priceList.ToList();
                                            // Every row is written to the same fixed 2000-01-01 to
                                            // 9999-12-31 range. When two rows for one fuel collide
                                            // on a unique key, the one processed last, the oldest
                                            // by the ordering above, is what remains.
                                            foreach (var pl in plList)
                                            {
                                                int fuelCode = Convert.ToInt32(pl.fueltype);
                                                decimal remoteStd = Convert.ToDecimal(pl.STDPRICE ?? 0m);
                                                decimal remoteCost = Convert.ToDecimal(pl.COSTPRICE ?? 0m);
                                                decimal remoteSpecial = Convert.ToDecimal(pl.SPECIALPRICE ?? 0m);
                                                decimal remoteDedsub = Convert.ToDecimal(pl.DEDSUBPRICE ?? 0m);
                                                // Compute price based on effective price type (per-depot override supported)
                                                decimal finalPriceCents = 0m;
                                                // Uses the same precedence as the depot row, plus
                                                // type 2 taking DEDSUBPRICE and type 3 taking
                                                // SPECIALPRICE. Each branch falls back to 0 when its
                                                // source price is not positive; for example, type 3
                                                // with SPECIALPRICE 0 gives 0 even if STDPRICE is
                                                // 120.
                                                if (!isSubLinked)
                                                    finalPriceCents = 0m;
                                                else if (effectivePriceType == 0)
                                                    finalPriceCents = remoteCost > 0m ? remoteCost : 0m; // Free Pass
                                                else if (effectivePriceType == 4)
                                                    finalPriceCents = remoteCost > 0m ? (remoteCost + effectiveCustomPrice) : 0m; // Customized
                                                else if (effectivePriceType == 2)
                                                    finalPriceCents = remoteDedsub > 0m ? remoteDedsub : 0m; // Subtracted Price
                                                else if (effectivePriceType == 3)
                                                    finalPriceCents = remoteSpecial > 0m ? remoteSpecial : 0m; // Special Price
                                                else if (effectivePriceType == 1)
                                                    finalPriceCents = remoteStd > 0m ? remoteStd : 0m; // Independent Price
                                                else
                                                    finalPriceCents = 0m; // Other types like cash, contract

                                                finalPriceCents = Math.Round(finalPriceCents, 4);

                                                // STDPRICE holds the computed selling price, while
                                                // COSTPRICE, SPECIALPRICE and DEDSUBPRICE copy the
                                                // remote values as they are. The row is marked
                                                // confirmed and valid for the whole fixed date
                                                // range, whatever the remote row's own dates were.
                                                await conn.ExecuteAsync(@"
                                            INSERT INTO depot_price_list 
                                                (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, COSTPRICE, SPECIALPRICE, DEDSUBPRICE, PRICECONFIRMED)
                                            VALUES 
                                                (@DepotCode, @FuelType, '2000-01-01', '9999-12-31', @StdPrice, @CostPrice, @SpecialPrice, @DedSubPrice, 'Y')
                                            ON DUPLICATE KEY UPDATE 
                                                STDPRICE = VALUES(STDPRICE),
                                                COSTPRICE = VALUES(COSTPRICE),
                                                SPECIALPRICE = VALUES(SPECIALPRICE),
                                                DEDSUBPRICE = VALUES(DEDSUBPRICE),
                                                PRICECONFIRMED = 'Y';",
                                                    new
                                                    {
                                                        DepotCode = dCode,
                                                        FuelType = fuelCode,
                                                        StdPrice = finalPriceCents,
                                                        CostPrice = remoteCost,
                                                        SpecialPrice = remoteSpecial,
                                                        DedSubPrice = remoteDedsub
                                                    }
                                                );
                                            }
                                        }
                                        catch { /* Ignore if depot_price_list table lookup fails */ }
                                    }
                                }
                            }
                            catch (Exception depEx)
                            {
                                // Catches anything the depot section did not swallow itself, such
                                // as a failing DELETE or st_depots insert. Depots written so far
                                // stay written, syncedDepots keeps its partial count, and the
                                // washbay section still runs.
                                _logger.LogWarning("Depot sync warning: {Message}", depEx.Message);
                            }

                            // 2. Washbay configs from remote
                            try
                            {
                                // Selects only remote washbay depots that have a name and at least
                                // one price-list row with a positive cost, standard or
                                // DEBSUBPRICE; a row with only SPECIALPRICE set does not qualify.
                                // DISTINCT collapses the join to one row per depot's selected
                                // values.
                                var washbaysInd = await remoteConn.QueryAsync(@"
                                SELECT DISTINCT
                                    d.DEPOTCODE, 
                                    d.DEPOTNAME, 
                                    COALESCE(d.DEPOTTEL, '') AS DEPOTTEL, 
                                    COALESCE(d.DEPOTEMAIL, '') AS DEPOTEMAIL,
                                    COALESCE(d.DEPOTCONTACTPERSONE, '') AS DEPOTCONTACTPERSONE
                                FROM washbay_depots d
                                INNER JOIN washbay_pricelist wpl ON wpl.DEPOTCODE = d.DEPOTCODE
                                WHERE (COALESCE(wpl.COSTPRICE, 0) > 0 OR COALESCE(wpl.STDPRICE, 0) > 0 OR COALESCE(wpl.DEBSUBPRICE, 0) > 0)
                                  AND d.DEPOTNAME IS NOT NULL AND d.DEPOTNAME != '';");
                                var washbaysList = washbaysInd.ToList();
                                foreach (var w in washbaysList)
                                {
                                    string wbName = (Convert.ToString(w.DEPOTNAME) ?? "").Trim();
                                    string wbTel = Convert.ToString(w.DEPOTTEL) ?? "";
                                    string wbEmail = Convert.ToString(w.DEPOTEMAIL) ?? "";
                                    string wbContact = Convert.ToString(w.DEPOTCONTACTPERSONE) ?? "";
                                    // A null remote code becomes 0. This code is stored as
                                    // st_depotcode and is used to read this depot's remote prices.
                                    int wbRemoteCode = Convert.ToInt32(w.DEPOTCODE ?? 0);

                                    // Names are trimmed before this check, so a name of only
                                    // spaces is skipped and not counted.
                                    if (string.IsNullOrWhiteSpace(wbName)) continue;

                                    // Finds the local depot either by its stored supplier and
                                    // remote code or by a trimmed, case-insensitive name match, so
                                    // an existing depot with the same name is adopted rather than
                                    // duplicated. With several matches, LIMIT 1 without ORDER BY
                                    // returns whichever row the database yields first; with none,
                                    // the scalar is 0.
                                    int localDepotCode = await conn.ExecuteScalarAsync<int>(@"
                                            SELECT COALESCE(DEPOTCODE, 0) FROM washbay_depots 
                                            WHERE (st_supplier = @SupplierCode AND st_depotcode = @RemoteCode)
                                               OR TRIM(LOWER(DEPOTNAME)) = TRIM(LOWER(@DepotName))
                                            LIMIT 1;",
                                        new { SupplierCode = washbaySupplierCode, RemoteCode = wbRemoteCode, DepotName = wbName }
                                    );

                                    if (localDepotCode > 0)
                                    {
                                        // Re-links the matched depot to this supplier and remote
                                        // code and marks it online. Telephone and email are filled
                                        // only where the stored value is blank or null, so
                                        // existing contact data is kept. The name and contact
                                        // person are left unchanged.
                                        await conn.ExecuteAsync(@"
                                        UPDATE washbay_depots
                                        SET st_supplier = @SupplierCode,
                                            st_depotcode = @RemoteCode,
                                            st_onlinelink = 'Y',
                                            DEPOTTEL = CASE WHEN DEPOTTEL = '' OR DEPOTTEL IS NULL THEN @Tel ELSE DEPOTTEL END,
                                            DEPOTEMAIL = CASE WHEN DEPOTEMAIL = '' OR DEPOTEMAIL IS NULL THEN @Email ELSE DEPOTEMAIL END
                                        WHERE DEPOTCODE = @ExistingCode;",
                                            new { 
                                                ExistingCode = localDepotCode, 
                                                SupplierCode = washbaySupplierCode, 
                                                RemoteCode = wbRemoteCode, 
                                                Tel = wbTel, 
                                                Email = wbEmail 
                                            }
                                        );
                                    }
                                    else
                                    {
                                        // The owndepot column is written as 'N' only when it
                                        // appears in the collection returned by
                                        // WashbaysController.GetWashbayDepotsColumnsAsync, so the
                                        // insert matches the table either way. Only fixed column
                                        // text is spliced into the SQL; the values remain
                                        // parameters.
                                        var wbCols = await WashbaysController.GetWashbayDepotsColumnsAsync(conn, null);
                                        string wbExtraCols = wbCols.Contains("owndepot") ? ", owndepot" : "";
                                        string wbExtraVals = wbCols.Contains("owndepot") ? ", 'N'" : "";
                                        // The new depot is created unsuspended, online-linked and
                                        // flagged as auto-created. LAST_INSERT_ID returns its new
                                        // DEPOTCODE, which the price rows below attach to.
                                        localDepotCode = await conn.ExecuteScalarAsync<int>($@"
                                                INSERT INTO washbay_depots 
                                                    (DEPOTNAME, DEPOTTEL, DEPOTEMAIL, DEPOTCONTACTPERSONE, SUSPENDED, 
                                                     st_onlinelink, st_autocreate, st_supplier, st_depotcode{wbExtraCols})
                                                VALUES 
                                                    (@DepotName, @Tel, @Email, @Contact, 'N', 
                                                     'Y', 'Y', @SupplierCode, @RemoteCode{wbExtraVals});
                                                SELECT LAST_INSERT_ID();",
                                            new { DepotName = wbName, Tel = wbTel, Email = wbEmail, Contact = wbContact, SupplierCode = washbaySupplierCode, RemoteCode = wbRemoteCode }
                                        );
                                    }

                                    // Read washbay_pricelist actual floating price
                                    try
                                    {
                                        // Reads by the remote code, not the local one, with the
                                        // same positive-price filter as the depot query.
                                        var washPriceList = await remoteConn.QueryAsync(@"
                                        SELECT 
                                            wpl.WASHTYPE AS WashType,
                                            COALESCE(wpl.COSTPRICE, 0) AS CostPrice,
                                            COALESCE(wpl.STDPRICE, 0) AS StdPrice,
                                            COALESCE(wpl.DEBSUBPRICE, 0) AS DebSubPrice,
                                            COALESCE(wpl.SPECIALPRICE, 0) AS SpecialPrice
                                        FROM washbay_pricelist wpl
                                        WHERE wpl.DEPOTCODE = @RemoteCode
                                          AND (COALESCE(wpl.COSTPRICE, 0) > 0 OR COALESCE(wpl.STDPRICE, 0) > 0 OR COALESCE(wpl.DEBSUBPRICE, 0) > 0);",
                                            new { RemoteCode = wbRemoteCode }
                                        );
                                        var washPlList = washPriceList.ToList();
                                        foreach (var wpl in washPlList)
                                        {
                                            int washCode = Convert.ToInt32(wpl.WashType);
                                            decimal remoteStd = Convert.ToDecimal(wpl.StdPrice ?? 0m);
                                            decimal remoteCost = Convert.ToDecimal(wpl.CostPrice ?? 0m);
                                            decimal remoteSpecial = Convert.ToDecimal(wpl.SpecialPrice ?? 0m);
                                            decimal remoteDedsub = Convert.ToDecimal(wpl.DebSubPrice ?? 0m);
                                            // Wash prices are copied as they are, with no
                                            // price-type calculation. They are keyed by the local
                                            // depot code and the remote WASHTYPE number as it
                                            // stands, over the fixed full date range.
                                            await conn.ExecuteAsync(@"
                                            INSERT INTO washbay_pricelist 
                                                (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE, PRICECONFIRMED)
                                            VALUES 
                                                (@DepotCode, @WashType, '2000-01-01', '9999-12-31', @CostPrice, @StdPrice, @DebSubPrice, @SpecialPrice, 'Y')
                                            ON DUPLICATE KEY UPDATE 
                                                COSTPRICE = VALUES(COSTPRICE),
                                                STDPRICE = VALUES(STDPRICE),
                                                DEBSUBPRICE = VALUES(DEBSUBPRICE),
                                                SPECIALPRICE = VALUES(SPECIALPRICE),
                                                PRICECONFIRMED = 'Y';",
                                                new { 
                                                    DepotCode = localDepotCode, 
                                                    WashType = washCode,
                                                    CostPrice = remoteCost, 
                                                    StdPrice = remoteStd,
                                                    DebSubPrice = remoteDedsub,
                                                    SpecialPrice = remoteSpecial
                                                }
                                            );
                                        }
                                    }
                                    catch { /* Ignore if washbay_pricelist query fails */ }
                                    // Counted after the price step even when that step failed, so
                                    // this counts linked or created depots, not depots with prices
                                    // written.
                                    syncedWashbays++;
                                }
                            }
                            catch (Exception washEx)
                            {
                                // Catches a failure of the remote washbay query or of a local
                                // lookup, update or insert. Depots processed before the failure
                                // keep their changes, and the contract count still runs.
                                _logger.LogWarning("Washbay sync warning: {Message}", washEx.Message);
                            }

                            // 3. Contracts from remote
                            try
                            {
                                // Only counts open, named contracts on the remote side; nothing is
                                // copied locally. A failure leaves syncedContracts at 0.
                                syncedContracts = await remoteConn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM contracts WHERE COMPLETED = 'N' AND CONTRACTNAME IS NOT NULL AND CONTRACTNAME != '';");
                            }
                            catch { /* Ignore */ }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(apiUrl))
                    {
                        // The bearer token is api_key followed directly by api_secret, trimmed as
                        // a whole, and a null part adds nothing. Example: key 'abc' and secret
                        // 'def ' give 'abcdef'. When both are blank, the requests go out without
                        // an Authorization header.
                        string rawToken = Convert.ToString(partner.api_key ?? "") + Convert.ToString(partner.api_secret ?? "");
                        string tokenStr = rawToken.Trim();
                        
                        // --- 1. SYNC DEPOTS AND FUEL PRODUCTS ---
                        try
                        {
                            var reqDepots = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/api/intercompany/v1/depots");
                            if (!string.IsNullOrWhiteSpace(tokenStr))
                            {
                                reqDepots.Headers.Add("Authorization", "Bearer " + tokenStr);
                            }
                            // The request is disposed when this block ends. A non-success status
                            // skips the whole section without a warning, and the counter is
                            // unchanged.
                            using (reqDepots)
                            {
                                var respDepots = await _httpClient.SendAsync(reqDepots);
                                if (respDepots.IsSuccessStatusCode)
                                {
                                    var jsonStr = await respDepots.Content.ReadAsStringAsync();
                                    // Invalid JSON throws here and is logged as a warning below; a
                                    // body without a depots array is ignored.
                                    using var doc = JsonDocument.Parse(jsonStr);
                                    if (doc.RootElement.TryGetProperty("depots", out var depotsArr) && depotsArr.ValueKind == JsonValueKind.Array)
                                    {
                                        // Dapper opens a closed connection by itself for each
                                        // command, but BeginTransaction needs an open connection,
                                        // so it is opened first.
                                        if (conn.State != ConnectionState.Open) conn.Open();
                                        // The delete and every depot and price insert share this
                                        // transaction. If anything throws before Commit, disposing
                                        // the transaction rolls it back, so the supplier's
                                        // previous depots remain and syncedDepots is not
                                        // increased.
                                        using var depotTx = conn.BeginTransaction();
                                        int depotsInTx = 0;
                                        await conn.ExecuteAsync("DELETE FROM st_depots WHERE TRIM(suppliercode) = TRIM(@SupplierCode);", new { SupplierCode = supplierCode }, depotTx);
                                        foreach (var d in depotsArr.EnumerateArray())
                                        {
                                            // depotCode may be a JSON number or a numeric string;
                                            // a missing or unparsable string becomes 0. A
                                            // non-integer number such as 12.5 makes GetInt32
                                            // throw, which rolls back the whole transaction.
                                            int code = d.TryGetProperty("depotCode", out var cEl) ? (cEl.ValueKind == JsonValueKind.Number ? cEl.GetInt32() : (int.TryParse(cEl.GetString(), out int parsedCode) ? parsedCode : 0)) : 0;
                                            string name = d.TryGetProperty("depotName", out var nEl) ? (nEl.GetString() ?? "") : "";
                                            
                                            if (!string.IsNullOrWhiteSpace(name))
                                            {
                                                // Only the code, name and supplier are written here.
                                                // stdprice and costprice are not set by this
                                                // statement, and the per-fuel prices go to
                                                // depot_price_list instead.
                                                await conn.ExecuteAsync(@"
                                            INSERT INTO st_depots (autono, depotname, suppliercode)
                                            VALUES (@AutoNo, @DepotName, @SupplierCode)
                                            ON DUPLICATE KEY UPDATE depotname = VALUES(depotname);",
                                                    new { AutoNo = code, DepotName = name, SupplierCode = supplierCode }, depotTx
                                                );
                                                depotsInTx++;

                                                if (d.TryGetProperty("products", out var prodsEl) && prodsEl.ValueKind == JsonValueKind.Array)
                                                {
                                                    foreach (var p in prodsEl.EnumerateArray())
                                                    {
                                                        // A missing or non-numeric fuelTypeId becomes -1,
                                                        // which the check below rejects; 0 is accepted.
                                                        int fuelTypeId = p.TryGetProperty("fuelTypeId", out var ftEl) ? (ftEl.ValueKind == JsonValueKind.Number ? ftEl.GetInt32() : -1) : -1;
                                                        // The price comes from the first present property
                                                        // among price, pricePerLitre and stdPrice, else 0,
                                                        // and costPrice falls back to that price. Example:
                                                        // fuelTypeId 2 with pricePerLitre 18.5 stores
                                                        // STDPRICE 18.5 and COSTPRICE 18.5. A present but
                                                        // non-numeric property makes GetDecimal throw and
                                                        // rolls back the transaction.
                                                        decimal pricePerLitre = p.TryGetProperty("price", out var prEl) ? prEl.GetDecimal() :
                                                                                p.TryGetProperty("pricePerLitre", out var p2El) ? p2El.GetDecimal() :
                                                                                p.TryGetProperty("stdPrice", out var p3El) ? p3El.GetDecimal() : 0m;
                                                        decimal costPrice = p.TryGetProperty("costPrice", out var cpEl) ? cpEl.GetDecimal() : pricePerLitre;

                                                        // A product is written only with a fuel type of 0 or
                                                        // more and at least one positive price. Unlike the
                                                        // direct path, no price-type rule is applied; the
                                                        // API prices are stored as they come.
                                                        if (fuelTypeId >= 0 && (pricePerLitre > 0m || costPrice > 0m))
                                                        {
                                                            await conn.ExecuteAsync(@"
                                                        INSERT INTO depot_price_list 
                                                            (DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, COSTPRICE, PRICECONFIRMED)
                                                        VALUES 
                                                            (@DepotCode, @FuelType, '2000-01-01', '9999-12-31', @StdPrice, @CostPrice, 'Y')
                                                        ON DUPLICATE KEY UPDATE 
                                                            STDPRICE = VALUES(STDPRICE),
                                                            COSTPRICE = VALUES(COSTPRICE),
                                                            PRICECONFIRMED = 'Y';",
                                                                new { DepotCode = code, FuelType = fuelTypeId, StdPrice = pricePerLitre, CostPrice = costPrice }, depotTx);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Reached only when no statement or JSON read threw. The
                                        // counter is added after the commit, so it never includes
                                        // rolled-back depots.
                                        depotTx.Commit();
                                        syncedDepots += depotsInTx;
                                    }
                                }
                            }
                        }
                        catch (Exception hex)
                        {
                            // Covers network errors, invalid JSON and rolled-back transactions.
                            // The washbay and contract requests are still sent.
                            _logger.LogWarning("HTTPS token depot sync warning: {Message}", hex.Message);
                        }

                        // --- 2. SYNC WASHBAY DEPOTS AND WASHES ---
                        try
                        {
                            var reqWash = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/api/intercompany/v1/washbays");
                            if (!string.IsNullOrWhiteSpace(tokenStr))
                            {
                                reqWash.Headers.Add("Authorization", "Bearer " + tokenStr);
                            }
                            using (reqWash)
                            {
                                var respWash = await _httpClient.SendAsync(reqWash);
                                if (respWash.IsSuccessStatusCode)
                                {
                                    var jsonStr = await respWash.Content.ReadAsStringAsync();
                                    using var doc = JsonDocument.Parse(jsonStr);
                                    // Each washbay is written through its own statements with no
                                    // transaction, so a failure partway leaves the earlier depots,
                                    // links and prices in place.
                                    if (doc.RootElement.TryGetProperty("washbays", out var wbArr) && wbArr.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (var d in wbArr.EnumerateArray())
                                        {
                                            string name = d.TryGetProperty("depotName", out var nEl) ? (nEl.GetString() ?? "") : "";
                                            // Parsed as in the depot section: a number or a
                                            // numeric string, else 0.
                                            int code = d.TryGetProperty("depotCode", out var cEl) ? (cEl.ValueKind == JsonValueKind.Number ? cEl.GetInt32() : (int.TryParse(cEl.GetString(), out int parsedCode) ? parsedCode : 0)) : 0;
                                            string tel = d.TryGetProperty("depotTel", out var tEl) ? (tEl.GetString() ?? "") : "";
                                            string email = d.TryGetProperty("depotEmail", out var eEl) ? (eEl.GetString() ?? "") : "";
                                            string contact = d.TryGetProperty("contactPerson", out var cpEl) ? (cpEl.GetString() ?? "") : "";

                                            if (!string.IsNullOrWhiteSpace(name))
                                            {
                                                // Uses the same matching rule as the direct path:
                                                // stored supplier and remote code, or a trimmed,
                                                // case-insensitive name.
                                                int localDepotCode = await conn.ExecuteScalarAsync<int>(@"
                                            SELECT COALESCE(DEPOTCODE, 0) FROM washbay_depots 
                                            WHERE (st_supplier = @SupplierCode AND st_depotcode = @RemoteCode)
                                               OR TRIM(LOWER(DEPOTNAME)) = TRIM(LOWER(@DepotName))
                                            LIMIT 1;",
                                                    new { SupplierCode = washbaySupplierCode, RemoteCode = code, DepotName = name }
                                                );

                                                if (localDepotCode > 0)
                                                {
                                                    await conn.ExecuteAsync(@"
                                                UPDATE washbay_depots
                                                SET st_supplier = @SupplierCode,
                                                    st_depotcode = @RemoteCode,
                                                    st_onlinelink = 'Y',
                                                    DEPOTTEL = CASE WHEN DEPOTTEL = '' OR DEPOTTEL IS NULL THEN @Tel ELSE DEPOTTEL END,
                                                    DEPOTEMAIL = CASE WHEN DEPOTEMAIL = '' OR DEPOTEMAIL IS NULL THEN @Email ELSE DEPOTEMAIL END
                                                WHERE DEPOTCODE = @ExistingCode;",
                                                        new 
                                                        { 
                                                            ExistingCode = localDepotCode, 
                                                            SupplierCode = washbaySupplierCode, 
                                                            RemoteCode = code, 
                                                            Tel = tel, 
                                                            Email = email 
                                                        }
                                                    );
                                                }
                                                else
                                                {
                                                    // Same owndepot handling and insert as the direct
                                                    // path; the returned id becomes the depot for the
                                                    // products below.
                                                    var wbCols = await WashbaysController.GetWashbayDepotsColumnsAsync(conn, null);
                                                    var wbExtraCols = wbCols.Contains("owndepot") ? ", owndepot" : "";
                                                    var wbExtraVals = wbCols.Contains("owndepot") ? ", 'N'" : "";
                                                    localDepotCode = await conn.ExecuteScalarAsync<int>($@"
                                                INSERT INTO washbay_depots 
                                                    (DEPOTNAME, DEPOTTEL, DEPOTEMAIL, DEPOTCONTACTPERSONE, SUSPENDED, 
                                                     st_onlinelink, st_autocreate, st_supplier, st_depotcode{wbExtraCols})
                                                VALUES 
                                                    (@DepotName, @Tel, @Email, @Contact, 'N', 
                                                     'Y', 'Y', @SupplierCode, @RemoteCode{wbExtraVals});
                                                SELECT LAST_INSERT_ID();",
                                                        new { DepotName = name, Tel = tel, Email = email, Contact = contact, SupplierCode = washbaySupplierCode, RemoteCode = code }
                                                    );
                                                }

                                                if (d.TryGetProperty("products", out var prodsEl) && prodsEl.ValueKind == JsonValueKind.Array)
                                                {
                                                    foreach (var p in prodsEl.EnumerateArray())
                                                    {
                                                        // A missing or non-numeric washTypeId becomes 0,
                                                        // which skips the link lookup.
                                                        int washTypeId = p.TryGetProperty("washTypeId", out var wtEl) ? (wtEl.ValueKind == JsonValueKind.Number ? wtEl.GetInt32() : 0) : 0;
                                                        string prodName = p.TryGetProperty("productName", out var pnEl) ? (pnEl.GetString() ?? "").Trim() : "";

                                                        int localWtId = 0;
                                                        // First choice is an existing link row that maps
                                                        // this supplier wash type to a local wash type for
                                                        // this local depot. QueryFirstOrDefaultAsync<int>
                                                        // yields 0 when no row matches, and a query failure
                                                        // also leaves 0.
                                                        if (washTypeId > 0)
                                                        {
                                                            try
                                                            {
                                                                localWtId = await conn.QueryFirstOrDefaultAsync<int>(@"
                                                            SELECT COALESCE(washtype, 0)
                                                            FROM washbay_washtypes_link
                                                            WHERE depotcode = @DepotCode AND supplier_washtype = @SupplierWt
                                                            LIMIT 1;",
                                                                    new { DepotCode = localDepotCode, SupplierWt = washTypeId });
                                                            }
                                                            catch { /* Ignore */ }
                                                        }

                                                        // Second choice, used when no link was found, is the
                                                        // local wash type with the same trimmed,
                                                        // case-insensitive name, lowest NO first.
                                                        if (localWtId <= 0 && !string.IsNullOrWhiteSpace(prodName))
                                                        {
                                                            try
                                                            {
                                                                localWtId = await conn.QueryFirstOrDefaultAsync<int>(@"
                                                            SELECT `NO`
                                                            FROM washtypes
                                                            WHERE UPPER(TRIM(`NAME`)) = UPPER(TRIM(@Name))
                                                            ORDER BY `NO` ASC
                                                            LIMIT 1;",
                                                                    new { Name = prodName });

                                                                // A name match is stored as a link so that later
                                                                // syncs find it in the first lookup. This happens
                                                                // only when the supplier sent a positive id and this
                                                                // local depot has no link yet for that local wash
                                                                // type; the existence check looks at the local wash
                                                                // type, not the supplier's id.
                                                                if (localWtId > 0 && washTypeId > 0)
                                                                {
                                                                    int exists = await conn.ExecuteScalarAsync<int>(@"
                                                                SELECT COUNT(*) FROM washbay_washtypes_link
                                                                WHERE depotcode = @DepotCode AND washtype = @LocalWt;",
                                                                        new { DepotCode = localDepotCode, LocalWt = localWtId });
                                                                    if (exists == 0)
                                                                    {
                                                                        await conn.ExecuteAsync(@"
                                                                    INSERT INTO washbay_washtypes_link (depotcode, washtype, suppliercode, supplier_washtype, supplier_depotcode)
                                                                    VALUES (@DepotCode, @LocalWt, @SuppCode, @SupplierWt, @SupplierDepot);",
                                                                            new { DepotCode = localDepotCode, LocalWt = localWtId, SuppCode = washbaySupplierCode, SupplierWt = washTypeId, SupplierDepot = code });
                                                                    }
                                                                }
                                                            }
                                                            catch { /* Ignore */ }
                                                        }

                                                        // Last choice is the supplier's own id used as the
                                                        // local wash type. Example: supplier id 7 named
                                                        // 'Full Wash', with a local washtypes row NO 3 named
                                                        // 'FULL WASH', is stored as type 3, and a link
                                                        // (depot, 3, supplier, 7, remote depot) is added.
                                                        // With no name match, the price is stored under type
                                                        // 7.
                                                        if (localWtId <= 0) localWtId = washTypeId; // fallback if no match

                                                        washTypeId = localWtId;

                                                        // Each price is 0 when its property is missing. A
                                                        // present but non-numeric value makes GetDecimal
                                                        // throw, which ends the whole washbay section.
                                                        decimal costPrice = p.TryGetProperty("costPrice", out var cpEl2) ? cpEl2.GetDecimal() : 0m;
                                                        decimal stdPrice = p.TryGetProperty("stdPrice", out var sEl) ? sEl.GetDecimal() : 0m;
                                                        decimal debSubPrice = p.TryGetProperty("debSubPrice", out var dEl) ? dEl.GetDecimal() : 0m;
                                                        decimal specialPrice = p.TryGetProperty("specialPrice", out var seEl) ? seEl.GetDecimal() : 0m;

                                                        // Follows the same rule as the remote price-list
                                                        // filter: a positive cost, standard or DEBSUBPRICE
                                                        // is required, and SPECIALPRICE alone is not enough.
                                                        if (washTypeId > 0 && (costPrice > 0m || stdPrice > 0m || debSubPrice > 0m))
                                                        {
                                                            await conn.ExecuteAsync(@"
                                                        INSERT INTO washbay_pricelist 
                                                            (DEPOTCODE, WASHTYPE, FROMDATE, TODATE, COSTPRICE, STDPRICE, DEBSUBPRICE, SPECIALPRICE, PRICECONFIRMED)
                                                        VALUES 
                                                            (@DepotCode, @WashType, '2000-01-01', '9999-12-31', @CostPrice, @StdPrice, @DebSubPrice, @SpecialPrice, 'Y')
                                                        ON DUPLICATE KEY UPDATE 
                                                            COSTPRICE = VALUES(COSTPRICE),
                                                            STDPRICE = VALUES(STDPRICE),
                                                            DEBSUBPRICE = VALUES(DEBSUBPRICE),
                                                            SPECIALPRICE = VALUES(SPECIALPRICE),
                                                            PRICECONFIRMED = 'Y';",
                                                                new 
                                                                { 
                                                                    DepotCode = localDepotCode, 
                                                                    WashType = washTypeId, 
                                                                    CostPrice = costPrice, 
                                                                    StdPrice = stdPrice,
                                                                    DebSubPrice = debSubPrice,
                                                                    SpecialPrice = specialPrice
                                                                });
                                                        }
                                                    }
                                                }
                                                // Counted for every named washbay depot, whether or
                                                // not any product price was written.
                                                syncedWashbays++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception rawEx)
                        {
                            // Covers network errors, invalid JSON, non-numeric values and failed
                            // statements. Work done before the failure stays, and the contract
                            // request is still sent.
                            _logger.LogWarning("HTTPS token washbay sync warning: {Message}", rawEx.Message);
                        }

                        // --- 3. VERIFY CONTRACTS ---
                        try
                        {
                            var reqCont = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/api/intercompany/v1/contracts");
                            if (!string.IsNullOrWhiteSpace(tokenStr))
                            {
                                reqCont.Headers.Add("Authorization", "Bearer " + tokenStr);
                            }
                            using (reqCont)
                            {
                                var respCont = await _httpClient.SendAsync(reqCont);
                                if (respCont.IsSuccessStatusCode)
                                {
                                    var jsonStr = await respCont.Content.ReadAsStringAsync();
                                    using var doc = JsonDocument.Parse(jsonStr);
                                    // A top-level count property takes precedence over a contracts
                                    // array. Only the number is used, and no contract data is
                                    // stored.
                                    if (doc.RootElement.TryGetProperty("count", out var countEl))
                                    {
                                        // A count that is not an integer number makes GetInt32
                                        // throw; the catch logs it and leaves the counter at 0.
                                        syncedContracts = countEl.GetInt32();
                                    }
                                    else if (doc.RootElement.TryGetProperty("contracts", out var cArr) && cArr.ValueKind == JsonValueKind.Array)
                                    {
                                        syncedContracts = cArr.GetArrayLength();
                                    }
                                }
                            }
                        }
                        catch (Exception sqlEx)
                        {
                            _logger.LogWarning("HTTPS token contract sync warning: {Message}", sqlEx.Message);
                        }
                    }

                    // Example: 5 depots, 2 washbays and 3 contracts give: Synced 5 fuel depots &
                    // products, 2 priced washbay depots & products, 3 contract names verified.
                    string syncStatus = $"Synced {syncedDepots} fuel depots & products, {syncedWashbays} priced washbay depots & products, {syncedContracts} contract names verified.";

                    // Written on every run that reaches this point, even when every section failed
                    // with a warning, so last_sync_date advances. A failure of this update goes to
                    // the outer catch.
                    await conn.ExecuteAsync(@"
                    UPDATE intercompany_partners
                    SET last_sync_date = NOW(),
                        last_sync_status = @SyncStatus
                    WHERE id = @Id;",
                        new { Id = id, SyncStatus = syncStatus }
                    );

                    try
                    {
                        // The audit write is best-effort: any exception is swallowed so the sync
                        // still returns its result.
                        await _auditService.LogAsync("IntercompanyPartner", id.ToString(), "SYNC", HttpContext, null, null, syncStatus, null, null);
                    }
                    catch { /* Ignore */ }

                    // success is true here even if sections only logged warnings; the counts show
                    // how much was actually done.
                    return Ok(new
                    {
                        success = true,
                        message = "Sync complete! " + syncStatus,
                        syncedDepots = syncedDepots,
                        syncedWashbays = syncedWashbays,
                        syncedContracts = syncedContracts
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the sections' own catches end here, for example from the
                // partner lookup or the final status update. On this path the partner's sync
                // status is not updated.
                _logger.LogError(ex, "Failed to sync partner entities");
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }
    }
}
