/*
 * Answers an HTTP GET with the pricing inputs for one load on a contract. It reads the contract,
 * takes a confirmed price row whose date range covers the loaded date, or else the newest
 * confirmed row with a non-zero cost or kms price. When a truck registration or fleet number is
 * given and it maps to a real subcontractor code, it picks a sub rate by that subcontractor's load
 * price type. VAT percentages come from the company VAT number and the contract's VAT flags. All
 * queries run in order on one connection, and the method returns a single anonymous JSON object.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// Only the date part of loadedDate reaches the range query, so a time of day never
        /// excludes a price row that ends on that date.
        /// </summary>
        [HttpGet("planner/contract-price")]
        public async Task<IActionResult> GetContractPrice(
            [FromQuery] int contractNo,
            [FromQuery] DateTime loadedDate,
            [FromQuery] string? regNo = null)
        {
            // The using declaration disposes the connection when the method returns, including on
            // the early 404.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Load the contract
            var contract = await connection.QueryFirstOrDefaultAsync(@"
                SELECT INVLOADING, INVOFFLOADING, STRATERATE, AVGTONS, COALESCE(PBSAVGTONS, 0.0) AS PBSAVGTONS, DEBCODE, INVVAT, SINVVAT, COALESCE(slots, 0) AS SLOTS, COALESCE(DISTANCE, 0.0) AS DISTANCE
                FROM contracts
                WHERE CONTRACTNO = @ContractNo", new { ContractNo = contractNo });

            if (contract == null)
            {
                // No price, truck or VAT query runs for an unknown contract number.
                return NotFound(new { Message = "Contract not found" });
            }

            // 2. Try to find active price record for this loaded date
            var price = await connection.QueryFirstOrDefaultAsync(@"
                SELECT COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, COALESCE(KMSPRICE, 0) AS KMSPRICE, COALESCE(TOLLPRICE, 0) AS TOLLPRICE, CONFIREMED
                FROM contract_price_list
                WHERE CONTRACTNO = @ContractNo
                  AND CONFIREMED = 'Y'
                  AND STARTDATE <= @LoadedDate AND ENDDATE >= @LoadedDate
                ORDER BY STARTDATE DESC, AUTONO DESC
                LIMIT 1", new { ContractNo = contractNo, LoadedDate = loadedDate.Date });

            // 3. Fallback: Try the latest confirmed price record for this contract with a non-zero price
            if (price == null)
            {
                // This fallback ignores dates. It skips rows with zero cost and zero kms price,
                // and takes the newest start date, then the highest AUTONO.
                price = await connection.QueryFirstOrDefaultAsync(@"
                    SELECT COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, COALESCE(KMSPRICE, 0) AS KMSPRICE, COALESCE(TOLLPRICE, 0) AS TOLLPRICE, CONFIREMED
                    FROM contract_price_list
                    WHERE CONTRACTNO = @ContractNo
                      AND CONFIREMED = 'Y'
                      AND (COALESCE(COSTPRICE, 0) > 0 OR COALESCE(KMSPRICE, 0) > 0)
                    ORDER BY STARTDATE DESC, AUTONO DESC
                    LIMIT 1", new { ContractNo = contractNo });
            }

            // These are the values returned when no price row and no subcontracted truck are
            // found: zero rates, the default code "999999", type 0 and 15 percent sub VAT.
            decimal clientRate = 0m;
            decimal kmsPrice = 0m;
            decimal tollPrice = 0m;
            decimal subRate = 0m;
            bool isSubcontractor = false;
            string subcontractorCode = "999999";
            int loadPriceType = 0;
            decimal subVatPerc = 15m;

            if (price != null)
            {
                // KMSPRICE and TOLLPRICE are coalesced to 0 in both queries, but COSTPRICE may
                // still be null here.
                clientRate = ParseDecimal(price.COSTPRICE);
                kmsPrice = ParseDecimal(price.KMSPRICE);
                tollPrice = ParseDecimal(price.TOLLPRICE);
            }

            // I. Also check truck's assigned subcontractor override
            int contractSlots = ParseInt(contract.SLOTS);
            // The contract query coalesces SLOTS and DISTANCE, so these start from 0 rather than
            // null.
            decimal contractDistance = ParseDecimal(contract.DISTANCE);

            if (!string.IsNullOrEmpty(regNo))
            {
                // The value is matched against both the registration and the fleet number, and the
                // first row wins.
                var crNumberObj = await connection.QueryFirstOrDefaultAsync(@"SELECT CRNUMBER FROM truckinfo WHERE REGISTRATIONO = @RegNo OR FLEETNO = @RegNo LIMIT 1", new { RegNo = regNo });
                if (crNumberObj != null)
                {
                    // A null or non-string CRNUMBER becomes "999999", which is treated as no
                    // subcontractor.
                    string truckCrNumber = crNumberObj.CRNUMBER as string ?? "999999";
                    if (truckCrNumber != "999999" && !string.IsNullOrEmpty(truckCrNumber))
                    {
                        isSubcontractor = true;
                        subcontractorCode = truckCrNumber;

                        // Fetch subgen info
                        var subGen = await connection.QueryFirstOrDefaultAsync(@"SELECT LOADPRICETYPE, CRE_VAT_NO FROM subgeneralinfo WHERE CRNUMBER = @CrNumber LIMIT 1", new { CrNumber = truckCrNumber });
                        string crVatNo = "";
                        if (subGen != null)
                        {
                            loadPriceType = Convert.ToInt32(subGen.LOADPRICETYPE);
                            crVatNo = subGen.CRE_VAT_NO as string ?? "";
                        }

                        // Fetch subcontractor rate based on type
                        if (price != null)
                        {
                            // The raw price column is used here, not ParseDecimal. For example,
                            // type 1 with a null SUBPRICE falls back to COSTPRICE. Any type
                            // outside 0–3 uses COSTPRICE, and with no price row subRate stays 0.
                            subRate = loadPriceType switch
                            {
                                0 => price.COSTPRICE ?? 0m,
                                1 => price.SUBPRICE ?? price.COSTPRICE ?? 0m,
                                2 => price.DEDPRICE ?? price.COSTPRICE ?? 0m,
                                3 => price.SPEPRICE ?? price.COSTPRICE ?? 0m,
                                _ => price.COSTPRICE ?? 0m
                            };
                        }

                        string subInvVat = contract.SINVVAT as string ?? "N";
                        // Subcontractor VAT drops to 0 when the subcontractor has no VAT number or
                        // the contract's SINVVAT is "Y" in any case. Otherwise it stays 15.
                        if (string.IsNullOrWhiteSpace(crVatNo) || subInvVat.Equals("Y", StringComparison.OrdinalIgnoreCase))
                        {
                            subVatPerc = 0m;
                        }
                    }
                }
            }

            // II. Compute company and transporter VAT percentage
            string? companyVatNo = await connection.QueryFirstOrDefaultAsync<string>(@"SELECT TRIM(COALESCE(COMPANYVAT, '')) FROM companyinfo LIMIT 1;");
            // An empty companyinfo table yields null, which is treated like a blank VAT number.
            string compVatNo = companyVatNo ?? "";
            string contractVat = (contract.INVVAT as string ?? "N").Trim();
            if (string.IsNullOrEmpty(contractVat)) contractVat = "N";
            // The rate is 15 only if the company has a VAT number and INVVAT is not "Y". For
            // example, INVVAT "y" gives 0, and a blank INVVAT counts as "N" and gives 15.
            decimal transpVatPerc = !string.IsNullOrWhiteSpace(compVatNo) && !contractVat.Equals("Y", StringComparison.OrdinalIgnoreCase) ? 15m : 0m;

            // Null contract flags default to "N" and null tonnages to 0, while DebCode is passed
            // through as stored.
            return Ok(new
            {
                ContractNo = contractNo,
                DebCode = contract.DEBCODE,
                InvLoading = contract.INVLOADING ?? "N",
                InvOffLoading = contract.INVOFFLOADING ?? "N",
                StrateRate = contract.STRATERATE ?? "N",
                Slots = contractSlots,
                Distance = contractDistance,
                AvgTons = contract.AVGTONS ?? 0m,
                PbsAvgTons = contract.PBSAVGTONS ?? 0m,
                ClientRate = clientRate,
                KmsPrice = kmsPrice,
                TollPrice = tollPrice,
                IsSubcontractor = isSubcontractor,
                SubcontractorCode = subcontractorCode,
                LoadPriceType = loadPriceType,
                SubRate = subRate,
                TranspVatPerc = transpVatPerc,
                SubVatPerc = subVatPerc
            });
        }

    }
}
