/*
 * Reads a job card's lock state from the database. The state covers whether the card exists and is
 * not cancelled, whether it is completed, whether it counts as invoiced, and how many linked
 * purchase orders it has and how many are invoiced. The state query first reads the jobcards
 * column list, so an INVOICED column is referenced only when the table has one. Both helpers
 * accept an optional transaction, so they can run inside a caller's transaction.
 */
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class JobCardsController : ControllerBase
{
    /// <summary>
    /// The shown methods use the open connection passed to them, not this factory.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    public JobCardsController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Column names are matched case-insensitively, so "invoiced" and "INVOICED" both match.
    /// DATABASE() limits the lookup to the connection's current schema.
    /// </summary>
    private async Task<HashSet<string>> GetJobCardsColumnsAsync(IDbConnection connection, IDbTransaction? tx = null)
    {
        var cols = await connection.QueryAsync<string>(@"SELECT COLUMN_NAME 
                  FROM information_schema.COLUMNS 
                  WHERE TABLE_SCHEMA = DATABASE() 
                    AND TABLE_NAME = 'jobcards'", transaction: tx);
        return cols.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private async Task<(bool Exists, bool IsCompleted, bool IsInvoiced, int TotalOrders, int InvoicedOrders)> GetJobCardLockStateAsync(IDbConnection connection, int id, IDbTransaction? tx = null)
    {
        // The column list is not cached, so each call runs one extra schema query.
        var columns = await GetJobCardsColumnsAsync(connection, tx);
        // Treat both CNVOICED and INVOICED as invoice completed indicators (when available)
        var invoicedExpr = columns.Contains("INVOICED")
            ? "(COALESCE(j.CNVOICED, 'N') = 'Y' OR COALESCE(j.INVOICED, 'N') = 'Y')"
            : "(COALESCE(j.CNVOICED, 'N') = 'Y')";
        // An order counts as invoiced when it exists and is either completed or has an invoice
        // number that is neither blank nor '0'.
        var orderInvoiceExpr = "(p.ORDERNO IS NOT NULL AND (COALESCE(p.COMPLETED, 'N') = 'Y' OR (p.INVOICENO IS NOT NULL AND TRIM(p.INVOICENO) != '' AND TRIM(p.INVOICENO) != '0')))";
        
        // A card is invoiced if it is flagged on the card itself. With detail orders, all of them
        // must be invoiced, and the header order too if there is one. With none, the header order
        // decides. Example: 3 detail orders with 2 invoiced gives 'N'.
        var isInvoicedExpr = $@"(CASE
                WHEN {invoicedExpr} THEN 'Y'
                WHEN COALESCE(det_po.TotalOrders, 0) > 0 AND det_po.InvoicedOrders = det_po.TotalOrders
                     AND (p.ORDERNO IS NULL OR {orderInvoiceExpr}) THEN 'Y'
                WHEN COALESCE(det_po.TotalOrders, 0) = 0 AND {orderInvoiceExpr} THEN 'Y'
                ELSE 'N'
            END)";

        // det_po counts distinct non-cancelled orders from detail rows. With no detail orders, the
        // counts fall back to the single header order as 1 or 0.
        var sql = $@"
                SELECT 
                    j.JOBCARDNO,
                    COALESCE(j.COMPLETED, 'N') AS Completed,
                    {isInvoicedExpr} AS IsInvoiced,
                    COALESCE(det_po.TotalOrders, CASE WHEN p.ORDERNO IS NOT NULL THEN 1 ELSE 0 END) AS TotalOrders,
                    COALESCE(det_po.InvoicedOrders, CASE WHEN {orderInvoiceExpr} THEN 1 ELSE 0 END) AS InvoicedOrders
                FROM jobcards j
                LEFT JOIN purchorder p ON j.ORDERNO > 0 AND j.ORDERNO = p.ORDERNO AND COALESCE(p.ORDCANCEL, 'N') != 'Y'
                LEFT JOIN (
                    SELECT 
                        d.jobcardno,
                        COUNT(DISTINCT po_d.ORDERNO) AS TotalOrders,
                        COUNT(DISTINCT CASE 
                            WHEN COALESCE(po_d.COMPLETED, 'N') = 'Y' 
                                 OR (po_d.INVOICENO IS NOT NULL AND TRIM(po_d.INVOICENO) != '' AND TRIM(po_d.INVOICENO) != '0')
                            THEN po_d.ORDERNO 
                        END) AS InvoicedOrders
                    FROM jobcarddetail d
                    JOIN purchorder po_d ON po_d.ORDERNO = d.detlorderno
                    WHERE d.jobcardno = @Id AND d.detlorderno > 0 AND COALESCE(po_d.ORDCANCEL, 'N') != 'Y'
                    GROUP BY d.jobcardno
                ) det_po ON det_po.jobcardno = j.JOBCARDNO
                WHERE j.JOBCARDNO = @Id AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'";
        var stateRow = await connection.QueryFirstOrDefaultAsync(sql, new { Id = id }, transaction: tx);
        // No row means the card is missing or cancelled, so every flag is false and both counts
        // are zero.
        if (stateRow == null) return (false, false, false, 0, 0);
        bool completed = string.Equals((string)stateRow.Completed, "Y", StringComparison.OrdinalIgnoreCase);
        bool invoiced = string.Equals((string)stateRow.IsInvoiced, "Y", StringComparison.OrdinalIgnoreCase);
        // The ?? 0 covers a database null, and Convert.ToInt32 narrows whatever numeric type the
        // driver returns.
        int totalOrders = Convert.ToInt32(stateRow.TotalOrders ?? 0);
        int invoicedOrders = Convert.ToInt32(stateRow.InvoicedOrders ?? 0);
        return (true, completed, invoiced, totalOrders, invoicedOrders);
    }
}
