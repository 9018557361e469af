/*
 * Reads up to 50 open wash-bay authorizations, joined to their wash orders and transporter names,
 * and turns each into a WashbayJob. A first query loads the job rows. A second query then fetches
 * trailer registrations for all of those orders in one batch. A loop merges the two by order
 * number and fills defaults for null or blank columns. Each call opens its own connection and
 * disposes it when the method returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Fetch active queue across the full yard (washbayauthorized JOIN washbaytrans).
        /// Not filtered to a single BayNumber.
        /// </summary>
        public async Task<List<WashbayJob>> GetActiveWashQueueAsync()
        {
            using var conn = CreateConnection();
            // Awaited on the same connection before the select, so the query runs only after this
            // call completes.
            await EnsureWashbayAuthorizedSchemaAsync(conn);

            // INNER JOIN drops authorizations with no matching washbaytrans row. Null flags count
            // as 'N', so only uncancelled, uncompleted, uninvoiced orders remain. A null or 0
            // invoiceamount falls back to AMOUNT, then DEPOTPRICE, then 0. An empty drivername
            // falls back to the order's DRIVER. Newest ids come first.
            string sql = @"
            SELECT 
                wa.id AS JobId,
                wa.washorder AS OrderNo,
                wa.bayno AS BayNumber,
                wa.processdate AS CreatedAt,
                wa.completeddatetime AS CompletedAt,
                wa.is_non_order AS IsNonOrderChar,
                wa.washtypes_codes AS WashTypesCodes,
                wa.washtypes_names AS WashTypesNames,
                wa.washstatus AS WashStatus,
                wa.attendant AS AttendantName,
                COALESCE(NULLIF(wa.drivername, ''), w.DRIVER, '') AS DriverName,
                wa.completed AS CompletedChar,
                wa.invoicecompleted AS InvoiceCompletedChar,
                wa.invoiceno AS InvoiceNo,
                COALESCE(wa.receiptno, '') AS ReceiptNo,
                COALESCE(wa.payment_type, 'ACCOUNT') AS PaymentMethod,
                COALESCE(NULLIF(wa.invoiceamount, 0), w.AMOUNT, w.DEPOTPRICE, 0) AS Price,
                TRIM(COALESCE(w.HORSEREGNO, '')) AS VehicleReg,
                TRIM(COALESCE(w.FLEETNO, '')) AS FleetNo,
                TRIM(COALESCE(w.DOCKET, w.PASTELREF, '')) AS DocketNumber,
                TRIM(COALESCE(w.SUBCODE, '999999')) AS SubCode,
                TRIM(COALESCE(s.CRNAME, w.SUBCODE, 'Walk-In / Cash')) AS TransporterName
            FROM washbayauthorized wa
            INNER JOIN washbaytrans w ON w.ORDERNO = wa.washorder
            LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(w.SUBCODE)
            WHERE (wa.depotcode = @DepotCode OR @DepotCode = 0)
              AND COALESCE(w.CANCELORDER, 'N') = 'N'
              AND COALESCE(wa.completed, 'N') = 'N'
              AND COALESCE(wa.invoicecompleted, 'N') = 'N'
              AND COALESCE(w.ORDERCOMP, 'N') = 'N'
            ORDER BY wa.id DESC
            LIMIT 50;";

            // A DepotCode setting of 0 matches the "@DepotCode = 0" branch and removes the depot
            // filter.
            var rows = (await conn.QueryAsync(sql, new { DepotCode = _settings.DepotCode })).ToList();

            var jobs = new List<WashbayJob>();
            if (rows.Count > 0)
            {
                // Order numbers are de-duplicated, and Dapper expands the array into the IN list.
                var orderIds = rows.Select(r => (int)r.OrderNo).Distinct().ToArray();
                const string trailerSql = @"
                SELECT WASHBAYORDER AS OrderNo, TRIM(TRAILERREGNO) AS TrailerRegNo
                FROM washbaytrailers
                WHERE WASHBAYORDER IN @OrderIds
                ORDER BY TRAILERPOS ASC;";
                // One round trip for all trailers. The TRAILERPOS ordering is kept in each job's
                // list, because the per-job filter below preserves sequence.
                var trailerRows = (await conn.QueryAsync(trailerSql, new { OrderIds = orderIds })).ToList();

                foreach (var row in rows)
                {
                    int ordNo = (int)row.OrderNo;
                    string rawTypes = (string)row.WashTypesCodes ?? "";
                    // Example: "3, x,,7" splits to "3","x","7", parses to 3,0,7 and keeps [3,7].
                    // Non-numeric and non-positive codes are discarded.
                    var typeIds = rawTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                          .Select(c => int.TryParse(c, out int id) ? id : 0)
                                          .Where(id => id > 0)
                                          .ToList();

                    string docket = (string)row.DocketNumber ?? "";
                    // SQL already trims and coalesces the docket, so only blank values reach this
                    // fallback. For example, order 1042 becomes "WB-1042".
                    if (string.IsNullOrWhiteSpace(docket)) docket = $"WB-{ordNo}";

                    // Matches "Y" in any letter case. When true, it overrides washstatus with
                    // "COMPLETED" in the Status below.
                    bool completedChar = string.Equals((string)row.CompletedChar, "Y", StringComparison.OrdinalIgnoreCase);

                    // ServiceTypeId is the first parsed wash type, or 0 when none parsed. Trailers
                    // are matched by scanning all trailer rows for each job. A null bay becomes 1,
                    // and a null CreatedAt becomes the current local time.
                    jobs.Add(new WashbayJob
                    {
                        JobId = (int)row.JobId,
                        OrderNo = ordNo,
                        DocketNumber = docket,
                        VehicleReg = (string)row.VehicleReg ?? "",
                        FleetNo = (string)row.FleetNo ?? "",
                        TrailerRegNos = trailerRows
                            .Where(t => (int)t.OrderNo == ordNo && !string.IsNullOrWhiteSpace((string)t.TrailerRegNo))
                            .Select(t => (string)t.TrailerRegNo)
                            .ToList(),
                        SubCode = (string)row.SubCode ?? "999999",
                        TransporterName = (string)row.TransporterName ?? "Walk-In",
                        IsNonOrder = string.Equals((string)row.IsNonOrderChar, "Y", StringComparison.OrdinalIgnoreCase),
                        WashTypeIds = typeIds,
                        ServiceTypeId = typeIds.FirstOrDefault(),
                        ServiceTypeName = string.IsNullOrWhiteSpace((string)row.WashTypesNames)
                                             ? "Truck Wash"
                                             : (string)row.WashTypesNames,
                        Price = Convert.ToDecimal(row.Price ?? 0m),
                        BayNumber = (int)(row.BayNumber ?? 1),
                        Status = completedChar ? "COMPLETED" : (string)row.WashStatus ?? "AUTHORIZED",
                        CreatedAt = row.CreatedAt != null ? Convert.ToDateTime(row.CreatedAt) : DateTime.Now,
                        CompletedAt = row.CompletedAt != null ? Convert.ToDateTime(row.CompletedAt) : null,
                        AttendantName = (string)row.AttendantName ?? "Bay Attendant",
                        DriverName = (string)row.DriverName ?? "",
                        InvoiceNo = (string)row.InvoiceNo ?? "",
                        ReceiptNo = (string)row.ReceiptNo ?? "",
                        PaymentMethod = (string)row.PaymentMethod ?? "ACCOUNT",
                        InvoiceCompleted = string.Equals((string)row.InvoiceCompletedChar, "Y", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            // Returns an empty list, not null, when no rows match.
            return jobs;
        }
    }
}
