/*
 * Creates, updates and deletes transport contracts over HTTP, using the contracts table, its route
 * lines in transport_contract_lines and its dated rates in contract_price_list. Create and Update
 * follow the same path inside one database transaction: check the name and customer code, resolve
 * the commodity against the list from FetchCommoditiesDynamicAsync, write the master row, write
 * route lines for MULTI contracts, then pass the price rows to SavePriceHistoryAsync before
 * committing. The audit entry is recorded only after the commit. Delete issues separate statements
 * on the connection with no transaction: it removes the contracts row first and, only if one was
 * removed, clears that contract's lines and price rows and marks any matching transport_contract
 * row as deleted and closed.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TransportContractsController : ControllerBase
{
    /// <summary>
    /// Inserts a new contract with its optional route lines and price rows, and returns its number.
    /// A 400 is returned for a missing name or customer code, or when the client link is already
    /// held by an open contract. A 500 carries the exception message.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateOrUpdateContractRequest request)
    {
        // Whitespace-only values count as missing. The check runs before any connection is
        // created, so a rejected request touches no database state.
        if (request == null || string.IsNullOrWhiteSpace(request.ContractName) || string.IsNullOrWhiteSpace(request.DebCode))
            return BadRequest(new { error = "Contract Name and Customer Code (DebCode) are required." });

        // The factory may hand back a connection that is already open. It is opened only when it
        // is not, so BeginTransaction always gets an open connection. The using declarations
        // dispose the transaction before the connection.
        using var connection = _dbConnectionFactory.CreateConnection();
        if (connection.State != ConnectionState.Open) connection.Open();

        // Every statement below passes this transaction. The early returns roll back explicitly,
        // and so does the catch block, so a failed request leaves no partial contract, lines or
        // prices.
        using var transaction = connection.BeginTransaction();
        try
        {
            await EnsureContractSchemaAsync(connection, transaction);

            // A positive ContractNo in the body is used exactly as sent. Zero or a negative value
            // asks the database for the next number.
            int newContractNo = request.ContractNo;
            if (newContractNo <= 0)
            {
                // The next number is the highest stored number plus one. For example, a highest
                // number of 120 gives 121. On an empty table, COALESCE turns the NULL maximum into
                // 0, giving 1.
                newContractNo = await connection.ExecuteScalarAsync<int>(
                    "SELECT COALESCE(MAX(CONTRACTNO), 0) FROM contracts;", transaction: transaction) + 1;
            }

            // A blank UserName becomes "SYSTEM", and a longer one keeps only its first 10
            // characters, so "administrator" becomes "administra". The value is used only as the
            // load and confirm user on newly inserted price rows.
            string safeUser = string.IsNullOrWhiteSpace(request.UserName) ? "SYSTEM" : (request.UserName.Length > 10 ? request.UserName.Substring(0, 10) : request.UserName);

            // Resolve Commodity Name to its dynamic NO
            int? commoditiesNo = request.CommoditiesNo;
            // Items in the commodity list are matched on their No and Name, and the list is read
            // through the same transaction as the rest of the request.
            var commodities = await FetchCommoditiesDynamicAsync(connection, transaction);
            // A positive commodity number takes priority. If it matches, request.Commodity is
            // overwritten with the list's name, so the audited request carries the resolved name,
            // and the number is kept whether or not it matched. The name is looked up only when no
            // positive number was sent. If nothing matches, commoditiesNo stays as sent (null,
            // zero or negative) and is stored that way.
            if (commoditiesNo.HasValue && commoditiesNo.Value > 0)
            {
                var match = commodities.FirstOrDefault(c => c.No == commoditiesNo.Value);
                if (match != null && !string.IsNullOrWhiteSpace(match.Name))
                    request.Commodity = match.Name;
            }
            else if (!string.IsNullOrWhiteSpace(request.Commodity))
            {
                // The match ignores case and surrounding spaces in the request's name, so " coal "
                // matches "Coal". The first entry with that name wins.
                var match = commodities.FirstOrDefault(c => c.Name.Equals(request.Commodity.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match != null && match.No > 0)
                    commoditiesNo = match.No;
            }

            // Check if this Client Link Contract (Contract No) is already assigned to another active contract
            int linkContractNo = string.IsNullOrWhiteSpace(request.ClientLinkContract) ? 0 : 
                                 (int.TryParse(request.ClientLinkContract, out int parsedLink) ? parsedLink : 0);
            
            // ClientLinkContract is blank or not a whole number, it becomes 0, so "305" gives 305
            // but "A305" gives 0. A value of 0 skips this uniqueness check and is stored as 0.
            if (linkContractNo > 0)
            {
                // The check only finds contracts with COMPLETED exactly 'N'. A link held by a
                // contract with any other COMPLETED value does not block the new contract.
                var existingLinkedContract = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT CONTRACTNO, CONTRACTNAME 
                        FROM contracts 
                        WHERE CLIENTLINKCONTRACT = @LinkId 
                          AND COMPLETED = 'N' 
                        LIMIT 1;", new { LinkId = linkContractNo }, transaction);

                if (existingLinkedContract != null)
                {
                    // Nothing has been written yet, and the rollback ends the transaction before
                    // the 400 is sent. The message names the contract that already holds the link.
                    transaction.Rollback();
                    return BadRequest(new { 
                        error = $"This Client Contract is already linked to Contract #{existingLinkedContract.CONTRACTNO} ({existingLinkedContract.CONTRACTNAME})." 
                    });
                }
            }

            // Every column in the list must line up with a parameter in VALUES, in the same
            // position. PBSAVGTONS is bound from PbsAvgQty. Both created_at and updated_at take
            // the database's NOW() rather than the application clock.
            string insertSql = @"
                    INSERT INTO contracts
                    (CONTRACTNO, CONTRACTNAME, DEBCODE, CLIENTLINKCONTRACT, SHORTDESC, ADDDESCRIPTION, INVLOADING, INVOFFLOADING, STRATERATE, CHGOFFLOAD, CHGPRICE, CHGSUBPRICE, PRINTLC, CHGLOAD, PRINTDN, PRINTTS, OLDLOADSCREEN, SHOWBOOKINGS, SHOWADDITIONAL, USEDOCKETINVNO, LINKZEROML, ATTACHEDEMAIL, POSTLISTEDML, AVGTONS, PBSAVGTONS, INVVAT, SINVVAT, COMPLETED, contract_type, COMMODITIESNO, DISTANCE, maxdrivetime, fuel_consumption, ROUTEPLAN, PAYMENTTYPE, PAYMENTTERMS, MAXLOADORDERS, slots, CUTOFF1, CUTOFF2, CUTOFFPERIOD1, CUTOFFPERIOD2, VARIANCETYPE, VARIANCEVALUE, INVOICE_TEMPLATE_NO, DELIVERYNOTE_TEMPLATE_NO, TRIPSHEET_TEMPLATE_NO, INVOICETYPE, DNTYPE, TSTYPE, SAGEGL, SAGECODE, SAGEEXPCODE, SOANALYSISCAT1, SOANALYSISCAT2, SOANALYSISCAT3,
                     LOADCOUNTRYNO, LOADPROVINCENO, LOADCITYNO, LOADINGNO, OFFLOADCOUNTRYNO, OFFLOADPROVINCENO, OFFLOADCITYNO, OFFLOADINGNO, no_send_message, created_at, updated_at)
                    VALUES
                    (@ContractNo, @ContractName, @DebCode, @ClientLinkContract, @ShortDesc, @AddDescription, @InvLoading, @InvOffloading, @StratRate, @ChgOffload, @ChgPrice, @ChgSubPrice, @PrintLc, @ChgLoad, @PrintDn, @PrintTs, @OldLoadScreen, @ShowBookings, @ShowAdditional, @UseDocketInvNo, @LinkZeroMl, @AttachedEmail, @PostListedMl, @AvgTons, @PbsAvgQty, @InvVat, @SinvVat, @Completed, @ContractType, @CommoditiesNo, @Distance, @MaxDriveTime, @FuelConsumption, @RoutePlan, @PaymentType, @PaymentTerms, @MaxLoadOrders, @Slots, @Cutoff1, @Cutoff2, @CutoffPeriod1, @CutoffPeriod2, @VarianceType, @VarianceValue, @InvoiceTemplateNo, @DeliveryNoteTemplateNo, @TripSheetTemplateNo, @InvoiceType, @DnType, @TsType, @SageGl, @SageCode, @SageExpCode, @SoAnalysisCat1, @SoAnalysisCat2, @SoAnalysisCat3,
                     @LoadCountryNo, @LoadProvinceNo, @LoadCityNo, @LoadingNo, @OffloadCountryNo, @OffloadProvinceNo, @OffloadCityNo, @OffloadingNo, @NoSendMessage, NOW(), NOW());";

            // Each Y/N column is "Y" when its boolean property is true or its string twin is
            // exactly "Y". Anything else, including "y" or null, gives "N"; for example
            // InvoiceOnLoadingQty false with InvLoading "Y" stores "Y". A non-positive
            // MaxLoadOrders falls back to Slots. A blank InvoiceType, DnType or TsType falls back
            // to its template number as text (template 7 gives "7") or to an empty string when
            // that number is zero or less. RoutePlan falls back to Notes, and MaxDriveTime to
            // "00:00".
            await connection.ExecuteAsync(insertSql, new
            {
                ContractNo = newContractNo,
                ContractName = request.ContractName.Trim(),
                DebCode = request.DebCode.Trim(),
                ClientLinkContract = linkContractNo,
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
                RoutePlan = request.RoutePlan ?? (request.Notes ?? string.Empty),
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
                InvoiceType = string.IsNullOrWhiteSpace(request.InvoiceType) ? (request.InvoiceTemplateNo > 0 ? request.InvoiceTemplateNo.ToString() : string.Empty) : request.InvoiceType,
                DnType = string.IsNullOrWhiteSpace(request.DnType) ? (request.DeliveryNoteTemplateNo > 0 ? request.DeliveryNoteTemplateNo.ToString() : string.Empty) : request.DnType,
                TsType = string.IsNullOrWhiteSpace(request.TsType) ? (request.TripSheetTemplateNo > 0 ? request.TripSheetTemplateNo.ToString() : string.Empty) : request.TsType,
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

            // 2. Persist Multi-Route Lines (transport_contract_lines)
            var linesToInsert = new List<ContractLineDto>();
            // A null ContractType is treated as "SINGLE", matching the default used by the insert
            // above.
            if ((request.ContractType ?? "SINGLE").Equals("MULTI", StringComparison.OrdinalIgnoreCase))
            {
                // Route lines are written only for a MULTI contract, compared without regard to
                // case, that has at least one line. SINGLE contracts and empty lists get no line
                // rows.
                if (request.Lines != null && request.Lines.Any())
                {
                    // Line numbers are assigned from 1 in list order. Any numbering carried by the
                    // incoming DTOs is not used.
                    int lineNoCounter = 1;
                    foreach (var line in request.Lines)
                    {
                        // The statement text is the same on every iteration. Only the parameter
                        // object changes per line.
                        string insertLineSql = @"
                            INSERT INTO transport_contract_lines
                            (contractno, lineno, linename, loadingpoint, offloadingpoint, commodity, distance_km, costprice, subprice, dedprice, speprice, created_at, updated_at)
                            VALUES
                            (@ContractNo, @LineNo, @LineName, @LoadingPoint, @OffloadingPoint, @Commodity, @DistanceKm, @CostPrice, @SubPrice, @DedPrice, @SpePrice, NOW(), NOW());";

                        await connection.ExecuteAsync(insertLineSql, new
                        {
                            ContractNo = newContractNo,
                            LineNo = lineNoCounter++,
                            LineName = string.IsNullOrWhiteSpace(line.LineName) ? $"{request.ContractName} - Line {lineNoCounter - 1}" : line.LineName,
                            LoadingPoint = line.LoadingPoint ?? string.Empty,
                            OffloadingPoint = line.OffloadingPoint ?? string.Empty,
                            Commodity = line.Commodity ?? string.Empty,
                            DistanceKm = line.DistanceKm,
                            CostPrice = line.CostPrice,
                            SubPrice = line.SubPrice > 0 ? line.SubPrice : line.CostPrice,
                            DedPrice = line.DedPrice > 0 ? line.DedPrice : line.CostPrice,
                            SpePrice = line.SpePrice > 0 ? line.SpePrice : line.CostPrice
                        }, transaction);
                        // This list only supplies the line count for the audit text and the
                        // response message. It holds the incoming DTOs, not the defaulted values
                        // that were stored.
                        linesToInsert.Add(line);
                    }
                }
            }

            // 3. Save Price History
            await SavePriceHistoryAsync(
                connection,
                transaction,
                newContractNo,
                request.PriceHistory,
                request.CostPrice ?? 0m,
                request.SubPrice ?? 0m,
                request.DedPrice ?? 0m,
                request.SpePrice ?? 0m,
                request.KmsPrice ?? 0m,
                request.TollPrice ?? 0m,
                request.EffectiveDate,
                safeUser);

            // The commit comes after the price history save, so the master row, lines and prices
            // become visible together. SavePriceHistoryAsync received zero for every missing flat
            // price and EffectiveDate as the start of any generated default row.
            transaction.Commit();

            // 4. Register to Unified SYS_AUDIT_LOG
            await _auditService.LogAsync(
                entityName: "TransportContract",
                entityId: newContractNo.ToString(),
                action: "CREATE",
                httpContext: HttpContext,
                postChangeValues: request,
                details: $"Created {request.ContractType} transport contract #{newContractNo} ('{request.ContractName}') for customer {request.DebCode} with {linesToInsert.Count} route line(s)."
            );

            // The reported count is the number of line rows written, which is 0 for a SINGLE
            // contract.
            return Ok(new { success = true, contractNo = newContractNo, message = $"Transport contract #{newContractNo} created successfully with {linesToInsert.Count} route line(s)." });
        }
        catch (Exception ex)
        {
            // Any exception from the steps before the commit undoes everything written since
            // BeginTransaction, and the exception text goes back in the 500 body.
            transaction.Rollback();
            return StatusCode(500, new { error = "Error creating transport contract: " + ex.Message });
        }
    }

    /// <summary>
    /// Overwrites an existing contract identified by the route number. ContractNo in the body is
    /// not used here. Lines are replaced wholesale, and the price rows are reconciled against the
    /// submitted history.
    /// </summary>
    [HttpPut("{contractNo}")]
    public async Task<IActionResult> Update(int contractNo, [FromBody] CreateOrUpdateContractRequest request)
    {
        // The same required-field check as Create, run before any database work.
        if (request == null || string.IsNullOrWhiteSpace(request.ContractName) || string.IsNullOrWhiteSpace(request.DebCode))
            return BadRequest(new { error = "Contract Name and Customer Code (DebCode) are required." });

        using var connection = _dbConnectionFactory.CreateConnection();
        if (connection.State != ConnectionState.Open) connection.Open();

        using var transaction = connection.BeginTransaction();
        try
        {
            await EnsureContractSchemaAsync(connection, transaction);
            // safeUser follows the same blank-to-"SYSTEM" and 10-character rule as Create. The
            // SELECT * below runs before the UPDATE in the same transaction, so the audit receives
            // the row as it stood. It is null when the contract does not exist, but the 404 path
            // returns before the audit would use it.
            string safeUser = string.IsNullOrWhiteSpace(request.UserName) ? "SYSTEM" : (request.UserName.Length > 10 ? request.UserName.Substring(0, 10) : request.UserName);

            // Fetch previous state for audit trail diffing
            var oldValues = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM contracts WHERE CONTRACTNO = @ContractNo LIMIT 1;",
                new { ContractNo = contractNo }, transaction);

            // Resolve Commodity Name to its dynamic NO
            int? commoditiesNo = request.CommoditiesNo;
            // Commodity resolution follows the same rules as Create: a positive number wins and
            // renames the request's commodity, and otherwise the name is looked up
            // case-insensitively to find the number.
            var commodities = await FetchCommoditiesDynamicAsync(connection, transaction);
            if (commoditiesNo.HasValue && commoditiesNo.Value > 0)
            {
                var match = commodities.FirstOrDefault(c => c.No == commoditiesNo.Value);
                if (match != null && !string.IsNullOrWhiteSpace(match.Name))
                    request.Commodity = match.Name;
            }
            else if (!string.IsNullOrWhiteSpace(request.Commodity))
            {
                var match = commodities.FirstOrDefault(c => c.Name.Equals(request.Commodity.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match != null && match.No > 0)
                    commoditiesNo = match.No;
            }

            // 1. Update Master Record
            string updateSql = @"
                    UPDATE contracts
                    SET CONTRACTNAME = @ContractName, DEBCODE = @DebCode, CLIENTLINKCONTRACT = @ClientLinkContract,
                        SHORTDESC = @ShortDesc, ADDDESCRIPTION = @AddDescription, INVLOADING = @InvLoading,
                        INVOFFLOADING = @InvOffloading, STRATERATE = @StratRate, CHGOFFLOAD = @ChgOffload,
                        CHGPRICE = @ChgPrice, CHGSUBPRICE = @ChgSubPrice, PRINTLC = @PrintLc, CHGLOAD = @ChgLoad,
                        PRINTDN = @PrintDn, PRINTTS = @PrintTs, OLDLOADSCREEN = @OldLoadScreen, SHOWBOOKINGS = @ShowBookings,
                        SHOWADDITIONAL = @ShowAdditional, USEDOCKETINVNO = @UseDocketInvNo, LINKZEROML = @LinkZeroMl,
                        ATTACHEDEMAIL = @AttachedEmail, POSTLISTEDML = @PostListedMl, AVGTONS = @AvgTons,
                        PBSAVGTONS = @PbsAvgQty, INVVAT = @InvVat, SINVVAT = @SinvVat, COMPLETED = @Completed,
                        contract_type = @ContractType, COMMODITIESNO = @CommoditiesNo, DISTANCE = @Distance,
                        maxdrivetime = @MaxDriveTime, fuel_consumption = @FuelConsumption, ROUTEPLAN = @RoutePlan,
                        PAYMENTTYPE = @PaymentType, PAYMENTTERMS = @PaymentTerms, MAXLOADORDERS = @MaxLoadOrders,
                        slots = @Slots, CUTOFF1 = @Cutoff1, CUTOFF2 = @Cutoff2, CUTOFFPERIOD1 = @CutoffPeriod1,
                        CUTOFFPERIOD2 = @CutoffPeriod2, VARIANCETYPE = @VarianceType, VARIANCEVALUE = @VarianceValue,
                        INVOICE_TEMPLATE_NO = @InvoiceTemplateNo, DELIVERYNOTE_TEMPLATE_NO = @DeliveryNoteTemplateNo,
                        TRIPSHEET_TEMPLATE_NO = @TripSheetTemplateNo, INVOICETYPE = @InvoiceType, DNTYPE = @DnType,
                        TSTYPE = @TsType, SAGEGL = @SageGl, SAGECODE = @SageCode, SAGEEXPCODE = @SageExpCode,
                        SOANALYSISCAT1 = @SoAnalysisCat1, SOANALYSISCAT2 = @SoAnalysisCat2, SOANALYSISCAT3 = @SoAnalysisCat3,
                        LOADCOUNTRYNO = @LoadCountryNo, LOADPROVINCENO = @LoadProvinceNo, LOADCITYNO = @LoadCityNo, LOADINGNO = @LoadingNo,
                        OFFLOADCOUNTRYNO = @OffloadCountryNo, OFFLOADPROVINCENO = @OffloadProvinceNo, OFFLOADCITYNO = @OffloadCityNo, OFFLOADINGNO = @OffloadingNo,
                        no_send_message = @NoSendMessage, updated_at = NOW()
                    WHERE CONTRACTNO = @ContractNo;";

            // Every column is overwritten. Fields left out of the body therefore take the same
            // defaults as Create instead of keeping their stored values; for example, a missing
            // AvgTons resets to 34 and a missing Completed resets to "N". ClientLinkContract is
            // parsed the same way as in Create, with blank or non-numeric text giving 0.
            int rows = await connection.ExecuteAsync(updateSql, new
            {
                ContractNo = contractNo,
                ContractName = request.ContractName.Trim(),
                DebCode = request.DebCode.Trim(),
                ClientLinkContract = string.IsNullOrWhiteSpace(request.ClientLinkContract) ? 0 : (int.TryParse(request.ClientLinkContract, out int parsedLink) ? parsedLink : 0),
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
                RoutePlan = request.RoutePlan ?? (request.Notes ?? string.Empty),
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
                InvoiceType = string.IsNullOrWhiteSpace(request.InvoiceType) ? (request.InvoiceTemplateNo > 0 ? request.InvoiceTemplateNo.ToString() : string.Empty) : request.InvoiceType,
                DnType = string.IsNullOrWhiteSpace(request.DnType) ? (request.DeliveryNoteTemplateNo > 0 ? request.DeliveryNoteTemplateNo.ToString() : string.Empty) : request.DnType,
                TsType = string.IsNullOrWhiteSpace(request.TsType) ? (request.TripSheetTemplateNo > 0 ? request.TripSheetTemplateNo.ToString() : string.Empty) : request.TsType,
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

            // No matching row means the number is unknown. The transaction is rolled back and a
            // 404 is returned before any lines or prices are touched.
            if (rows == 0)
            {
                transaction.Rollback();
                return NotFound(new { error = $"Contract #{contractNo} not found." });
            }

            // 2. Update Multi-Route Lines: Delete old and insert current
            await connection.ExecuteAsync("DELETE FROM transport_contract_lines WHERE contractno = @ContractNo;", new { ContractNo = contractNo }, transaction);

            // Existing lines were just deleted for every contract type. Switching a contract to
            // SINGLE, or sending MULTI with no lines, therefore leaves it with no line rows, and
            // surviving lines are renumbered from 1 in the submitted order.
            var linesToInsert = new List<ContractLineDto>();
            // A null ContractType is treated as "SINGLE", matching the default used by the master
            // update.
            if ((request.ContractType ?? "SINGLE").Equals("MULTI", StringComparison.OrdinalIgnoreCase))
            {
                // Lines are inserted only when the list is non-null and has at least one entry.
                if (request.Lines != null && request.Lines.Any())
                {
                    // The counter starts at 1 for each update, because the old rows were removed
                    // above.
                    int lineNoCounter = 1;
                    foreach (var line in request.Lines)
                    {
                        string insertLineSql = @"
                            INSERT INTO transport_contract_lines
                            (contractno, lineno, linename, loadingpoint, offloadingpoint, commodity, distance_km, costprice, subprice, dedprice, speprice, created_at, updated_at)
                            VALUES
                            (@ContractNo, @LineNo, @LineName, @LoadingPoint, @OffloadingPoint, @Commodity, @DistanceKm, @CostPrice, @SubPrice, @DedPrice, @SpePrice, NOW(), NOW());";

                        // Each line uses the same name and price fallbacks as Create: an unnamed
                        // line gets "<ContractName> - Line <n>", and zero or negative sub, ded and
                        // special prices copy CostPrice.
                        await connection.ExecuteAsync(insertLineSql, new
                        {
                            ContractNo = contractNo,
                            LineNo = lineNoCounter++,
                            LineName = string.IsNullOrWhiteSpace(line.LineName) ? $"{request.ContractName} - Line {lineNoCounter - 1}" : line.LineName,
                            LoadingPoint = line.LoadingPoint ?? string.Empty,
                            OffloadingPoint = line.OffloadingPoint ?? string.Empty,
                            Commodity = line.Commodity ?? string.Empty,
                            DistanceKm = line.DistanceKm,
                            CostPrice = line.CostPrice,
                            SubPrice = line.SubPrice > 0 ? line.SubPrice : line.CostPrice,
                            DedPrice = line.DedPrice > 0 ? line.DedPrice : line.CostPrice,
                            SpePrice = line.SpePrice > 0 ? line.SpePrice : line.CostPrice
                        }, transaction);
                        // As in Create, the collected lines only feed the count in the audit
                        // details.
                        linesToInsert.Add(line);
                    }
                }
            }

            // 3. Update Price History
            await SavePriceHistoryAsync(
                connection,
                transaction,
                contractNo,
                request.PriceHistory,
                request.CostPrice ?? 0m,
                request.SubPrice ?? 0m,
                request.DedPrice ?? 0m,
                request.SpePrice ?? 0m,
                request.KmsPrice ?? 0m,
                request.TollPrice ?? 0m,
                request.EffectiveDate,
                safeUser);

            // The master row, line replacement and price reconciliation are committed together.
            // The audit entry that follows pairs the pre-update row with the incoming request.
            transaction.Commit();

            // 4. Register to Unified SYS_AUDIT_LOG
            await _auditService.LogAsync(
                entityName: "TransportContract",
                entityId: contractNo.ToString(),
                action: "UPDATE",
                httpContext: HttpContext,
                preChangeValues: oldValues,
                postChangeValues: request,
                details: $"Updated {request.ContractType} transport contract #{contractNo} ('{request.ContractName}') for customer {request.DebCode} with {linesToInsert.Count} route line(s)."
            );

            // Unlike Create, the success message does not include the line count.
            return Ok(new { success = true, contractNo = contractNo, message = $"Transport contract #{contractNo} updated successfully." });
        }
        catch (Exception ex)
        {
            // The rollback discards the master update, the line deletion and insertion, and any
            // price changes made before the exception.
            transaction.Rollback();
            return StatusCode(500, new { error = "Error updating transport contract: " + ex.Message });
        }
    }

    private Task EnsureContractSchemaAsync(IDbConnection connection, IDbTransaction? transaction = null) => Task.CompletedTask;

    /// <summary>
    /// Reconciles the stored price rows for one contract with a submitted list. It runs entirely on
    /// the caller's transaction and never commits. The list is sorted by start date and the end
    /// dates are chained, stored rows missing from the list are deleted, rows the contract still
    /// has are updated, and every other row is inserted.
    /// </summary>
    private async Task SavePriceHistoryAsync(
        IDbConnection connection,
        IDbTransaction? transaction,
        int contractNo,
        List<ContractPriceHistoryDto>? priceHistory,
        decimal defaultCost,
        decimal defaultSub,
        decimal defaultDed,
        decimal defaultSpe,
        decimal defaultKms,
        decimal defaultToll,
        DateTime defaultStartDate,
        string user)
    {
        await EnsureContractSchemaAsync(connection, transaction);

        // When no history is sent, one row is built from the flat prices. Because that row has no
        // stored AUTONO, every existing price row for the contract is deleted below and replaced
        // by this single open-ended row. On Update, omitting PriceHistory therefore collapses the
        // whole price history to one row.
        if (priceHistory == null || priceHistory.Count == 0)
        {
            // Generate an initial default row representing the current/standard rates activated on the effective date
            priceHistory = new List<ContractPriceHistoryDto>
            {
                new ContractPriceHistoryDto
                {
                    // The generated row starts on the date part of the effective date and is
                    // marked confirmed. AutoNo is not assigned here, so the row goes through the
                    // insert branch.
                    ContractNo = contractNo,
                    StartDate = defaultStartDate.Date,
                    EndDate = new DateTime(9999, 12, 31),
                    CostPrice = defaultCost,
                    SubPrice = defaultSub,
                    DedPrice = defaultDed,
                    SpePrice = defaultSpe,
                    KmsPrice = defaultKms,
                    TollPrice = defaultToll,
                    Confirmed = true
                }
            };
        }

        // Each window ends the day before the next one starts, overwriting any EndDate that was
        // sent. For example, windows starting on day 10 and day 20 give the first an end of day
        // 19. ContractPriceHistoryDto must be a class for these assignments to compile, so the new
        // end dates are also written into the request's own objects and appear in the audited
        // request.
        var sortedHistory = priceHistory.OrderBy(p => p.StartDate).ToList();
        for (int i = 0; i < sortedHistory.Count; i++)
        {
            if (i < sortedHistory.Count - 1)
            {
                sortedHistory[i].EndDate = sortedHistory[i + 1].StartDate.AddDays(-1);
            }
            else
            {
                // For the final (latest) window, if endDate is not specified or is before the year 2000, default it to 9999-12-31
                if (sortedHistory[i].EndDate == DateTime.MinValue || sortedHistory[i].EndDate.Year < 2000)
                {
                    sortedHistory[i].EndDate = new DateTime(9999, 12, 31);
                }
            }
        }

        // These are the AUTONO keys currently stored for this contract. They decide both which
        // rows get deleted and which incoming rows count as updates.
        string selectSql = "SELECT AUTONO FROM contract_price_list WHERE CONTRACTNO = @ContractNo;";
        var existingIds = (await connection.QueryAsync<int>(selectSql, new { ContractNo = contractNo }, transaction)).ToHashSet();

        // Only positive AutoNo values count as references to stored rows. Stored keys not
        // referenced by any incoming row are removed; for example, stored keys {4, 5, 6} against
        // incoming {4, 6, 0} delete 5.
        var currentIds = sortedHistory.Where(p => p.AutoNo > 0).Select(p => p.AutoNo).ToHashSet();
        var idsToDelete = existingIds.Except(currentIds).ToList();

        if (idsToDelete.Count > 0)
        {
            // Dapper expands the list parameter into one placeholder per id. The statement is
            // skipped when there is nothing to delete.
            await connection.ExecuteAsync("DELETE FROM contract_price_list WHERE AUTONO IN @Ids;", new { Ids = idsToDelete }, transaction);
        }

        foreach (var row in sortedHistory)
        {
            // The boolean Confirmed is stored as "Y" or "N".
            string confirmedStr = row.Confirmed ? "Y" : "N";
            // An update needs a positive AutoNo that belongs to this contract's stored rows. A
            // positive AutoNo from another contract is not in existingIds, so that row is inserted
            // as a new row for this contract instead.
            if (row.AutoNo > 0 && existingIds.Contains(row.AutoNo))
            {
                string updateSql = @"
                        UPDATE contract_price_list
                        SET STARTDATE = @StartDate,
                            ENDDATE = @EndDate,
                            COSTPRICE = @CostPrice,
                            SUBPRICE = @SubPrice,
                            DEDPRICE = @DedPrice,
                            SPEPRICE = @SpePrice,
                            KMSPRICE = @KmsPrice,
                            TOLLPRICE = @TollPrice,
                            CONFIREMED = @Confirmed
                        WHERE AUTONO = @AutoNo;";
                // The update rewrites dates, prices and the confirmed flag but leaves the load and
                // confirm stamp columns as they were.
                await connection.ExecuteAsync(updateSql, new
                {
                    AutoNo = row.AutoNo,
                    StartDate = row.StartDate.Date,
                    EndDate = row.EndDate.Date,
                    CostPrice = row.CostPrice,
                    SubPrice = row.SubPrice,
                    DedPrice = row.DedPrice,
                    SpePrice = row.SpePrice,
                    KmsPrice = row.KmsPrice,
                    TollPrice = row.TollPrice,
                    Confirmed = confirmedStr
                }, transaction);
            }
            else
            {
                // New rows get NOW() as both the load and confirm time and the truncated user as
                // both the loader and confirmer, whatever the Confirmed flag is.
                string insertSql = @"
                        INSERT INTO contract_price_list
                        (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, KMSPRICE, TOLLPRICE, CONFIREMED, PRICELOADDATE, PRICELOADBY, PRICECONFIRMDATE, PRICECONFIRMBY)
                        VALUES
                        (@ContractNo, @StartDate, @EndDate, @CostPrice, @SubPrice, @DedPrice, @SpePrice, @KmsPrice, @TollPrice, @Confirmed, NOW(), @User, NOW(), @User);";
                // Dates are stored as date parts only, so any time of day on StartDate or EndDate
                // is dropped.
                await connection.ExecuteAsync(insertSql, new
                {
                    ContractNo = contractNo,
                    StartDate = row.StartDate.Date,
                    EndDate = row.EndDate.Date,
                    CostPrice = row.CostPrice,
                    SubPrice = row.SubPrice,
                    DedPrice = row.DedPrice,
                    SpePrice = row.SpePrice,
                    KmsPrice = row.KmsPrice,
                    TollPrice = row.TollPrice,
                    Confirmed = confirmedStr,
                    User = user
                }, transaction);
            }
        }
    }

    /// <summary>
    /// Removes a contract by number, together with its route lines and price rows. It also clears
    /// future history entries and flags any matching transport_contract row as deleted and closed.
    /// A 404 is returned when no contracts row exists.
    /// </summary>
    [HttpDelete("{contractNo}")]
    public async Task<IActionResult> Delete(int contractNo)
    {
        // The connection is opened only if the factory returned it closed. No transaction is
        // started, so each statement below takes effect when it runs.
        using var connection = _dbConnectionFactory.CreateConnection();
        if (connection.State != ConnectionState.Open) connection.Open();

        try
        {
            string deleteSql = "DELETE FROM contracts WHERE CONTRACTNO = @ContractNo;";
            // The contracts row is removed first. Lines and price rows for this number are
            // deleted once the contract is known to exist.
            int rows = await connection.ExecuteAsync(deleteSql, new { ContractNo = contractNo });

            // When no contracts row was removed, the method returns 404 before any other table is
            // touched.
            if (rows == 0)
                return NotFound(new { error = $"Contract #{contractNo} not found." });

            // Line and price rows are removed by contract number after the master row, and either
            // table may have no rows for it.
            await connection.ExecuteAsync("DELETE FROM transport_contract_lines WHERE contractno = @ContractNo;", new { ContractNo = contractNo });
            await connection.ExecuteAsync("DELETE FROM contract_price_list WHERE CONTRACTNO = @ContractNo;", new { ContractNo = contractNo });

            // Fetch transport_contract ID for clean history closure/deletion
            var tcId = await connection.QueryFirstOrDefaultAsync<int?>(
                "SELECT ID FROM transport_contract WHERE contractNo = @ContractNo LIMIT 1;",
                new { ContractNo = contractNo });

            // transport_contract is looked up by the same contract number. When it has no row,
            // only the contracts row and its lines and price rows are deleted.
            if (tcId != null)
            {
                // Delete future contract overrides in this series
                string deleteHistorySql = "DELETE FROM transport_contract_history WHERE contractId = @ContractId AND effectiveDate > NOW();";
                // Only history entries with an effectiveDate later than the database's current
                // time are removed. Past and current entries stay with the soft-deleted record.
                await connection.ExecuteAsync(deleteHistorySql, new { ContractId = tcId });

                // Soft delete in transport_contract
                string updateTcSql = @"
                    UPDATE transport_contract 
                    SET isDeleted = 'Y', 
                        active = 'CLOSED', 
                        updatedAt = NOW() 
                    WHERE ID = @ContractId;";
                // The transport_contract row is kept but flagged with isDeleted 'Y' and active
                // 'CLOSED', and its updatedAt is set to the database time.
                await connection.ExecuteAsync(updateTcSql, new { ContractId = tcId });
            }

            // Register to Unified SYS_AUDIT_LOG
            await _auditService.LogAsync(
                entityName: "TransportContract",
                entityId: contractNo.ToString(),
                action: "DELETE",
                httpContext: HttpContext,
                postChangeValues: new { ContractNo = contractNo, Message = "Transport contract deleted" },
                details: $"Deleted transport contract #{contractNo} from the system."
            );

            // The audit entry is written after every delete and update above has run, and it
            // records only the contract number and a fixed message as post-change values.
            return Ok(new { success = true, message = $"Contract #{contractNo} deleted successfully." });
        }
        catch (Exception ex)
        {
            // Any exception, including one from the audit call, produces a 500 with the exception
            // message in the body.
            return StatusCode(500, new { error = "Error deleting contract: " + ex.Message });
        }
    }
}
