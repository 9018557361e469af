/*
 * Decides whether an invoice counts as ad hoc by checking the caller's job card and order numbers,
 * then reading audittrans, stocktrans and stocktransmisc on the caller's connection and
 * transaction; unresolved cases and query failures both yield true.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Data;
using System.Dynamic;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        private async Task<bool> IsInvoiceAdHocAsync(IDbConnection conn, IDbTransaction tran, string? invoiceNo, int? jobcardNo, int? orderNo)
        {
            // A positive job card or order number settles it as not ad hoc without querying; zero
            // or negative counts as absent.
            if (jobcardNo.HasValue && jobcardNo.Value > 0) return false;
            if (orderNo.HasValue && orderNo.Value > 0) return false;
            if (string.IsNullOrWhiteSpace(invoiceNo)) return true;
            
            try
            {
                // Only the newest CI or IN audit row, by AUTONO, is considered.
                var sysData = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT LOADDIESELORDER, SYSTEMTYPE, LINKEDINVNO FROM audittrans 
                    WHERE TRANNO = @InvNo AND TRANTYPE IN ('CI', 'IN') 
                    ORDER BY AUTONO DESC LIMIT 1;", new { InvNo = invoiceNo.Trim() }, tran);

                if (sysData != null)
                {
                    int diesel = sysData.LOADDIESELORDER != null ? Convert.ToInt32(sysData.LOADDIESELORDER) : 0;
                    int sysType = sysData.SYSTEMTYPE != null ? Convert.ToInt32(sysData.SYSTEMTYPE) : 0;
                    string linkedInv = sysData.LINKEDINVNO != null ? (Convert.ToString(sysData.LINKEDINVNO) ?? "") : "";

                    // Checked first, so SYSTEMTYPE 6 means ad hoc even when a diesel order is set.
                    if (sysType == 6) return true;
                    if (diesel > 0) return false;
                    
                    // Case-insensitive, so a linked "po-17" also marks it not ad hoc.
                    if (linkedInv.StartsWith("PO-", StringComparison.OrdinalIgnoreCase) || linkedInv.StartsWith("JC-", StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                // Stock lines are checked before misc lines, so an invoice with both is not ad
                // hoc.
                int hasItems = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM stocktrans WHERE TRANNO = @InvNo;", new { InvNo = invoiceNo.Trim() }, tran);
                if (hasItems > 0) return false;

                int isAdHoc = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM stocktransmisc WHERE TRANNO = @InvNo;", new { InvNo = invoiceNo.Trim() }, tran);
                if (isAdHoc > 0) return true;
            }
            catch (Exception sysEx) { Console.WriteLine($"Notice checking if invoice is ad-hoc {invoiceNo}: {sysEx.Message}"); }

            // Reached when nothing matched or a query threw and was logged.
            return true;
        }
    }
}
