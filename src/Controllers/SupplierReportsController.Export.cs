using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierReportsController
    {
        private static readonly string[] LedgerDocTypeCodes = { "CI", "CC", "CD", "CE", "CP", "CR", "CJ", "CZ", "CB", "DB", "DZ" };

        /// <summary>
        /// The CTE AllSupplierMovements: the audittrans (AUDIT) and unalltrans (UNALL) rows of the
        /// account @crNumber, read with the same filters and amount rules as the detail ledger.
        /// Rows without debit or credit take subtotal plus VAT (a credit for CI and CD, else a
        /// debit), and NetAmount is credit minus debit.
        /// </summary>
        private static string GetSupplierTransactionsCte()
        {
            var docTypeCase = string.Join(" ", LedgerDocTypeCodes.Select(c => $"WHEN '{c}' THEN '{GetDocTypeName(c).Replace("'", "''")}'"));
            return $@"
                AllSupplierMovements AS (
                    SELECT
                        m.AutoNo, m.Source, m.TranType,
                        CASE WHEN m.Source = 'UNALL' THEN 'Unallocated Payment'
                             ELSE CASE m.TranType {docTypeCase}
                                  ELSE CASE WHEN m.TranType LIKE 'C%' THEN CONCAT('Supplier Tran (', m.TranType, ')') ELSE CONCAT('Transaction (', m.TranType, ')') END END
                        END AS DocTypeName,
                        m.TranDate, m.Period, m.TranNo, m.LinkedInvNo, m.LoadDieselOrder, m.SystemType, m.SystemName,
                        m.Reason, m.TranUser, m.Subtotal, m.VatAmount,
                        m.DebitAmount, m.CreditAmount, m.CreditAmount - m.DebitAmount AS NetAmount
                    FROM (
                        SELECT
                            r.AutoNo, r.Source, r.TranType, r.TranDate, r.Period, r.TranNo, r.LinkedInvNo, r.LoadDieselOrder,
                            r.SystemType, r.SystemName, r.Reason, r.TranUser, r.Subtotal, r.VatAmount,
                            CASE WHEN r.RawDebit = 0 AND r.RawCredit = 0 THEN
                                     CASE WHEN r.Source = 'UNALL' AND r.Subtotal + r.VatAmount = 0 THEN r.Subtotal
                                          WHEN r.TranType IN ('CI', 'CD') THEN 0
                                          ELSE r.Subtotal + r.VatAmount END
                                 ELSE r.RawDebit END AS DebitAmount,
                            CASE WHEN r.RawDebit = 0 AND r.RawCredit = 0 THEN
                                     CASE WHEN r.TranType IN ('CI', 'CD') THEN r.Subtotal + r.VatAmount ELSE 0 END
                                 ELSE r.RawCredit END AS CreditAmount
                        FROM (
                            SELECT
                                'AUDIT' AS Source,
                                a.AUTONO AS AutoNo,
                                a.TRANDATE AS TranDate,
                                COALESCE(a.TRANPERIOD, 0) AS Period,
                                UPPER(COALESCE(TRIM(a.TRANTYPE), '')) AS TranType,
                                COALESCE(TRIM(a.TRANNO), '') AS TranNo,
                                COALESCE(TRIM(a.LINKEDINVNO), '') AS LinkedInvNo,
                                COALESCE(a.LOADDIESELORDER, 0) AS LoadDieselOrder,
                                COALESCE(TRIM(a.REASON), '') AS Reason,
                                COALESCE(TRIM(a.TRANUSER), '') AS TranUser,
                                COALESCE(a.SYSTEMTYPE, 0) AS SystemType,
                                COALESCE(st.DESCRIPTION, 'General / Undefined') AS SystemName,
                                COALESCE(a.SUBTOTAL, 0) AS Subtotal,
                                COALESCE(a.VATAMOUNT, 0) AS VatAmount,
                                COALESCE(a.DEBITAMOUNT, 0) AS RawDebit,
                                COALESCE(a.CREDITAMOUNT, 0) AS RawCredit
                            FROM audittrans a
                            LEFT JOIN systemtypes st ON a.SYSTEMTYPE = st.SYSTEMNO
                            WHERE TRIM(a.ACCOUNT) = TRIM(@crNumber) AND a.TRANTYPE LIKE 'C%'

                            UNION ALL

                            SELECT
                                'UNALL' AS Source,
                                u.AUTONO AS AutoNo,
                                u.TRANDATE AS TranDate,
                                COALESCE(u.TRANPERIOD, 0) AS Period,
                                UPPER(COALESCE(TRIM(u.TRANTYPE), 'CE')) AS TranType,
                                COALESCE(TRIM(u.TRANNO), '') AS TranNo,
                                '' AS LinkedInvNo,
                                0 AS LoadDieselOrder,
                                'Unallocated Supplier Payment / Credit' AS Reason,
                                COALESCE(TRIM(u.TRANUSER), '') AS TranUser,
                                COALESCE(u.SYSTEMTYPE, 0) AS SystemType,
                                COALESCE(st.DESCRIPTION, 'General / Undefined') AS SystemName,
                                COALESCE(u.SUBTOTAL, 0) AS Subtotal,
                                COALESCE(u.VATAMOUNT, 0) AS VatAmount,
                                COALESCE(u.DEBITAMOUNT, 0) AS RawDebit,
                                COALESCE(u.CREDITAMOUNT, 0) AS RawCredit
                            FROM unalltrans u
                            LEFT JOIN systemtypes st ON u.SYSTEMTYPE = st.SYSTEMNO
                            WHERE TRIM(u.ACCOUNT) = TRIM(@crNumber) AND (u.TRANTYPE LIKE 'C%' OR u.TRANTYPE IN ('CE', 'CP', 'CC', 'CI'))
                        ) r
                    ) m
                )";
        }

        /// <summary>
        /// The opening balance brought forward to the history export: the net of the supplier's
        /// movements dated before the start date (none when there is no start date). The figure is
        /// handed on as the @openingBalance parameter, so no further CTE is needed for it.
        /// </summary>
        private (string Sql, dynamic Params) GetOpeningBalanceSql(string crNumber, DateTime? startDate)
        {
            using var connection = Extensions.DatabaseExtensions.CreateSageConnection(_config);
            var openingBalance = connection.ExecuteScalar<decimal>(
                $@"WITH {GetSupplierTransactionsCte()}
                   SELECT COALESCE(SUM(NetAmount), 0) FROM AllSupplierMovements
                   WHERE @startDate IS NOT NULL AND TranDate < @startDate",
                new { crNumber, startDate });
            return (string.Empty, new { openingBalance });
        }
    }
}
