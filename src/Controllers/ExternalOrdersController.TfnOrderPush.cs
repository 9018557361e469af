/*
 * Sends one external fuel order to the TFN service and records the outcome on the matching
 * dieseltrans rows. It builds the user, password, customer number and endpoint from a chain of
 * database lookups, where each later source is read only while a value is still blank. It then
 * takes the supplier number and product from the depot row and picks a driver cell number, which
 * may come from the vehicle's controller. It builds a single-entry order, calls the service, and
 * writes either the returned numbers or the error message back by order number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ExternalOrdersController : ControllerBase
    {
        /// <summary>
        /// Returns a tuple instead of throwing: success is true only when the service returned an
        /// order number, and error then is null; on failure both numbers are null and error holds
        /// the reason.
        /// </summary>
        private async Task<(bool success, string tfnOrderNo, string virtualCard, string error)> PushExternalOrderToTfnAsync(System.Data.IDbConnection connection, int orderNo, ExternalFuelOrderRequestDto request, string vehicleReg, DateTime orderDate, dynamic depot)
        {
            // Any exception, from SQL, from dynamic member access on depot or from the service
            // call, becomes a failed tuple with the exception message. No dieseltrans update
            // happens on that path.
            try
            {
                // Checked before any query, so a missing service costs no database work.
                if (_tfnService == null)
                    return (false, null, null, "TFN service not available.");

                // The values start blank so that the first source with a non-blank value wins.
                // tfnEnv keeps "LIVE" only if no source supplies a non-blank url.
                string tfnUser = "", tfnPass = "", tfnCustNo = "";
                string tfnEnv = "LIVE";

                // The first non-null of the three member spellings is used. A blank result skips
                // the supplier-specific lookup entirely.
                string depotSupplierCode = Convert.ToString(depot.tfnsuppliercode ?? depot.tfnsupplier ?? depot.TFNSUPPLIER ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(depotSupplierCode))
                {
                    // First source: the apitype 1 row whose trimmed crnumber equals the depot's
                    // supplier code.
                    var tfnInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(crnumber) = @Code
                        LIMIT 1", new { Code = depotSupplierCode });

                    if (tfnInfo != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(tfnInfo.username?.ToString())) tfnUser = tfnInfo.username.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(tfnInfo.password?.ToString())) tfnPass = tfnInfo.password.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(tfnInfo.accountno?.ToString())) tfnCustNo = tfnInfo.accountno.ToString().Trim();
                        // Unlike the other fields, url overwrites whenever it is non-blank. If
                        // this stage leaves the password blank, the next stage's url replaces this
                        // one.
                        if (!string.IsNullOrWhiteSpace(tfnInfo.url?.ToString())) tfnEnv = tfnInfo.url.ToString().Trim();
                    }
                }

                // Second source, read only while user or password is blank: any apitype 1 row with
                // a non-empty username. Fields already filled are kept.
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    var tfnInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(COALESCE(username, '')) != ''
                        LIMIT 1");

                    if (tfnInfo != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(tfnInfo.username?.ToString())) tfnUser = tfnInfo.username.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(tfnInfo.password?.ToString())) tfnPass = tfnInfo.password.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(tfnInfo.accountno?.ToString())) tfnCustNo = tfnInfo.accountno.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(tfnInfo.url?.ToString())) tfnEnv = tfnInfo.url.ToString().Trim();
                    }
                }

                // Third source: apiservers, where the apino 1 row sorts first because (apino = 1)
                // evaluates to 1 for it. Otherwise it takes the lowest apino whose description
                // contains TFN.
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    var tfnInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT apiurl, apiuser, apipassword, apiaccount 
                        FROM apiservers 
                        WHERE apino = 1 
                           OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                        ORDER BY (apino = 1) DESC, apino ASC 
                        LIMIT 1");

                    if (tfnInfo != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(tfnInfo.apiuser?.ToString())) tfnUser = tfnInfo.apiuser.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(tfnInfo.apipassword?.ToString())) tfnPass = tfnInfo.apipassword.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(tfnInfo.apiaccount?.ToString())) tfnCustNo = tfnInfo.apiaccount.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(tfnInfo.apiurl?.ToString())) tfnEnv = tfnInfo.apiurl.ToString().Trim();
                    }
                }

                // The customer number falls back to apiserverschild. It tries the row for the
                // request's subcontractor code first, then any row with a non-empty account
                // number.
                if (string.IsNullOrWhiteSpace(tfnCustNo))
                {
                    var subCode = (request.SubCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(subCode))
                    {
                        var apiChild = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND TRIM(subcontractorno) = @SubCode 
                              AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1", new { SubCode = subCode });

                        if (apiChild != null && !string.IsNullOrWhiteSpace(apiChild.apiaccountno?.ToString()))
                        {
                            tfnCustNo = apiChild.apiaccountno.ToString().Trim();
                        }
                    }

                    if (string.IsNullOrWhiteSpace(tfnCustNo))
                    {
                        var apiChildAny = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1");

                        if (apiChildAny != null && !string.IsNullOrWhiteSpace(apiChildAny.apiaccountno?.ToString()))
                        {
                            tfnCustNo = apiChildAny.apiaccountno.ToString().Trim();
                        }
                    }
                }

                // All three values are required. The endpoint is not, because it defaults to
                // "LIVE".
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass) || string.IsNullOrWhiteSpace(tfnCustNo))
                    return (false, null, null, "TFN credentials or customer account number not configured.");

                // A null code, an unparsable code such as "12A", or a zero all leave supplierNum
                // at 0 and end in the failure below.
                int supplierNum = 0;
                if (depot.tfndepotcode != null)
                {
                    Int32.TryParse(Convert.ToString(depot.tfndepotcode), out supplierNum);
                }

                if (supplierNum == 0)
                    return (false, null, null, "Depot tfndepotcode is missing or invalid.");

                // Both a null and a whitespace-only product fall back to "D1".
                string productCode = Convert.ToString(depot.tfnproduct ?? "D1").Trim();
                if (string.IsNullOrWhiteSpace(productCode))
                {
                    productCode = "D1";
                }

                // Spaces and plus signs are stripped only for the check. For example, "+27 82 123
                // 4567" becomes "27821234567", which is 11 digits and valid. An empty number
                // passes the all-digits test but fails the length test, and a dash makes any
                // number invalid.
                string driverCell = (request.DriverNumber ?? "").Trim();
                string cleanedDriverNum = driverCell.Replace(" ", "").Replace("+", "");
                bool isValidDriverCell = cleanedDriverNum.All(char.IsDigit) && cleanedDriverNum.Length >= 9;

                if (!isValidDriverCell)
                {
                    // For an invalid number, the controller code comes from the request or else
                    // from truckinfo by space-stripped registration. That code's cellnumber in
                    // workemail replaces driverCell. If no lookup yields a value, the original
                    // trimmed text is sent as it is.
                    string ctrl = request.ControllerNotification ?? "";
                    if (string.IsNullOrWhiteSpace(ctrl))
                    {
                        // Errors in these lookups are ignored, so they never stop the push.
                        try { ctrl = await connection.QueryFirstOrDefaultAsync<string>("SELECT CONTROLLER FROM truckinfo WHERE REPLACE(REGISTRATIONO, ' ', '') = @Reg LIMIT 1", new { Reg = vehicleReg.Replace(" ", "") }) ?? ""; } catch { }
                    }
                    if (!string.IsNullOrWhiteSpace(ctrl))
                    {
                        try
                        {
                            var dbCell = await connection.QueryFirstOrDefaultAsync<string>("SELECT cellnumber FROM workemail WHERE SLNCODE = @Code LIMIT 1", new { Code = ctrl });
                            if (!string.IsNullOrWhiteSpace(dbCell)) driverCell = dbCell.Trim();
                        }
                        catch { }
                    }
                }

                // CustomerReference carries the local order number, which links the TFN order back
                // to the dieseltrans row.
                var tfnOrderData = new TfnOrderSerializable
                {
                    CustomerNumber = tfnCustNo,
                    CustomerReference = orderNo.ToString(),
                    EntriesCompleteAfterFirstUse = true,
                    Entries = new List<TfnOrderEntrySerializable>
                    {
                        new TfnOrderEntrySerializable
                        {
                            // MaxAllocation sends 1.0 when OrderLiter is zero or negative. The
                            // validity window runs from orderDate to three days later at the same
                            // time of day.
                            Position = 0,
                            SupplierNumber = supplierNum,
                            ProductCode = productCode,
                            VehicleRegistration = vehicleReg.Replace(" ", "").ToUpper(),
                            DriverCellNumber = driverCell,
                            MaxAllocation = Convert.ToDouble(request.OrderLiter > 0 ? request.OrderLiter : 1.0m),
                            ValidDateStart = orderDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            ValidDateEnd = orderDate.AddDays(3).ToString("yyyy-MM-ddTHH:mm:ssZ")
                        }
                    }
                };

                // tfnEnv is either "LIVE" or the url taken from the last source that supplied one.
                var pushRes = await _tfnService.CreateOrderAsync(tfnEnv, tfnUser, tfnPass, tfnCustNo, tfnOrderData);
                // A reported success with a blank order number is handled as a failure.
                if (pushRes.Success && !string.IsNullOrWhiteSpace(pushRes.OrderNumber))
                {
                    string updateQuery = @"
                        UPDATE dieseltrans 
                        SET tfnorderno = @TfnOrderNo, 
                            CRE_INVNO = @CreInvNo,
                            tfnvirtualcardnumber = @VirtualCardNo,
                            tfnpushed = 'Y', 
                            tfnerrormsg = NULL,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo";
                    // CRE_INVNO also receives the TFN order number, and any earlier error message
                    // is cleared. Every row with this ODERNO is updated.
                    await connection.ExecuteAsync(updateQuery, new { TfnOrderNo = pushRes.OrderNumber, CreInvNo = pushRes.OrderNumber, VirtualCardNo = pushRes.VirtualCardNumber, OrderNo = orderNo });
                    return (true, pushRes.OrderNumber, pushRes.VirtualCardNumber, null);
                }
                else
                {
                    // A null service message is replaced by a generic one, so the stored and
                    // returned error is never null on this path.
                    string m = pushRes.Message ?? "TFN order creation failed.";
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET tfnpushed = 'N', tfnerrormsg = @Msg 
                        WHERE ODERNO = @OrderNo", new { Msg = m, OrderNo = orderNo });
                    return (false, null, null, m);
                }
            }
            catch (Exception ex)
            {
                return (false, null, null, ex.Message);
            }
        }
    }
}
