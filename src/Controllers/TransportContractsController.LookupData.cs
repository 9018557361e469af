/*
 * Serves one GET endpoint that gathers the dropdown lists for the transport-contract screens and
 * returns them together as a single anonymous JSON object. Every query runs in turn on one shared
 * connection. Clients, commodities, geography, loading and offloading points and pay terms are not
 * guarded, so an error in any of them fails the whole request. Period types, document templates
 * and warehouses each sit in their own try/catch and fall back to an empty or default list.
 * EnsureContractSchemaAsync runs before the templates are read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using FluentValidation;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        /// <summary>
        /// Takes no parameters; the response property names come from the local variable names in
        /// the anonymous object, so renaming a variable changes the JSON shape.
        /// </summary>
        [HttpGet("lookup-data")]
        public async Task<IActionResult> GetLookupData()
        {
            // Disposed when the method returns; every query below awaits the previous one on this
            // connection, so none overlap.
            using var connection = _dbConnectionFactory.CreateConnection();

            // The LEFT JOIN plus COALESCE means a client with no clients_info row counts as type 0
            // and is kept, and a NULL SUSPENDED counts as 'N'; names containing DIESEL or
            // MAINTENANCE are dropped.
            string clientsSql = @"
                SELECT cl.DEB_CODE AS DebCode, cl.DEB_NAME AS DebName
                FROM clients cl
                LEFT JOIN clients_info ci ON cl.DEB_CODE = ci.DEB_CODE
                WHERE cl.DEB_NAME IS NOT NULL AND cl.DEB_NAME != ''
                  AND COALESCE(ci.DEB_TYPE, 0) = 0
                  AND COALESCE(cl.SUSPENDED, 'N') = 'N'
                  AND cl.DEB_NAME NOT LIKE '%DIESEL%'
                  AND cl.DEB_NAME NOT LIKE '%MAINTENANCE%'
                ORDER BY cl.DEB_NAME ASC;";

            string countriesSql = @"
                SELECT NO AS No, NAME AS Name
                FROM country
                WHERE NAME IS NOT NULL AND NAME != ''
                ORDER BY NAME ASC;";

            // ParentNo carries the country number, so the client can filter provinces by the
            // selected country.
            string provincesSql = @"
                SELECT NO AS No, NAME AS Name, COUNTRYNO AS ParentNo
                FROM province
                WHERE NAME IS NOT NULL AND NAME != ''
                ORDER BY NAME ASC;";

            // Cities are returned without a parent number, unlike provinces and locations.
            string citiesSql = @"
                SELECT NO AS No, NAME AS Name
                FROM city
                WHERE NAME IS NOT NULL AND NAME != ''
                ORDER BY NAME ASC;";

            // ParentNo here is the city number of each loading location.
            string locationsSql = @"
                SELECT LOADINGNO AS No, NAME AS Name, CITYNO AS ParentNo
                FROM loadinginfo
                WHERE NAME IS NOT NULL AND NAME != ''
                ORDER BY NAME ASC;";

            // Collects free-text loading points from both contract headers and contract lines;
            // values that are empty or one of 'Y', 'N', '0', '1' are excluded, and the UNION
            // merges duplicates across the two tables.
            string loadingPointsSql = @"
                SELECT DISTINCT location FROM (
                    SELECT INVLOADING AS location FROM contracts WHERE INVLOADING IS NOT NULL AND INVLOADING NOT IN ('', 'Y', 'N', '0', '1')
                    UNION
                    SELECT loadingpoint AS location FROM transport_contract_lines WHERE loadingpoint IS NOT NULL AND loadingpoint NOT IN ('', 'Y', 'N', '0', '1')
                ) AS temp ORDER BY location ASC;";

            // Same approach as loading points, applied to the offloading columns.
            string offloadingPointsSql = @"
                SELECT DISTINCT location FROM (
                    SELECT INVOFFLOADING AS location FROM contracts WHERE INVOFFLOADING IS NOT NULL AND INVOFFLOADING NOT IN ('', 'Y', 'N', '0', '1')
                    UNION
                    SELECT offloadingpoint AS location FROM transport_contract_lines WHERE offloadingpoint IS NOT NULL AND offloadingpoint NOT IN ('', 'Y', 'N', '0', '1')
                ) AS temp ORDER BY location ASC;";

            // Ordered by AUTONO rather than by description, unlike the other lookups.
            string payTermsSql = @"
                SELECT AUTONO AS AutoNo, DESCRIPTION AS Description
                FROM payterms
                WHERE DESCRIPTION IS NOT NULL AND DESCRIPTION != ''
                ORDER BY AUTONO ASC;";

            var clients = (await connection.QueryAsync<ClientLookupDto>(clientsSql)).ToList();
            var commodities = await FetchCommoditiesDynamicAsync(connection);
            var countries = (await connection.QueryAsync<GenericLookupDto>(countriesSql)).ToList();
            var provinces = (await connection.QueryAsync<GenericLookupDto>(provincesSql)).ToList();
            var cities = (await connection.QueryAsync<GenericLookupDto>(citiesSql)).ToList();
            var locations = (await connection.QueryAsync<GenericLookupDto>(locationsSql)).ToList();
            var loadingPoints = (await connection.QueryAsync<string>(loadingPointsSql)).ToList();
            var offloadingPoints = (await connection.QueryAsync<string>(offloadingPointsSql)).ToList();
            var payTerms = (await connection.QueryAsync<PayTermLookupDto>(payTermsSql)).ToList();

            var periodTypes = new List<GenericLookupDto>();
            try
            {
                // SELECT * is used because the id and name columns are picked out by name below;
                // each Dapper dynamic row can be cast to IDictionary<string, object>.
                var rows = (await connection.QueryAsync<dynamic>("SELECT * FROM periodtypes;")).ToList();
                int fallbackNo = 1;
                foreach (var r in rows)
                {
                    var dict = (IDictionary<string, object>)r;
                    int extractedNo = 0;
                    string extractedName = "";

                    // Later matching columns overwrite earlier ones, so if a row has both NO and
                    // AUTONO with positive values, whichever comes later in column order wins.
                    foreach (var key in dict.Keys)
                    {
                        if (key.Equals("NO", StringComparison.OrdinalIgnoreCase) || key.Equals("AUTONO", StringComparison.OrdinalIgnoreCase) || 
                            key.Equals("ID", StringComparison.OrdinalIgnoreCase) || key.Equals("CODE", StringComparison.OrdinalIgnoreCase))
                        {
                            // Null, non-numeric, zero or negative values leave extractedNo
                            // unchanged.
                            if (int.TryParse(dict[key]?.ToString(), out int tempNo) && tempNo > 0) extractedNo = tempNo;
                        }
                        
                        if (key.Equals("NAME", StringComparison.OrdinalIgnoreCase) || key.Equals("DESCRIPTION", StringComparison.OrdinalIgnoreCase) ||
                            key.Equals("PERIODNAME", StringComparison.OrdinalIgnoreCase) || key.Equals("PERIODTYPENAME", StringComparison.OrdinalIgnoreCase) ||
                            key.Equals("PERIODTYPE", StringComparison.OrdinalIgnoreCase) || key.Equals("DESCR", StringComparison.OrdinalIgnoreCase))
                        {
                            var val = dict[key]?.ToString()?.Trim() ?? "";
                            if (!string.IsNullOrWhiteSpace(val)) extractedName = val;
                        }
                    }
                    
                    // Fallback scan: if name is still empty, take the first non-empty column value
                    if (string.IsNullOrWhiteSpace(extractedName))
                    {
                        // This can pick an id column, for example a row {ID=7, LABEL=null} with no
                        // recognised name column gets the name "7".
                        var firstNameCandidate = dict.Values.FirstOrDefault(v => v != null && !string.IsNullOrWhiteSpace(v.ToString()));
                        if (firstNameCandidate != null) extractedName = firstNameCandidate.ToString()!;
                    }

                    // fallbackNo rises for every row, dropped ones included, so it equals the
                    // row's position: the third row with no usable id gets No 3.
                    if (extractedNo == 0) extractedNo = fallbackNo;
                    fallbackNo++;

                    // Rows where no column yields a non-blank value are left out.
                    if (!string.IsNullOrWhiteSpace(extractedName))
                    {
                        periodTypes.Add(new GenericLookupDto { No = extractedNo, Name = extractedName });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any rows added before the exception stay in periodTypes; if none were added, the
                // defaults below take over.
                Console.WriteLine($"[TransportContractsController] Error reading periodtypes: {ex.Message}");
            }

            // Defaults are used only when the table gave no usable rows, whether it was empty or
            // the read failed.
            if (!periodTypes.Any())
            {
                periodTypes = new List<GenericLookupDto>
                {
                    new GenericLookupDto { No = 1, Name = "Current Month" },
                    new GenericLookupDto { No = 2, Name = "Following Month" },
                    new GenericLookupDto { No = 3, Name = "End of Month" },
                    new GenericLookupDto { No = 4, Name = "Next Period" },
                    new GenericLookupDto { No = 5, Name = "Statement Date" }
                };
            }

            // Called with null as its second argument and outside any try/catch, so a failure here
            // fails the whole request before the templates are read.
            await EnsureContractSchemaAsync(connection, null);

            var docTemplates = new List<object>();
            try
            {
                string templatesSql = @"
                    SELECT autono AS No, name AS Name, template_type AS TemplateType, description AS Description
                    FROM document_templates
                    ORDER BY name ASC;";
                var rows = (await connection.QueryAsync<dynamic>(templatesSql)).ToList();
                // The dynamic rows are stored as objects; the filters below cast each one back to
                // dynamic to read TemplateType.
                docTemplates = rows;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransportContractsController] Error reading document_templates: {ex.Message}");
            }

            // TemplateType is matched case-insensitively; a template with a NULL or any other type
            // appears only in docTemplates.
            var invoiceTemplates = docTemplates.Where(t => string.Equals((string)((dynamic)t).TemplateType, "INVOICE", StringComparison.OrdinalIgnoreCase)).ToList();
            var deliveryNoteTemplates = docTemplates.Where(t => string.Equals((string)((dynamic)t).TemplateType, "DELIVERY_NOTE", StringComparison.OrdinalIgnoreCase)).ToList();
            var tripSheetTemplates = docTemplates.Where(t => string.Equals((string)((dynamic)t).TemplateType, "TRIPSHEET", StringComparison.OrdinalIgnoreCase)).ToList();

            var warehouses = new List<object>();
            try
            {
                // A NULL SUSPENDED counts as active; rows are ordered by CODE.
                string warehousesSql = @"
                    SELECT CODE AS Code, DESCRIPTION AS Description 
                    FROM warehouses 
                    WHERE COALESCE(SUSPENDED, 'N') = 'N' 
                    ORDER BY CODE ASC;";
                var rows = (await connection.QueryAsync<dynamic>(warehousesSql)).ToList();
                warehouses = rows;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransportContractsController] Error reading warehouses: {ex.Message}");
            }

            // Always returns 200 with every key present, even when a guarded section left its list
            // empty.
            return Ok(new
            {
                clients,
                commodities,
                countries,
                provinces,
                cities,
                locations,
                loadingPoints,
                offloadingPoints,
                payTerms,
                periodTypes,
                warehouses,
                docTemplates,
                invoiceTemplates,
                deliveryNoteTemplates,
                tripSheetTemplates
            });
        }
    }
}
