/*
 * Handles an HTTP PUT that rewrites one row of diesel_depots, matching the route id against
 * DEPOTCODE. The depot name is checked first, then the current row is loaded, both to return 404
 * for an unknown id and to keep a pre-change snapshot. Request fields are then normalised: text is
 * trimmed with null turned into an empty string, booleans become "Y"/"N", and some depot codes are
 * parsed to integers. All columns are written in a single UPDATE, the ST supplier values are
 * passed to SaveSupplierApiAccessInfoAsync on the same connection, and an audit entry pairs the
 * snapshot with the request.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// The {id} route segment binds to the id parameter. Only callers in the dfEditCreate role
        /// reach this method.
        /// </summary>
        [HttpPut("{id}")]
        [Authorize(Roles = "dfEditCreate")]
        public async Task<IActionResult> Update(int id, [FromBody] SaveDepotRequest request)
        {
            // This check runs before any database work, so a missing, empty or whitespace-only
            // name returns 400 without opening a connection.
            if (string.IsNullOrWhiteSpace(request.DepotName))
                return BadRequest(new { message = "Depot Name is required." });

            // The same connection serves the lookup, the UPDATE and the supplier save, and is
            // disposed when the method returns. This method opens no transaction, so these run as
            // separate statements.
            using var conn = _dbConnectionFactory.CreateConnection();

            // The read must come before the UPDATE, because this row is the audit's pre-change
            // value. For example, a PUT to route id 42 loads the row with DEPOTCODE 42.
            dynamic? existing = await conn.QueryFirstOrDefaultAsync("SELECT * FROM diesel_depots WHERE DEPOTCODE = @Id", new { Id = id });
            if (existing == null) return NotFound(new { message = "Fuel Depot record not found" });

            // Optional text fields are trimmed, and null becomes "". For example, " 12 Main St "
            // is stored as "12 Main St", and an absent value is stored as an empty string, not
            // NULL.
            var d1 = request.DelvAddress1?.Trim() ?? "";
            var d2 = request.DelvAddress2?.Trim() ?? "";
            var d3 = request.DelvAddress3?.Trim() ?? "";
            var d4 = request.DelvAddress4?.Trim() ?? "";
            var dc = request.DelvAddressCode?.Trim() ?? "";
            var gmaps = request.GoogleMapsLink?.Trim() ?? "";
            var contact = request.ContactPerson?.Trim() ?? "";
            var phone = request.ContactNo?.Trim() ?? "";
            var master = request.MasterAccountCode?.Trim() ?? "";
            var wLic = request.WholesaleLicense?.Trim() ?? "";
            // The zone id is passed through as given, with no trimming or default.
            var zone = request.FuelZoneId;
            // Boolean options are stored as single-character flags: true becomes "Y" and false
            // becomes "N".
            var cardSys = request.CardSystem ? "Y" : "N";
            var stockCtl = request.StockControl ? "Y" : "N";
            var onlineSys = request.OnlineSystem ? "Y" : "N";
            var manOrders = request.AllowManualOrders ? "Y" : "N";
            var cardPays = request.AllowCardPayments ? "Y" : "N";
            var cashPays = request.AllowCashPayments ? "Y" : "N";

            // The per-integration link flags use the same Y/N mapping. premiLink carries
            // MelnezoOnlineLink into the melnezoonlinelink column.
            var stLink = request.StOnlineLink ? "Y" : "N";
            var tfnLink = request.TfnOnlineLink ? "Y" : "N";
            var fmsLink = request.FmsOnlineLink ? "Y" : "N";
            var xfLink = request.XFuelOnlineLink ? "Y" : "N";
            var bbLink = request.BbSoftLink ? "Y" : "N";
            var tfflLink = request.TfflSoftLink ? "Y" : "N";
            var rpsLink = request.RpsLink ? "Y" : "N";
            var f2Link = request.Fuelu2Link ? "Y" : "N";
            var dfLink = request.DepotFlowLink ? "Y" : "N";
            var tungLink = request.TungstenLink ? "Y" : "N";
            var premiLink = request.MelnezoOnlineLink ? "Y" : "N";

            // Dapper binds by name, so each @name here must match a property of the anonymous
            // object below. If one side is renamed without the other, that parameter gets no
            // value. Both tungstenSupplier and tugstensupplier receive @TungstenSupplier, so those
            // two columns always hold the same value after an update.
            const string sql =
                """
                UPDATE diesel_depots 
                SET DEPOTNAME = @DepotName,
                    DELVADDRESS1 = @Delv1,
                    DELVADDRESS2 = @Delv2,
                    DELVADDRESS3 = @Delv3,
                    DELVADDRESS4 = @Delv4,
                    DELVADDRESSCODE = @DelvCode,
                    google_maps_link = @GoogleMapsLink,
                    DEPOTCONTACTPERSONE = @ContactPerson,
                    DEPOTTEL = @ContactNo,
                    CRECODE = @MasterAccountCode,
                    wholesalelic = @WholesaleLicense,
                    region = @FuelZoneId,
                    autocanceldays = @AutoCancelTimeout,
                    CARDSYSTEM = @CardSystem,
                    CONTROLSTOCK = @StockControl,
                    fuelonlinesystem = @OnlineSystem,
                    fuelmanmanualorders = @AllowManualOrders,
                    fuelmancardpayments = @AllowCardPayments,
                    fuelmancashpayments = @AllowCashPayments,
                    stonlinelink = @StOnlineLink,
                    tfnonlinelink = @TfnOnlineLink,
                    FMSonlinelink = @FmsOnlineLink,
                    xfuelsonlinelink = @XFuelOnlineLink,
                    bbsoftlink = @BbSoftLink,
                    tfflonlinelink = @TfflSoftLink,
                    RPSLink = @RpsLink,
                    fuelu2Link = @Fuelu2Link,
                    depotflowLink = @DepotFlowLink,
                    tungstenLink = @TungstenLink,
                    melnezoonlinelink = @MelnezoOnlineLink,
                    melnezotoken = @MelnezoToken,
                    melnezodepotcode = @MelnezoDepotCode,
                    melnezoenvironment = @MelnezoEnvironment,
                    stautocreateorder = @StAutoCreateOrder,
                    splitownfleet = @SplitOwnFleet,
                    ownfleetaccount = @StSplitSupplier,
                    talnomexfueltype = @StFuelType,
                    stsupplier = @StSupplier,
                    stdepotcode = @StDepoCode,
                    stremoteurl = @StRemoteUrl,
                    stapikey = @StApiKey,
                    stapisecret = @StApiSecret,
                    stsubcode = @StSubCode,
                    tfnsuppliercode = @TfnSupplierCode,
                    tfndepotcode = @TfnDepotCode,
                    tfnproduct = @TfnProduct,
                    tfnuseinvoice = @TfnUseInvoice,
                    tfninternalproduct = @TfnInternalProduct,
                    tfnusername = @TfnUsername,
                    tfnpassword = @TfnPassword,
                    tfncustomernumber = @TfnCustomerNumber,
                    tfnenvironment = @TfnEnvironment,
                    fmssupplier = @FmsSupplier,
                    fmsdepotcode = @FmsDepotCode,
                    fmsfueltype = @FmsFuelType,
                    xfuelssuppliers = @XFuelsSupplier,
                    xfuelsdepotcode = @XFuelsDepotCode,
                    xfuelfueltype = @XFuelsFuelType,
                    bbsoftsupplier = @BbSoftSupplier,
                    bbsoftfueltype = @BbSoftFuelType,
                    bbsoftAPIKey = @BbSoftApiKey,
                    bbsoftAccountNo = @BbSoftAccountNo,
                    tfflsupplier = @TfflSupplier,
                    tffldepotcode = @TfflDepotCode,
                    tfflfueltype = @TfflFuelType,
                    RPSSupplier = @RpsSupplier,
                    RPSDepot = @RpsDepot,
                    fuelu2Supplier = @Fuelu2Supplier,
                    fuelu2Depot = @Fuelu2Depot,
                    fuelu2Product = @Fuelu2Product,
                    depotflowSupplier = @DepotFlowSupplier,
                    depotflowDepot = @DepotFlowDepot,
                    tungstenSupplier = @TungstenSupplier,
                    tugstensupplier = @TungstenSupplier,
                    tungstenDepot = @TungstenDepot,
                    sendexternalsms = @SendExternalSms,
                    diesel_msg_template = @DieselMsgTemplate,
                    include_qrcode = @IncludeQrCode,
                    custom_msg_template = @CustomMsgTemplate,
                    no_send_message = @NoSendMessage,
                    autocancelorders = @AutoCancelOrders
                WHERE DEPOTCODE = @Id
                """;

            // Depot codes arrive as strings and are parsed with int.TryParse, which accepts
            // surrounding whitespace and fails on null, non-numeric text or values outside the int
            // range. On failure, the ST, TFFL and DepotFlow codes fall back to 0, while the XFuels
            // and RPS codes fall back to null. For example, " 17 " gives 17, and "abc" gives 0
            // here.
            var stDepoCode = int.TryParse(request.StDepoCode, out var val1) ? val1 : 0;
            // The (int?) cast gives the conditional a nullable type, which allows null as the
            // fallback. Without it, int and null would have no common type.
            var xfuelsDepot = int.TryParse(request.XFuelsDepotCode, out var val2) ? (int?)val2 : null;
            var tfflDepot = int.TryParse(request.TfflDepotCode, out var val3) ? val3 : 0;
            var rpsDepot = int.TryParse(request.RpsDepot, out var val4) ? (int?)val4 : null;
            var depotFlowDepot = int.TryParse(request.DepotFlowDepot, out var val5) ? val5 : 0;

            // Every column in the SET list is overwritten on each call. A field left out of the
            // request is written as an empty string, "N", 0 or null, not left at its stored value.
            // TfnUsername, TfnPassword and TfnCustomerNumber are always written as empty strings
            // and TfnEnvironment as "LIVE", whatever the request holds. MelnezoEnvironment
            // becomes "LIVE" only when it is null, so a blank value is stored as an empty string.
            // DieselMsgTemplate becomes "STANDARD" whenever it is null or whitespace.
            await conn.ExecuteAsync(sql, new
            {
                Id = id,
                DepotName = request.DepotName.Trim(),
                Delv1 = d1,
                Delv2 = d2,
                Delv3 = d3,
                Delv4 = d4,
                DelvCode = dc,
                GoogleMapsLink = gmaps,
                ContactPerson = contact,
                ContactNo = phone,
                MasterAccountCode = master,
                WholesaleLicense = wLic,
                FuelZoneId = zone,
                AutoCancelTimeout = request.AutoCancelTimeout,
                CardSystem = cardSys,
                StockControl = stockCtl,
                OnlineSystem = onlineSys,
                AllowManualOrders = manOrders,
                AllowCardPayments = cardPays,
                AllowCashPayments = cashPays,
                StOnlineLink = stLink,
                TfnOnlineLink = tfnLink,
                FmsOnlineLink = fmsLink,
                XFuelOnlineLink = xfLink,
                BbSoftLink = bbLink,
                TfflSoftLink = tfflLink,
                RpsLink = rpsLink,
                Fuelu2Link = f2Link,
                DepotFlowLink = dfLink,
                TungstenLink = tungLink,
                MelnezoOnlineLink = premiLink,
                MelnezoToken = request.MelnezoToken?.Trim() ?? "",
                MelnezoDepotCode = request.MelnezoDepotCode?.Trim() ?? "",
                MelnezoEnvironment = request.MelnezoEnvironment?.Trim() ?? "LIVE",
                StAutoCreateOrder = request.StAutoCreateOrder ? "Y" : "N",
                SplitOwnFleet = request.SplitOwnFleet ? "Y" : "N",
                StSplitSupplier = request.StSplitSupplier?.Trim() ?? "",
                StFuelType = request.StFuelType,
                StSupplier = request.StSupplier?.Trim() ?? "",
                StDepoCode = stDepoCode,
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
                XFuelsDepotCode = xfuelsDepot,
                XFuelsFuelType = request.XFuelsFuelType,
                BbSoftSupplier = request.BbSoftSupplier?.Trim() ?? "",
                BbSoftFuelType = request.BbSoftFuelType,
                BbSoftApiKey = request.BbSoftApiKey?.Trim() ?? "",
                BbSoftAccountNo = request.BbSoftAccountNo?.Trim() ?? "",
                TfflSupplier = request.TfflSupplier?.Trim() ?? "",
                TfflDepotCode = tfflDepot,
                TfflFuelType = request.TfflFuelType,
                RpsSupplier = request.RpsSupplier?.Trim() ?? "",
                RpsDepot = rpsDepot,
                Fuelu2Supplier = request.Fuelu2Supplier?.Trim() ?? "",
                Fuelu2Depot = request.Fuelu2Depot?.Trim() ?? "",
                Fuelu2Product = request.Fuelu2Product?.Trim() ?? "",
                DepotFlowSupplier = request.DepotFlowSupplier?.Trim() ?? "",
                DepotFlowDepot = depotFlowDepot,
                TungstenSupplier = request.TungstenSupplier?.Trim() ?? "",
                TungstenDepot = request.TungstenDepot?.Trim() ?? "",
                SendExternalSms = request.SendExternalSms ? "Y" : "N",
                DieselMsgTemplate = string.IsNullOrWhiteSpace(request.DieselMsgTemplate) ? "STANDARD" : request.DieselMsgTemplate.Trim(),
                IncludeQrCode = request.IncludeQrCode ? "Y" : "N",
                CustomMsgTemplate = request.CustomMsgTemplate?.Trim() ?? "",
                NoSendMessage = request.NoSendMessage ? "Y" : "N",
                AutoCancelOrders = request.AutoCancelOrders ? "Y" : "N"
            });

            // This call receives the raw ST values from the request, not the trimmed ones written
            // to the depot row. A value sent with surrounding spaces therefore reaches it
            // unchanged. It runs only after the UPDATE has finished without throwing.
            await SaveSupplierApiAccessInfoAsync(conn, request.StSupplier, request.StSubCode, request.StRemoteUrl, request.StApiKey, request.StApiSecret);

            // The "before" value is the full database row, while the "after" value is the request
            // as sent, not the normalised parameters. The after side therefore shows booleans and
            // untrimmed strings rather than the stored "Y"/"N" flags and trimmed text. The details
            // text also uses the untrimmed DepotName.
            await _auditService.LogAsync(
                entityName: "diesel_depots",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: existing,
                postChangeValues: request,
                details: $"Updated fuel depot '{request.DepotName}' (ID: {id})");

            // The 200 response carries only a message, not the updated row. This line is reached
            // only when none of the awaited calls threw, because exceptions propagate out of the
            // method.
            return Ok(new { message = "Fuel Depot updated successfully" });
        }
    }
}
