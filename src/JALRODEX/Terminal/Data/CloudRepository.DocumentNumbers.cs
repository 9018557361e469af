/*
 * Issues sequential document numbers from the invoicenumber table and copies washbay orders into a
 * history table, using Dapper on an open MySQL connection. GetNextDocumentNumberAsync normalizes
 * the transaction type and creates a missing sequence row at suffix 0. It then reserves suffixes
 * through ReserveNextSuffixAsync until the padded candidate has no audittrans row, for up to 100
 * checks. On any exception it returns the padded fallback number instead.
 * ArchiveWashbayOrderToHistAsync replaces one order's history rows with its live rows, over the
 * columns both tables share.
 */
using Dapper;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        // 🔥 [시퀀스 번호 생성 엔진] - MySQL 지원
        private static async Task<string> GetNextDocumentNumberAsync(IDbConnection conn, string tranType, string defaultPrefix, int paddingLength, int fallbackOrderNo)
        {
            // Trimmed upper-case key matches the SQL's UPPER(TRIM(TRANTYPE)), so lookups ignore
            // case and padding spaces; a null tranType throws here, before the try.
            string cleanKey = tranType.Trim().ToUpperInvariant();
            try
            {
                var seqCfg = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT PREFIX, SUFFIX
                FROM invoicenumber
                WHERE UPPER(TRIM(TRANTYPE)) = @TranType
                LIMIT 1;", new { TranType = cleanKey });

                string prefix = defaultPrefix;
                int nextSuffix = 1;

                if (seqCfg != null)
                {
                    // A null or blank PREFIX in the table keeps defaultPrefix.
                    string dbPrefix = ((string)seqCfg.PREFIX ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(dbPrefix)) prefix = dbPrefix;
                    nextSuffix = await ReserveNextSuffixAsync(conn, cleanKey);
                }
                else
                {
                    // The new row starts at SUFFIX 0, so the reservation right after it yields 1.
                    await conn.ExecuteAsync(@"
                    INSERT INTO invoicenumber (TRANTYPE, PREFIX, SUFFIX, DESCRIPTION, CATEGORY)
                    VALUES (@TranType, @Prefix, 0, @Desc, 'Depot & Toll');", new { TranType = cleanKey, Prefix = defaultPrefix, Desc = cleanKey + " SEQUENCE" });
                    nextSuffix = await ReserveNextSuffixAsync(conn, cleanKey);
                }

                // 중복 체크 및 증가
                string candidate = prefix + nextSuffix.ToString($"D{paddingLength}");
                // Example: prefix "WB", padding 6 and suffix 42 give "WB000042"; if audittrans
                // already holds it, the next reserved suffix is tried.
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    int exists = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM audittrans WHERE TRANNO = @TranNo;", new { TranNo = candidate });
                    if (exists == 0) break;
                    nextSuffix = await ReserveNextSuffixAsync(conn, cleanKey);
                    candidate = prefix + nextSuffix.ToString($"D{paddingLength}");
                }

                // GREATEST stops SUFFIX from moving backward if another caller already advanced it
                // past this value.
                await conn.ExecuteAsync("UPDATE invoicenumber SET SUFFIX = GREATEST(COALESCE(SUFFIX, 0), @Suffix) WHERE UPPER(TRIM(TRANTYPE)) = @TranType;", new { Suffix = nextSuffix, TranType = cleanKey });
                return candidate;
            }
            catch
            {
                // The fallback uses defaultPrefix even when the table holds a different prefix.
                return defaultPrefix + fallbackOrderNo.ToString($"D{paddingLength}");
            }
        }

        // Increments SUFFIX in a single statement and returns the new value for this connection.
        private static async Task<int> ReserveNextSuffixAsync(IDbConnection conn, string cleanKey)
        {
            // LAST_INSERT_ID(expr) stores the incremented value per connection, so the batched
            // SELECT returns this call's value even when other connections increment concurrently.
            return await conn.ExecuteScalarAsync<int>(@"
            UPDATE invoicenumber SET SUFFIX = LAST_INSERT_ID(COALESCE(SUFFIX, 0) + 1) WHERE UPPER(TRIM(TRANTYPE)) = @TranType;
            SELECT LAST_INSERT_ID();", new { TranType = cleanKey });
        }

        // 🔥 [워시베이 전용 히스토리 자동 백업]
        private static async Task ArchiveWashbayOrderToHistAsync(IDbConnection conn, int orderNo)
        {
            try
            {
                // 💡 MySQL의 INFORMATION_SCHEMA를 조회하여 라이브와 히스토리 테이블의 공통 컬럼을 동적으로 추출합니다.
                var columns = await conn.QueryAsync<string>(@"
                SELECT t.COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS t
                INNER JOIN INFORMATION_SCHEMA.COLUMNS h
                    ON LOWER(t.COLUMN_NAME) = LOWER(h.COLUMN_NAME)
                   AND h.TABLE_SCHEMA = DATABASE()
                   AND LOWER(h.TABLE_NAME) = 'washbaytranshist'
                WHERE t.TABLE_SCHEMA = DATABASE()
                  AND LOWER(t.TABLE_NAME) = 'washbaytrans'
                ORDER BY t.ORDINAL_POSITION;");

                var colList = columns.ToList();
                // With no columns shared by the two tables, nothing is copied.
                if (colList.Count == 0) return;

                string colStr = string.Join(", ", colList.Select(c => "`" + c + "`"));

                // Deleting first means archiving the same order again replaces its history rows
                // rather than duplicating them.
                string sql = $@"
                DELETE FROM `washbaytranshist` WHERE `ORDERNO` = @OrderNo;
                INSERT INTO `washbaytranshist` ({colStr})
                SELECT {colStr} FROM `washbaytrans` WHERE `ORDERNO` = @OrderNo;";

                await conn.ExecuteAsync(sql, new { OrderNo = orderNo });
            }
            catch { /* 백업 실패해도 정산 프로세스를 멈추지 않음 */ }
        }
    }
}
