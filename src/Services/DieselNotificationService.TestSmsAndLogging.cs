/*
 * Sends a one-off test SMS through the injected gateway service, fills placeholders into
 * notification templates, and writes delivery records to a central and a local log table. The test
 * send reads gateway URL and credentials from the first companyinfo row, builds a
 * NotificationDispatchResult from the gateway's answer, and then records a central log row.
 * RenderTemplate and RecordLocalSmsLogAsync are called with values the caller supplies. The log
 * writers open or borrow connections through the shared _dbConnectionFactory and report failures
 * to _logger instead of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselNotificationService : IDieselNotificationService
    {
        /// <summary>
        /// Reports failure through the returned result rather than by throwing: any exception,
        /// including one from the database read, ends up as Success false with an "Error:" summary.
        /// companyDb only changes which database name the log entry carries; the gateway settings
        /// always come from the factory's default connection.
        /// </summary>
        public async Task<NotificationDispatchResult> SendTestSmsAsync(string testPhone, string testMessage, string? companyDb = null)
        {
            var result = new NotificationDispatchResult();
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();

                // Only the first companyinfo row is read. With no row, company is null, so the
                // null-conditional chain yields empty strings for URL, user and password, and
                // those empty values are still handed to the gateway.
                var company = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM companyinfo LIMIT 1");
                string smsUrl = company?.smsdieselurl?.ToString() ?? "";
                string smsUser = company?.smsdieseluser?.ToString() ?? "";
                string smsPass = company?.smsdieselpassword?.ToString() ?? "";

                // A blank or whitespace-only message is replaced by a default text stamped with
                // the server's local time.
                string msg = string.IsNullOrWhiteSpace(testMessage) 
                    ? $"TalnoMex SMS Gateway Test: Connection verified successfully at {DateTime.Now:yyyy-MM-dd HH:mm:ss}!" 
                    : testMessage;

                // Set before the gateway call, so a send that fails, or throws, still reports one
                // attempt.
                result.MessagesAttempted = 1;

                var request = new SmsSendRequest
                {
                    RecipientPhone = testPhone,
                    MessageText = msg,
                    GatewayUrl = smsUrl,
                    Username = smsUser,
                    Password = smsPass,
                    OrderNo = 0
                };

                var smsResult = await _smsGatewayService.SendSmsAsync(request);

                result.Success = smsResult.Success;
                result.MessagesSucceeded = smsResult.Success ? 1 : 0;
                // The fixed 0.3000 cost counts toward TotalCost only on success, while the central
                // log entry below records 0.3000 whatever the outcome.
                result.TotalCost = smsResult.Success ? 0.3000m : 0m;
                result.Summary = smsResult.Success ? "Test SMS sent successfully!" : $"Failed to send test SMS: {smsResult.ErrorMessage}";

                // Log to central log
                var logEntry = new CentralLogEntry
                {
                    CompanyDb = !string.IsNullOrWhiteSpace(companyDb) ? companyDb! : _dbConnectionFactory.DatabaseName,
                    CompanyName = company?.COMPANYNAME?.ToString() ?? "Test Company",
                    Channel = "SMS",
                    Provider = !string.IsNullOrEmpty(smsUrl) && smsUrl.Contains("winsms") ? "WINSMS" : "GENERIC_SMS",
                    OrderNo = 0,
                    DepotCode = 0,
                    DepotName = "TEST DEPOT",
                    VehicleReg = "TEST-REG",
                    ControllerCode = "TEST",
                    ControllerName = "Test User",
                    RecipientCell = testPhone,
                    TemplateType = "TEST",
                    HasQrCode = "N",
                    MessageBody = msg,
                    CostAmount = 0.3000m,
                    Status = smsResult.Success ? "SENT" : "FAILED",
                    ResponsePayload = smsResult.ResponsePayload,
                    ErrorReason = smsResult.ErrorMessage
                };

                // Runs only after the result is filled in. RecordCentralLogAsync catches its own
                // exceptions, so a failed log write does not change what the caller gets back. The
                // provider label is chosen by a case-sensitive substring test on the gateway URL.
                await RecordCentralLogAsync(logEntry);
            }
            catch (Exception ex)
            {
                // MessagesSucceeded and TotalCost keep any values set before the exception; only
                // Success and Summary are overwritten.
                result.Success = false;
                result.Summary = $"Error: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Builds message text in two stages: a switch on templateType picks a base layout, then a
        /// chain of Replace calls fills its placeholders. Matching of templateType is exact and
        /// case-sensitive, so an unknown key such as "rps" falls through to the default layout.
        /// </summary>
        private string RenderTemplate(
            string templateType, 
            string customTemplate, 
            string companyName, 
            int orderNo, 
            string orderDate, 
            string orderTime, 
            string regNo, 
            string fleetNo, 
            decimal litres, 
            string depotName, 
            string depotAddress, 
            string depotContact, 
            string googleMapsLink, 
            string controllerName,
            string pin,
            string externalOrderNo,
            string accessLink = "",
            string account = "",
            string customer = "",
            string tfnOrderNo = "",
            string virtualCode = "",
            string pastelRef = "",
            string xfuelsPin = "")
        {
            // Only the CUSTOM arm uses customTemplate, and it falls back to a built-in one-line
            // layout when that text is blank. The layouts that begin with Account and Customer
            // differ mainly in which order-number placeholder they show.
            string baseStr = templateType switch
            {
                "RPS" => "Account : {Account}\nCustomer : {Customer}\nRPS Diesel Order : {TfnOrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TFN" => "Account : {Account}\nCustomer : {Customer}\nTFN Diesel Order : {TfnOrderNo}\nVirtual Code : {VirtualCode}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TFFL" => "Account : {Account}\nCustomer : {Customer}\nTFFL Diesel Order : {TfnOrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TDN" => "Account : {Account}\nCustomer : {Customer}\nTDN Diesel Order : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "BBSOFT" => "Account : {Account}\nCustomer : {Customer}\nBBSoft Diesel Order : {OrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "FUELU2" => "Account : {Account}\nCustomer : {Customer}\nFuelU 2 OTP : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "DEPOTFLOW" => "Account : {Account}\nCustomer : {Customer}\nOTP : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "TUNGSTEN" => "Account : {Account}\nCustomer : {Customer}\nCardless Code : {Pin}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}",
                "XFUELS" or "MELNEZO" => "Account : {Account}\nCustomer : {Customer}\nDiesel Order : {OrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}\nRef Order : {PastelRef}\nPin No : {XFuelsPinNo}",
                "PIN_VOUCHER" => "⛽ FUEL DISPENSING VOUCHER\nVIRTUAL PIN: *{Pin}*\nOrder Ref: #{OrderNo}\nVehicle: *{RegNo}* (Fleet: {FleetNo})\nLitres: *{Litres} L*\nDepot: {DepotName}\nDate: {OrderDate} {OrderTime}\nController: {ControllerName}\n⚠\uFE0F Present this PIN code or scan the attached QR code at the pump.",
                "NAVIGATION" => "⛽ DIESEL DISPATCH & DIRECTIONS\nOrder #{OrderNo} | {CompanyName}\nVehicle: {RegNo} | Litres: {Litres} L\n📍 Depot: {DepotName}\nAddress: {DepotAddress}\n🧭 Navigation: {GoogleMapsLink}\nContact: {DepotContact}\nRef PIN: {Pin}",
                "COMPACT" => "Fuel Order #{OrderNo}: {Litres}L for {RegNo} at {DepotName}. PIN: {Pin}. Date: {OrderDate}.",
                "CUSTOM" => string.IsNullOrWhiteSpace(customTemplate) ? "DIESEL ORDER: #{OrderNo} | {RegNo} | {Litres}L at {DepotName}. PIN: {Pin}." : customTemplate,
                _ => "Account : {Account}\nCustomer : {Customer}\nDiesel Order : {ExternalOrderNo}\nReg No : {RegNo}\nLitres : {Litres}\nDepot : {DepotName}\nOrder Date : {OrderDate}"
            };

            // Each Replace scans the whole string in turn, so a custom template may use either
            // spelling where two are handled, for example "{Order Date}" or "{OrderDate}".
            // Placeholders absent from this chain stay in the text literally. Several values fall
            // back when blank: Customer uses customer, then fleetNo, then companyName. TfnOrderNo
            // uses tfnOrderNo, then externalOrderNo, then "ORD/" plus orderNo, so with both blank
            // and orderNo 42 it becomes "ORD/42". Litres uses two decimals under the current
            // culture, so 12.5 becomes "12.50" where the decimal separator is a dot.
            string rendered = baseStr
                .Replace("{CompanyName}", companyName)
                .Replace("{Company}", companyName)
                .Replace("{Account}", !string.IsNullOrWhiteSpace(account) ? account : companyName)
                .Replace("{account}", !string.IsNullOrWhiteSpace(account) ? account : companyName)
                .Replace("{Customer}", !string.IsNullOrWhiteSpace(customer) ? customer : (!string.IsNullOrWhiteSpace(fleetNo) ? fleetNo : companyName))
                .Replace("{customer}", !string.IsNullOrWhiteSpace(customer) ? customer : (!string.IsNullOrWhiteSpace(fleetNo) ? fleetNo : companyName))
                .Replace("{TfnOrderNo}", !string.IsNullOrWhiteSpace(tfnOrderNo) ? tfnOrderNo : (!string.IsNullOrWhiteSpace(externalOrderNo) ? externalOrderNo : $"ORD/{orderNo}"))
                .Replace("{VirtualCode}", !string.IsNullOrWhiteSpace(virtualCode) ? virtualCode : pin)
                .Replace("{OrderNo}", orderNo.ToString())
                .Replace("{Order Date}", orderDate)
                .Replace("{OrderDate}", orderDate)
                .Replace("{Order Time}", orderTime)
                .Replace("{OrderTime}", orderTime)
                .Replace("{RegNo}", regNo)
                .Replace("{Vehicle Reg}", regNo)
                .Replace("{FleetNo}", fleetNo)
                .Replace("{Fleet #}", fleetNo)
                .Replace("{Litres}", litres.ToString("0.00"))
                .Replace("{DepotName}", depotName)
                .Replace("{Depot Address}", depotAddress)
                .Replace("{DepotAddress}", depotAddress)
                .Replace("{Depot Contact}", depotContact)
                .Replace("{DepotContact}", depotContact)
                .Replace("{GoogleMapsLink}", googleMapsLink)
                .Replace("{ControllerName}", controllerName)
                .Replace("{Pin}", pin)
                .Replace("{PIN}", pin)
                .Replace("{PastelRef}", !string.IsNullOrWhiteSpace(pastelRef) ? pastelRef : (!string.IsNullOrWhiteSpace(externalOrderNo) ? externalOrderNo : orderNo.ToString()))
                .Replace("{XFuelsPinNo}", !string.IsNullOrWhiteSpace(xfuelsPin) ? xfuelsPin : pin)
                .Replace("{ExternalOrderNo}", !string.IsNullOrWhiteSpace(externalOrderNo) ? externalOrderNo : orderNo.ToString())
                .Replace("{AccessLink}", accessLink);

            return rendered;
        }

        /// <summary>
        /// Opens its own connection to the stdbserver database, separate from any company
        /// connection, and inserts one row per call using the entry's fields plus values fixed
        /// here.
        /// </summary>
        private async Task RecordCentralLogAsync(CentralLogEntry entry)
        {
            try
            {
                using var stdbConn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver");
                // The billing period comes from the UTC clock, while SentDatetime below uses local
                // time. Near a month boundary the two can name different months.
                string billingPeriod = DateTime.UtcNow.ToString("yyyy-MM");

                // CustomerAccount is always written as 0 and Currency as "ZAR", whatever the entry
                // holds; the remaining parameters map one-to-one onto the entry's properties.
                await stdbConn.ExecuteAsync(@"
                    INSERT INTO stdbserver.diesel_notification_log (
                        companydb, customeraccount, companyname, channel, provider,
                        orderno, depotcode, depotname, vehiclereg, controller_code, controller_name,
                        recipient_cell, template_type, has_qrcode, message_body, cost_amount,
                        currency, status, response_payload, error_reason, sent_datetime, billing_period
                    ) VALUES (
                        @CompanyDb, @CustomerAccount, @CompanyName, @Channel, @Provider,
                        @OrderNo, @DepotCode, @DepotName, @VehicleReg, @ControllerCode, @ControllerName,
                        @RecipientCell, @TemplateType, @HasQrCode, @MessageBody, @CostAmount,
                        @Currency, @Status, @ResponsePayload, @ErrorReason, @SentDatetime, @BillingPeriod
                    );",
                new
                {
                    entry.CompanyDb,
                    CustomerAccount = 0,
                    entry.CompanyName,
                    entry.Channel,
                    entry.Provider,
                    entry.OrderNo,
                    entry.DepotCode,
                    entry.DepotName,
                    entry.VehicleReg,
                    entry.ControllerCode,
                    entry.ControllerName,
                    entry.RecipientCell,
                    entry.TemplateType,
                    entry.HasQrCode,
                    entry.MessageBody,
                    entry.CostAmount,
                    Currency = "ZAR",
                    entry.Status,
                    entry.ResponsePayload,
                    entry.ErrorReason,
                    SentDatetime = DateTime.Now,
                    BillingPeriod = billingPeriod
                });
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers continue as if the write had
                // succeeded.
                _logger.LogError(ex, "Failed to record entry in stdbserver.diesel_notification_log");
            }
        }

        /// <summary>
        /// Writes through a connection the caller supplies and does not dispose it, so the caller
        /// keeps ownership. controllerCode fills both DRIVERNO and USERCODE, the channel string
        /// goes into SENDCELLPHONE, and the date and time come from the database server's clock
        /// rather than the application's.
        /// </summary>
        private async Task RecordLocalSmsLogAsync(System.Data.IDbConnection conn, string controllerCode, string cell, string message, string channel)
        {
            try
            {
                await conn.ExecuteAsync(@"
                    INSERT INTO smslog (
                        DRIVERNO, SMSDATE, SMSTIME, DRIVERCELL, SMSMESSAGE, USERCODE, SENDCELLPHONE
                    ) VALUES (
                        @DriverNo, CURRENT_DATE(), CURRENT_TIME(), @Cell, @Message, @UserCode, @Channel
                    );", new
                {
                    DriverNo = controllerCode,
                    Cell = cell,
                    Message = message,
                    UserCode = controllerCode,
                    Channel = channel
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, at warning level, without the exception
                // object. The failure is swallowed like the central log's.
                _logger.LogWarning("Failed to insert local smslog: {Message}", ex.Message);
            }
        }
    }
}
