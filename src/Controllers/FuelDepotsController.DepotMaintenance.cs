/*
 * Handles depot administration over HTTP: creating, deleting and suspending or reactivating
 * diesel_depots rows, plus two dropdown lookups. CreateDepot rejects a blank name, turns the
 * request into column values and removes price rows that point at no depot. It then inserts the
 * row, clears price rows under the new code, copies API credentials into two credential tables and
 * writes an audit entry. DeleteDepot and SuspendDepot first read the current row, return 404 if it
 * is absent, and pass that row to the audit log as the before-state. Every action gets its own
 * connection from _dbConnectionFactory.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    /// <summary>
    /// Creates a depot and answers 201 with the generated DEPOTCODE; nothing is written when
    /// validation fails, and a failed insert throws before any credential sync or audit runs.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateDepot([FromBody] SaveDepotRequest request)
    {
        // DepotName is the only required field; a whitespace-only name is rejected too, while
        // every other field is optional and gets a default below.
        if (string.IsNullOrWhiteSpace(request.DepotName))
        {
            return BadRequest(new { message = "Depot Name is required." });
        }

        // The connection stays open for the whole method, so the cleanup deletes, the insert and
        // the credential sync all run on it.
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Columns and parameters pair up by position, not by name (ownfleetaccount takes
        // @StSplitSupplier and talnomexfueltype takes @StFuelType), so a new column needs a
        // parameter at the same position and a matching property in the object below.
        // LAST_INSERT_ID() is scoped to the connection, so the trailing SELECT returns the key
        // this INSERT generated.
        string insertSql = @"
                INSERT INTO diesel_depots (
                    DEPOTNAME, DELVADDRESS1, DELVADDRESS2, DELVADDRESS3, DELVADDRESS4, DELVADDRESSCODE,
                    google_maps_link, DEPOTCONTACTPERSONE, DEPOTTEL,
                    CRECODE, wholesalelic, region, autocanceldays,
                    CARDSYSTEM, CONTROLSTOCK, fuelonlinesystem, fuelmanmanualorders, fuelmancardpayments, fuelmancashpayments,
                    stonlinelink, tfnonlinelink, FMSonlinelink, xfuelsonlinelink, bbsoftlink, tfflonlinelink,
                    RPSLink, fuelu2Link, depotflowLink, tungstenLink, melnezoonlinelink, melnezotoken, melnezodepotcode, melnezoenvironment,
                    stautocreateorder, splitownfleet, ownfleetaccount, talnomexfueltype, stsupplier, stdepotcode, stremoteurl, stapikey, stapisecret, stsubcode,
                    tfnsuppliercode, tfndepotcode, tfnproduct, tfnuseinvoice, tfninternalproduct, tfnusername, tfnpassword, tfncustomernumber, tfnenvironment,
                    fmssupplier, fmsdepotcode, fmsfueltype,
                    xfuelssuppliers, xfuelsdepotcode, xfuelfueltype,
                    bbsoftsupplier, bbsoftfueltype, bbsoftAPIKey, bbsoftAccountNo,
                    tfflsupplier, tffldepotcode, tfflfueltype,
                    RPSSupplier, RPSDepot,
                    fuelu2Supplier, fuelu2Depot, fuelu2Product,
                    depotflowSupplier, depotflowDepot,
                    tungstenSupplier, tungstenDepot,
                    sendexternalsms, diesel_msg_template, include_qrcode, custom_msg_template,
                    no_send_message,
                    autocancelorders
                ) VALUES (
                    @DepotName, @Delv1, @Delv2, @Delv3, @Delv4, @DelvCode,
                    @GoogleMapsLink, @ContactPerson, @ContactNo,
                    @MasterAccountCode, @WholesaleLicense, @FuelZoneId, @AutoCancelTimeout,
                    @CardSystem, @StockControl, @OnlineSystem, @AllowManualOrders, @AllowCardPayments, @AllowCashPayments,
                    @StOnlineLink, @TfnOnlineLink, @FmsOnlineLink, @XFuelOnlineLink, @BbSoftLink, @TfflSoftLink,
                    @RpsLink, @Fuelu2Link, @DepotFlowLink, @TungstenLink, @MelnezoOnlineLink, @MelnezoToken, @MelnezoDepotCode, @MelnezoEnvironment,
                    @StAutoCreateOrder, @SplitOwnFleet, @StSplitSupplier, @StFuelType, @StSupplier, @StDepoCode, @StRemoteUrl, @StApiKey, @StApiSecret, @StSubCode,
                    @TfnSupplierCode, @TfnDepotCode, @TfnProduct, @TfnUseInvoice, @TfnInternalProduct, @TfnUsername, @TfnPassword, @TfnCustomerNumber, @TfnEnvironment,
                    @FmsSupplier, @FmsDepotCode, @FmsFuelType,
                    @XFuelsSupplier, @XFuelsDepotCode, @XFuelsFuelType,
                    @BbSoftSupplier, @BbSoftFuelType, @BbSoftApiKey, @BbSoftAccountNo,
                    @TfflSupplier, @TfflDepotCode, @TfflFuelType,
                    @RpsSupplier, @RpsDepot,
                    @Fuelu2Supplier, @Fuelu2Depot, @Fuelu2Product,
                    @DepotFlowSupplier, @DepotFlowDepot,
                    @TungstenSupplier, @TungstenDepot,
                    @SendExternalSms, @DieselMsgTemplate, @IncludeQrCode, @CustomMsgTemplate,
                    @NoSendMessage,
                    @AutoCancelOrders
                );
                SELECT LAST_INSERT_ID();";

        // Prepare params
        int stDepoCodeInt = int.TryParse(request.StDepoCode, out int sdCode) ? sdCode : 0;
        // Unparseable depot codes fall back differently: XFuels and RPS codes become null, while
        // the ST, TFFL and DepotFlow codes become 0. For example, "12a" gives null here but 0 for
        // TfflDepotCode. Surrounding spaces are allowed, so " 12 " parses to 12.
        int? xfDepotCodeInt = int.TryParse(request.XFuelsDepotCode, out int xfCode) ? xfCode : null;
        int tfflDepotCodeInt = int.TryParse(request.TfflDepotCode, out int tfCode) ? tfCode : 0;
        int? rpsDepotInt = int.TryParse(request.RpsDepot, out int rpsCode) ? rpsCode : null;
        int depotFlowDepotInt = int.TryParse(request.DepotFlowDepot, out int dfCode) ? dfCode : 0;

        // Booleans are stored as the strings "Y" or "N". Missing strings become "" after trimming,
        // and the melnezo environment defaults to "LIVE" only when it is null.
        // DieselMsgTemplate falls back to "STANDARD" when it is blank.
        var parameters = new
        {
            DepotName = request.DepotName.Trim(),
            Delv1 = request.DelvAddress1?.Trim() ?? "",
            Delv2 = request.DelvAddress2?.Trim() ?? "",
            Delv3 = request.DelvAddress3?.Trim() ?? "",
            Delv4 = request.DelvAddress4?.Trim() ?? "",
            DelvCode = request.DelvAddressCode?.Trim() ?? "",

            GoogleMapsLink = request.GoogleMapsLink?.Trim() ?? "",
            ContactPerson = request.ContactPerson?.Trim() ?? "",
            ContactNo = request.ContactNo?.Trim() ?? "",

            MasterAccountCode = request.MasterAccountCode?.Trim() ?? "",
            WholesaleLicense = request.WholesaleLicense?.Trim() ?? "",
            FuelZoneId = request.FuelZoneId,
            AutoCancelTimeout = request.AutoCancelTimeout,

            CardSystem = request.CardSystem ? "Y" : "N",
            StockControl = request.StockControl ? "Y" : "N",
            OnlineSystem = request.OnlineSystem ? "Y" : "N",
            AllowManualOrders = request.AllowManualOrders ? "Y" : "N",
            AllowCardPayments = request.AllowCardPayments ? "Y" : "N",
            AllowCashPayments = request.AllowCashPayments ? "Y" : "N",

            StOnlineLink = request.StOnlineLink ? "Y" : "N",
            TfnOnlineLink = request.TfnOnlineLink ? "Y" : "N",
            FmsOnlineLink = request.FmsOnlineLink ? "Y" : "N",
            XFuelOnlineLink = request.XFuelOnlineLink ? "Y" : "N",
            BbSoftLink = request.BbSoftLink ? "Y" : "N",
            TfflSoftLink = request.TfflSoftLink ? "Y" : "N",
            RpsLink = request.RpsLink ? "Y" : "N",
            Fuelu2Link = request.Fuelu2Link ? "Y" : "N",
            DepotFlowLink = request.DepotFlowLink ? "Y" : "N",
            TungstenLink = request.TungstenLink ? "Y" : "N",
            MelnezoOnlineLink = request.MelnezoOnlineLink ? "Y" : "N",
            MelnezoToken = request.MelnezoToken?.Trim() ?? "",
            MelnezoDepotCode = request.MelnezoDepotCode?.Trim() ?? "",
            MelnezoEnvironment = request.MelnezoEnvironment?.Trim() ?? "LIVE",

            StAutoCreateOrder = request.StAutoCreateOrder ? "Y" : "N",
            SplitOwnFleet = request.SplitOwnFleet ? "Y" : "N",
            StSplitSupplier = request.StSplitSupplier?.Trim() ?? "",
            StFuelType = request.StFuelType,
            StSupplier = request.StSupplier?.Trim() ?? "",
            StDepoCode = stDepoCodeInt,
            StRemoteUrl = request.StRemoteUrl?.Trim() ?? "",
            StApiKey = request.StApiKey?.Trim() ?? "",
            StApiSecret = request.StApiSecret?.Trim() ?? "",
            StSubCode = request.StSubCode?.Trim() ?? "",

            TfnSupplierCode = request.TfnSupplierCode?.Trim() ?? "",
            TfnDepotCode = request.TfnDepotCode,
            TfnProduct = request.TfnProduct?.Trim() ?? "",
            TfnUseInvoice = request.TfnUseInvoice ? "Y" : "N",
            TfnInternalProduct = request.TfnInternalProduct.ToString(),
            TfnUsername = "",
            TfnPassword = "",
            TfnCustomerNumber = "",
            TfnEnvironment = "LIVE",

            FmsSupplier = request.FmsSupplier?.Trim() ?? "",
            FmsDepotCode = request.FmsDepotCode,
            FmsFuelType = request.FmsFuelType,

            XFuelsSupplier = request.XFuelsSupplier?.Trim() ?? "",
            XFuelsDepotCode = xfDepotCodeInt,
            XFuelsFuelType = request.XFuelsFuelType,

            BbSoftSupplier = request.BbSoftSupplier?.Trim() ?? "",
            BbSoftFuelType = request.BbSoftFuelType,
            BbSoftApiKey = request.BbSoftApiKey?.Trim() ?? "",
            BbSoftAccountNo = request.BbSoftAccountNo?.Trim() ?? "",

            TfflSupplier = request.TfflSupplier?.Trim() ?? "",
            TfflDepotCode = tfflDepotCodeInt,
            TfflFuelType = request.TfflFuelType,

            RpsSupplier = request.RpsSupplier?.Trim() ?? "",
            RpsDepot = rpsDepotInt,

            Fuelu2Supplier = request.Fuelu2Supplier?.Trim() ?? "",
            Fuelu2Depot = request.Fuelu2Depot?.Trim() ?? "",
            Fuelu2Product = request.Fuelu2Product?.Trim() ?? "",

            DepotFlowSupplier = request.DepotFlowSupplier?.Trim() ?? "",
            DepotFlowDepot = depotFlowDepotInt,

            TungstenSupplier = request.TungstenSupplier?.Trim() ?? "",
            TungstenDepot = request.TungstenDepot?.Trim() ?? "",

            SendExternalSms = request.SendExternalSms ? "Y" : "N",
            DieselMsgTemplate = string.IsNullOrWhiteSpace(request.DieselMsgTemplate) ? "STANDARD" : request.DieselMsgTemplate.Trim(),
            IncludeQrCode = request.IncludeQrCode ? "Y" : "N",
            CustomMsgTemplate = request.CustomMsgTemplate?.Trim() ?? "",

            NoSendMessage = request.NoSendMessage ? "Y" : "N",
            AutoCancelOrders = request.AutoCancelOrders ? "Y" : "N"
        };

        // Erase stray child supplier pricing rows that have no matching depot
        try
        {
            // Removes orphaned price rows for every depot, not only the one being created. The
            // empty catch swallows any error, so the create carries on even if this cleanup fails.
            await connection.ExecuteAsync(@"
                    DELETE p FROM depot_price_list p
                    LEFT JOIN diesel_depots d ON d.DEPOTCODE = p.DEPOTCODE
                    WHERE d.DEPOTCODE IS NULL;");
        }
        catch { }

        // The scalar result is the value of the trailing SELECT LAST_INSERT_ID(), the new
        // DEPOTCODE. An exception here is not caught, so the request fails before the price
        // cleanup, credential sync and audit steps.
        int newDepotCode = await connection.ExecuteScalarAsync<int>(insertSql, parameters);

        // Delete any stray rows in depot_price_list with this newly assigned DEPOTCODE
        try
        {
            // Guarantees the new depot starts with no price rows, even if leftover rows already
            // carried the code just assigned. Errors are ignored, like the cleanup before the
            // insert.
            await connection.ExecuteAsync(@"DELETE FROM depot_price_list WHERE DEPOTCODE = @DepotCode;", new { DepotCode = newDepotCode });
        }
        catch { }

        // Sync API credentials to the partner and external credential tables
        await SaveSupplierApiAccessInfoAsync(connection, request.StSupplier, request.StSubCode, request.StRemoteUrl, request.StApiKey, request.StApiSecret);

        // Audit Log
        await _auditService.LogAsync("diesel_depots", newDepotCode.ToString(), "INSERT", HttpContext, null, request, $"Created new fuel depot '{request.DepotName}' (ID: {newDepotCode})");

        // This points the Location header at GetFuelDepotById using the DEPOTCODE returned by the
        // insert.
        return CreatedAtAction(nameof(GetFuelDepotById), new { id = newDepotCode }, new { id = newDepotCode, message = "Fuel Depot created successfully" });
    }

    /// <summary>
    /// Finds partner and credential rows by a single code and writes any non-blank URL, key and
    /// secret into them. More than one row can match and be updated. It never throws to the caller,
    /// so depot creation does not depend on it.
    /// </summary>
    private async Task SaveSupplierApiAccessInfoAsync(
        System.Data.IDbConnection connection,
        string supplierCode,
        string subCode,
        string remoteUrl,
        string apiKey,
        string apiSecret)
    {
        // The inner updates swallow their own errors, so this outer catch only sees failures
        // outside them, such as those in choosing the code.
        try
        {
            // The sub-code wins over the supplier code. For example, subCode " " and supplierCode
            // "S01 " give "S01", and both blank give "".
            string targetCrNum = !string.IsNullOrWhiteSpace(subCode) ? subCode.Trim() : (!string.IsNullOrWhiteSpace(supplierCode) ? supplierCode.Trim() : "");

            // With no code there is nothing to match, so neither table is touched.
            if (string.IsNullOrWhiteSpace(targetCrNum))
            {
                return;
            }

            // Update credentials in intercompany_partners
            try 
            {
                // Each CASE keeps the stored value when the new one is blank, so an empty key or
                // secret in the request never erases an existing credential. Rows match on any of
                // three trimmed columns, compared with the already trimmed code.
                await connection.ExecuteAsync(@"
                        UPDATE intercompany_partners 
                        SET api_url = CASE WHEN @Url != '' THEN @Url ELSE api_url END,
                            api_key = CASE WHEN @ApiKey != '' THEN @ApiKey ELSE api_key END,
                            api_secret = CASE WHEN @ApiSecret != '' THEN @ApiSecret ELSE api_secret END
                        WHERE (TRIM(supplier_code) = @Code OR TRIM(client_code) = @Code OR TRIM(partner_name) = @Code);",
                    new
                    {
                        Code = targetCrNum,
                        Url = remoteUrl?.Trim() ?? "",
                        ApiKey = apiKey?.Trim() ?? "",
                        ApiSecret = apiSecret?.Trim() ?? ""
                    });
            }
            catch { }

            // Also update external_api_credentials
            try 
            {
                // Runs even if the partner update failed. This table takes only the key and secret
                // (the secret goes into api_secret_raw); the URL is not written here.
                await connection.ExecuteAsync(@"
                        UPDATE external_api_credentials
                        SET api_key = CASE WHEN @ApiKey != '' THEN @ApiKey ELSE api_key END,
                            api_secret_raw = CASE WHEN @ApiSecret != '' THEN @ApiSecret ELSE api_secret_raw END
                        WHERE (TRIM(sub_code) = @Code OR TRIM(client_name) = @Code);",
                    new
                    {
                        Code = targetCrNum,
                        ApiKey = apiKey?.Trim() ?? "",
                        ApiSecret = apiSecret?.Trim() ?? ""
                    });
            }
            catch { }
        }
        catch (Exception ex)
        {
            // Only the exception message is written to the console; the caller is not told that
            // the sync failed.
            Console.WriteLine("Error syncing supplier API access info: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes a depot and its price rows. It returns 404 without writing anything when the code
    /// does not exist.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteDepot(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // The whole row is kept because the audit entry records it as the before-image and uses
        // its DEPOTNAME in the description.
        var existingDepot = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @Id",
            new { Id = id }
        );

        // This is checked before any delete runs, so an unknown id leaves the price rows
        // untouched.
        if (existingDepot == null)
        {
            return NotFound(new { message = $"Fuel Depot with ID {id} was not found." });
        }

        // Price rows are removed before the depot row, so price rows never outlive the depot row
        // that this call deletes. Both deletes share one transaction, so a failure rolls both back.
        try
        {
            // BeginTransaction needs an open connection; without this line the call would fail on
            // a connection that is still closed.
            if (connection.State != ConnectionState.Open) connection.Open();
            // Both deletes must pass this transaction, because a command on a connection with an
            // open transaction has to be enlisted in it.
            using var transaction = connection.BeginTransaction();
            // 1. Cascade cleanup price lists
            await connection.ExecuteAsync(
                "DELETE FROM depot_price_list WHERE DEPOTCODE = @Id",
                new { Id = id }, transaction
            );

            // 2. Remove from diesel_depots
            await connection.ExecuteAsync(
                "DELETE FROM diesel_depots WHERE DEPOTCODE = @Id",
                new { Id = id }, transaction
            );
            // The commit comes before the audit call, so if auditing fails the depot stays deleted
            // but the request still ends in an error.
            transaction.Commit();

            // existingDepot is dynamic, so DEPOTNAME is resolved at runtime from the selected
            // column name.
            await _auditService.LogAsync("diesel_depots", id.ToString(), "DELETE", HttpContext, existingDepot, null, $"Deleted fuel depot '{existingDepot.DEPOTNAME}' (ID: {id})");

            return Ok(new { message = "Fuel Depot deleted successfully" });
        }
        finally
        {
            connection?.Dispose();
        }
    }

    /// <summary>
    /// PUT and PATCH on the same route both reach this action and behave the same.
    /// </summary>
    [HttpPut("{id}/suspend")]
    [HttpPatch("{id}/suspend")]
    public async Task<IActionResult> SuspendDepot(int id, [FromBody] SuspendDepotRequest request)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // The row is read first both for the 404 check and so the audit log holds the full state
        // before the change.
        var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM diesel_depots WHERE DEPOTCODE = @Id",
            new { Id = id }
        );

        if (existing == null)
        {
            return NotFound(new { message = $"Fuel Depot with ID {id} was not found." });
        }

        // Only the suspended flag changes, set to "Y" or "N". Sending the current value again
        // still succeeds and writes another audit entry.
        await connection.ExecuteAsync(
            "UPDATE diesel_depots SET suspended = @Suspended WHERE DEPOTCODE = @Id",
            new { Id = id, Suspended = request.Suspend ? "Y" : "N" }
        );

        // The action is logged as SUSPEND or ACTIVATE, and the after-state holds only the boolean
        // flag, not the full row.
        await _auditService.LogAsync("diesel_depots", id.ToString(), request.Suspend ? "SUSPEND" : "ACTIVATE", HttpContext, existing, new { Suspended = request.Suspend }, $"{(request.Suspend ? "Suspended" : "Reactivated")} fuel depot '{existing.DEPOTNAME}' (ID: {id})");

        // The response wording follows request.Suspend, not the flag that was stored before the
        // change.
        return Ok(new { message = $"Fuel Depot {(request.Suspend ? "suspended" : "activated")} successfully" });
    }

    /// <summary>
    /// Lists the accounts offered as master accounts, sorted by name.
    /// </summary>
    [HttpGet("lookups/master-accounts")]
    public async Task<IActionResult> GetMasterAccounts()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // SUBTYPES is compared both as a trimmed string and as a number, so rows match whether the
        // column stores '1', ' 1' or 1.
        string query = @"
                SELECT 
                    CRNUMBER AS Code, 
                    CRNAME AS Name, 
                    ACCOUNTING_CODE AS AccountingCode
                FROM subgeneralinfo 
                WHERE TRIM(SUBTYPES) = '1' OR SUBTYPES = 1 
                ORDER BY CRNAME ASC";

        // Rows come back as dynamic, so the aliased column names become the property names read in
        // the projection below.
        var results = await connection.QueryAsync<dynamic>(query);
        // Each value is turned into a string and null becomes "", so every field in the JSON is a
        // non-null string whatever the column type.
        var formatted = results.Select(i => new
        {
            Code = i.Code?.ToString() ?? "",
            Name = i.Name?.ToString() ?? "",
            AccountingCode = i.AccountingCode?.ToString() ?? ""
        });
        return Ok(formatted);
    }

    /// <summary>
    /// Lists fuel zones as Id and Name pairs for the depot form's FuelZoneId field.
    /// </summary>
    [HttpGet("lookups/fuel-zones")]
    public async Task<IActionResult> GetFuelZones()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // Rows are ordered by autono, which is also returned as the Id.
        string query = @"SELECT autono AS Id, region AS Name FROM dieselregion ORDER BY autono ASC";

        var results = await connection.QueryAsync<dynamic>(query);
        // ToList runs the projection once, so the emptiness check below and the response use the
        // same materialized list.
        var zones = results.Select(i => new
        {
            Id = Convert.ToInt32(i.Id),
            Name = i.Name?.ToString() ?? ""
        }).ToList();

        // When dieselregion has no rows, a fixed list of fourteen zone names is returned instead
        // of an empty array.
        if (!zones.Any())
        {
            string[] supaZones = {
                    "Zone 1A", "Zone 2A", "Zone 3A", "Zone 4A", "Zone 5A", "Zone 6A", "Zone 7A",
                    "Zone 8A", "Zone 9A", "Zone 9C", "Zone 10C", "Zone 11C", "Zone 12C", "Zone 13C"
                };
            // The index overload of Select is zero-based, so Ids run from 1 to 14 by position. For
            // example, "Zone 9C" is tenth and gets Id 10. These Ids come from the list order, not
            // from any table.
            return Ok(supaZones.Select((z, idx) => new { Id = idx + 1, Name = z }));
        }

        // Here the Ids are the table's autono values, which need not be consecutive or start at 1.
        return Ok(zones);
    }
}
