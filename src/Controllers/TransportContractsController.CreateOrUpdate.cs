/*
 * Updates an existing transport contract inside one database transaction. It first confirms the
 * contract row exists and resolves the commodity name and number against each other. It then
 * rejects a client link that another open contract already uses, overwrites the contract row,
 * rebuilds its line rows and saves price history. Only after the commit does it write an audit
 * entry. It never inserts a contract row: a missing contract yields 404, a link conflict yields
 * 400, any exception rolls everything back and yields 500, and success yields 200.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using Polly;
using Talnomex.Dashboard.Backend.Contracts.Api;
using Talnomex.Dashboard.Backend.Infrastructure;
using Talnomex.Dashboard.Backend.Resources;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        [HttpPost]
        public async Task<IActionResult> CreateOrUpdate(int contractNo, [FromBody] CreateOrUpdateContractRequest request)
        {
            // The connection and transaction are using declarations, so both are disposed when the
            // method returns on any path. Open is called only when the connection is not already
            // open, because BeginTransaction needs an open connection.
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            // Every later statement is given this transaction, so the contract update, the line
            // rebuild and the price history are committed or discarded together.
            using var transaction = connection.BeginTransaction();

            try
            {
                // Runs before the first read of contracts and is part of the same transaction as
                // the work below.
                await EnsureContractSchemaAsync(connection, transaction);
                // The row is read as dynamic and kept unchanged as the pre-change snapshot for the
                // audit entry. Returning NotFound on the next line leaves the transaction
                // uncommitted, and disposing it discards it.
                dynamic? existing = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM contracts WHERE CONTRACTNO = @ContractNo", new { ContractNo = contractNo }, transaction);
                if (existing == null) return NotFound(new { message = $"Contract #{contractNo} not found." });

                // An authenticated identity with a non-blank name always wins. request.UserName is
                // used only for anonymous callers or blank identity names.
                string? requestedUser = User?.Identity?.IsAuthenticated == true && !string.IsNullOrWhiteSpace(User.Identity.Name) ? User.Identity.Name : request.UserName;
                // A blank user becomes "SYSTEM", and a longer name is cut to its first 10
                // characters, so "administrator" (13 chars) becomes "administra". This value is
                // used only for the price history call.
                string currentUser = string.IsNullOrWhiteSpace(requestedUser) ? "SYSTEM" : (requestedUser.Length > 10 ? requestedUser.Substring(0, 10) : requestedUser);

                // Resolve commodities to Name/No
                int? commoditiesNo = request.CommoditiesNo;
                // One fetched list serves both lookup directions below.
                var commodities = await FetchCommoditiesDynamicAsync(connection);
                // A positive commodity number takes precedence: a matching entry with a name
                // overwrites request.Commodity, and the number is saved even when nothing matches.
                if (commoditiesNo.HasValue && commoditiesNo.Value > 0)
                {
                    var match = commodities.FirstOrDefault(c => c.No == commoditiesNo.Value);
                    if (match != null && !string.IsNullOrWhiteSpace(match.Name))
                        request.Commodity = match.Name;
                }
                else if (!string.IsNullOrWhiteSpace(request.Commodity))
                {
                    // With no positive number, the name is matched ignoring case, so "maize" finds
                    // "Maize". When nothing matches, commoditiesNo keeps the request value, which
                    // may be null or non-positive.
                    var match = commodities.FirstOrDefault(c => string.Equals(c.Name, request.Commodity, StringComparison.OrdinalIgnoreCase));
                    if (match != null && match.No > 0) commoditiesNo = match.No;
                }

                // Duplicate Check
                int linkId = string.IsNullOrWhiteSpace(request.ClientLinkContract) ? 0 : (int.TryParse(request.ClientLinkContract, out var parsedLink) ? parsedLink : 0);
                // ClientLinkContract is parsed as an int. Blank or non-numeric text such as "12A"
                // gives 0, which skips the duplicate check and is also what gets written to
                // CLIENTLINKCONTRACT.
                if (linkId > 0)
                {
                    // Looks only at other contracts whose COMPLETED is 'N', so completed contracts
                    // may share a link. LIMIT 1 is enough because only the first conflict is
                    // reported.
                    var duplicate = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT CONTRACTNO, CONTRACTNAME 
                        FROM contracts 
                        WHERE CLIENTLINKCONTRACT = @LinkId 
                          AND CONTRACTNO != @CurrentContractNo
                          AND COMPLETED = 'N' 
                        LIMIT 1;",
                        new { LinkId = linkId, CurrentContractNo = contractNo }, transaction);

                    if (duplicate != null)
                    {
                        // Rolled back explicitly before returning 400. The message quotes the
                        // number and name of the conflicting contract.
                        transaction.Rollback();
                        return BadRequest(new { message = string.Format("This Client Contract is already linked to Contract #{0} ({1}).", duplicate.CONTRACTNO, duplicate.CONTRACTNAME) });
                    }
                }

                // Every listed column is overwritten from the request, with no merge with the
                // stored row. A field the caller omits is therefore replaced by the default in the
                // parameter object below, not kept. updated_at is set by the database clock.
                string sql = @"
                    UPDATE contracts
                    SET CONTRACTNAME = @ContractName,
                        DEBCODE = @DebCode,
                        CLIENTLINKCONTRACT = @ClientLinkContract,
                        SHORTDESC = @ShortDesc,
                        ADDDESCRIPTION = @AddDescription,
                        INVLOADING = @InvLoading,
                        INVOFFLOADING = @InvOffloading,
                        STRATERATE = @StratRate,
                        CHGOFFLOAD = @ChgOffload,
                        CHGPRICE = @ChgPrice,
                        CHGSUBPRICE = @ChgSubPrice,
                        PRINTLC = @PrintLc,
                        CHGLOAD = @ChgLoad,
                        PRINTDN = @PrintDn,
                        PRINTTS = @PrintTs,
                        OLDLOADSCREEN = @OldLoadScreen,
                        SHOWBOOKINGS = @ShowBookings,
                        SHOWADDITIONAL = @ShowAdditional,
                        USEDOCKETINVNO = @UseDocketInvNo,
                        LINKZEROML = @LinkZeroMl,
                        ATTACHEDEMAIL = @AttachedEmail,
                        POSTLISTEDML = @PostListedMl,
                        AVGTONS = @AvgTons,
                        PBSAVGTONS = @PbsAvgQty,
                        INVVAT = @InvVat,
                        SINVVAT = @SinvVat,
                        COMPLETED = @Completed,
                        contract_type = @ContractType,
                        COMMODITIESNO = @CommoditiesNo,
                        DISTANCE = @Distance,
                        maxdrivetime = @MaxDriveTime,
                        fuel_consumption = @FuelConsumption,
                        ROUTEPLAN = @RoutePlan,
                        PAYMENTTYPE = @PaymentType,
                        PAYMENTTERMS = @PaymentTerms,
                        MAXLOADORDERS = @MaxLoadOrders,
                        slots = @Slots,
                        CUTOFF1 = @Cutoff1,
                        CUTOFF2 = @Cutoff2,
                        CUTOFFPERIOD1 = @CutoffPeriod1,
                        CUTOFFPERIOD2 = @CutoffPeriod2,
                        VARIANCETYPE = @VarianceType,
                        VARIANCEVALUE = @VarianceValue,
                        INVOICE_TEMPLATE_NO = @InvoiceTemplateNo,
                        DELIVERYNOTE_TEMPLATE_NO = @DeliveryNoteTemplateNo,
                        TRIPSHEET_TEMPLATE_NO = @TripSheetTemplateNo,
                        INVOICETYPE = @InvoiceType,
                        DNTYPE = @DnType,
                        TSTYPE = @TsType,
                        SAGEGL = @SageGl,
                        SAGECODE = @SageCode,
                        SAGEEXPCODE = @SageExpCode,
                        SOANALYSISCAT1 = @SoAnalysisCat1,
                        SOANALYSISCAT2 = @SoAnalysisCat2,
                        SOANALYSISCAT3 = @SoAnalysisCat3,
                        LOADCOUNTRYNO = @LoadCountryNo,
                        LOADPROVINCENO = @LoadProvinceNo,
                        LOADCITYNO = @LoadCityNo,
                        LOADINGNO = @LoadingNo,
                        OFFLOADCOUNTRYNO = @OffloadCountryNo,
                        OFFLOADPROVINCENO = @OffloadProvinceNo,
                        OFFLOADCITYNO = @OffloadCityNo,
                        OFFLOADINGNO = @OffloadingNo,
                        no_send_message = @NoSendMessage,
                        updated_at = NOW()
                    WHERE CONTRACTNO = @ContractNo;";

                // Each Y/N flag is "Y" when its boolean is true or its string twin is exactly "Y"
                // (case-sensitive, so "y" gives "N"), and "N" otherwise. ContractName and DebCode
                // are trimmed with no null check, so a null there throws into the 500 path.
                // AvgTons defaults to 34.0 and RoutePlan falls back to Notes. MaxLoadOrders of 0
                // with Slots 5 stores 5. A blank InvoiceType with InvoiceTemplateNo 3 stores "3";
                // DnType and TsType follow the same rule.
                await connection.ExecuteAsync(sql, new
                {
                    ContractNo = contractNo,
                    ContractName = request.ContractName.Trim(),
                    DebCode = request.DebCode.Trim(),
                    ClientLinkContract = linkId,
                    ShortDesc = request.ShortDesc ?? string.Empty,
                    AddDescription = request.AddDescription?.Trim() ?? string.Empty,
                    InvLoading = request.InvoiceOnLoadingQty ? "Y" : (request.InvLoading == "Y" ? "Y" : "N"),
                    InvOffloading = request.InvoiceOnOffloadingQty ? "Y" : (request.InvOffloading == "Y" ? "Y" : "N"),
                    StratRate = request.InvoiceStraightRate ? "Y" : (request.StratRate == "Y" ? "Y" : "N"),
                    ChgOffload = request.ChangeOffloadingInfo ? "Y" : (request.ChgOffload == "Y" ? "Y" : "N"),
                    ChgPrice = request.ChangeClientPrice ? "Y" : (request.ChgPrice == "Y" ? "Y" : "N"),
                    ChgSubPrice = request.ChangeSubPrice ? "Y" : (request.ChgSubPrice == "Y" ? "Y" : "N"),
                    PrintLc = request.PrintLoadConfirmation ? "Y" : (request.PrintLc == "Y" ? "Y" : "N"),
                    ChgLoad = request.ChangeLoadingInfo ? "Y" : (request.ChgLoad == "Y" ? "Y" : "N"),
                    PrintDn = request.PrintDeliveryNote ? "Y" : (request.PrintDn == "Y" ? "Y" : "N"),
                    PrintTs = request.PrintTripSheet ? "Y" : (request.PrintTs == "Y" ? "Y" : "N"),
                    OldLoadScreen = request.NoAdditionalInfoScreen ? "Y" : (request.OldLoadScreen == "Y" ? "Y" : "N"),
                    ShowBookings = request.ShowBookingScreen ? "Y" : (request.ShowBookings == "Y" ? "Y" : "N"),
                    ShowAdditional = request.ShowAdditionalScreen ? "Y" : (request.ShowAdditional == "Y" ? "Y" : "N"),
                    UseDocketInvNo = request.UseDocketNoForInvoiceNo ? "Y" : (request.UseDocketInvNo == "Y" ? "Y" : "N"),
                    LinkZeroMl = request.AllowZeroLoadLinkedOnML ? "Y" : (request.LinkZeroMl == "Y" ? "Y" : "N"),
                    AttachedEmail = request.AttachDocketsForEmail ? "Y" : (request.AttachedEmail == "Y" ? "Y" : "N"),
                    PostListedMl = request.PostListedMultiload ? "Y" : (request.PostListedMl == "Y" ? "Y" : "N"),
                    AvgTons = request.AvgTons ?? 34.0m,
                    PbsAvgQty = request.PbsAvgQty ?? 0.0m,
                    InvVat = request.CustomerInvoiceWithoutVat ? "Y" : (request.InvVat == "Y" ? "Y" : "N"),
                    SinvVat = request.SupplierInvoiceWithoutVat ? "Y" : (request.SinvVat == "Y" ? "Y" : "N"),
                    Completed = request.Completed ?? "N",
                    ContractType = request.ContractType ?? "SINGLE",
                    CommoditiesNo = commoditiesNo,
                    Distance = request.Distance ?? 0.0m,
                    MaxDriveTime = string.IsNullOrWhiteSpace(request.MaxDriveTime) ? "00:00" : request.MaxDriveTime.Trim(),
                    FuelConsumption = request.FuelConsumption ?? 0.0m,
                    RoutePlan = request.RoutePlan ?? request.Notes ?? string.Empty,
                    PaymentType = request.PaymentType,
                    PaymentTerms = request.PaymentTerms,
                    MaxLoadOrders = request.MaxLoadOrders > 0 ? request.MaxLoadOrders : request.Slots,
                    Slots = request.Slots,
                    Cutoff1 = request.Cutoff1,
                    Cutoff2 = request.Cutoff2,
                    CutoffPeriod1 = request.CutoffPeriod1,
                    CutoffPeriod2 = request.CutoffPeriod2,
                    VarianceType = request.VarianceType,
                    VarianceValue = request.VarianceValue ?? 0.0m,
                    InvoiceTemplateNo = request.InvoiceTemplateNo,
                    DeliveryNoteTemplateNo = request.DeliveryNoteTemplateNo,
                    TripSheetTemplateNo = request.TripSheetTemplateNo,
                    InvoiceType = string.IsNullOrWhiteSpace(request.InvoiceType) ? (request.InvoiceTemplateNo > 0 ? request.InvoiceTemplateNo.ToString() : "") : request.InvoiceType,
                    DnType = string.IsNullOrWhiteSpace(request.DnType) ? (request.DeliveryNoteTemplateNo > 0 ? request.DeliveryNoteTemplateNo.ToString() : "") : request.DnType,
                    TsType = string.IsNullOrWhiteSpace(request.TsType) ? (request.TripSheetTemplateNo > 0 ? request.TripSheetTemplateNo.ToString() : "") : request.TsType,
                    SageGl = request.SageGl ?? "N",
                    SageCode = request.SageCode ?? string.Empty,
                    SageExpCode = request.SageExpCode ?? string.Empty,
                    SoAnalysisCat1 = request.SoAnalysisCat1 ?? string.Empty,
                    SoAnalysisCat2 = request.SoAnalysisCat2 ?? string.Empty,
                    SoAnalysisCat3 = request.SoAnalysisCat3 ?? string.Empty,
                    LoadCountryNo = request.LoadCountryNo,
                    LoadProvinceNo = request.LoadProvinceNo,
                    LoadCityNo = request.LoadCityNo,
                    LoadingNo = request.LoadingNo,
                    OffloadCountryNo = request.OffloadCountryNo,
                    OffloadProvinceNo = request.OffloadProvinceNo,
                    OffloadCityNo = request.OffloadCityNo,
                    OffloadingNo = request.OffloadingNo,
                    NoSendMessage = request.NoSendMessageToggle ? "Y" : (request.NoSendMessage == "Y" ? "Y" : "N")
                }, transaction);

                // Multiload Contract Lines Happy Path Sync
                await connection.ExecuteAsync(
                    "DELETE FROM transport_contract_lines WHERE contractno = @ContractNo;",
                    new { ContractNo = contractNo }, transaction);

                // The delete just above runs for every contract type. A non-MULTI contract, or a
                // MULTI one sent without lines, therefore ends with no line rows. The MULTI test
                // ignores case, but ContractType was stored exactly as sent.
                if (string.Equals(request.ContractType, "MULTI", StringComparison.OrdinalIgnoreCase) && request.Lines != null && request.Lines.Any())
                {
                    // Line numbers restart at 1 on every save and follow request order, whatever
                    // numbers the deleted rows had.
                    int linenoCounter = 1;
                    foreach (var line in request.Lines)
                    {
                        await connection.ExecuteAsync(@"
                            INSERT INTO transport_contract_lines
                            (contractno, lineno, linename, loadingpoint, offloadingpoint, commodity, distance_km, costprice, subprice, dedprice, speprice, created_at, updated_at)
                            VALUES
                            (@ContractNo, @LineNo, @LineName, @LoadingPoint, @OffloadingPoint, @Commodity, @DistanceKm, @CostPrice, @SubPrice, @DedPrice, @SpePrice, NOW(), NOW());",
                            new
                            {
                                ContractNo = contractNo,
                                LineNo = linenoCounter++,
                                LineName = string.IsNullOrWhiteSpace(line.LineName) ? $"{request.ContractName} - Line {linenoCounter - 1}" : line.LineName,
                                LoadingPoint = line.LoadingPoint ?? string.Empty,
                                OffloadingPoint = line.OffloadingPoint ?? string.Empty,
                                Commodity = line.Commodity ?? string.Empty,
                                DistanceKm = line.DistanceKm,
                                CostPrice = line.CostPrice,
                                SubPrice = line.SubPrice > 0m ? line.SubPrice : line.CostPrice,
                                DedPrice = line.DedPrice > 0m ? line.DedPrice : line.CostPrice,
                                SpePrice = line.SpePrice > 0m ? line.SpePrice : line.CostPrice
                            }, transaction);
                    }
                }

                // Save Price History Changes
                await SavePriceHistoryAsync(connection, transaction, contractNo, request.PriceHistory,
                    request.CostPrice ?? 0, request.SubPrice ?? 0, request.DedPrice ?? 0, request.SpePrice ?? 0, request.KmsPrice ?? 0, request.TollPrice ?? 0,
                    request.EffectiveDate, currentUser);

                // Committed only after the update, the line rebuild and the price history have all
                // succeeded.
                transaction.Commit();

                // Runs after the commit, so it records only an update that was saved. The stored
                // row is passed as the before state and the raw request as the after state.
                await _auditService.LogAsync(entityName: "TransportContract", entityId: contractNo.ToString(), action: "UPDATE",
                    httpContext: HttpContext, preChangeValues: existing, postChangeValues: request, details: $"Updated transport contract #{contractNo} ('{request.ContractName}')");

                return Ok(new { success = true, message = $"Transport contract #{contractNo} updated successfully." });
            }
            catch (Exception ex)
            {
                // Discards any partial work, such as the updated row or deleted lines, then
                // returns 500 with the exception message appended.
                transaction.Rollback();
                return StatusCode(500, new { message = "Error updating transport contract: " + ex.Message });
            }
        }
    }
}
