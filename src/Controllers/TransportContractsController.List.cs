/*
 * Serves a GET endpoint that lists transport contracts, optionally filtered by debtor code,
 * free-text search and completion flag, and returns them enriched for display. It builds a
 * parameterised WHERE clause and loads the contract rows with Dapper. It then loads name lookups
 * for commodities, places, loading locations and payment terms in separate queries, fills the
 * matching name fields, and attaches each contract's lines and price history. The connection is
 * opened once per request, shared by every query and disposed in the finally block.
 * EnsureContractSchemaAsync is awaited before the first query.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        /// <summary>
        /// All three filters are optional; completed defaults to "N", so a bare call lists only
        /// contracts not marked completed, while "ALL" in any letter case, empty or whitespace
        /// turns that filter off.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAll([FromQuery] string debCode = null, [FromQuery] string search = null, [FromQuery] string completed = "N")
        {
            // This method owns the connection: every query below runs on it, and the finally block
            // disposes it on both normal return and exception.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                await EnsureContractSchemaAsync(connection);
                // Each WHERE fragment added here has a matching named parameter, so every fragment
                // that is added must also bind its placeholder.
                var whereParts = new List<string>();
                var parameters = new DynamicParameters();

                // Debtor code is an exact match after trimming.
                if (!string.IsNullOrWhiteSpace(debCode))
                {
                    whereParts.Add("c.DEBCODE = @DebCode");
                    parameters.Add("DebCode", debCode.Trim());
                }
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The contract number is cast to CHAR so LIKE can test it as text; for
                    // example, search "12" binds "%12%" and matches contract 3120 as well as any
                    // name containing "12".
                    whereParts.Add("(CAST(c.CONTRACTNO AS CHAR) LIKE @Search OR c.CONTRACTNAME LIKE @Search)");
                    parameters.Add("Search", $"%{search.Trim()}%");
                }
                if (!string.IsNullOrWhiteSpace(completed) && completed.ToUpper() != "ALL")
                {
                    // A NULL COMPLETED column counts as 'N', so rows without the flag appear under
                    // the default filter; the bound value is trimmed and upper-cased to match.
                    whereParts.Add("COALESCE(c.COMPLETED, 'N') = @Completed");
                    parameters.Add("Completed", completed.Trim().ToUpper());
                }

                // With no filters the clause is empty and every contract is returned; otherwise
                // fragments are joined with AND, e.g. debCode plus search gives "WHERE c.DEBCODE =
                // @DebCode AND (CAST(...) LIKE @Search OR ...)".
                var whereClause = whereParts.Count > 0
                    ? "WHERE " + string.Join(" AND ", whereParts)
                    : "";

                // Only whereClause is interpolated, and it is built solely from fixed fragments;
                // user input reaches SQL only through parameters. COALESCE supplies defaults for
                // missing values, and Commodity is emitted as an empty string to be filled from
                // the commodity lookup below.
                string sql = $@"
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
                {whereClause}
                ORDER BY c.CONTRACTNO DESC;";
                
                // Dapper maps each column alias to the TransportContractDto property of the same
                // name; rows come back newest contract number first.
                var contractsList = (await connection.QueryAsync<TransportContractDto>(sql, parameters)).ToList();

                var commoditiesList = await FetchCommoditiesDynamicAsync(connection);
                // Entries with No of zero or less are dropped; ToDictionary throws if two
                // remaining entries share a No, and the same holds for every lookup dictionary
                // below.
                var commDict = commoditiesList
                    .Where(c => c.No > 0)
                    .ToDictionary(c => c.No, c => c.Name);

                // Rows with a null or empty name are excluded, so a contract pointing at such a
                // row keeps its country name unset rather than getting a blank.
                var countries = (await connection.QueryAsync<GenericLookupDto>("SELECT NO AS No, NAME AS Name FROM country WHERE NAME IS NOT NULL AND NAME != '';")).ToList();
                var countryDict = countries.ToDictionary(k => k.No, v => v.Name);

                var provinces = (await connection.QueryAsync<GenericLookupDto>("SELECT NO AS No, NAME AS Name FROM province WHERE NAME IS NOT NULL AND NAME != '';")).ToList();
                var provinceDict = provinces.ToDictionary(k => k.No, v => v.Name);

                var cities = (await connection.QueryAsync<GenericLookupDto>("SELECT NO AS No, NAME AS Name FROM city WHERE NAME IS NOT NULL AND NAME != '';")).ToList();
                var cityDict = cities.ToDictionary(k => k.No, v => v.Name);

                // Loading locations come from loadinginfo keyed by LOADINGNO; the same dictionary
                // serves both loading and offloading points.
                var locations = (await connection.QueryAsync<GenericLookupDto>("SELECT LOADINGNO AS No, NAME AS Name FROM loadinginfo WHERE NAME IS NOT NULL AND NAME != '';")).ToList();
                var locationDict = locations.ToDictionary(k => k.No, v => v.Name);

                // Payment terms are loaded without a name filter, keyed by AUTONO.
                var payTerms = (await connection.QueryAsync<PayTermLookupDto>("SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM payterms;")).ToList();
                var payTermsDict = payTerms.ToDictionary(k => k.AutoNo, v => v.Description);

                // Each name is set only when its id is present and found; otherwise the property
                // keeps whatever value the DTO already had.
                foreach (var item in contractsList)
                {
                    // A commodity number of zero means none, so it is skipped even before the
                    // lookup, which excludes non-positive keys anyway.
                    if (item.CommoditiesNo.HasValue && item.CommoditiesNo.Value > 0 && commDict.TryGetValue(item.CommoditiesNo.Value, out var cMatch))
                        item.Commodity = cMatch;

                    // PaymentTerms is read through COALESCE(..., 0), so zero means no terms and is
                    // skipped.
                    if (item.PaymentTerms > 0 && payTermsDict.TryGetValue(item.PaymentTerms, out var ptMatch))
                        item.PaymentTermsDescription = ptMatch;

                    if (item.LoadCountryNo.HasValue && countryDict.TryGetValue(item.LoadCountryNo.Value, out var country))
                        item.LoadCountry = country;

                    if (item.LoadProvinceNo.HasValue && provinceDict.TryGetValue(item.LoadProvinceNo.Value, out var province))
                        item.LoadProvince = province;

                    if (item.LoadCityNo.HasValue && cityDict.TryGetValue(item.LoadCityNo.Value, out var city))
                        item.LoadCity = city;

                    if (item.LoadingNo.HasValue && locationDict.TryGetValue(item.LoadingNo.Value, out var loadingLoc))
                        item.LoadingLocation = loadingLoc;

                    // Offload fields reuse the country, province, city and location dictionaries
                    // built for the load side.
                    if (item.OffloadCountryNo.HasValue && countryDict.TryGetValue(item.OffloadCountryNo.Value, out var offloadCountry))
                        item.OffloadCountry = offloadCountry;

                    if (item.OffloadProvinceNo.HasValue && provinceDict.TryGetValue(item.OffloadProvinceNo.Value, out var offloadProvince))
                        item.OffloadProvince = offloadProvince;

                    if (item.OffloadCityNo.HasValue && cityDict.TryGetValue(item.OffloadCityNo.Value, out var offloadCity))
                        item.OffloadCity = offloadCity;

                    if (item.OffloadingNo.HasValue && locationDict.TryGetValue(item.OffloadingNo.Value, out var offloadLoc))
                        item.OffloadingLocation = offloadLoc;
                }

                // With no contracts there is nothing to attach, and returning here also keeps the
                // IN queries below from running with an empty list.
                if (!contractsList.Any())
                {
                    return Ok(contractsList);
                }

                // Dapper expands "IN @ContractNos" into one parameter per element of this list, so
                // lines and history for all listed contracts are fetched in one query each.
                var contractNos = contractsList.Select(c => c.ContractNo).ToList();
                var linesSql = @"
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
                WHERE contractno IN @ContractNos
                ORDER BY contractno ASC, lineno ASC;";

                var linesRes = await connection.QueryAsync<ContractLineDto>(linesSql, new { ContractNos = contractNos });
                var linesList = linesRes.ToList();

                // GroupBy keeps source order within each group, so each contract's lines stay
                // sorted by lineno as the SQL ordered them.
                var linesLookup = linesList.GroupBy(l => l.ContractNo)
                    .ToDictionary(g => g.Key, g => g.ToList());

                await EnsureContractSchemaAsync(connection);
                // Rows are ordered newest start date first, with AUTONO breaking ties, and the
                // CONFIREMED flag becomes a boolean through the CASE expression; the current-price
                // choice below relies on this order.
                var historySql = @"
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
                WHERE CONTRACTNO IN @ContractNos
                ORDER BY CONTRACTNO ASC, STARTDATE DESC, AUTONO DESC;";
                // As with the lines, history is grouped per contract in query order, newest first.
                var historyRes = await connection.QueryAsync<ContractPriceHistoryDto>(historySql, new { ContractNos = contractNos });
                var historyList = historyRes.ToList();

                var historyLookup = historyList.GroupBy(p => p.ContractNo)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var item in contractsList)
                {
                    // Contracts without any price-list rows keep their price fields and
                    // EffectiveDate as the DTO had them.
                    if (historyLookup.TryGetValue(item.ContractNo, out var history))
                    {
                        item.PriceHistory = history;
                        // Picks the newest confirmed entry, falling back to the newest entry of
                        // any status; e.g. with A (newest, unconfirmed) then B (older, confirmed),
                        // B supplies the prices, but if neither were confirmed A would.
                        var current = history.FirstOrDefault(p => p.Confirmed) ?? history.FirstOrDefault();
                        if (current != null)
                        {
                            item.CostPrice = current.CostPrice;
                            item.SubPrice = current.SubPrice;
                            item.DedPrice = current.DedPrice;
                            item.SpePrice = current.SpePrice;
                            item.KmsPrice = current.KmsPrice;
                            item.TollPrice = current.TollPrice;
                            // EffectiveDate records the start date of the chosen entry, so it
                            // marks when the displayed prices began.
                            item.EffectiveDate = current.StartDate;
                        }
                    }

                    if (linesLookup.TryGetValue(item.ContractNo, out var lines))
                    {
                        // Contracts without lines keep Lines as the DTO had it.
                        item.Lines = lines;

                        // UI Business Rule: MULTI mode is defined by multiple lines.
                        if (lines.Count > 1)
                        {
                            // More than one line forces "MULTI" regardless of the stored
                            // contract_type; a single line keeps the stored type, or "SINGLE" when
                            // it was NULL.
                            item.ContractType = "MULTI";
                        }
                    }
                }

                // The list keeps the SQL order, highest contract number first.
                return Ok(contractsList);
            }
            finally
            {
                // The null check guards disposal if the factory returned no connection.
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
    }
}
