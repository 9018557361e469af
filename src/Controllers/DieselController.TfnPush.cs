/*
 * Pushes one diesel order to TFN as an order authorization and records the outcome both on the
 * dieseltrans row for that order number and on the in-memory DieselTrans item. The method first
 * skips the push if the item or its row already holds an authorization number, then checks that
 * the depot has the TFN link enabled. Next it resolves credentials, customer number and endpoint
 * through a chain of database fallbacks, reads the depot number and product code, and works out a
 * driver cell number. It then builds a one-entry order and sends it through
 * _tfnService.CreateOrderAsync. From the credential check onward, each failure (including a caught
 * exception) writes tfnpushed 'N' and tfnerrormsg before returning a failed
 * DieselOrderTfnPushResult.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Text.Json;
using Dapper;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Mvc;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Validators;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.PdfStyles;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
        /// <summary>
        /// The result always comes back as a DieselOrderTfnPushResult rather than an exception,
        /// because the whole body is wrapped in a catch. The item is changed in place so the caller
        /// sees the same tfn fields that were written to the database. depotObj is read both as an
        /// IDictionary and through dynamic member access, so either shape of depot row is handled.
        /// </summary>
        private async Task<DieselOrderTfnPushResult> PushDieselOrderToTfnAsync(System.Data.IDbConnection connection, int orderNo, DieselTrans item, dynamic depotObj)
        {
            try
            {
                // A missing depot fails at once, without touching the database or the item.
                if (depotObj == null)
                {
                    return new DieselOrderTfnPushResult { Success = false, ErrorMessage = "Depot information is missing." };
                }

                // Null becomes an empty string and values are trimmed, so a whitespace-only number
                // counts as absent in the checks below.
                string existingCreInvNo = Convert.ToString(item.CRE_INVNO ?? "").Trim();
                string existingTfnOrderNo = Convert.ToString(item.tfnorderno ?? "").Trim();

                // 1. Check if order already has an authorization number in DB (full database prevent duplication check: CRE_INVNO/tfnorderno)
                if (string.IsNullOrWhiteSpace(existingCreInvNo) && string.IsNullOrWhiteSpace(existingTfnOrderNo))
                {
                    // The row is queried only when the item carries neither number, so numbers
                    // already written to the database are still found when the item was loaded
                    // without them. LIMIT 1 means only the first row for that order number is
                    // read.
                    var dbAuth = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT CRE_INVNO, tfnorderno, tfnvirtualcardnumber, tfnpushed FROM dieseltrans WHERE ODERNO = @OrderNo LIMIT 1",
                        new { OrderNo = orderNo });

                    if (dbAuth != null)
                    {
                        existingCreInvNo = Convert.ToString(dbAuth.CRE_INVNO ?? "").Trim();
                        existingTfnOrderNo = Convert.ToString(dbAuth.tfnorderno ?? "").Trim();

                        // The stored virtual card number is copied only when the item lacks one,
                        // so the skip result below can return it to the caller.
                        if (string.IsNullOrWhiteSpace(item.tfnvirtualcardnumber) && dbAuth.tfnvirtualcardnumber != null)
                        {
                            string dbVirtualCard = Convert.ToString(dbAuth.tfnvirtualcardnumber).Trim();
                            item.tfnvirtualcardnumber = dbVirtualCard;
                        }
                    }
                }

                // If already has authorization number, return success immediately without re-sending to TFN
                if (!string.IsNullOrWhiteSpace(existingCreInvNo) || !string.IsNullOrWhiteSpace(existingTfnOrderNo))
                {
                    // tfnorderno wins over CRE_INVNO. For example, CRE_INVNO 'A12' with an empty
                    // tfnorderno gives authNo 'A12'.
                    var authNo = !string.IsNullOrWhiteSpace(existingTfnOrderNo) ? existingTfnOrderNo : existingCreInvNo;
                    Console.WriteLine($"[TFN Order Push Skip]: Order #{orderNo} already has CRE_INVNO='{existingCreInvNo}' / tfnorderno='{existingTfnOrderNo}'. Not sending to TFN again.");

                    // Non-blank values already on the item are kept and only blanks are filled
                    // with authNo. On this path the changes stay on the item and are not written
                    // back to the database.
                    item.CRE_INVNO = !string.IsNullOrWhiteSpace(item.CRE_INVNO) ? item.CRE_INVNO : authNo;
                    item.tfnorderno = !string.IsNullOrWhiteSpace(item.tfnorderno) ? item.tfnorderno : authNo;
                    item.tfnpushed = "Y";
                    item.tfnerrormsg = null;
                    item.fuelonlinesystem = "Y";

                    // The caller receives success without any call to TFN, which makes repeated
                    // pushes of the same order idempotent.
                    return new DieselOrderTfnPushResult
                    {
                        Success = true,
                        OrderNumber = authNo,
                        VirtualCardNumber = item.tfnvirtualcardnumber,
                        ErrorMessage = null
                    };
                }

                // 2. Check if Depot has TFN Online Link enabled
                IDictionary<string, object> dict = depotObj as IDictionary<string, object>;
                // The dictionary lookup is tried first. If it finds no non-null tfnonlinelink,
                // dynamic access tries tfnonlinelink and then TFNONLINELINK.
                dynamic depot = depotObj;
                String tfnLink = "";
                if (dict != null && dict.TryGetValue("tfnonlinelink", out var val) && val != null)
                    tfnLink = val.ToString() ?? "";
                else
                    tfnLink = Convert.ToString(depot.tfnonlinelink ?? depot.TFNONLINELINK ?? "");
                
                // Only "Y" or "true" in any case, or exactly "1", enable the push. Any other
                // value, including blank, fails here without writing an error to the database.
                if (!String.Equals(tfnLink.Trim(), "Y", StringComparison.OrdinalIgnoreCase) && 
                    !String.Equals(tfnLink.Trim(), "1") && 
                    !String.Equals(tfnLink.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                {
                    return new DieselOrderTfnPushResult { Success = false, ErrorMessage = $"TFN Online Link is not enabled for Depot #{item.DEPOTCODE}." };
                }

                // 3. Locate TFN credentials (User, Pass, Env, CustomerNumber resolved from supplierapiaccessinfo based on Depot's tfnsuppliercode)
                string tfnUser = "";
                // Credentials start blank and are filled by the lookups below. tfnEnv starts as
                // "LIVE" and is replaced by the url of any source that supplies one, then passed
                // as the first argument to CreateOrderAsync.
                string tfnPass = "";
                string tfnCustNo = "";
                string tfnEnv = "LIVE";

                // The supplier code is taken from the first non-null of tfnsuppliercode,
                // tfnsupplier and TFNSUPPLIER on the depot. When it is blank, the
                // supplier-specific lookup is skipped.
                string tfnSupplier = Convert.ToString(depot.tfnsuppliercode ?? depot.tfnsupplier ?? depot.TFNSUPPLIER ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(tfnSupplier))
                {
                    // First source: the apitype 1 access row whose trimmed crnumber equals the
                    // depot's supplier code.
                    var supplierApi = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(crnumber) = @Code
                        LIMIT 1", new { Code = tfnSupplier });

                    if (supplierApi != null)
                    {
                        // Each field is set only while it is still blank, so across all sources
                        // the first one to supply a field keeps it.
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(supplierApi.username?.ToString()))
                            tfnUser = supplierApi.username.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(supplierApi.password?.ToString()))
                            tfnPass = supplierApi.password.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(supplierApi.accountno?.ToString()))
                            tfnCustNo = supplierApi.accountno.ToString().Trim();
                        // Unlike the other fields, the url is not guarded, so any later source
                        // that has a url overwrites this one.
                        if (!string.IsNullOrWhiteSpace(supplierApi.url?.ToString()))
                            tfnEnv = supplierApi.url.ToString().Trim();
                    }
                }

                // Fallback to any Supplier API Access entry that has a username configured
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    // Second source, used only while the username or password is still blank: the
                    // first apitype 1 row of any supplier with a non-blank username.
                    var anySupplierApi = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 1 AND TRIM(COALESCE(username, '')) != ''
                        LIMIT 1");

                    if (anySupplierApi != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(anySupplierApi.username?.ToString()))
                            tfnUser = anySupplierApi.username.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(anySupplierApi.password?.ToString()))
                            tfnPass = anySupplierApi.password.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(anySupplierApi.accountno?.ToString()))
                            tfnCustNo = anySupplierApi.accountno.ToString().Trim();
                        // Because the url assignment is unconditional, when this fallback runs and
                        // has a url, it replaces the endpoint taken from the supplier-specific
                        // row.
                        if (!string.IsNullOrWhiteSpace(anySupplierApi.url?.ToString()))
                            tfnEnv = anySupplierApi.url.ToString().Trim();
                    }
                }

                // Fallback to General Master API Servers (apino = 1 / apidescription like TFN) if credentials still missing
                if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
                {
                    // Third source: apiservers. ORDER BY (apino = 1) DESC puts the apino 1 row
                    // first; without it, the lowest apino whose description contains TFN is used.
                    var masterApi = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT apiurl, apiuser, apipassword, apiaccount 
                        FROM apiservers 
                        WHERE apino = 1 
                           OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                        ORDER BY (apino = 1) DESC, apino ASC 
                        LIMIT 1");

                    if (masterApi != null)
                    {
                        if (string.IsNullOrWhiteSpace(tfnUser) && !string.IsNullOrWhiteSpace(masterApi.apiuser?.ToString()))
                            tfnUser = masterApi.apiuser.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnPass) && !string.IsNullOrWhiteSpace(masterApi.apipassword?.ToString()))
                            tfnPass = masterApi.apipassword.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(tfnCustNo) && !string.IsNullOrWhiteSpace(masterApi.apiaccount?.ToString()))
                            tfnCustNo = masterApi.apiaccount.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(masterApi.apiurl?.ToString()))
                            tfnEnv = masterApi.apiurl.ToString().Trim();
                    }
                }

                // Fallback: read customer account number from the order's SUBCODE subcontractor, or general master servers (apiservers apino = 1)
                if (string.IsNullOrWhiteSpace(tfnCustNo))
                {
                    // Customer number cascade, run only when no earlier source set it: the
                    // apiserverschild row for apiserverno 1 matching the order's trimmed SUBCODE,
                    // then any apiserverschild row for apiserverno 1, then a fixed value.
                    var subCode = (item.SUBCODE ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(subCode))
                    {
                        var subApi = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND TRIM(subcontractorno) = @SubCode 
                              AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1", new { SubCode = subCode });
                        // A child row counts only if its account number is non-blank after
                        // conversion.
                        if (subApi != null && !string.IsNullOrWhiteSpace(subApi.apiaccountno?.ToString()))
                            tfnCustNo = subApi.apiaccountno.ToString().Trim();
                    }

                    if (string.IsNullOrWhiteSpace(tfnCustNo))
                    {
                        // Query General Master API Servers (apino = 1)
                        var generalSub = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT apiaccountno FROM apiserverschild 
                            WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                            LIMIT 1");
                        if (generalSub != null && !string.IsNullOrWhiteSpace(generalSub.apiaccountno?.ToString()))
                            tfnCustNo = generalSub.apiaccountno.ToString().Trim();
                    }

                    if (string.IsNullOrWhiteSpace(tfnCustNo))
                    {
                        // Last resort when no table supplies a customer number, so the request
                        // never goes out with a blank CustomerNumber.
                        tfnCustNo = "84";
                    }
                }

                // Username and password are mandatory, but the customer number never reaches this
                // point blank because of the fixed fallback above.
                if (String.IsNullOrWhiteSpace(tfnUser) || String.IsNullOrWhiteSpace(tfnPass))
                {
                    var err = $"TFN API credentials (Username/Password) are not configured in Supplier API Access (for supplier '{tfnSupplier}') or in API Servers (apino = 1).";
                    // The failure is written to the row before returning, so the order list shows
                    // why the push did not happen.
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET tfnpushed = 'N', tfnerrormsg = @Msg 
                        WHERE ODERNO = @OrderNo", new { Msg = err, OrderNo = orderNo });
                    
                    item.tfnpushed = "N";
                    item.tfnerrormsg = err;
                    return new DieselOrderTfnPushResult { Success = false, ErrorMessage = err };
                }

                // 4. Depot Supplier Code (tfndepotcode)
                int supplierNum = 0;
                if (depot.tfndepotcode != null)
                {
                    // TryParse leaves supplierNum at 0 for a non-numeric value, so a null,
                    // non-numeric or literal 0 depot number all fail at the check below.
                    int.TryParse(Convert.ToString(depot.tfndepotcode), out supplierNum);
                }

                if (supplierNum == 0)
                {
                    // The error names the internal DEPOTCODE from the order, not the TFN depot
                    // number.
                    var err = $"Depot #{item.DEPOTCODE} does not have a valid TFN Depot Number (tfndepotcode) configured.";
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET tfnpushed = 'N', tfnerrormsg = @Msg 
                        WHERE ODERNO = @OrderNo", new { Msg = err, OrderNo = orderNo });
                    
                    item.tfnpushed = "N";
                    item.tfnerrormsg = err;
                    return new DieselOrderTfnPushResult { Success = false, ErrorMessage = err };
                }

                // 5. Product Code (tfnproduct: 'D0', 'D1', 'D3' on Depot; default 'D1')
                string productCode = Convert.ToString(depot.tfnproduct ?? "D1")?.Trim();
                if (String.IsNullOrWhiteSpace(productCode))
                {
                    productCode = "D1";
                }

                // 6. Order Date & Driver Cell number
                DateTime orderDate = item.ORDERDATE ?? DateTime.Today;
                String driverCell = "";

                // Look up truck controller / driver's phone
                string ctrl = Convert.ToString(item.controllernotification ?? "").Trim();
                // The truck's CONTROLLER value is used only when the order has no
                // controllernotification. The registration is compared with spaces removed on both
                // sides, so "AB 12 CD" matches "AB12CD".
                if (String.IsNullOrWhiteSpace(ctrl) && !String.IsNullOrWhiteSpace(item.HORSEREGNO))
                {
                    try
                    {
                        var truck = await connection.QueryFirstOrDefaultAsync<String>(
                            "SELECT CONTROLLER FROM truckinfo WHERE REPLACE(REGISTRATIONO, ' ', '') = @Reg LIMIT 1",
                            new { Reg = item.HORSEREGNO.Replace(" ", "") });
                        // Lookup errors are swallowed, leaving ctrl blank so the DRIVERNUMBER
                        // fallback below applies.
                        ctrl = truck ?? "";
                    }
                    catch { }
                }

                if (!String.IsNullOrWhiteSpace(ctrl))
                {
                    var cleanCtrl = ctrl.Replace(" ", "").Replace("+", "");
                    // A value counts as a phone number if, after removing spaces and '+', it is
                    // all digits and at least 9 long. For example, "+12 345 678 90" becomes
                    // "1234567890" (10 digits), and the original, still-formatted text is used.
                    // Otherwise the value is treated as a code and looked up in workemail.SLNCODE.
                    if (cleanCtrl.All(char.IsDigit) && cleanCtrl.Length >= 9)
                    {
                        driverCell = ctrl;
                    }
                    else
                    {
                        try
                        {
                            var driver = await connection.QueryFirstOrDefaultAsync<String>(
                                "SELECT cellnumber FROM workemail WHERE SLNCODE = @Code LIMIT 1",
                                new { Code = ctrl });
                            if (!String.IsNullOrWhiteSpace(driver))
                            {
                                driverCell = driver.Trim();
                            }
                        }
                        catch { }
                    }
                }

                if (String.IsNullOrWhiteSpace(driverCell))
                {
                    // Final fallback. driverCell can still end up empty if DRIVERNUMBER is blank.
                    driverCell = (item.DRIVERNUMBER ?? "").Trim();
                }

                // 7. Build TFN Order Data
                var subData = new TfnOrderSerializable
                {
                    CustomerNumber = tfnCustNo,
                    CustomerReference = orderNo.ToString(),
                    EntriesCompleteAfterFirstUse = true,
                    Entries = new List<TfnOrderEntrySerializable>
                    {
                        new TfnOrderEntrySerializable
                        {
                            // A single entry at position 0. The registration is sent uppercase
                            // without spaces, and MaxAllocation is ORDERLITER when positive,
                            // otherwise 1. The validity window runs from orderDate to three days
                            // later.
                            Position = 0,
                            SupplierNumber = supplierNum,
                            ProductCode = productCode,
                            VehicleRegistration = (item.HORSEREGNO ?? "").Replace(" ", "").ToUpper(),
                            DriverCellNumber = driverCell,
                            MaxAllocation = Convert.ToDouble(item.ORDERLITER > 0 ? item.ORDERLITER : 1),
                            ValidDateStart = orderDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            ValidDateEnd = orderDate.AddDays(3).ToString("yyyy-MM-ddTHH:mm:ssZ")
                        }
                    }
                };

                // 8. Submit to TFN API
                var pushRes = await _tfnService.CreateOrderAsync(tfnEnv, tfnUser, tfnPass, tfnCustNo, subData);

                // A push counts as successful only if the service reports success and returns a
                // non-blank order number. A success without a number takes the failure branch with
                // the service's message or the default text.
                if (pushRes.Success && !string.IsNullOrWhiteSpace(pushRes.OrderNumber))
                {
                    // The same TFN order number is stored in both tfnorderno and CRE_INVNO, and
                    // these are exactly the fields the duplicate check at the start reads, so a
                    // later call for this order skips the push.
                    string updateSql = @"
                        UPDATE dieseltrans 
                        SET tfnorderno = @TfnOrderNo, 
                            CRE_INVNO = @CreInvNo,
                            tfnvirtualcardnumber = @VirtualCardNo,
                            tfnpushed = 'Y', 
                            tfnerrormsg = NULL,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo";

                    await connection.ExecuteAsync(updateSql, new
                    {
                        TfnOrderNo = pushRes.OrderNumber,
                        CreInvNo = pushRes.OrderNumber,
                        VirtualCardNo = pushRes.VirtualCardNumber,
                        OrderNo = orderNo
                    });

                    // The item is updated after the database write so that it mirrors the stored
                    // row.
                    item.tfnorderno = pushRes.OrderNumber;
                    item.CRE_INVNO = pushRes.OrderNumber;
                    item.tfnvirtualcardnumber = pushRes.VirtualCardNumber;
                    item.tfnpushed = "Y";
                    item.tfnerrormsg = null;
                    item.fuelonlinesystem = "Y";

                    return new DieselOrderTfnPushResult
                    {
                        Success = true,
                        OrderNumber = pushRes.OrderNumber,
                        VirtualCardNumber = pushRes.VirtualCardNumber
                    };
                }
                else
                {
                    // A blank service message is replaced with a generic rejection text so that
                    // tfnerrormsg is never empty on failure.
                    var err = !string.IsNullOrWhiteSpace(pushRes.Message) ? pushRes.Message : "TFN rejected the order authorization without a specific error message.";

                    // Parse and provide clear, actionable reason/resolution to operator
                    if (err.Contains("not associated with D0 at depot", StringComparison.OrdinalIgnoreCase) ||
                        err.Contains("not associated with D1 at depot", StringComparison.OrdinalIgnoreCase) ||
                        err.Contains("not associated with D3 at depot", StringComparison.OrdinalIgnoreCase))
                    {
                        // For depot-association errors on any of the three product codes, guidance
                        // is appended after the service text, quoting the TFN depot number rather
                        // than the internal depot code.
                        err = $"{err} - Your TFN customer account is not allocated to Depot #{supplierNum} on the TFN network. Please contact TFN to link this depot to your customer account, or select an authorized TFN depot.";
                    }
                    else if (err.Contains("not associated with product", StringComparison.OrdinalIgnoreCase))
                    {
                        // Product mismatches wrap the service text. This branch is reached only if
                        // no depot-association phrase matched first.
                        err = $"TFN Product Type Mismatch: {err}. Please verify the fuel product codes (e.g. D0 for 50PPM, D3 for 10PPM) enabled on your TFN account.";
                    }

                    // Only the pushed flag and message are updated, so any existing tfnorderno or
                    // CRE_INVNO values on the row are left as they were.
                    string updateSql = @"
                        UPDATE dieseltrans 
                        SET tfnpushed = 'N', 
                            tfnerrormsg = @Msg
                        WHERE ODERNO = @OrderNo";

                    await connection.ExecuteAsync(updateSql, new
                    {
                        Msg = err,
                        OrderNo = orderNo
                    });

                    item.tfnpushed = "N";
                    item.tfnerrormsg = err;

                    return new DieselOrderTfnPushResult
                    {
                        Success = false,
                        ErrorMessage = err
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, the service call or the updates ends here, with
                // the exception message prefixed.
                var err = "Exception pushing order to TFN: " + ex.Message;
                try
                {
                    const string errorUpdateSql = @"
                        UPDATE dieseltrans 
                        SET tfnpushed = 'N', 
                            tfnerrormsg = @Msg
                        WHERE ODERNO = @OrderNo";
                    
                    // If this write also fails, the inner catch swallows it, and because the item
                    // assignments come after the write, the item keeps its previous tfn fields.
                    await connection.ExecuteAsync(errorUpdateSql, new
                    {
                        Msg = err,
                        OrderNo = orderNo
                    });

                    item.tfnpushed = "N";
                    item.tfnerrormsg = err;
                }
                catch { }
                
                // A failed result is returned even when recording the error to the database did
                // not succeed.
                return new DieselOrderTfnPushResult
                {
                    Success = false,
                    ErrorMessage = err
                };
            }
        }
    }
}
