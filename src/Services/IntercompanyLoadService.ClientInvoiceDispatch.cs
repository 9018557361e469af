/*
 * Pushes a locally issued client tax invoice for a load into a partner company's system, either
 * through the partner's HTTP API or by writing straight into the partner's database on the same
 * server. DispatchClientInvoiceAsync reads the local load and works out its order reference and
 * debtor code. It resolves the partner from the debtor code and builds one request object holding
 * the invoice amounts, weights, the generated invoice PDF and the scanned documents. When
 * IsTokenApiMode allows, it tries the API first, and it falls back to the database path when the
 * API does not succeed and a target database is set. The database path updates the client load,
 * posts a creditor invoice audit entry, adjusts the carrier balance and archives a history row in
 * one transaction, then uploads documents. Only after one path succeeds is the local load flagged
 * as sent and the audit export marked successful.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        /// <summary>
        /// Reports problems through the returned result instead of throwing: every early exit sets
        /// Message and returns without setting Success. logProcessRun decides whether a process-run
        /// record is written on success or in the outer catch.
        /// </summary>
        public async Task<IntercompanyInvoiceDispatchResult> DispatchClientInvoiceAsync(int localLoadConNo, string invoiceNo, DateTime invoiceDate, string user, bool logProcessRun = true)
        {
            // Taken before any work, so the logged run covers the lookups, the API call or
            // database writes, and the uploads; DateTime.Now is local time, and CompletedAt below
            // is too.
            DateTime startedAt = DateTime.Now;
            // Built before validation so that every exit, including the outer catch, reports the
            // load number and invoice; a null invoiceNo is stored as an empty string.
            var result = new IntercompanyInvoiceDispatchResult
            {
                LocalLoadConNo = localLoadConNo,
                InvoiceNo = invoiceNo ?? string.Empty
            };

            // A zero or negative load number or a blank invoice number returns here, before any
            // connection is opened and without marking anything in the audit export.
            if (localLoadConNo <= 0 || string.IsNullOrWhiteSpace(invoiceNo))
            {
                result.Message = "Invalid LoadConNo or InvoiceNo.";
                return result;
            }

            // Everything after validation runs inside this try. An exception anywhere lands in the
            // outer catch, which records an export failure only when the partner had already been
            // resolved.
            try
            {
                using IDbConnection localConn = _dbConnectionFactory.CreateConnection();
                // LEFT JOIN keeps the load row even when its contract is missing; ContractDebCode
                // is then null. Dapper returns a dynamic row whose columns are read by name below,
                // with database NULLs as null.
                dynamic? localLoad = await localConn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT l.LOADCONNO, l.CONTRACTNO, l.DEBCODE, l.CORDERNO, l.LINKEDLOADCON, l.SENDED, l.LINKEDINV,
                           l.CINVOICENO, l.CINVTONS, l.CINVRATE, l.CINVSUBT, l.CINVVATPERC, l.CINVVAT, l.CINVTOTAL,
                           l.LOADWAYBILL, l.OFFLOADWAYBILL, l.DOCKETNO,
                           l.LOADTARE, l.LOADGROSS, l.OFFTARE, l.OFFGROSS, l.LOADMASS, l.OFFMASS,
                           l.REGNO, l.FLEETNO,
                           c.DEBCODE AS ContractDebCode
                    FROM loadcons l
                    LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                    WHERE l.LOADCONNO = @LoadConNo
                    LIMIT 1;", new { LoadConNo = localLoadConNo });

                // No local row means nothing can be dispatched; the partner is unknown at this
                // point, so no failure is recorded.
                if (localLoad == null)
                {
                    result.Message = $"Local load #{localLoadConNo} was not found.";
                    return result;
                }

                // 1. Identify client order reference and DEBCODE.
                string corderNo = (Convert.ToString(localLoad.CORDERNO) ?? "").Trim();
                // A blank CORDERNO falls back to LINKEDLOADCON as text. For example, CORDERNO ''
                // with LINKEDLOADCON 4821 gives corderNo "4821", which the database path later
                // matches against both CORDERNO and LOADCONNO in the client system.
                if (string.IsNullOrWhiteSpace(corderNo))
                {
                    int linkedId = 0;
                    // A value that cannot convert to int is swallowed here; linkedId stays 0 and
                    // the missing-reference exit below applies.
                    try
                    {
                        // A null LINKEDLOADCON becomes 0 and therefore provides no fallback.
                        linkedId = Convert.ToInt32(localLoad.LINKEDLOADCON ?? 0);
                    }
                    catch { }

                    // Only positive link numbers count as a reference.
                    if (linkedId > 0)
                    {
                        corderNo = linkedId.ToString();
                    }
                }

                // Neither CORDERNO nor a positive LINKEDLOADCON was available, so the client load
                // could not be located.
                if (string.IsNullOrWhiteSpace(corderNo))
                {
                    result.Message = $"Local load #{localLoadConNo} has no CORDERNO (client order / load reference). Intercompany dispatch skipped.";
                    return result;
                }

                // The load's own debtor code is preferred over the contract's.
                string debCode = (Convert.ToString(localLoad.DEBCODE) ?? "").Trim();
                if (string.IsNullOrWhiteSpace(debCode))
                {
                    // Fallback to the debtor on the linked contract, which is null when the
                    // contract row was missing.
                    debCode = (Convert.ToString(localLoad.ContractDebCode) ?? "").Trim();
                }

                // Without a debtor code the partner cannot be resolved.
                if (string.IsNullOrWhiteSpace(debCode))
                {
                    result.Message = $"Local load #{localLoadConNo} has no DEBCODE assigned.";
                    return result;
                }

                // 2. Check if client is an Intercompany Partner.
                IntercompanyPartnerRecord? partner = await ResolvePartnerForClientAsync(localConn, debCode);

                // A client that is not a partner returns with IsLinked still false, so no export
                // failure is written for it.
                if (partner == null)
                {
                    result.Message = $"Client '{debCode}' is not configured as an intercompany partner in Administration > Intercompany Setup.";
                    return result;
                }

                // From here on IsLinked is true; the outer catch relies on it to decide whether to
                // record an export failure and a process-run error.
                result.IsLinked = true;
                result.ClientSystem = partner.PartnerName;

                // 3. Generate Tax Invoice PDF.
                byte[]? invoicePdfBytes = null;
                // PDF generation is best effort. On failure invoicePdfBytes stays null, the
                // payload carries no PDF, and the expected document count below leaves it out.
                try
                {
                    invoicePdfBytes = await _taxInvoicePdfService.GenerateTaxInvoicePdfAsync(invoiceNo);
                }
                catch (Exception pdfEx)
                {
                    // Only logged; dispatch continues without the tax invoice PDF.
                    _logger.LogWarning(pdfEx, "Could not generate Tax Invoice PDF for invoice {InvoiceNo}", invoiceNo);
                }

                // 4. Gather and package local scanned documents.
                var attachedDocuments = new List<AttachedDocumentDto>();
                // Document collection is best effort as well. An exception stops the loop but
                // keeps the documents gathered before it, and the dispatch goes on.
                try
                {
                    // Archived scans are excluded; a NULL archived flag counts as not archived.
                    var scans = await localConn.QueryAsync<dynamic>(@"
                        SELECT AUTONO, SCANTYPE, LOADCONNO, FILEDISPLAYNAME, archived
                        FROM scancsloads
                        WHERE LOADCONNO = @LoadConNo
                          AND (archived IS NULL OR archived != 'Y');", new { LoadConNo = localLoadConNo });

                    // Materialised once so that each row is read in a single pass while awaiting
                    // the downloads.
                    var scanList = scans.ToList();

                    // Each scan is downloaded in turn, so one slow document delays the rest.
                    foreach (var scan in scanList)
                    {
                        int scanAutoNo = Convert.ToInt32(scan.AUTONO);
                        // A null FILEDISPLAYNAME falls back to a generated name, for example
                        // AUTONO 77 gives "Doc_77.pdf".
                        string display = Convert.ToString(scan.FILEDISPLAYNAME ?? $"Doc_{scanAutoNo}.pdf");

                        // The DTO's FileName is always built from AUTONO, independent of the
                        // display name used for matching in the client system.
                        string physicalFileName = $"{scanAutoNo}.pdf";
                        string? archived = Convert.ToString(scan.archived);

                        // The archived flag is passed on to the storage download along with the
                        // scan, load and name.
                        var bytes = await _loadDocumentStorage.DownloadLoadDocumentAsync(scanAutoNo, localLoadConNo, display, archived);
                        // Null or empty downloads are skipped, so they never count toward the
                        // expected documents later.
                        if (bytes != null && bytes.Length > 0)
                        {
                            attachedDocuments.Add(new AttachedDocumentDto
                            {
                                ScanType = Convert.ToInt32(scan.SCANTYPE ?? 1),
                                FileName = physicalFileName,
                                DisplayName = display,
                                Base64Content = Convert.ToBase64String(bytes)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to retrieve local scanned documents for load #{LocalLoadConNo}", localLoadConNo);
                }

                // 5. Resolve Carrier Code for Client System and package payload.
                string carrierSubCode = !string.IsNullOrWhiteSpace(partner.CarrierSubCode)
                    ? partner.CarrierSubCode.Trim()
                    : (!string.IsNullOrWhiteSpace(partner.SupplierCode) ? partner.SupplierCode.Trim() : "CARRIER");

                // carrierSubCode above prefers the partner's CarrierSubCode, then SupplierCode,
                // then the literal "CARRIER"; the database path may still replace it. This one
                // request object is the API payload and also supplies the values written on the
                // database path. An InvoiceDate of DateTime.MinValue becomes today. A null VAT
                // percentage defaults to 15, other null amounts and weights to 0, and null text
                // fields to "".
                var syncRequest = new ReceiveSubcontractorInvoiceRequestDto
                {
                    CorderNo = corderNo,
                    SubCode = carrierSubCode,
                    InvoiceNo = invoiceNo.Trim(),
                    InvoiceDate = invoiceDate > DateTime.MinValue ? invoiceDate.Date : DateTime.Today,
                    Tons = Convert.ToDecimal(localLoad.CINVTONS ?? 0),
                    Rate = Convert.ToDecimal(localLoad.CINVRATE ?? 0),
                    Subtotal = Convert.ToDecimal(localLoad.CINVSUBT ?? 0),
                    VatPerc = Convert.ToDecimal(localLoad.CINVVATPERC ?? 15),
                    Vat = Convert.ToDecimal(localLoad.CINVVAT ?? 0),
                    Total = Convert.ToDecimal(localLoad.CINVTOTAL ?? 0),
                    LoadWaybill = Convert.ToString(localLoad.LOADWAYBILL ?? "") ?? "",
                    OffloadWaybill = Convert.ToString(localLoad.OFFLOADWAYBILL ?? "") ?? "",
                    DocketNo = Convert.ToString(localLoad.DOCKETNO ?? "") ?? "",
                    LoadTare = Convert.ToDecimal(localLoad.LOADTARE ?? 0),
                    LoadGross = Convert.ToDecimal(localLoad.LOADGROSS ?? 0),
                    OffTare = Convert.ToDecimal(localLoad.OFFTARE ?? 0),
                    OffGross = Convert.ToDecimal(localLoad.OFFGROSS ?? 0),
                    LoadMass = Convert.ToDecimal(localLoad.LOADMASS ?? 0),
                    OffMass = Convert.ToDecimal(localLoad.OFFMASS ?? 0),
                    RegNo = Convert.ToString(localLoad.REGNO ?? "") ?? "",
                    FleetNo = Convert.ToString(localLoad.FLEETNO ?? "") ?? "",
                    InvoicePdfBase64 = invoicePdfBytes != null
                        ? Convert.ToBase64String(invoicePdfBytes)
                        : null,
                    InvoicePdfFileName = invoiceNo.Trim() + "_TaxInvoice.pdf",
                    Documents = attachedDocuments
                };

                // Filled by whichever path succeeds. handledViaApi stays false unless the API
                // reported success, and that is what lets the database path run.
                int clientLoadConNo = 0;
                int documentsStored = 0;
                bool handledViaApi = false;

                // === Option B: Token-based HTTP API integration ===
                if (IsTokenApiMode(partner))
                {
                    // Trailing slashes are trimmed so an ApiUrl ending in "/" still yields a
                    // single slash before the fixed route; a null ApiUrl leaves only the route,
                    // which makes a relative URI.
                    var baseEndpoint = (partner.ApiUrl ?? "").TrimEnd('/');
                    string endpoint = $"{baseEndpoint}/api/intercompany/v1/loads/receive-subcontractor-invoice";

                    // Default serializer options are used, so property names go out exactly as
                    // declared on the DTO.
                    string payloadJson = System.Text.Json.JsonSerializer.Serialize(syncRequest);
                    using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                    using var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };

                    // With a key, the same trimmed value is sent both as a Bearer token and in the
                    // X-Intercompany-Token header; a blank key sends the request with no
                    // credentials.
                    if (!string.IsNullOrWhiteSpace(partner.ApiKey))
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", partner.ApiKey.Trim());
                        req.Headers.Add("X-Intercompany-Token", partner.ApiKey.Trim());
                    }

                    HttpResponseMessage response;
                    // Only HttpRequestException and TaskCanceledException are converted, and only
                    // when a target database is configured. Otherwise the exception propagates to
                    // the outer catch, which records the failure.
                    try
                    {
                        response = await _httpClient.SendAsync(req);
                    }
                    catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !string.IsNullOrWhiteSpace(partner.TargetDatabase))
                    {
                        // An unreachable or timed-out API is handled like a non-success status.
                        _logger.LogWarning(ex, "Token API invoice dispatch to {Endpoint} could not be completed.", endpoint);
                        // The synthetic 503 is created only when TargetDatabase is set, so it
                        // always takes the fallback branch below rather than the early return.
                        response = new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable) { Content = new StringContent(ex.Message) };
                    }
                    // The body is read for both outcomes; on failure it is embedded in the result
                    // message.
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Case-insensitive matching lets a camelCase response bind to the DTO's
                        // PascalCase properties.
                        var jsonOptions = new System.Text.Json.JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        };
                        // An invalid JSON body throws and reaches the outer catch without trying
                        // the fallback; a literal null body gives null and takes the failure
                        // branch.
                        var clientResponse = System.Text.Json.JsonSerializer.Deserialize<ReceiveSubcontractorInvoiceResponseDto>(responseContent, jsonOptions);

                        // Success needs both a success HTTP status and the response's own Success
                        // flag.
                        if (clientResponse != null && clientResponse.Success)
                        {
                            clientLoadConNo = clientResponse.ClientLoadConNo;
                            documentsStored = clientResponse.DocumentsStored;
                            handledViaApi = true;
                        }
                        else
                        {
                            // The partner's message is used when present; otherwise a generic one.
                            string msg = clientResponse?.Message ?? "Client API failed to process subcontractor invoice.";
                            // No target database means no fallback: the failure is written to the
                            // local audit export and the load is not marked as sent.
                            if (string.IsNullOrWhiteSpace(partner.TargetDatabase))
                            {
                                result.Message = msg;
                                await MarkLocalAuditExportFailureAsync(localConn, invoiceNo, result.Message);
                                return result;
                            }

                            // Logged only; execution continues into the database path because
                            // handledViaApi is still false.
                            _logger.LogWarning(
                                "Token API invoice dispatch to {Endpoint} reported failure ({Message}); falling back to same-server TargetDatabase '{TargetDb}'.",
                                endpoint,
                                clientResponse?.Message,
                                partner.TargetDatabase);
                        }
                    }
                    else
                    {
                        // Same rule for a non-success status: fall back only when a target
                        // database is configured.
                        if (string.IsNullOrWhiteSpace(partner.TargetDatabase))
                        {
                            // For example, a 401 with body "bad token" gives "Client API returned
                            // status 401: bad token".
                            result.Message = $"Client API returned status {(int)response.StatusCode}: {responseContent}";
                            await MarkLocalAuditExportFailureAsync(localConn, invoiceNo, result.Message);
                            return result;
                        }

                        // Logged only; the database path below handles the dispatch.
                        _logger.LogWarning(
                            "Token API invoice dispatch to {Endpoint} returned {StatusCode}; falling back to same-server TargetDatabase '{TargetDb}'.",
                            endpoint,
                            (int)response.StatusCode,
                            partner.TargetDatabase);
                    }
                }

                // === Option A: Direct Database integration (same MySQL server) ===
                if (!handledViaApi)
                {
                    // Reached when the partner is not in token mode or the API path fell back.
                    string targetDb = (partner.TargetDatabase ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(targetDb))
                    {
                        result.Message = $"Could not resolve target database for partner '{partner.PartnerName}'.";
                        await MarkLocalAuditExportFailureAsync(localConn, invoiceNo, result.Message);
                        return result;
                    }

                    using IDbConnection clientConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                    // Opened explicitly because BeginTransaction below needs an open connection,
                    // whereas Dapper only opens a closed connection for the length of each single
                    // call.
                    if (clientConn.State != ConnectionState.Open)
                    {
                        clientConn.Open();
                    }

                    (bool IsValid, string Message, string? CarrierCode) tokenValidation = await ValidateTargetDatabaseTokenAsync(
                        clientConn,
                        partner.ApiKey,
                        targetDb,
                        "loads",
                        partner);

                    // ValidateTargetDatabaseTokenAsync checks the partner's ApiKey against the
                    // target database for the "loads" area. A rejection blocks the dispatch before
                    // any client row is read or written.
                    if (!tokenValidation.IsValid)
                    {
                        result.Message = $"Invoice dispatch blocked: {tokenValidation.Message}";
                        await MarkLocalAuditExportFailureAsync(localConn, invoiceNo, result.Message);
                        return result;
                    }

                    // A carrier code supplied by validation has the highest precedence;
                    // syncRequest is updated too, so the SQL parameters taken from it stay
                    // consistent.
                    if (!string.IsNullOrWhiteSpace(tokenValidation.CarrierCode))
                    {
                        carrierSubCode = tokenValidation.CarrierCode.Trim();
                        syncRequest.SubCode = carrierSubCode;
                    }

                    // Matches the reference either as a client CORDERNO or as a client LOADCONNO
                    // in text form. For example, "4821" matches a load with CORDERNO '4821' or
                    // LOADCONNO 4821; if several rows match, the highest LOADCONNO wins.
                    dynamic? clientLoad = await clientConn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT LOADCONNO, CONTRACTNO, SUBCODE, ALLOCATED, LOADED, OFFLOADED, RECEIVED,
                               SINVOICED, SINVOICENO, CORDERNO, CANCEL, REGNO
                        FROM loadcons
                        WHERE CORDERNO = @CorderNo OR CAST(LOADCONNO AS CHAR) = @CorderNo
                        ORDER BY LOADCONNO DESC
                        LIMIT 1;", new { CorderNo = corderNo });

                    // The reference does not exist on the client side, so nothing is written
                    // there.
                    if (clientLoad == null)
                    {
                        result.Message = $"Load reference '{corderNo}' was not found in client system '{targetDb}'.";
                        await MarkLocalAuditExportFailureAsync(localConn, invoiceNo, result.Message);
                        return result;
                    }

                    // The client load's SUBCODE is used only when validation gave no carrier code.
                    // Precedence is validation code, then client SUBCODE, then the partner
                    // configuration.
                    string clientSubCode = (Convert.ToString(clientLoad?.SUBCODE) ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(tokenValidation.CarrierCode) && !string.IsNullOrWhiteSpace(clientSubCode))
                    {
                        carrierSubCode = clientSubCode;
                        syncRequest.SubCode = carrierSubCode;
                    }

                    // clientLoad is non-null here, so this is the matched client load number used
                    // by every write below.
                    clientLoadConNo = Convert.ToInt32(clientLoad?.LOADCONNO);
                    // A null CANCEL is treated as 'N'; the value is trimmed and upper-cased, so 'y
                    // ' also counts as cancelled.
                    string currentCancel = (Convert.ToString(clientLoad?.CANCEL) ?? "N").Trim().ToUpperInvariant();

                    // Cancelled client loads are not invoiced; the failure is recorded locally.
                    if (currentCancel == "Y")
                    {
                        result.Message = $"Client load #{clientLoadConNo} in '{targetDb}' is marked as CANCELLED.";
                        await MarkLocalAuditExportFailureAsync(localConn, invoiceNo, result.Message);
                        return result;
                    }

                    // Resolve current system period.
                    DateTime invDate = syncRequest.InvoiceDate;
                    // Defaults to the invoice's six-digit year and month, such as "202403" for an
                    // invoice dated in March of that year.
                    string period = invDate.ToString("yyyyMM");
                    // The client's curr_period overrides the invoice-derived period. A blank value
                    // or a failing query keeps the default.
                    try
                    {
                        string? periodRaw = await clientConn.ExecuteScalarAsync<string>(@"
                            SELECT COALESCE(curr_period, '') FROM systemdefaults LIMIT 1;");
                        if (!string.IsNullOrWhiteSpace(periodRaw))
                        {
                            period = periodRaw.Trim();
                        }
                    }
                    catch { }

                    // Columns shared by loadconshist and loadcons, for archiving the client load.
                    List<string> commonHistCols = new List<string>();
                    // Finds the columns that loadconshist shares with loadcons, leaving out AUTONO
                    // and generated columns, which cannot be inserted. Any failure leaves the list
                    // empty, and archiving is then skipped.
                    try
                    {
                        var histCols = (await clientConn.QueryAsync<string>(@"
                            SELECT COLUMN_NAME 
                            FROM INFORMATION_SCHEMA.COLUMNS 
                            WHERE TABLE_SCHEMA = DATABASE() 
                              AND TABLE_NAME = 'loadconshist' 
                              AND COLUMN_NAME != 'AUTONO'
                              AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);")).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        var loadsCols = (await clientConn.QueryAsync<string>(@"
                            SELECT COLUMN_NAME 
                            FROM INFORMATION_SCHEMA.COLUMNS 
                            WHERE TABLE_SCHEMA = DATABASE() 
                              AND TABLE_NAME = 'loadcons' 
                              AND (EXTRA NOT LIKE '%GENERATED%' OR EXTRA IS NULL);")).ToHashSet(StringComparer.OrdinalIgnoreCase);

                        // The intersection ignores case, so differently cased column names in the
                        // two tables still pair up.
                        commonHistCols = histCols.Intersect(loadsCols, StringComparer.OrdinalIgnoreCase).ToList();
                    }
                    catch { }

                    // The load update, audit posting, balance update and history copy commit
                    // together or not at all. Document uploads happen only after the commit.
                    using (IDbTransaction clientTran = clientConn.BeginTransaction())
                    {
                        try
                        {
                            // Supplier invoice fields are always overwritten and the load is
                            // flagged invoiced, received and scanned with the database server's
                            // date. Waybills, docket, registration and fleet number change only
                            // when the new value is non-blank. Weights change only when the new
                            // value is positive: a LoadTare of 0 keeps the client's value, 14.2
                            // replaces it.
                            await clientConn.ExecuteAsync(@"
                                UPDATE loadcons
                                SET SUBCODE = @SubCode,
                                    SINVOICENO = @InvoiceNo,
                                    SINVOICEDDATE = @InvoiceDate,
                                    SINVTONS = @Tons,
                                    SINVRATE = @Rate,
                                    SINVSUBT = @Subtotal,
                                    SINVVATPERC = @VatPerc,
                                    SINVVAT = @Vat,
                                    SINVTOTAL = @Total,
                                    SINVOICED = 'Y',
                                    RECEIVED = 'Y',
                                    RECEIVEDDATE = CURDATE(),
                                    OFFLOADWAYBILL = CASE WHEN TRIM(COALESCE(@OffloadWaybill, '')) <> '' THEN @OffloadWaybill ELSE OFFLOADWAYBILL END,
                                    LOADWAYBILL = CASE WHEN TRIM(COALESCE(@LoadWaybill, '')) <> '' THEN @LoadWaybill ELSE LOADWAYBILL END,
                                    DOCKETNO = CASE WHEN TRIM(COALESCE(@DocketNo, '')) <> '' THEN @DocketNo ELSE DOCKETNO END,
                                    LOADTARE = CASE WHEN @LoadTare > 0 THEN @LoadTare ELSE LOADTARE END,
                                    LOADGROSS = CASE WHEN @LoadGross > 0 THEN @LoadGross ELSE LOADGROSS END,
                                    OFFTARE = CASE WHEN @OffTare > 0 THEN @OffTare ELSE OFFTARE END,
                                    OFFGROSS = CASE WHEN @OffGross > 0 THEN @OffGross ELSE OFFGROSS END,
                                    LOADMASS = CASE WHEN @LoadMass > 0 THEN @LoadMass ELSE LOADMASS END,
                                    OFFMASS = CASE WHEN @OffMass > 0 THEN @OffMass ELSE OFFMASS END,
                                    REGNO = CASE WHEN TRIM(COALESCE(@RegNo, '')) <> '' THEN @RegNo ELSE REGNO END,
                                    FLEETNO = CASE WHEN TRIM(COALESCE(@FleetNo, '')) <> '' THEN @FleetNo ELSE FLEETNO END,
                                    FILESCANNED = 'Y',
                                    SCANNEDDATE = CURDATE()
                                WHERE LOADCONNO = @ClientLoadConNo;", new
                            {
                                ClientLoadConNo = clientLoadConNo,
                                SubCode = carrierSubCode,
                                syncRequest.InvoiceNo,
                                InvoiceDate = invDate,
                                syncRequest.Tons,
                                syncRequest.Rate,
                                syncRequest.Subtotal,
                                syncRequest.VatPerc,
                                syncRequest.Vat,
                                syncRequest.Total,
                                syncRequest.OffloadWaybill,
                                syncRequest.LoadWaybill,
                                syncRequest.DocketNo,
                                syncRequest.LoadTare,
                                syncRequest.LoadGross,
                                syncRequest.OffTare,
                                syncRequest.OffGross,
                                syncRequest.LoadMass,
                                syncRequest.OffMass,
                                syncRequest.RegNo,
                                syncRequest.FleetNo
                            }, clientTran);

                            // A duplicate check on type CI, the trimmed invoice number and the
                            // carrier account. A repeated dispatch of the same invoice therefore
                            // posts no second audit entry and adds no second balance increase.
                            int alreadyInAudit = await clientConn.ExecuteScalarAsync<int>(@"
                                SELECT COUNT(*) FROM audittrans
                                WHERE TRANTYPE = 'CI' AND TRIM(TRANNO) = @InvoiceNo AND TRIM(ACCOUNT) = @SubCode;", new { InvoiceNo = syncRequest.InvoiceNo, SubCode = carrierSubCode }, clientTran);

                            // Zero or negative totals post no audit entry and change no balance,
                            // though the load update above still applies.
                            if (alreadyInAudit == 0 && syncRequest.Total > 0)
                            {
                                // The expense account depends on VAT: VAT above zero gives
                                // EXPCNTRL, otherwise EXPNVAT. It is stored as FINCODE and used
                                // for the expense detail line.
                                string expGl = syncRequest.Vat > 0 ? "EXPCNTRL" : "EXPNVAT";
                                // The header credits the full Total, sets BALANCEDUE to it and
                                // stores the client load number in LOADDIESELORDER. LAST_INSERT_ID
                                // in the same batch returns the new header key.
                                int auditTransNo = await clientConn.ExecuteScalarAsync<int>(@"
                                    INSERT INTO audittrans (
                                        TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, TRANUSER,
                                        DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                                        LOADDIESELORDER, FINCODE, FULLPAID, SYSTEMTYPE, SYSTEMDATETIME, BALANCEDUE
                                    ) VALUES (
                                        'CI', @InvoiceNo, @SubCode, @InvoiceDate, @Period, 'INTERCOMPANY',
                                        0.00, @Total, @Subtotal, @Vat, @Tons, @Rate,
                                        @ClientLoadConNo, @ExpGl, 'N', 1, NOW(), @Total
                                    );
                                    SELECT LAST_INSERT_ID();", new
                                {
                                    syncRequest.InvoiceNo,
                                    SubCode = carrierSubCode,
                                    InvoiceDate = invDate,
                                    Period = period,
                                    syncRequest.Total,
                                    syncRequest.Subtotal,
                                    syncRequest.Vat,
                                    syncRequest.Tons,
                                    syncRequest.Rate,
                                    ClientLoadConNo = clientLoadConNo,
                                    ExpGl = expGl
                                }, clientTran);

                                // Detail lines are written only when a header key came back; the
                                // balance update below runs either way.
                                if (auditTransNo > 0)
                                {
                                    // Credits CREDCONTROL with the Total, then debits VATIN with
                                    // the VAT and the expense account with the Subtotal. With
                                    // Subtotal 1000, VAT 150 and Total 1150, the credit of 1150
                                    // matches the debits 150 + 1000.
                                    await clientConn.ExecuteAsync(@"
                                        INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                        VALUES (@AuditTransNo, 'CREDCONTROL', 0.00, @Total);", new { AuditTransNo = auditTransNo, syncRequest.Total }, clientTran);

                                    // Zero VAT writes no VATIN line, so Total must then equal
                                    // Subtotal for the entry to balance.
                                    if (syncRequest.Vat > 0)
                                    {
                                        await clientConn.ExecuteAsync(@"
                                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                            VALUES (@AuditTransNo, 'VATIN', @Vat, 0.00);", new { AuditTransNo = auditTransNo, syncRequest.Vat }, clientTran);
                                    }

                                    // A zero subtotal writes no expense line.
                                    if (syncRequest.Subtotal > 0)
                                    {
                                        await clientConn.ExecuteAsync(@"
                                            INSERT INTO audittransdetail (audittransno, glcode, debitamount, creditamount)
                                            VALUES (@AuditTransNo, @ExpGl, @Subtotal, 0.00);", new { AuditTransNo = auditTransNo, ExpGl = expGl, syncRequest.Subtotal }, clientTran);
                                    }
                                }

                                // Raises the carrier's CurrentBalance by the Total, treating NULL
                                // as 0. It sits inside the duplicate guard, so it runs at most
                                // once per invoice and account.
                                await clientConn.ExecuteAsync(@"
                                    UPDATE subgeneralinfo
                                    SET CurrentBalance = COALESCE(CurrentBalance, 0) + @Total
                                    WHERE CRNumber = @SubCode;", new { syncRequest.Total, SubCode = carrierSubCode }, clientTran);
                            }

                            // Archiving runs only when the column discovery found shared columns.
                            if (commonHistCols.Any())
                            {
                                // An archive failure is logged here and never reaches the rollback
                                // below, so the other writes still commit.
                                try
                                {
                                    // At most one history row per client load and invoice number,
                                    // so re-dispatching does not copy the load again.
                                    int alreadyArchived = await clientConn.ExecuteScalarAsync<int>(@"
                                        SELECT COUNT(*) FROM loadconshist
                                        WHERE LOADCONNO = @LoadNo AND TRIM(COALESCE(SINVOICENO, '')) = @InvoiceNo;", new { LoadNo = clientLoadConNo, InvoiceNo = invoiceNo.Trim() }, clientTran);

                                    if (alreadyArchived == 0)
                                    {
                                        // Backtick quoting keeps column names that are reserved
                                        // words valid in the generated SQL.
                                        string colsList = string.Join(", ", commonHistCols.Select(c => "`" + c + "`"));
                                        // Client-invoice fields are blanked in the copy, with
                                        // DEBCODE and CINVOICENO empty, CINVOICED and LINKEDINV
                                        // 'N' and CINVOICEDDATE NULL; every other column is copied
                                        // as is. The copy runs after the update above, so it holds
                                        // the new supplier invoice values.
                                        string selectList = string.Join(", ", commonHistCols.Select(c =>
                                            c.Equals("DEBCODE", StringComparison.OrdinalIgnoreCase) ? "'' AS `DEBCODE`" :
                                            c.Equals("CINVOICED", StringComparison.OrdinalIgnoreCase) ? "'N' AS `CINVOICED`" :
                                            c.Equals("CINVOICENO", StringComparison.OrdinalIgnoreCase) ? "'' AS `CINVOICENO`" :
                                            c.Equals("CINVOICEDDATE", StringComparison.OrdinalIgnoreCase) ? "NULL AS `CINVOICEDDATE`" :
                                            c.Equals("LINKEDINV", StringComparison.OrdinalIgnoreCase) ? "'N' AS `LINKEDINV`" :
                                            "`" + c + "`"));

                                        // The column names come from INFORMATION_SCHEMA; the only
                                        // parameter is the load number.
                                        string sqlCopy = $"INSERT INTO loadconshist ({colsList}) SELECT {selectList} FROM loadcons WHERE LOADCONNO = @LoadNo;";
                                        await clientConn.ExecuteAsync(sqlCopy, new { LoadNo = clientLoadConNo }, clientTran);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Failed to archive client load #{ClientLoadConNo} to loadconshist in {TargetDb}", clientLoadConNo, targetDb);
                                }
                            }

                            // Commits only after every statement above has finished.
                            clientTran.Commit();
                        }
                        catch
                        {
                            // Rollback errors are swallowed so the original exception is rethrown.
                            // The outer catch then records the failure, and the local load is not
                            // marked as sent.
                            try { clientTran.Rollback(); } catch { }
                            throw;
                        }
                    }

                    // Upload local scanned PDFs and generated Tax Invoice PDF directly to client system.
                    if (invoicePdfBytes != null && invoicePdfBytes.Length > 0)
                    {
                        // The PDF upload runs after the commit. A failure is only logged and
                        // leaves documentsStored lower, which later sets the scan-completed flag
                        // to N.
                        try
                        {
                            // Same name as InvoicePdfFileName in the payload, so both paths name
                            // the PDF alike.
                            string fileName = invoiceNo.Trim() + "_TaxInvoice.pdf";
                            // Reuses the newest non-archived scan row with the same display name,
                            // so re-dispatching overwrites the stored PDF instead of adding rows;
                            // COALESCE yields 0 when none exists.
                            int existingScanNo = await clientConn.ExecuteScalarAsync<int>(@"
                                SELECT COALESCE(MAX(AUTONO), 0)
                                FROM scancsloads
                                WHERE LOADCONNO = @ClientLoadConNo
                                  AND FILEDISPLAYNAME = @DisplayName
                                  AND (archived IS NULL OR archived != 'Y');", new { ClientLoadConNo = clientLoadConNo, DisplayName = fileName });

                            if (existingScanNo <= 0)
                            {
                                // A new scan row gets type 1 and today's date; LAST_INSERT_ID
                                // returns its number for the upload.
                                existingScanNo = await clientConn.ExecuteScalarAsync<int>(@"
                                    INSERT INTO scancsloads (SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME)
                                    VALUES (1, @ClientLoadConNo, CURDATE(), @DisplayName);
                                    SELECT LAST_INSERT_ID();", new { ClientLoadConNo = clientLoadConNo, DisplayName = fileName });
                            }

                            // The upload needs a valid scan row number to attach the file to.
                            if (existingScanNo > 0)
                            {
                                // Passes the client connection so the file is stored against the
                                // client system's scan row.
                                bool uploaded = await _loadDocumentStorage.UploadLoadDocumentWithConnectionAsync(
                                    clientConn,
                                    existingScanNo,
                                    clientLoadConNo,
                                    fileName,
                                    invoicePdfBytes);
                                // Only uploads that report success are counted.
                                if (uploaded) documentsStored++;
                            }
                        }
                        catch (Exception pdfUploadEx)
                        {
                            _logger.LogWarning(pdfUploadEx, "Failed to upload Tax Invoice PDF to client system '{TargetDb}'", targetDb);
                        }
                    }

                    // Upload attached document payloads (POD, waybills, etc.) directly to client system.
                    if (attachedDocuments.Any())
                    {
                        // Each document uploads independently; one failure does not stop the rest.
                        foreach (var doc in attachedDocuments)
                        {
                            // Blank payloads are skipped and are also left out of the expected
                            // count below.
                            if (string.IsNullOrWhiteSpace(doc.Base64Content))
                            {
                                continue;
                            }

                            try
                            {
                                // The bytes were Base64-encoded for the request object and are
                                // decoded back here for direct storage.
                                byte[] docBytes = Convert.FromBase64String(doc.Base64Content);
                                // A blank display name falls back to "Document.pdf"; the name is
                                // both the stored file name and the key for reusing a scan row.
                                string fileName = string.IsNullOrWhiteSpace(doc.DisplayName) ? "Document.pdf" : doc.DisplayName.Trim();

                                // Same reuse rule as the PDF: an existing non-archived row with
                                // this display name is overwritten.
                                int existingDocNo = await clientConn.ExecuteScalarAsync<int>(@"
                                    SELECT COALESCE(MAX(AUTONO), 0)
                                    FROM scancsloads
                                    WHERE LOADCONNO = @ClientLoadConNo
                                      AND FILEDISPLAYNAME = @DisplayName
                                      AND (archived IS NULL OR archived != 'Y');", new { ClientLoadConNo = clientLoadConNo, DisplayName = fileName });

                                if (existingDocNo <= 0)
                                {
                                    // New rows keep the scan type from the local document.
                                    existingDocNo = await clientConn.ExecuteScalarAsync<int>(@"
                                        INSERT INTO scancsloads (SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME)
                                        VALUES (@ScanType, @ClientLoadConNo, CURDATE(), @DisplayName);
                                        SELECT LAST_INSERT_ID();", new { ScanType = doc.ScanType, ClientLoadConNo = clientLoadConNo, DisplayName = fileName });
                                }

                                // Rows are uploaded to only when they have a positive number.
                                if (existingDocNo > 0)
                                {
                                    bool uploaded = await _loadDocumentStorage.UploadLoadDocumentWithConnectionAsync(
                                        clientConn,
                                        existingDocNo,
                                        clientLoadConNo,
                                        fileName,
                                        docBytes);
                                    // Counted only when storage reports success.
                                    if (uploaded) documentsStored++;
                                }
                            }
                            catch (Exception docUploadEx)
                            {
                                // Logged; the loop moves on to the next document.
                                _logger.LogWarning(docUploadEx, "Failed to upload attached doc '{DocName}' to client system '{TargetDb}'", doc.DisplayName, targetDb);
                            }
                        }
                    }
                }

                // 6. Mark local load as SENDED.
                await localConn.ExecuteAsync(@"
                    UPDATE loadcons
                    SET SENDED = 'Y',
                        SENDEDDATE = CURDATE()
                    WHERE LOADCONNO = @LocalLoadConNo;", new { LocalLoadConNo = localLoadConNo });

                // Expected uploads are the PDF, when present, plus each document with content. For
                // example, a PDF and three documents give 4; on the API path documentsStored is
                // the partner's reported count.
                int expectedDocs = (invoicePdfBytes != null && invoicePdfBytes.Length > 0 ? 1 : 0) + attachedDocuments.Count(d => !string.IsNullOrWhiteSpace(d.Base64Content));
                // "Y" when nothing was expected or at least every expected file was stored. For
                // example, 3 of 4 gives "N", which is passed to the success mark below.
                string syncScanCompleted = expectedDocs == 0 || documentsStored >= expectedDocs ? "Y" : "N";

                // Reached by both paths; the local load has already been marked as sent above.
                result.Success = true;
                result.ClientLoadConNo = clientLoadConNo;
                result.CarrierAccount = carrierSubCode;
                result.DocumentsUploaded = documentsStored;
                // The message names the partner, the client load number and the synchronised
                // document count, and is reused in the audit mark and the process log.
                result.Message = $"Tax Invoice {invoiceNo} successfully dispatched to {partner.PartnerName} (Load #{clientLoadConNo}). {documentsStored} document(s) synchronized.";

                // The success record carries the scan-completed flag, so partial document syncs
                // remain visible.
                await MarkLocalAuditExportSuccessAsync(localConn, invoiceNo, syncScanCompleted, result.Message);

                // Process logging is optional: it is skipped when the caller opts out or when no
                // log service is available.
                if (logProcessRun && _processRunLogService != null)
                {
                    // A logging failure is swallowed so that an already completed dispatch still
                    // returns success.
                    try
                    {
                        // One invoice per run, so fetched and processed are both 1; DetailsJson
                        // lists the invoice with its local and client load numbers.
                        await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                        {
                            ProcessKey = "TALNOMEX_LOAD_PUSH",
                            TriggerType = "IMMEDIATE",
                            TriggeredBy = string.IsNullOrWhiteSpace(user) ? "INVOICE_USER" : user,
                            Status = "SUCCESS",
                            StartedAt = startedAt,
                            CompletedAt = DateTime.Now,
                            FetchedCount = 1,
                            ProcessedCount = 1,
                            ErrorCount = 0,
                            AccountOrPartner = partner.PartnerName,
                            SummaryMessage = result.Message,
                            DetailsJson = JsonSerializer.Serialize(new
                            {
                                Exported = new[] { $"{invoiceNo.Trim()} (Load #{localLoadConNo} -> #{clientLoadConNo})" },
                                Failed = Array.Empty<string>()
                            })
                        }, localConn);
                    }
                    catch
                    {
                    }
                }

                // Success result with the client load number, carrier account and upload count.
                return result;
            }
            catch (Exception ex)
            {
                // Catches anything thrown after validation, including rethrown transaction
                // failures and API exceptions that had no fallback.
                _logger.LogError(ex, "Failed to dispatch client invoice {InvoiceNo} for load #{LocalLoadConNo}", invoiceNo, localLoadConNo);
                // The exception text is exposed in the result message.
                result.Message = "Intercompany dispatch encountered an error: " + ex.Message;

                // Failures before the partner was resolved are not recorded in the audit export or
                // the process log.
                if (result.IsLinked)
                {
                    // A new local connection is needed because the one from the try block has
                    // already been disposed. Any error while recording is swallowed so the error
                    // result is still returned.
                    try
                    {
                        using IDbConnection localConn = _dbConnectionFactory.CreateConnection();
                        // Marks the invoice's export as failed with the same message returned to
                        // the caller.
                        await MarkLocalAuditExportFailureAsync(localConn, invoiceNo, result.Message);
                        if (logProcessRun && _processRunLogService != null)
                        {
                            // An ERROR run with one fetched and one failed item; the partner name
                            // comes from result.ClientSystem, which was set when IsLinked became
                            // true.
                            await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
                            {
                                ProcessKey = "TALNOMEX_LOAD_PUSH",
                                TriggerType = "IMMEDIATE",
                                TriggeredBy = string.IsNullOrWhiteSpace(user) ? "INVOICE_USER" : user,
                                Status = "ERROR",
                                StartedAt = startedAt,
                                CompletedAt = DateTime.Now,
                                FetchedCount = 1,
                                ProcessedCount = 0,
                                ErrorCount = 1,
                                AccountOrPartner = result.ClientSystem,
                                SummaryMessage = result.Message,
                                ErrorDetails = result.Message,
                                DetailsJson = JsonSerializer.Serialize(new
                                {
                                    Exported = Array.Empty<string>(),
                                    Failed = new[] { $"Load #{localLoadConNo} ({invoiceNo}): {result.Message}" }
                                })
                            }, localConn);
                        }
                    }
                    catch { }
                }

                // Error result: Success is never set on this path and Message holds the exception
                // text.
                return result;
            }
        }
    }
}
