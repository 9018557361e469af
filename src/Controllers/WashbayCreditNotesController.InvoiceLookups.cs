/*
 * Two read-only GET endpoints of the washbay credit note controller query the audittrans table
 * through Dapper and return the rows as JSON. One endpoint returns the invoice linked to a given
 * credit note. The other lists an account's invoices that still have a balance due. Both map
 * selectionType to transaction type codes, trim their inputs, and turn any exception into a 500
 * response.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbayCreditNotesController : ControllerBase
    {
        [HttpGet("linked-invoices")]
        public async Task<IActionResult> GetLinkedInvoices([FromQuery] string account, [FromQuery] string tranNo, [FromQuery] int selectionType = 0)
        {
            // Null, empty or whitespace-only inputs are rejected here, so the trimmed values
            // passed to the query are never empty.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(tranNo))
            {
                return BadRequest(new { message = "Account and Credit Note number are required." });
            }

            try
            {
                // The connection is disposed when the try block exits, including when the query
                // throws.
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // selectionType 1 picks the "CI"/"CC" pair and any other value, including the
                // default 0, picks "DI"/"DC", so an out-of-range value is not rejected.
                string invTranType = selectionType == 1 ? "CI" : "DI";
                string cnTranType = selectionType == 1 ? "CC" : "DC";
                
                // The credit note rows (a) are left-joined to the invoice row (b) whose tranno
                // equals a.linkedinvno, on the same account and systemtype. When no invoice
                // matches, the note row is still returned with zero amounts and with TranNo
                // falling back to linkedinvno. NULLIF makes a zero credit amount fall through to
                // the debit amount: credit 0 with debit 150 gives 150, and credit 200 gives 200.
                // OrderNo, Qty and UnitPrice prefer the note's own values over the invoice's.
                var result = await connection.QueryAsync(@"
                    SELECT 
                        b.autono AS AutoNo,
                        COALESCE(b.tranno, a.linkedinvno, '') AS TranNo,
                        b.trandate AS TranDate,
                        COALESCE(b.debitamount, 0.00) AS DebitAmount,
                        COALESCE(b.creditamount, 0.00) AS CreditAmount,
                        COALESCE(b.vatamount, 0.00) AS VatAmount,
                        COALESCE(b.subtotal, 0.00) AS Subtotal,
                        COALESCE(b.cnamount, 0.00) AS CnAmount,
                        COALESCE(b.dnamount, 0.00) AS DnAmount,
                        COALESCE(b.discamount, 0.00) AS DiscAmount,
                        COALESCE(b.payamount, 0.00) AS PayAmount,
                        COALESCE(b.balancedue, 0.00) AS BalanceDue,
                        COALESCE(NULLIF(a.creditamount, 0), a.debitamount, 0.00) AS CreditedAmountOnThisNote,
                        COALESCE(a.loaddieselorder, b.loaddieselorder, 0) AS OrderNo,
                        COALESCE(a.qty, b.qty, 1) AS Qty,
                        COALESCE(a.unitprice, b.unitprice, 0.00) AS UnitPrice,
                        COALESCE(a.reason, '') AS Reason
                    FROM audittrans a
                    LEFT OUTER JOIN audittrans b 
                      ON b.account = a.account 
                     AND b.tranno = a.linkedinvno 
                     AND b.trantype = @InvTranType 
                     AND b.systemtype = a.systemtype
                    WHERE a.account = @Account
                      AND a.tranno = @TranNo
                      AND a.trantype = @CnTranType
                      AND a.systemtype = 7
                    ORDER BY a.tranno DESC;",
                    new { Account = account.Trim(), TranNo = tranNo.Trim(), InvTranType = invTranType, CnTranType = cnTranType });

                // Dapper's untyped QueryAsync yields dynamic rows, which are serialized with the
                // SQL aliases as property names. An unmatched credit note produces an empty array,
                // not a 404.
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to retrieve linked invoices", error = ex.Message });
            }
        }

        [HttpGet("outstanding")]
        public async Task<IActionResult> GetOutstandingInvoices([FromQuery] string account, [FromQuery] int selectionType = 0)
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                return BadRequest(new { message = "Account code is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The same selectionType mapping is used as for linked invoices, so both endpoints
                // agree on which invoice code is meant.
                string tranType = selectionType == 1 ? "CI" : "DI";
                
                // A row with a null balancedue fails the "> 0" test and is left out. The
                // washbaytrans left join fills HorseRegNo and Docket with empty strings when no
                // order matches. If several washbaytrans rows share an orderno, the invoice
                // appears once for each of them.
                var result = await connection.QueryAsync(@"
                    SELECT 
                        a.autono AS AutoNo,
                        a.tranno AS TranNo,
                        a.trandate AS TranDate,
                        a.tranperiod AS TranPeriod,
                        a.account AS Account,
                        COALESCE(a.debitamount, 0.00) AS DebitAmount,
                        COALESCE(a.creditamount, 0.00) AS CreditAmount,
                        COALESCE(a.subtotal, 0.00) AS Subtotal,
                        COALESCE(a.vatamount, 0.00) AS VatAmount,
                        COALESCE(a.cnamount, 0.00) AS CnAmount,
                        COALESCE(a.balancedue, 0.00) AS BalanceDue,
                        COALESCE(a.unitprice, 0.00) AS UnitPrice,
                        COALESCE(a.qty, 1) AS Qty,
                        COALESCE(a.remittanceno, 0) AS RemittanceNo,
                        COALESCE(a.loaddieselorder, 0) AS LoadDieselOrder,
                        COALESCE(a.reason, '') AS Reason,
                        COALESCE(w.horseregno, '') AS HorseRegNo,
                        COALESCE(w.docket, '') AS Docket
                    FROM audittrans a
                    LEFT JOIN washbaytrans w ON w.orderno = a.loaddieselorder
                    WHERE a.account = @Account
                      AND a.systemtype = 7
                      AND a.trantype = @TranType
                      AND a.balancedue > 0
                    ORDER BY a.trandate DESC, a.tranno DESC;",
                    new { Account = account.Trim(), TranType = tranType });

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception message is returned in the error field of the response body.
                return StatusCode(500, new { message = "Failed to retrieve outstanding invoices", error = ex.Message });
            }
        }
    }
}
