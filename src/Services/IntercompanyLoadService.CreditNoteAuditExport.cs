/*
 * Records on the local audit table whether a credit note's export reached the client, with a
 * result message.
 */
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

public partial class IntercompanyLoadService : IIntercompanyLoadService
{
    private static async Task MarkLocalCreditAuditExportAsync(System.Data.IDbConnection localConn, string creditNoteNo, bool sentToClient, string message)
    {
        var cn = (creditNoteNo ?? string.Empty).Trim();
        // A null or blank number returns before any database call.
        if (string.IsNullOrWhiteSpace(cn))
        {
            return;
        }

        var msg = Truncate(message, 100);
        var sent = sentToClient ? "Y" : "N";

        try
        {
            // Trimming both sides lets padded TRANNO values match; EXPORTERROR becomes 'N' whether
            // or not the note was sent.
            await localConn.ExecuteAsync(@"
                    UPDATE audittrans
                    SET SENDTOCLIENT = @Sent,
                        EXPORTERROR = 'N',
                        exportresult = @Msg
                    WHERE TRANTYPE = 'DC' AND TRIM(TRANNO) = @CreditNoteNo;", new { Sent = sent, Msg = msg, CreditNoteNo = cn });
        }
        catch
        {
        }
    }
}
