/*
 * Helpers for the washbay endpoints that rewrite or remove audit ledger rows, pick a GL code, and
 * read the caller's identity from request headers. The database helpers run inside the connection
 * and transaction the caller passes in and never commit or roll back, so their writes succeed or
 * fail together with the caller's other work. UpsertWashbayAuditTransDetailAsync rebuilds the
 * detail lines of one audit transaction. DeleteWashbayAuditTransByTypeAsync removes system-type 7
 * audit headers and their details. ResolveWashbayGlCodeAsync looks up a GL code from the vehicle's
 * cost group first and from company defaults second.
 */
using System;
using System.Data;
using MySqlConnector;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Replaces the detail lines of one audit transaction. The total goes on the control
        /// account on one side, and VAT and the subtotal go on the other. For a debtor document
        /// with total 115, subtotal 100 and VAT 15, this gives DEBCONTROL debit 115, VATOUT credit
        /// 15 and the finCode account credit 100. A creditor document swaps the sides and uses
        /// CREDCONTROL and VATIN.
        /// </summary>
        private static async System.Threading.Tasks.Task UpsertWashbayAuditTransDetailAsync(
            IDbConnection conn,
            IDbTransaction tran,
            int auditTransNo,
            bool isDebtorDoc,
            decimal total,
            decimal subtotal,
            decimal vat,
            string finCode)
        {
            // A non-positive audit number skips all work and leaves any existing details as they
            // are.
            if (auditTransNo <= 0) return;
            try
            {
                // Each amount is rounded on its own with the default to-even midpoint rule, so
                // 10.005 becomes 10.00. The lines balance only if the rounded total equals the
                // rounded subtotal plus the rounded VAT.
                var roundedTotal = Math.Round(total, 2);
                var roundedSubtotal = Math.Round(subtotal, 2);
                var roundedVat = Math.Round(vat, 2);

                // Deleting first means calling this again replaces the lines instead of adding
                // duplicates.
                await conn.ExecuteAsync(@"DELETE FROM audittransdetail WHERE audittransno = @AuditNo;", new { AuditNo = auditTransNo }, tran);

                var controlGl = isDebtorDoc ? "DEBCONTROL" : "CREDCONTROL";
                var vatGl = isDebtorDoc ? "VATOUT" : "VATIN";

                await conn.ExecuteAsync(@"
                    INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                    VALUES (@AuditNo, @GlCode, @Debit, @Credit);",
                    new
                    {
                        AuditNo = auditTransNo,
                        GlCode = controlGl,
                        Debit = isDebtorDoc ? roundedTotal : 0m,
                        Credit = isDebtorDoc ? 0m : roundedTotal
                    }, tran);

                await conn.ExecuteAsync(@"
                    INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                    VALUES (@AuditNo, @GlCode, @Debit, @Credit);",
                    new
                    {
                        AuditNo = auditTransNo,
                        GlCode = vatGl,
                        Debit = isDebtorDoc ? 0m : roundedVat,
                        Credit = isDebtorDoc ? roundedVat : 0m
                    }, tran);

                // With a blank finCode the subtotal line is left out, so only the control and VAT
                // lines are written.
                if (!string.IsNullOrWhiteSpace(finCode))
                {
                    await conn.ExecuteAsync(@"
                        INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                        VALUES (@AuditNo, @GlCode, @Debit, @Credit);",
                        new
                        {
                            AuditNo = auditTransNo,
                            GlCode = finCode.Trim(),
                            Debit = isDebtorDoc ? 0m : roundedSubtotal,
                            Credit = isDebtorDoc ? roundedSubtotal : 0m
                        }, tran);
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Deletes the detail lines before their headers, so no details are left pointing at
        /// removed headers. Errors while finding or deleting details are swallowed. An error in the
        /// final header delete reaches the caller.
        /// </summary>
        private static async System.Threading.Tasks.Task DeleteWashbayAuditTransByTypeAsync(
            IDbConnection conn,
            IDbTransaction tran,
            int orderNo,
            string tranType)
        {
            try
            {
                // Matches rows whether SYSTEMTYPE holds 7 as a number or as text.
                var ids = await conn.QueryAsync<int>(@"
                    SELECT AUTONO
                    FROM audittrans
                    WHERE (SYSTEMTYPE = 7 OR SYSTEMTYPE = '7')
                      AND TRANTYPE = @TranType
                      AND LOADDIESELORDER = @OrderNo;",
                    new { OrderNo = orderNo, TranType = tranType }, tran);

                var list = System.Linq.Enumerable.ToList(ids);
                // Dapper expands the list into an IN (...) parameter list, so an empty list is not
                // sent at all.
                if (list.Count > 0)
                {
                    try
                    {
                        await conn.ExecuteAsync(@"DELETE FROM audittransdetail WHERE audittransno IN @AutoNos;", new { AutoNos = list }, tran);
                    }
                    catch { }
                }
            }
            catch { }

            await conn.ExecuteAsync(@"
                DELETE FROM audittrans
                WHERE (SYSTEMTYPE = 7 OR SYSTEMTYPE = '7')
                  AND TRANTYPE = @TranType
                  AND LOADDIESELORDER = @OrderNo;",
                new { OrderNo = orderNo, TranType = tranType }, tran);
        }

        /// <summary>
        /// Returns a trimmed GL code, or an empty string if nothing is found or a query throws.
        /// costGroup only decides whether the truck lookup runs; the join uses the cost group
        /// stored on the truck row.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> ResolveWashbayGlCodeAsync(
            IDbConnection conn,
            IDbTransaction tran,
            int valueType,
            int fleetType,
            int costGroup,
            string regNo)
        {
            string glCode = "";
            try
            {
                if (!string.IsNullOrWhiteSpace(regNo) && costGroup > 0)
                {
                    var cgGl = await conn.ExecuteScalarAsync<string>(@"
                        SELECT cgd.glcode
                        FROM truckinfo ti
                        LEFT OUTER JOIN costgroupsdetail cgd ON cgd.costgroupmo = ti.costgroup
                        WHERE ti.registrationo = @RegNo
                          AND cgd.fleettype = @FleetType
                          AND cgd.systemtype = 7
                          AND cgd.valuetype = @ValueType
                        LIMIT 1;",
                        new { RegNo = regNo.Trim(), FleetType = fleetType, ValueType = valueType }, tran);
                    // A missing row gives null, which becomes empty so the company-level fallback
                    // runs.
                    glCode = cgGl ?? "";
                }

                if (string.IsNullOrWhiteSpace(glCode))
                {
                    var coGl = await conn.ExecuteScalarAsync<string>(@"
                        SELECT cgd.glcode
                        FROM companygldetail cgd
                        WHERE cgd.fleettype = @FleetType
                          AND cgd.systemtype = 7
                          AND cgd.valuetype = @ValueType
                        LIMIT 1;",
                        new { FleetType = fleetType, ValueType = valueType }, tran);
                    glCode = coGl ?? "";
                }
            }
            catch { }
            return (glCode ?? "").Trim();
        }

        /// <summary>
        /// Falls back to SYSTEM and System when headers are absent or blank.
        /// </summary>
        private (string userCode, string userName) GetCurrentUserInfo()
        {
            string userId = "SYSTEM";
            string userName = "System";

            // X-User-Code takes priority over X-User-Email. Either value is trimmed and
            // upper-cased, so "abc" and "ABC" give the same code.
            if (Request.Headers.TryGetValue("X-User-Code", out var uidHeader) && !string.IsNullOrWhiteSpace(uidHeader))
            {
                userId = uidHeader.ToString().Trim().ToUpper();
            }
            else if (Request.Headers.TryGetValue("X-User-Email", out var emailHeader) && !string.IsNullOrWhiteSpace(emailHeader))
            {
                userId = emailHeader.ToString().Trim().ToUpper();
            }

            if (Request.Headers.TryGetValue("X-User-Name", out var nameHeader) && !string.IsNullOrWhiteSpace(nameHeader))
            {
                // The display name is only trimmed, so its case is kept.
                userName = nameHeader.ToString().Trim();
            }

            return (userId, userName);
        }
    }
}
