/*
 * Sends one fuel order to the TFN service through _tfnService and records the outcome on the
 * matching dieseltrans row. Credentials come first from the supplier account named on the depot,
 * then from any usable supplierapiaccessinfo row, then from apiservers. The customer number falls
 * back through apiserverschild to a fixed literal. After resolving credentials, the depot supplier
 * number and the driver's phone, it builds a single-entry order and calls CreateOrderAsync. The
 * call returns a success flag, order number, virtual card number and error text, and every
 * exception inside the method is turned into a failed result rather than thrown.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Controllers;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// The depot argument is read with dynamic member access, so a wrong column name only fails
        /// at run time, where the outer catch reports it. Every failure after the service check
        /// writes tfnpushed = 'N' and a message for the order row.
        /// </summary>
        private async Task<(bool Success, string? OrderNo, string? VirtualCardNumber, string? ErrorMsg)> PushTargetOrderToTfnAsync(
            IDbConnection connection, int orderNo, ExternalFuelOrderRequestDto request, string vehicleReg, DateTime orderDate, dynamic depot)
        {
            // This early return happens before any database write, so the dieseltrans row is left
            // as it was.
            if (_tfnService == null)
            {
                return (false, null, null, "TFN Service is not initialized.");
            }

            try
            {
                // Get TFN account and supplier from depot if available
                string tfnUser = "";
                // An empty value means not yet resolved, and each fallback below tests for blank.
                // tfnEnv starts as "LIVE" and is replaced only by a non-blank url.
                string tfnPass = "";
                string tfnCustNo = "";
                string tfnEnv = "LIVE";

                // Takes the first non-null of three depot column spellings, or empty if all are
                // null, then trims it.
                string? depotTfnSupplierCode = Convert.ToString(depot.tfnsuppliercode ?? depot.tfnsupplier ?? depot.TFNSUPPLIER ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(depotTfnSupplierCode))
                {
                    // Look up supplier account (crnumber)
                    var sup = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(crnumber) = @Code
                        LIMIT 1", new { Code = depotTfnSupplierCode });

                    if (sup != null)
                    {
                        if (!string.IsNullOrWhiteSpace(sup.username?.ToString()))
                        {
                            tfnUser = sup.username?.ToString()?.Trim() ?? "";
                        }
                        if (!string.IsNullOrWhiteSpace(sup.password?.ToString()))
                        {
                            tfnPass = sup.password?.ToString()?.Trim() ?? "";
                        }
                        if (!string.IsNullOrWhiteSpace(sup.accountno?.ToString()))
                        {
                            tfnCustNo = sup.accountno?.ToString()?.Trim() ?? "";
                        }
                        if (!string.IsNullOrWhiteSpace(sup.url?.ToString()))
                        {
                            tfnEnv = sup.url?.ToString()?.Trim() ?? "";
                        }
                    }
                }

                // Fallback to any active record in supplierapiaccessinfo if supplier account was not specified or incomplete
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    // Runs when user or password is still blank and fills only the blank fields.
                    // Username and password can therefore come from different rows.
                    var sup = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(COALESCE(username, '')) != ''
                        LIMIT 1");

                    if (sup != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser)) tfnUser = sup.username?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(tfnPass)) tfnPass = sup.password?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(tfnCustNo)) tfnCustNo = sup.accountno?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(tfnEnv)) tfnEnv = sup.url?.ToString()?.Trim() ?? "";
                    }
                }

                // Fallback to apiservers table
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    // ORDER BY (apino = 1) DESC picks the apino 1 row if it exists, otherwise the
                    // lowest apino whose description contains TFN.
                    var server = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT apiurl, apiuser, apipassword, apiaccount 
                        FROM apiservers 
                        WHERE apino = 1 OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                        ORDER BY (apino = 1) DESC, apino ASC 
                        LIMIT 1");

                    if (server != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser)) tfnUser = server.apiuser?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(tfnPass)) tfnPass = server.apipassword?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(tfnCustNo)) tfnCustNo = server.apiaccount?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(tfnEnv)) tfnEnv = server.apiurl?.ToString()?.Trim() ?? "";
                    }
                }

                // Fallback to supplier customer account number for request.SubCode or first available child
                if (string.IsNullOrWhiteSpace(tfnCustNo))
                {
                    // First tries the child account linked to the request's sub-contractor, then
                    // any child account of server 1.
                    var subCode = (request.SubCode ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(subCode))
                    {
                        var childAcc = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND TRIM(subcontractorno) = @SubCode 
                              AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1", new { SubCode = subCode });
                        if (childAcc != null)
                        {
                            tfnCustNo = childAcc.apiaccountno?.ToString()?.Trim() ?? "";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(tfnCustNo))
                    {
                        var childAcc = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1");
                        if (childAcc != null)
                        {
                            tfnCustNo = childAcc.apiaccountno?.ToString()?.Trim() ?? "";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(tfnCustNo))
                    {
                        // From here the customer number is never blank, so the order is always
                        // sent with one.
                        tfnCustNo = "84"; // Final fallback
                    }
                }

                // All three credential sources have been tried. A missing user or password stops
                // the push and is recorded on the order row.
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    var errorMsg = "TFN API credentials (Username/Password) are not configured on target system.";
                    await connection.ExecuteAsync("UPDATE dieseltrans SET tfnpushed = 'N', tfnerrormsg = @Msg WHERE ODERNO = @OrderNo", new { Msg = errorMsg, OrderNo = orderNo });
                    return (false, null, null, errorMsg);
                }

                // Parse depot supplier number (tfndepotcode)
                int supplierNum = 0;
                if (depot.tfndepotcode != null)
                {
                    // TryParse leaves supplierNum at 0 when parsing fails, so non-numeric text and
                    // an explicit 0 are both rejected below.
                    int.TryParse(Convert.ToString(depot.tfndepotcode), out supplierNum);
                }

                if (supplierNum == 0)
                {
                    var errorMsg = $"Target Depot #{request.DepotCode} tfndepotcode is missing or invalid.";
                    await connection.ExecuteAsync("UPDATE dieseltrans SET tfnpushed = 'N', tfnerrormsg = @Msg WHERE ODERNO = @OrderNo", new { Msg = errorMsg, OrderNo = orderNo });
                    return (false, null, null, errorMsg);
                }

                // A null column gives "D1" through ??, and a blank one gives "D1" through the
                // check below.
                string productCode = Convert.ToString(depot.tfnproduct ?? "D1").Trim();
                if (string.IsNullOrWhiteSpace(productCode))
                {
                    productCode = "D1";
                }

                // Parse driver phone
                string driverCell = (request.DriverNumber ?? "").Trim();
                // For example, "+12 345 678 901" becomes "12345678901", which has 11 digits and
                // counts as a phone. An empty string passes All but fails the length test.
                string cleanDrv = driverCell.Replace(" ", "").Replace("+", "");
                bool isPhone = cleanDrv.All(char.IsDigit) && cleanDrv.Length >= 9;
                
                // When the lookup fails or finds nothing, driverCell keeps the original request
                // value even though it did not look like a phone.
                if (!isPhone)
                {
                    // Attempt fallback from the controller's work e-mail record
                    var ctrlCode = request.ControllerNotification ?? "";
                    if (!string.IsNullOrWhiteSpace(ctrlCode))
                    {
                        try
                        {
                            var phone = await connection.QueryFirstOrDefaultAsync<string>(
                                "SELECT cellnumber FROM workemail WHERE SLNCODE = @Code LIMIT 1",
                                new { Code = ctrlCode });
                            if (!string.IsNullOrWhiteSpace(phone))
                            {
                                driverCell = phone.Trim();
                            }
                        }
                        catch { /* Ignore fallback failure */ }
                    }
                }

                // Build TFN Order
                var tfnOrder = new TfnOrderSerializable
                {
                    CustomerNumber = tfnCustNo,
                    CustomerReference = orderNo.ToString(),
                    EntriesCompleteAfterFirstUse = true,
                    Entries = new System.Collections.Generic.List<TfnOrderEntrySerializable>
                    {
                        new TfnOrderEntrySerializable
                        {
                            // The registration has its spaces removed and is upper-cased.
                            // MaxAllocation falls back to 1 when OrderLiter is not positive. The
                            // valid window runs from orderDate to the same time three days later,
                            // with a literal Z appended to the formatted time.
                            Position = 0,
                            SupplierNumber = supplierNum,
                            ProductCode = productCode,
                            VehicleRegistration = vehicleReg.Replace(" ", "").ToUpper(),
                            DriverCellNumber = driverCell,
                            MaxAllocation = Convert.ToDouble(request.OrderLiter > 0 ? request.OrderLiter : 1),
                            ValidDateStart = orderDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            ValidDateEnd = orderDate.AddDays(3).ToString("yyyy-MM-ddTHH:mm:ssZ") // order allows up to 3 days
                        }
                    }
                };

                // tfnEnv, the resolved credentials and the customer number are passed separately
                // from the order body.
                var pushRes = await _tfnService.CreateOrderAsync(tfnEnv, tfnUser, tfnPass, tfnCustNo, tfnOrder);

                // Success needs both the flag and a non-blank order number. A reported success
                // without a number takes the failure branch.
                if (pushRes.Success && !string.IsNullOrWhiteSpace(pushRes.OrderNumber))
                {
                    var updateQuery = @"
                        UPDATE dieseltrans 
                        SET tfnorderno = @TfnOrderNo, 
                            CRE_INVNO = @CreInvNo,
                            tfnvirtualcardnumber = @VirtualCardNo,
                            tfnpushed = 'Y', 
                            tfnerrormsg = NULL,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo";

                    // The TFN order number is stored twice, in tfnorderno and in CRE_INVNO. Any
                    // earlier error text is cleared.
                    await connection.ExecuteAsync(updateQuery, new
                    {
                        TfnOrderNo = pushRes.OrderNumber,
                        CreInvNo = pushRes.OrderNumber,
                        VirtualCardNo = pushRes.VirtualCardNumber,
                        OrderNo = orderNo
                    });

                    return (true, pushRes.OrderNumber, pushRes.VirtualCardNumber, null);
                }
                else
                {
                    // Unlike the credential and depot checks, this path also sets fuelonlinesystem
                    // to 'N'.
                    var errorMsg = pushRes.Message ?? "TFN order creation failed.";
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET tfnpushed = 'N', tfnerrormsg = @Msg, fuelonlinesystem = 'N'
                        WHERE ODERNO = @OrderNo",
                        new { Msg = errorMsg, OrderNo = orderNo });

                    return (false, null, null, errorMsg);
                }
            }
            catch (Exception ex)
            {
                var errorMsg = "TFN push exception: " + ex.Message;
                // The status update is guarded by its own catch, so a broken connection cannot
                // hide the original exception. The caller always gets the prefixed message.
                try
                {
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET tfnpushed = 'N', tfnerrormsg = @Msg, fuelonlinesystem = 'N'
                        WHERE ODERNO = @OrderNo",
                        new { Msg = errorMsg, OrderNo = orderNo });
                }
                catch { /* Ignore */ }
                return (false, null, null, errorMsg);
            }
        }
    }
}
