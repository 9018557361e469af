/*
 * Serves one transport contract by number, enriched for display. It loads the contract row with
 * SQL defaults already applied, then resolves names: the commodity through
 * FetchCommoditiesDynamicAsync, the payment terms description, and eight location ids through
 * in-memory dictionaries built from full lookup tables. It then attaches the ordered contract
 * lines and the price history, and copies the chosen rate onto the contract's price fields. Every
 * query and helper call uses the one connection opened at the start, which is disposed when the
 * method returns.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        /// <summary>
        /// Answers GET on the controller's route plus an integer contract number; a segment that is
        /// not an integer does not bind to this parameter.
        /// </summary>
        [HttpGet("{contractNo}")]
        public async Task<IActionResult> GetById(int contractNo)
        {
            // Disposed at the end of the method by the using declaration, so the helpers below
            // must finish with it before GetById returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // COALESCE gives most nullable columns a default in SQL: 'N' for the Y/N flags, 0 for
            // numbers and 34.0 for AvgTons. The LEFT JOIN keeps a contract with no matching
            // client, and DebName then falls back to the raw DEBCODE. Commodity is selected as an
            // empty string and filled in later. The location ids are not coalesced, so they can
            // arrive as null.
            const string contractSql = @"
                SELECT 
                    c.CONTRACTNO AS ContractNo,
                    c.CONTRACTNAME AS ContractName,
                    c.DEBCODE AS DebCode,
                    COALESCE(cl.DEB_NAME, c.DEBCODE) AS DebName,
                    COALESCE(c.CLIENTLINKCONTRACT, 0) AS ClientLinkContract,
                    c.SHORTDESC AS ShortDesc,
                    c.INVLOADING AS InvLoading,
                    c.INVOFFLOADING AS InvOffloading,
                    COALESCE(c.STRATERATE, 'N') AS StratRate,
                    COALESCE(c.CHGOFFLOAD, 'N') AS ChgOffload,
                    COALESCE(c.CHGPRICE, 'N') AS ChgPrice,
                    COALESCE(c.CHGSUBPRICE, 'N') AS ChgSubPrice,
                    COALESCE(c.PRINTLC, 'N') AS PrintLc,
                    COALESCE(c.CHGLOAD, 'N') AS ChgLoad,
                    COALESCE(c.PRINTDN, 'N') AS PrintDn,
                    COALESCE(c.PRINTTS, 'N') AS PrintTs,
                    COALESCE(c.OLDLOADSCREEN, 'N') AS OldLoadScreen,
                    COALESCE(c.SHOWBOOKINGS, 'N') AS ShowBookings,
                    COALESCE(c.SHOWADDITIONAL, 'N') AS ShowAdditional,
                    COALESCE(c.USEDOCKETINVNO, 'N') AS UseDocketInvNo,
                    COALESCE(c.LINKZEROML, 'N') AS LinkZeroMl,
                    COALESCE(c.ATTACHEDEMAIL, 'N') AS AttachedEmail,
                    COALESCE(c.POSTLISTEDML, 'N') AS PostListedMl,
                    COALESCE(c.AVGTONS, 34.0) AS AvgTons,
                    COALESCE(c.PBSAVGTONS, 0.0) AS PbsAvgQty,
                    COALESCE(c.INVVAT, 'N') AS InvVat,
                    COALESCE(c.SINVVAT, 'N') AS SinvVat,
                    COALESCE(c.COMPLETED, 'N') AS Completed,
                    COALESCE(c.contract_type, 'SINGLE') AS ContractType,
                    c.COMMODITIESNO AS CommoditiesNo,
                    '' AS Commodity,
                    COALESCE(c.DISTANCE, 0.0) AS Distance,
                    COALESCE(c.maxdrivetime, '00:00') AS MaxDriveTime,
                    COALESCE(c.fuel_consumption, 0.0) AS FuelConsumption,
                    c.notes AS Notes,
                    COALESCE(c.PAYMENTTYPE, 0) AS PaymentType,
                    COALESCE(c.PAYMENTTERMS, 0) AS PaymentTerms,
                    COALESCE(c.slots, 0) AS Slots,
                    COALESCE(c.CUTOFF1, 0) AS Cutoff1,
                    COALESCE(c.CUTOFF2, 0) AS Cutoff2,
                    COALESCE(c.CUTOFFPERIOD1, 0) AS CutoffPeriod1,
                    COALESCE(c.CUTOFFPERIOD2, 0) AS CutoffPeriod2,
                    COALESCE(c.VARIANCETYPE, 0) AS VarianceType,
                    COALESCE(c.VARIANCEVALUE, 0.0) AS VarianceValue,
                    COALESCE(c.INVOICE_TEMPLATE_NO, 0) AS InvoiceTemplateNo,
                    COALESCE(c.DELIVERYNOTE_TEMPLATE_NO, 0) AS DeliveryNoteTemplateNo,
                    COALESCE(c.TRIPSHEET_TEMPLATE_NO, 0) AS TripSheetTemplateNo,
                    COALESCE(c.INVOICETYPE, '') AS InvoiceType,
                    COALESCE(c.DNTYPE, '') AS DnType,
                    COALESCE(c.TSTYPE, '') AS TsType,
                    COALESCE(c.SAGEGL, 'N') AS SageGl,
                    COALESCE(c.SAGECODE, '') AS SageCode,
                    COALESCE(c.SAGEEXPCODE, '') AS SageExpCode,
                    COALESCE(c.SOANALYSISCAT1, '') AS SoAnalysisCat1,
                    COALESCE(c.SOANALYSISCAT2, '') AS SoAnalysisCat2,
                    COALESCE(c.SOANALYSISCAT3, '') AS SoAnalysisCat3,
                    c.LOADCOUNTRYNO AS LoadCountryNo,
                    c.LOADPROVINCENO AS LoadProvinceNo,
                    c.LOADCITYNO AS LoadCityNo,
                    c.LOADINGNO AS LoadingNo,
                    c.OFFLOADCOUNTRYNO AS OffloadCountryNo,
                    c.OFFLOADPROVINCENO AS OffloadProvinceNo,
                    c.OFFLOADCITYNO AS OffloadCityNo,
                    c.OFFLOADINGNO AS OffloadingNo,
                    COALESCE(c.no_send_message, 'N') AS NoSendMessage,
                    c.created_at AS CreatedAt
                FROM contracts c
                LEFT JOIN clients cl ON c.DEBCODE = cl.DEB_CODE
                WHERE c.CONTRACTNO = @ContractNo
                LIMIT 1;";

            // Dapper maps each column alias onto the DTO property of the same name and returns
            // null when no contract has this number.
            var contract = await connection.QueryFirstOrDefaultAsync<TransportContractDto>(
                contractSql,
                new { ContractNo = contractNo }
            );

            if (contract == null)
            {
                return NotFound(new { message = $"Contract #{contractNo} not found." });
            }

            // Only a positive commodity number triggers the lookup; null, zero or a negative
            // number leaves Commodity as the empty string from the SQL.
            if (contract.CommoditiesNo.HasValue && contract.CommoditiesNo > 0)
            {
                // Loads the whole commodity list and searches it in memory. If no entry matches or
                // its name is blank, Commodity stays empty.
                var commodities = await FetchCommoditiesDynamicAsync(connection);
                var matchedCommodity = commodities.FirstOrDefault(c => c.No == contract.CommoditiesNo.Value);
                if (matchedCommodity is not null && !string.IsNullOrWhiteSpace(matchedCommodity.Name))
                {
                    contract.Commodity = matchedCommodity.Name;
                }
            }

            // PaymentTerms was coalesced to 0 in SQL, so a contract with no terms skips this query
            // and PaymentTermsDescription is not set here.
            if (contract.PaymentTerms > 0)
            {
                var termDesc = await connection.QueryFirstOrDefaultAsync<string>(
                    "SELECT DESCRIPTION FROM payterms WHERE AUTONO = @AutoNo;",
                    new { AutoNo = contract.PaymentTerms }
                );
                // A missing payterms row gives a null string, and a blank description is ignored
                // too, so neither overwrites the property.
                if (!string.IsNullOrWhiteSpace(termDesc))
                {
                    contract.PaymentTermsDescription = termDesc;
                }
            }

            // Each lookup table is read in full, skipping rows with a null or empty name, and
            // turned into a number-to-name dictionary. Two rows with the same number would make
            // ToDictionary throw.
            var countriesList = (await connection.QueryAsync<GenericLookupDto>(
                "SELECT NO AS No, NAME AS Name FROM country WHERE NAME IS NOT NULL AND NAME != '';"
            )).ToList();
            var countryDict = countriesList.ToDictionary(k => k.No, v => v.Name);

            var provincesList = (await connection.QueryAsync<GenericLookupDto>(
                "SELECT NO AS No, NAME AS Name FROM province WHERE NAME IS NOT NULL AND NAME != '';"
            )).ToList();
            var provinceDict = provincesList.ToDictionary(k => k.No, v => v.Name);

            var citiesList = (await connection.QueryAsync<GenericLookupDto>(
                "SELECT NO AS No, NAME AS Name FROM city WHERE NAME IS NOT NULL AND NAME != '';"
            )).ToList();
            var cityDict = citiesList.ToDictionary(k => k.No, v => v.Name);

            var loadingsList = (await connection.QueryAsync<GenericLookupDto>(
                "SELECT LOADINGNO AS No, NAME AS Name FROM loadinginfo WHERE NAME IS NOT NULL AND NAME != '';"
            )).ToList();
            var loadingDict = loadingsList.ToDictionary(k => k.No, v => v.Name);

            // Load and offload sides share the same country, province, city and loading
            // dictionaries. A property is set only when its id is present and found. For example,
            // LoadCountryNo 7 with no named country 7 leaves LoadCountry unset rather than
            // failing.
            if (contract.LoadCountryNo.HasValue && countryDict.TryGetValue(contract.LoadCountryNo.Value, out var loadCtry))
                contract.LoadCountry = loadCtry;

            if (contract.LoadProvinceNo.HasValue && provinceDict.TryGetValue(contract.LoadProvinceNo.Value, out var loadProv))
                contract.LoadProvince = loadProv;

            if (contract.LoadCityNo.HasValue && cityDict.TryGetValue(contract.LoadCityNo.Value, out var loadCity))
                contract.LoadCity = loadCity;

            if (contract.LoadingNo.HasValue && loadingDict.TryGetValue(contract.LoadingNo.Value, out var loadingLoc))
                contract.LoadingLocation = loadingLoc;

            if (contract.OffloadCountryNo.HasValue && countryDict.TryGetValue(contract.OffloadCountryNo.Value, out var offCtry))
                contract.OffloadCountry = offCtry;

            if (contract.OffloadProvinceNo.HasValue && provinceDict.TryGetValue(contract.OffloadProvinceNo.Value, out var offProv))
                contract.OffloadProvince = offProv;

            if (contract.OffloadCityNo.HasValue && cityDict.TryGetValue(contract.OffloadCityNo.Value, out var offCity))
                contract.OffloadCity = offCity;

            if (contract.OffloadingNo.HasValue && loadingDict.TryGetValue(contract.OffloadingNo.Value, out var offLoading))
                contract.OffloadingLocation = offLoading;

            // Lines come back in ascending lineno order. None of these columns are coalesced, so
            // null prices or distances reach the DTO unchanged.
            const string linesSql = @"
                SELECT 
                    autono AS AutoNo,
                    contractno AS ContractNo,
                    lineno AS LineNo,
                    linename AS LineName,
                    loadingpoint AS LoadingPoint,
                    offloadingpoint AS OffloadingPoint,
                    commodity AS Commodity,
                    distance_km AS DistanceKm,
                    costprice AS CostPrice,
                    subprice AS SubPrice,
                    dedprice AS DedPrice,
                    speprice AS SpePrice
                FROM transport_contract_lines
                WHERE contractno = @ContractNo
                ORDER BY lineno ASC;";

            // A contract with no lines gets an empty list, not null.
            contract.Lines = (await connection.QueryAsync<ContractLineDto>(linesSql, new { ContractNo = contractNo })).ToList();

            // Awaited after the lines and before the price history is read, on the same
            // connection.
            await EnsureContractSchemaAsync(connection);

            // Fetch price history
            const string priceHistorySql = @"
                SELECT 
                    AUTONO AS AutoNo,
                    CONTRACTNO AS ContractNo,
                    STARTDATE AS StartDate,
                    ENDDATE AS EndDate,
                    COALESCE(COSTPRICE, 0) AS CostPrice,
                    COALESCE(SUBPRICE, 0) AS SubPrice,
                    COALESCE(DEDPRICE, 0) AS DedPrice,
                    COALESCE(SPEPRICE, 0) AS SpePrice,
                    COALESCE(KMSPRICE, 0) AS KmsPrice,
                    COALESCE(TOLLPRICE, 0) AS TollPrice,
                    CASE WHEN CONFIREMED = 'Y' THEN 1 ELSE 0 END AS Confirmed
                FROM contract_price_list
                WHERE CONTRACTNO = @ContractNo
                ORDER BY STARTDATE DESC, AUTONO DESC;";

            // Rows are ordered by newest STARTDATE first, with the higher AUTONO first on equal
            // dates. Null prices become 0, and CONFIREMED maps to Confirmed only when it is
            // exactly 'Y'; null or any other value gives 0.
            var priceHistory = (await connection.QueryAsync<ContractPriceHistoryDto>(
                priceHistorySql,
                new { ContractNo = contractNo }
            )).ToList();
            contract.PriceHistory = priceHistory;

            // Populate active rates from confirmed rate (or latest if none confirmed)
            var activeRate = priceHistory.FirstOrDefault(p => p.Confirmed) ?? priceHistory.FirstOrDefault();
            // Because of the ordering, the active rate is the confirmed row with the latest start
            // date, even if newer unconfirmed rows exist. For example, with row A newest and
            // unconfirmed and row B older and confirmed, B is chosen. With no rows at all, the
            // price fields and EffectiveDate are left unset.
            if (activeRate != null)
            {
                contract.CostPrice = activeRate.CostPrice;
                contract.SubPrice = activeRate.SubPrice;
                contract.DedPrice = activeRate.DedPrice;
                contract.SpePrice = activeRate.SpePrice;
                contract.KmsPrice = activeRate.KmsPrice;
                contract.TollPrice = activeRate.TollPrice;
                // EffectiveDate is the chosen row's start date, not the date the rate was
                // confirmed.
                contract.EffectiveDate = activeRate.StartDate;
            }

            // Responds 200 with the contract, its lines, its full price history and the resolved
            // names.
            return Ok(contract);
        }
    }
}
