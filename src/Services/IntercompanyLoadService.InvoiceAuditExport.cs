/*
 * Records the outcome of exporting an invoice by updating its rows in the local audittrans table,
 * matched on TRANTYPE 'DI' and trimmed TRANNO. On success it sets the sent flag, sets the docs
 * flag and clears the error flag; on failure it sets the error flag. Both paths skip blank invoice
 * numbers, pass the message through Truncate with a limit of 100, and swallow database errors so
 * the caller continues.
 */
using Dapper;
using FluentFTP;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using System.Data;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Talnomex.Dashboard.Backend.Services;

public partial class IntercompanyLoadService : IIntercompanyLoadService
{
    private static async Task MarkLocalAuditExportSuccessAsync(IDbConnection localConn, string? invoiceNo, string docsSentFlag, string message)
    {
        // Null becomes empty and the value is trimmed, so it matches TRIM(TRANNO) even when either
        // side has padding.
        string inv = (invoiceNo ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(inv))
        {
            return;
        }

        string msg100 = Truncate(message, 100);
        // Only a case-insensitive "Y" yields "Y"; for example "y" gives "Y", while "yes" or null
        // gives "N".
        string docSent = string.Equals(docsSentFlag, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";

        try
        {
            await localConn.ExecuteAsync(@"
                    UPDATE audittrans
                    SET SENDTOCLIENT = 'Y',
                        SENDDOCSTOCLIENT = @DocsSent,
                        EXPORTERROR = 'N',
                        exportresult = @Msg
                    WHERE TRANTYPE = 'DI' AND TRIM(TRANNO) = @InvoiceNo;", new
            {
                DocsSent = docSent,
                Msg = msg100,
                InvoiceNo = inv
            });
        }
        catch
        {
            // If the first update throws for any reason, this retries without SENDDOCSTOCLIENT so
            // the sent and error flags are still recorded; a second failure is ignored.
            try
            {
                await localConn.ExecuteAsync(@"
                        UPDATE audittrans
                        SET SENDTOCLIENT = 'Y',
                            EXPORTERROR = 'N',
                            exportresult = @Msg
                        WHERE TRANTYPE = 'DI' AND TRIM(TRANNO) = @InvoiceNo;", new
                {
                    Msg = msg100,
                    InvoiceNo = inv
                });
            }
            catch
            {
                // non-blocking status update only
            }
        }
    }

    private static async Task MarkLocalAuditExportFailureAsync(IDbConnection localConn, string? invoiceNo, string? errorMessage)
    {
        string inv = (invoiceNo ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(inv))
        {
            return;
        }

        string msg = Truncate(errorMessage, 100);
        try
        {
            // SENDTOCLIENT is left as it was, so an earlier successful send keeps its flag.
            await localConn.ExecuteAsync(@"
                    UPDATE audittrans
                    SET EXPORTERROR = 'Y',
                        exportresult = @Msg
                    WHERE TRANTYPE = 'DI' AND TRIM(TRANNO) = @InvoiceNo;", new
            {
                Msg = msg,
                InvoiceNo = inv
            });
        }
        catch
        {
            // non-blocking status update only
        }
    }
}
