/*
 * Saves edits to one load confirmation row in the loadcons table through a single POST action. The
 * action reads the current row first and uses its keys as the list of writable columns, with a
 * schema query removing generated columns. A local helper then collects SET clauses and
 * parameters. Client billing is locked once the row is client-invoiced or marked MLREADY, and
 * subcontractor tons once it is subcontractor-invoiced; otherwise client VAT and totals are
 * recomputed and the supplier invoice number is checked for duplicates. Every rejection returns
 * before the one UPDATE, so a failed check writes nothing.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Returns 400 for a bad number or a locked-field change, 404 for an unknown load, 409 for
        /// a duplicate supplier invoice, 500 on any exception, and 200 after the update and audit
        /// entry.
        /// </summary>
        [HttpPost("save-load-confirmation")]
        public async Task<IActionResult> SaveLoadConfirmation([FromBody] SaveLoadConfirmationRequest request)
        {
            // Zero and negative numbers are rejected before any database work.
            if (request == null || request.LoadconNo <= 0)
            {
                return BadRequest(new { error = "Invalid load confirmation number." });
            }

            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                // The full row serves two purposes: it proves the load exists, and its column
                // names decide which SET clauses are allowed, so the same request works against
                // tables that lack some optional columns.
                var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT * FROM loadcons WHERE LOADCONNO = @LoadconNo",
                    new { LoadconNo = request.LoadconNo }
                );
                if (row == null)
                {
                    return NotFound(new { error = $"Load #{request.LoadconNo} not found." });
                }

                // Dapper's dynamic rows can be cast to a dictionary keyed by column name. The set
                // is case-insensitive, so "driver2" and "DRIVER2" both match either spelling.
                var rowDict = (IDictionary<string, object>)row;
                var existingCols = new HashSet<string>(rowDict.Keys, StringComparer.OrdinalIgnoreCase);

                // DATABASE() limits the lookup to the current schema. Any column with a generation
                // expression or a GENERATED marker is collected so it is never placed in the SET
                // list, since the database rejects direct writes to such columns.
                var generatedColsSql = @"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = 'loadcons' 
                      AND (EXTRA LIKE '%GENERATED%' OR (GENERATION_EXPRESSION IS NOT NULL AND GENERATION_EXPRESSION != ''));";
                var generatedCols = (await conn.QueryAsync<string>(generatedColsSql)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var setClauses = new List<string>();
                var parameters = new DynamicParameters();
                parameters.Add("LoadconNo", request.LoadconNo);

                // Skips generated columns, empty strings and columns absent from the row. A null
                // value is not skipped and is written as NULL. Column names come only from the
                // literals passed in this method; values always travel as parameters named after
                // the lower-cased column.
                void addIfExists(string colName, object value)
                {
                    if (generatedCols.Contains(colName)) return;

                    if (value is string strVal && string.IsNullOrEmpty(strVal))
                    {
                        return;
                    }

                    if (existingCols.Contains(colName))
                    {
                        string paramName = colName.ToLower();
                        setClauses.Add($"{colName} = @{paramName}");
                        parameters.Add(paramName, value);
                    }
                }

                // Fills a missing or non-positive load mass from gross and tare when both are
                // positive. For example, gross 34.5 and tare 14.2 give 20.3, and the absolute
                // value gives the same result if the two are swapped.
                if (request.LoadMass == null || request.LoadMass <= 0m)
                {
                    var lg = request.LoadGross ?? 0m;
                    var lt = request.LoadTare ?? 0m;
                    if (lg > 0m && lt > 0m)
                    {
                        request.LoadMass = Math.Round(Math.Abs(lg - lt), 3);
                    }
                }

                // Same derivation for the offload side, so that OFFMASS and OFFLOADMASS below
                // receive the derived value.
                if (request.OffMass == null || request.OffMass <= 0m)
                {
                    var og = request.OffGross ?? 0m;
                    var ot = request.OffTare ?? 0m;
                    if (og > 0m && ot > 0m)
                    {
                        request.OffMass = Math.Round(Math.Abs(og - ot), 3);
                    }
                }

                addIfExists("LOADTARE", request.LoadTare);
                addIfExists("LOADGROSS", request.LoadGross);
                addIfExists("LOADMASS", request.LoadMass);
                addIfExists("OFFTARE", request.OffTare);
                addIfExists("OFFGROSS", request.OffGross);
                addIfExists("OFFMASS", request.OffMass);
                addIfExists("OFFLOADMASS", request.OffMass);
                addIfExists("INVLOADING", request.InvLoading);
                addIfExists("INVOFFLOADING", request.InvOffloading);
                addIfExists("LOADWAYBILL", request.LoadWaybill);
                addIfExists("OFFLOADWAYBILL", request.OffloadWaybill);
                addIfExists("DOCKETNO", request.DocketNo);
                addIfExists("CORDERNO", request.OrderNo);
                addIfExists("LOADEDDATE", request.LoadedDate);
                addIfExists("OFFLOADEDDATE", request.OffloadedDate);
                addIfExists("ALLOCATEDDATE", request.AllocatedDate);
                addIfExists("RECEIVEDDATE", request.ReceivedDate);
                addIfExists("SENDEDDATE", request.SendDate);
                addIfExists("SENDDATE", request.SendDate);
                addIfExists("LOADINGST", request.LoadingSt);
                addIfExists("LOADINGET", request.LoadingEt);
                addIfExists("LOADINGARRTIME", request.LoadingArrTime);
                addIfExists("LOADINGDEPTIME", request.LoadingDepTime);
                addIfExists("OFFLOADINGST", request.OffloadingSt);
                addIfExists("OFFLOADINGET", request.OffloadingEt);
                addIfExists("OFFLOADINGARRTIME", request.OffloadingArrTime);
                addIfExists("OFFLOADINGDEPTIME", request.OffloadingDepTime);
                addIfExists("REGNO", request.RegNo);
                addIfExists("DRIVER", request.Driver);
                // Only one of these two calls runs, so the shared lower-case parameter name
                // "driver2" is added once.
                if (existingCols.Contains("driver2")) addIfExists("driver2", request.Driver2);
                else if (existingCols.Contains("DRIVER2")) addIfExists("DRIVER2", request.Driver2);
                addIfExists("TRAILERA", request.TrailerA);
                addIfExists("TRAILERB", request.TrailerB);

                // Flags are trimmed and upper-cased, and a missing column or NULL value counts as
                // "N", so only an exact Y after normalising locks the row.
                string currentCInvoiced = rowDict.TryGetValue("CINVOICED", out var cInvRaw) ? (cInvRaw?.ToString()?.Trim().ToUpperInvariant() ?? "N") : "N";
                string currentSInvoiced = rowDict.TryGetValue("SINVOICED", out var sInvRaw) ? (sInvRaw?.ToString()?.Trim().ToUpperInvariant() ?? "N") : "N";
                string currentMlReady = rowDict.TryGetValue("MLREADY", out var mlRaw) ? (mlRaw?.ToString()?.Trim().ToUpperInvariant() ?? "N") : "N";

                // A missing or NULL stored value reads as zero for the lock comparisons.
                decimal existingClientTons = rowDict.TryGetValue("CINVTONS", out var cTonsRaw) ? Convert.ToDecimal(cTonsRaw ?? 0) : 0m;
                decimal existingClientRate = rowDict.TryGetValue("CINVRATE", out var cRateRaw) ? Convert.ToDecimal(cRateRaw ?? 0) : 0m;
                decimal existingSubTons = rowDict.TryGetValue("SINVTONS", out var sTonsRaw) ? Convert.ToDecimal(sTonsRaw ?? 0) : 0m;

                // While locked, the client billing fields are never written, even when they match.
                // A change is detected after rounding: stored 30 tons against a requested 30.0004
                // rounds to 30.000 on both sides and is accepted without an error.
                if (currentCInvoiced == "Y" || currentMlReady == "Y")
                {
                    string reason = currentCInvoiced == "Y"
                        ? "this load has already been invoiced to the client (CINVOICED = 'Y')"
                        : "this load is currently allocated to a multi-load invoice batch (MLREADY = 'Y'). De-allocate first to modify billing rate or tons";

                    if (request.ClientTons.HasValue && Math.Round(request.ClientTons.Value, 3) != Math.Round(existingClientTons, 3))
                    {
                        return BadRequest(new { error = $"Client invoice tons cannot be changed because {reason}. Locked at {existingClientTons} tons." });
                    }
                    if (request.ClientRate.HasValue && Math.Round(request.ClientRate.Value, 4) != Math.Round(existingClientRate, 4))
                    {
                        return BadRequest(new { error = $"Client rate cannot be changed because {reason}. Locked at {existingClientRate}." });
                    }
                }
                else
                {
                    // A blank company VAT number makes every load non-VAT. Otherwise a non-blank
                    // INVVAT on the load's contract decides, with Y meaning non-VAT. When there is
                    // no contract row, or INVVAT is blank, the request's ClientNonVat flag
                    // decides. COALESCE turns a NULL INVVAT on an existing contract into N.
                    var companyVat = await conn.QueryFirstOrDefaultAsync<string>("SELECT TRIM(COALESCE(COMPANYVAT, '')) FROM companyinfo LIMIT 1;") ?? "";
                    int contractNo = rowDict.TryGetValue("CONTRACTNO", out var cNoObj) && cNoObj != null ? Convert.ToInt32(cNoObj) : 0;

                    string? contractInvVat = null;
                    if (contractNo > 0)
                    {
                        contractInvVat = await conn.QueryFirstOrDefaultAsync<string>(
                            "SELECT TRIM(COALESCE(INVVAT, 'N')) FROM contracts WHERE CONTRACTNO = @ContractNo LIMIT 1;",
                            new { ContractNo = contractNo }
                        );
                    }

                    bool isNonVat;
                    if (string.IsNullOrWhiteSpace(companyVat))
                    {
                        isNonVat = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(contractInvVat))
                    {
                        isNonVat = string.Equals(contractInvVat.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        isNonVat = string.Equals(request.ClientNonVat?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
                    }

                    string resolvedInvVatFlag = isNonVat ? "Y" : "N";
                    decimal calculatedVATPerc = 0.00m;

                    if (!isNonVat)
                    {
                        // The rate is looked up for today's date, not the load date. Non-VAT loads
                        // keep 0%.
                        calculatedVATPerc = await GetEffectiveVatRateAsync(conn, DateTime.Today, resolvedInvVatFlag);
                    }

                    // A supplied subtotal wins. Otherwise tons times rate is used, with missing
                    // values counted as zero. For example, 30 tons at 125.50 gives 3765.00; at 15%
                    // the VAT is 564.75 and the total is 4329.75.
                    decimal calculatedClientSubtot = request.ClientSubtotal ?? Math.Round((request.ClientTons ?? 0m) * (request.ClientRate ?? 0m), 2);
                    decimal calculatedClientVatAmt = Math.Round(calculatedClientSubtot * (calculatedVATPerc / 100m), 2);
                    decimal calculatedClientTotal = calculatedClientSubtot + calculatedClientVatAmt;

                    addIfExists("CINVRATE", request.ClientRate);
                    addIfExists("CINVTONS", request.ClientTons);
                    addIfExists("CINVSUBT", calculatedClientSubtot);
                    addIfExists("CINVVATPERC", calculatedVATPerc);
                    addIfExists("CINVVAT", calculatedClientVatAmt);
                    addIfExists("CINVTOTAL", calculatedClientTotal);
                    addIfExists("INVVAT", resolvedInvVatFlag);
                }

                // Only tons are guarded here, compared to three decimals. Once invoiced, none of
                // the subcontractor fields are written.
                if (currentSInvoiced == "Y")
                {
                    if (request.SubTons.HasValue && Math.Round(request.SubTons.Value, 3) != Math.Round(existingSubTons, 3))
                    {
                        return BadRequest(new { error = $"Subcontractor invoice tons cannot be changed because the subcontractor has already been invoiced (SINVOICED = 'Y'). Locked at {existingSubTons} tons." });
                    }
                }
                else
                {
                    var subCodeStr = rowDict.TryGetValue("SUBCODE", out var subCodeRaw) ? (subCodeRaw?.ToString() ?? "") : "";
                    // The duplicate check runs only when the load has a subcontractor code other
                    // than blank, 0 or 999999, and the request carries an invoice number. This
                    // load's own number is passed as excludeLoadconNo together with the open
                    // connection.
                    if (!string.IsNullOrWhiteSpace(subCodeStr) && subCodeStr != "0" && subCodeStr != "999999" && !string.IsNullOrWhiteSpace(request.SubInvoiceNo))
                    {
                        var dupCheck = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                            subCodeStr,
                            request.SubInvoiceNo.Trim(),
                            excludeLoadconNo: request.LoadconNo,
                            existingConn: conn);

                        if (dupCheck != null && dupCheck.IsDuplicate)
                        {
                            // Returns 409 with the validator's result before anything is written.
                            return Conflict(new { error = dupCheck.ErrorMessage, isDuplicate = true, details = dupCheck });
                        }
                    }

                    addIfExists("SINVRATE", request.SubRate);
                    addIfExists("SINVTONS", request.SubTons);
                    addIfExists("SINVSUBT", request.SubSubtotal);
                    addIfExists("SINVVATPERC", request.SubVatPerc);
                    addIfExists("SINVVAT", request.SubVat);
                    addIfExists("SINVTOTAL", request.SubTotal);
                    // The invoice number is trimmed so that the stored value matches the value
                    // used in the duplicate check.
                    addIfExists("SINVOICENO", request.SubInvoiceNo?.Trim());
                    addIfExists("SINVOICEDDATE", request.SubInvoiceDate);
                    addIfExists("SINVNVAT", request.SubNonVat);
                }

                addIfExists("MEMO", request.Memo);
                // A non-numeric vehicle group is silently left unchanged rather than rejected.
                if (int.TryParse(request.VehGroup, out int parsedVehGroup))
                {
                    addIfExists("VEHGROUP", parsedVehGroup);
                }

                addIfExists("KILOREADING", request.KiloReading);
                // The kms column takes the reading rounded to a whole number with banker's
                // rounding: 1234.5 becomes 1234 and 1235.5 becomes 1236.
                if (request.KiloReading.HasValue) addIfExists("kms", (int)Math.Round(request.KiloReading.Value));
                addIfExists("KILOOFFLOAD", request.KiloOffload);
                addIfExists("TOTALKILO", request.TotalKilo);
                addIfExists("kmstotal", request.TotalKilo);
                if (existingCols.Contains("STATUS"))
                    addIfExists("STATUS", request.Status);

                // The status sets cumulative Y flags, matched case-insensitively. Later stages
                // also set the earlier flags. Unknown statuses set none, and no flag is ever reset
                // to N here.
                if (!string.IsNullOrWhiteSpace(request.Status))
                {
                    var stat = request.Status.ToUpper();
                    if (stat == "DISPATCH" || stat == "LOADED")
                    {
                        addIfExists("LOADED", "Y");
                    }
                    else if (stat == "DELIVERED" || stat == "OFFLOADED")
                    {
                        addIfExists("LOADED", "Y");
                        addIfExists("OFFLOADED", "Y");
                    }
                    else if (stat == "COMPLETED" || stat == "INVOICED")
                    {
                        addIfExists("LOADED", "Y");
                        addIfExists("OFFLOADED", "Y");
                        addIfExists("COMPLETED", "Y");
                    }
                }

                // Add MLREADY if provided and column exists
                if (!string.IsNullOrWhiteSpace(request.MlReady))
                {
                    // The MLREADY value read earlier decides locking for this request, so a value
                    // saved now takes effect on the next save.
                    addIfExists("MLREADY", request.MlReady.Trim().ToUpperInvariant());
                }

                // With no SET clauses the UPDATE is skipped, but the audit entry and success
                // response still follow.
                if (setClauses.Count > 0)
                {
                    string sql = $@"
                        UPDATE loadcons SET
                            {string.Join(",\n                            ", setClauses)}
                        WHERE LOADCONNO = @LoadconNo;";

                    await conn.ExecuteAsync(sql, parameters);
                }

                await _auditService.LogAsync("LoadConfirmation", request.LoadconNo.ToString(), "UPDATE", HttpContext, null, null, $"Saved load confirmation data for Load #{request.LoadconNo}");
                return Ok(new { success = true, message = $"Load confirmation #{request.LoadconNo} saved successfully." });
            }
            catch (Exception ex)
            {
                // Here request is known to be non-null because of the guard at the top. The full
                // exception goes to the console, while the client sees only a generic message.
                Console.WriteLine($"[SaveLoadConfirmation ERROR] Failed to save load #{request.LoadconNo}: {ex}");
                return StatusCode(500, new { error = "Failed to save load confirmation." });
            }
        }
    }
}
