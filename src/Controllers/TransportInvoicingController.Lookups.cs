/*
 * Serves one GET endpoint that gathers every dropdown and reference list the transport invoicing
 * screen needs and returns them together in one JSON object. A single connection is opened and
 * eleven SQL queries run one after another on it, each awaited before the next. In between, one
 * VAT-rate helper call and three document-sequence previews are awaited. Most row sets are read as
 * Dapper dynamic rows, cast to dictionaries and rebuilt with every value under both a camelCase
 * and a PascalCase key. Any exception at any step discards everything gathered so far and produces
 * a 500 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Takes no parameters, so the response depends only on database state and the server's
        /// current date.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // One try covers all steps, so a failure in any single lookup loses the whole response
            // rather than returning a partial one.
            try
            {
                // The using declaration disposes the connection when the try block exits, on both
                // the success and the exception path.
                using var conn = _dbConnectionFactory.CreateConnection();

                // 1. Fetch Clients (exclude suspended accounts and niche operational accounts)
                var clients = (await conn.QueryAsync<object>(@"
                    SELECT c.DEB_CODE AS DebCode, c.DEB_NAME AS DebName, 
                           COALESCE(c.CLIENTLINKED, 'N') AS ClientLinked,
                           COALESCE(c.senddocauto, 'N') AS SendDocAuto,
                           COALESCE(c.MULTICONTRACT, 'N') AS MultiContract,
                           COALESCE(c.MULTILOADINV, 'N') AS MultiLoadInv,
                           COALESCE(ci.DEB_VAT_NO, '') AS VatNo,
                           COALESCE(ci.DEB_REG_NO, '') AS RegNo,
                           COALESCE(ci.DEB_CONTACT_PERSON1, '') AS ContactPerson,
                           COALESCE(ci.DEB_INVOICE_EMAIL, '') AS InvoiceEmail,
                           COALESCE(c.CREDITLIMIT, 0) AS CreditLimit,
                           COALESCE(c.INVOICEBALANCE, 0) AS InvoiceBalance
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    WHERE COALESCE(c.SUSPENDED, 'N') = 'N'
                      AND COALESCE(ci.DEB_TYPE, 0) = 0
                      AND c.DEB_NAME NOT LIKE '%DIESEL%'
                      AND c.DEB_NAME NOT LIKE '%MAINTENANCE%'
                    ORDER BY c.DEB_NAME ASC;")).Select(c =>
                {
                    // Dapper returns each untyped row as an object that implements
                    // IDictionary<string, object>, so the aliases from the SELECT are read as
                    // keys. DEB_NAME is not wrapped in COALESCE, but the NOT LIKE filters already
                    // drop rows whose name is NULL, since NULL NOT LIKE is never true. A client
                    // with no clients_info row survives the LEFT JOIN, because its DEB_TYPE is
                    // coalesced to 0, and then gets empty VAT, registration, contact and email
                    // values.
                    var debCode = ((IDictionary<string, object>)c)["DebCode"]?.ToString() ?? "";
                    var debName = ((IDictionary<string, object>)c)["DebName"]?.ToString() ?? "";
                    var clientLinked = ((IDictionary<string, object>)c)["ClientLinked"]?.ToString() ?? "N";
                    var sendDocAuto = ((IDictionary<string, object>)c)["SendDocAuto"]?.ToString() ?? "N";
                    var multiContract = ((IDictionary<string, object>)c)["MultiContract"]?.ToString() ?? "N";
                    var multiLoadInv = ((IDictionary<string, object>)c)["MultiLoadInv"]?.ToString() ?? "N";
                    // Each value is stored twice, for example debCode and DebCode, so a reader
                    // using either casing finds it. senddocauto is the one lower-case key here
                    // that differs from camelCase.
                    return new Dictionary<string, object>
                    {
                        { "debCode", debCode }, { "debName", debName },
                        { "DebCode", debCode }, { "DebName", debName },
                        { "clientLinked", clientLinked }, { "ClientLinked", clientLinked },
                        { "senddocauto", sendDocAuto }, { "SendDocAuto", sendDocAuto },
                        { "multiContract", multiContract }, { "MultiContract", multiContract },
                        { "multiLoadInv", multiLoadInv }, { "MultiLoadInv", multiLoadInv },
                        { "vatNo", ((IDictionary<string, object>)c)["VatNo"]?.ToString() ?? "" },
                        { "VatNo", ((IDictionary<string, object>)c)["VatNo"]?.ToString() ?? "" },
                        { "regNo", ((IDictionary<string, object>)c)["RegNo"]?.ToString() ?? "" },
                        { "RegNo", ((IDictionary<string, object>)c)["RegNo"]?.ToString() ?? "" },
                        { "contactPerson", ((IDictionary<string, object>)c)["ContactPerson"]?.ToString() ?? "" },
                        { "ContactPerson", ((IDictionary<string, object>)c)["ContactPerson"]?.ToString() ?? "" },
                        { "invoiceEmail", ((IDictionary<string, object>)c)["InvoiceEmail"]?.ToString() ?? "" },
                        { "InvoiceEmail", ((IDictionary<string, object>)c)["InvoiceEmail"]?.ToString() ?? "" },
                        { "creditLimit", ((IDictionary<string, object>)c)["CreditLimit"] ?? 0 },
                        { "CreditLimit", ((IDictionary<string, object>)c)["CreditLimit"] ?? 0 },
                        { "invoiceBalance", ((IDictionary<string, object>)c)["InvoiceBalance"] ?? 0 },
                        { "InvoiceBalance", ((IDictionary<string, object>)c)["InvoiceBalance"] ?? 0 }
                    };
                }).ToList();

                // 2. Fetch Contracts
                var contracts = (await conn.QueryAsync<object>(@"
                    SELECT CONTRACTNO AS ContractNo, CONTRACTNAME AS ContractName, 
                           DEBCODE AS DebCode, COALESCE(NULLIF(TRIM(INVVAT), ''), 'N') AS InvVat,
                           COALESCE(INVLOADING, 'N') AS InvLoading,
                           COALESCE(INVOFFLOADING, 'Y') AS InvOffloading,
                           COALESCE(STRATERATE, 'N') AS StraightRate,
                           COALESCE(INVOICE_TEMPLATE_NO, 0) AS InvoiceTemplateNo,
                           COALESCE(POSTLISTEDML, 'N') AS PostListedMl,
                           COALESCE(MULTILOADINV, 'N') AS MultiLoadInv
                    FROM contracts
                    ORDER BY CONTRACTNAME ASC;")).Select(c =>
                {
                    // InvVat is trimmed and then NULLIF'd, so a blank or all-space value such as '
                    // ' becomes '' and then NULL, and finally 'N'. InvOffloading falls back to
                    // 'Y', while every other flag falls back to 'N'.
                    var contractNo = ((IDictionary<string, object>)c)["ContractNo"]?.ToString() ?? "";
                    var contractName = ((IDictionary<string, object>)c)["ContractName"]?.ToString() ?? "";
                    var debCode = ((IDictionary<string, object>)c)["DebCode"]?.ToString() ?? "";
                    var postListedMl = ((IDictionary<string, object>)c)["PostListedMl"]?.ToString() ?? "N";
                    var multiLoadInv = ((IDictionary<string, object>)c)["MultiLoadInv"]?.ToString() ?? "N";
                    // Only contract number, name, debtor code, InvVat, PostListedMl and
                    // MultiLoadInv get both casings. invLoading, invOffloading, straightRate and
                    // invoiceTemplateNo appear under camelCase keys only.
                    return new Dictionary<string, object>
                    {
                        { "contractNo", contractNo }, { "ContractNo", contractNo },
                        { "contractName", contractName }, { "ContractName", contractName },
                        { "debCode", debCode }, { "DebCode", debCode },
                        { "invVat", ((IDictionary<string, object>)c)["InvVat"]?.ToString() ?? "N" },
                        { "InvVat", ((IDictionary<string, object>)c)["InvVat"]?.ToString() ?? "N" },
                        { "invLoading", ((IDictionary<string, object>)c)["InvLoading"]?.ToString() ?? "N" },
                        { "invOffloading", ((IDictionary<string, object>)c)["InvOffloading"]?.ToString() ?? "Y" },
                        { "straightRate", ((IDictionary<string, object>)c)["StraightRate"]?.ToString() ?? "N" },
                        { "invoiceTemplateNo", ((IDictionary<string, object>)c)["InvoiceTemplateNo"] ?? 0 },
                        { "postListedMl", postListedMl }, { "PostListedMl", postListedMl },
                        { "multiLoadInv", multiLoadInv }, { "MultiLoadInv", multiLoadInv }
                    };
                }).ToList();

                // 3. Fetch Commodities
                var commodities = (await conn.QueryAsync<object>(@"SELECT NO AS CommodityNo, NAME AS CommodityName FROM commodities ORDER BY NAME ASC;")).Select(c =>
                {
                    // The commodity number is kept as the raw database value rather than converted
                    // to a string, and it becomes 0 only when the value is null.
                    var commodityNo = ((IDictionary<string, object>)c)["CommodityNo"] ?? 0;
                    var commodityName = ((IDictionary<string, object>)c)["CommodityName"]?.ToString() ?? "";
                    // Besides the two casings, short aliases no and name carry the same number and
                    // name.
                    return new Dictionary<string, object>
                    {
                        { "commodityNo", commodityNo }, { "CommodityNo", commodityNo },
                        { "commodityName", commodityName }, { "CommodityName", commodityName },
                        { "no", commodityNo }, { "name", commodityName }
                    };
                }).ToList();

                // 4. Fetch Subcontractors
                var subcontractors = (await conn.QueryAsync<object>(@"SELECT CRNUMBER AS SubCode, CRNAME AS SubName FROM subgeneralinfo WHERE CRNUMBER != '999999' ORDER BY CRNAME ASC;")).Select(s =>
                {
                    // The subcontractor query drops the single code '999999' and sorts by name.
                    var subCode = ((IDictionary<string, object>)s)["SubCode"]?.ToString() ?? "";
                    var subName = ((IDictionary<string, object>)s)["SubName"]?.ToString() ?? "";
                    return new Dictionary<string, object>
                    {
                        { "subCode", subCode }, { "SubCode", subCode },
                        { "subName", subName }, { "SubName", subName }
                    };
                }).ToList();

                // 5. Fetch Invoice Templates
                var templates = (await conn.QueryAsync<object>(
                    @"SELECT autono AS Id, name AS Name, description AS Description, is_default AS IsDefault FROM document_templates WHERE template_type = 'INVOICE' AND is_active = 'Y' ORDER BY is_default DESC, name ASC;")).ToList();

                // 6. Fetch Company VAT Info
                string companyVat = await conn.QueryFirstOrDefaultAsync<string>(
                    @"SELECT TRIM(COALESCE(COMPANYVAT, '')) FROM companyinfo LIMIT 1;") ?? "";

                // 7. Fetch Standard VAT Setting from VAT Table for today's date
                decimal standardVat = await GetEffectiveVatRateAsync(conn, DateTime.Today, "N", null);

                // 8. Fetch Full VAT Table for Front-end Logic
                var vatTable = (await conn.QueryAsync<object>(@"
                    SELECT VATPERC AS VatPerc, 
                           STARTDATE AS StartDate, 
                           ENDATE AS EndDate 
                    FROM vattable 
                    ORDER BY STARTDATE DESC;")).ToList();

                // 9. Fetch Auto-Document Previews for Waybill (LOADCON), Credit Note (DCN), and Debit Note (DDN)
                var nextWaybillNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("LOADCON", "NT", 1, 6);
                // The credit-note and debit-note previews pass 5 as the last argument, while the
                // waybill preview passes 6.
                var nextCreditNoteNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("DCN", "CRN", 1, 5);
                var nextDebitNoteNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("DDN", "DDN", 1, 5);

                // The three previewed numbers are grouped under one preview object in the response
                // instead of sitting at the top level.
                var preview = new
                {
                    waybillNumber = nextWaybillNo,
                    creditNoteNumber = nextCreditNoteNo,
                    debitNoteNumber = nextDebitNoteNo
                };

                // 10. Add Operation Codes from vehgroups Table
                var operations = (await conn.QueryAsync<object>(@"SELECT CODE AS Code, DESCRIPTION AS Description FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY Description ASC;")).Select(op =>
                {
                    // Operation groups use != 'Y' for SUSPENDED, so a NULL or any other value such
                    // as 'X' counts as active. The client query instead keeps only rows whose
                    // coalesced SUSPENDED equals 'N'.
                    var opCode = ((IDictionary<string, object>)op)["Code"]?.ToString() ?? "";
                    var opDesc = ((IDictionary<string, object>)op)["Description"]?.ToString() ?? "";
                    return new Dictionary<string, object>
                    {
                        { "code", opCode }, { "Code", opCode },
                        { "description", opDesc }, { "Description", opDesc }
                    };
                }).ToList();

                // 11. Add Drivers from drivers Table
                var drivers = (await conn.QueryAsync<object>(@"SELECT DRIVERNO as DriverNo, FULLNAMES as FullNames FROM drivers WHERE COALESCE(DRIVERSUSPENDED, 'N') != 'Y' ORDER BY FULLNAMES ASC;")).Select(d =>
                {
                    // The driver number is turned into a string, so a numeric DRIVERNO arrives as
                    // text. Drivers are sorted by full name, and anyone with DRIVERSUSPENDED 'Y'
                    // is left out.
                    var driverNo = ((IDictionary<string, object>)d)["DriverNo"]?.ToString() ?? "";
                    var fullNames = ((IDictionary<string, object>)d)["FullNames"]?.ToString() ?? "";
                    return new Dictionary<string, object>
                    {
                        { "driverNo", driverNo }, { "DriverNo", driverNo },
                        { "fullNames", fullNames }, { "FullNames", fullNames }
                    };
                }).ToList();

                // 12. Add Trailers from trailerainfo Table
                var trailers = (await conn.QueryAsync<object>(@"SELECT REGISTRATIONNO as RegistrationNo, FLEETNO as FleetNo, TRAILERPOS as TrailerPos FROM trailerainfo WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY FLEETNO ASC;")).Select(t =>
                {
                    // Trailers are sorted by fleet number. Registration and fleet numbers are
                    // turned into strings, while TrailerPos keeps its raw type and falls back to 0
                    // only when null.
                    var regNo = ((IDictionary<string, object>)t)["RegistrationNo"]?.ToString() ?? "";
                    var fleetNo = ((IDictionary<string, object>)t)["FleetNo"]?.ToString() ?? "";
                    var trailerPos = ((IDictionary<string, object>)t)["TrailerPos"] ?? 0;
                    return new Dictionary<string, object>
                    {
                        { "registrationNo", regNo }, { "RegistrationNo", regNo },
                        { "fleetNo", fleetNo }, { "FleetNo", fleetNo },
                        { "trailerPos", trailerPos }, { "TrailerPos", trailerPos }
                    };
                }).ToList();

                // Templates and vatTable are passed through as raw Dapper rows, without the
                // dual-casing remap. The templates were sorted by is_default descending and then
                // by name, and the VAT rows by newest start date first. companyVat is the trimmed
                // company VAT value, or "" when companyinfo has no row. standardVat comes from the
                // helper, called with today's date, "N" and null.
                return Ok(new
                {
                    clients,
                    contracts,
                    commodities,
                    subcontractors,
                    operations,
                    drivers,
                    trailers,
                    templates,
                    companyVat,
                    standardVat,
                    vatTable,
                    preview
                });
            }
            catch (Exception ex)
            {
                // Only the exception message goes back in the body, beside a fixed error label.
                // Because of the single try, a failure in one query hides the results of all the
                // others.
                return StatusCode(500, new { error = "Failed to load invoicing lookups", message = ex.Message });
            }
        }
    }
}
