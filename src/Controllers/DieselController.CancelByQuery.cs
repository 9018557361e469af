/*
 * Cancels one diesel transaction, looked up by the query id through _rps, by reversing its depot
 * flow, diesel record, any related adjustments and possibly the fuel card in one ambient
 * transaction. The Reserved21 flag picks the path: a forced cancel checks the account type,
 * sequence number and card number and gets a fuel RPC token, while a normal cancel reads the
 * multiplier flag from Reserved20 and passes the current Tungsten balance to CancelRpsService. For
 * a forced cancel, the external fuel service is called only after the database work commits. Any
 * exception becomes a JSON reply with res set to 0.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Transactions;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Services.Interfaces;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class DieselController : ControllerBase
    {
        [ActionName("cancel")]
        [HttpPost("cancel")]
        [Authorize]
        public async Task<IActionResult> Cancel([FromQuery] int id, [FromQuery] string cancelUser)
        {
            // The user recorded on the cancellation comes from the authenticated identity, or is
            // empty if there is none; the cancelUser query value is overwritten.
            cancelUser = User.Identity?.Name ?? string.Empty;
            try
            {
                using var conn = _svc.GetOpenConnection();

                var dieselTrans = await _rps.GetDieselTransByRpsIdAsync(id);
                // Throwing here skips all database work, and the catch block turns the message
                // into a res = 0 reply.
                if (dieselTrans.DepotFlowUID is null)
                {
                    throw new InvalidOperationException("No DieselTrans Data.");
                }

                // A null AccUID is looked up as "-1" instead of being passed as null.
                string accType = UserService.GetAccTypeBy(dieselTrans.AccUID ?? "-1");
                string seqNo = dieselTrans.AccType.ToSafeString();
                string cardNo = dieselTrans.CardNo.ToSafeString();
                // The cancel counts as forced only when Reserved21 reads exactly "1".
                bool isForce = dieselTrans.Reserved21.ToSafeString() == "1";
                string fuelRpcAccessToken = string.Empty;
                string tungstenAccessToken = string.Empty;
                decimal tungstenBalance = 0;
                bool multiplier = false;

                // The forced checks run before the transaction scope opens, so a missing account
                // type, sequence number or card number aborts with nothing changed.
                if (isForce == true)
                {
                    if (accType == "")
                    {
                        throw new InvalidOperationException("AccountType is null.");
                    }
                    if (seqNo == "")
                    {
                        throw new InvalidOperationException("SeqNo is null.");
                    }
                    if (cardNo == "")
                    {
                        throw new InvalidOperationException("CardNo is null.");
                    }
                    fuelRpcAccessToken = await FuelService.GetRpcAccessTokenAsync();
                }
                else
                {
                    var multiplierResult = dieselTrans.Reserved20.ToSafeString();
                    if (multiplierResult == "1")
                    {
                        multiplier = true;
                    }

                    // The Tungsten balance is fetched only on the normal path; on the forced path
                    // CancelRpsService gets 0.
                    tungstenAccessToken = (await TungstenService.GetCredentialsAsync()).accessToken;
                    tungstenBalance = await TungstenService.GetTungstenBalanceAsync(tungstenAccessToken);
                }

                FuelU2Response? result = null;

                // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits inside
                // the block. If an exception is thrown before scope.Complete, disposing the scope
                // rolls back every change made here.
                using (var scope = new TransactionScope(TransactionScopeOption.Required, TransactionScopeAsyncFlowOption.Enabled))
                {
                    var depotFlowUID = dieselTrans.DepotFlowUID;
                    string? adjustmentUID = null;

                    result = _rps.CancelRpsService(depotFlowUID, tungstenBalance);
                    await _rps.CancelDepotFlowServiceAsync(depotFlowUID);
                    await _rps.CancelDieselTransServiceAsync(dieselTrans.UID, cancelUser);

                    // A replacement depot flow is written, and adjustments are handled, only when
                    // CancelRpsService returned a depot flow that has a UID.
                    if (result != null && !string.IsNullOrEmpty(result.DepotFlow?.UID))
                    {
                        // Add new depot flow for cancel
                        await _rps.CancelDieselDepotFlowServiceAsync(depotFlowUID, result.DepotFlow.CreditUID, result.DepotFlow.CreditAmount);
                        var checkAdjust = await _rps.CheckAdjustmentUIDAsync(depotFlowUID);

                        // If an adjustment UID is already stored for the depot flow, it is only
                        // recorded and not cancelled. The result's adjustment is cancelled only
                        // when none is stored and the cancel is forced.
                        if (checkAdjust != "")
                        {
                            adjustmentUID = checkAdjust;
                        }
                        else if (result.Adjustment?.UID != null && isForce == true)
                        {
                            adjustmentUID = result!.Adjustment!.UID.ToSafeString();

                            await _rps.CancelAdjustmentServiceAsync(adjustmentUID);
                        }
                    }

                    //Tungsten Balance Transfer
                    if (multiplier == true && !string.IsNullOrEmpty(depotFlowUID))
                    {
                        string? tungstenAdjustmentUID = null;
                        // The Tungsten adjustment is found through the depot flow's shift; if
                        // either lookup returns null, no cancel happens.
                        var shiftUID = await _rps.GetShiftUIDAsync(depotFlowUID!);

                        if (shiftUID != null)
                        {
                            tungstenAdjustmentUID = await _rps.CheckTungstenAdjustmentUIDAsync(shiftUID);
                        }

                        if (tungstenAdjustmentUID != null)
                        {
                            await _rps.CancelAdjustmentServiceAsync(tungstenAdjustmentUID);
                        }
                    }

                    var checkDiesel = await _rps.CheckDieselTransAsync(accType, cardNo);

                    // The fuel card is cancelled only when the check returns exactly 1.
                    if (checkDiesel == 1)
                    {
                        await _rps.CancelUserAccountFuelCardService(cardNo);
                    }

                    scope.Complete();
                }

                if (isForce == true)
                {
                    // This call runs after the commit, so if it throws, the database cancellation
                    // stays in place and the caller still gets res = 0.
                    await FuelService.ForceCancelAsync(seqNo, cardNo, fuelRpcAccessToken);
                }

                return new JsonResult(new
                {
                    res = 1,
                    rs = "The diesel transaction was cancelled success.",
                    data = new { },
                    status = true
                });
            }
            catch (Exception ex)
            {
                // status is true in both replies, so callers must read res to tell success from
                // failure.
                return new JsonResult(new
                {
                    res = 0,
                    rs = $"Something went wrong: {ex.Message}",
                    data = new { },
                    status = true
                });
            }
        }
    }
}
