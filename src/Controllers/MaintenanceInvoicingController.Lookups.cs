/*
 * GetLookups loads, in one request, the reference data the maintenance invoicing screens need:
 * suppliers, clients, vehicles, trailers, several code/description lists, GL accounts, sites,
 * invoice templates and VAT data. It opens one connection and runs each query in turn, each inside
 * its own try/catch, so a failing query only logs a notice and leaves its list empty. It then gets
 * today's VAT rate, the financial periods and five previewed document numbers through helpers
 * outside those inner catches. The results go back as a single anonymous object.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceInvoicingController : ControllerBase
    {
        /// <summary>
        /// Handles GET requests on the "lookups" route of this controller.
        /// </summary>
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // The outer catch handles failures the inner blocks do not: creating the connection,
            // the VAT rate lookup, the period lookup and the document number previews.
            try
            {
                // Every query below shares this connection, and each is awaited before the next
                // starts; the using declaration disposes it when the method returns.
                using var conn = _dbConnectionFactory.CreateConnection();
                
                // Starting with an empty list means a failed query sends [] to the client instead
                // of null.
                var suppliers = new List<SupplierLookupItemDto>();
                try
                {
                    // Code and SubCode both come from CRNUMBER, and Name and SubName both come
                    // from CRNAME. The suspended test treats NULL, '' and whitespace as 'N', so
                    // only rows whose trimmed SUSPENDED is 'Y' are dropped. For example, ' Y ' is
                    // excluded, and NULL becomes 'N' and is kept. Without the COALESCE, NULL !=
                    // 'Y' would evaluate to NULL and drop those rows.
                    suppliers = (await conn.QueryAsync<SupplierLookupItemDto>(@"
                        SELECT CRNUMBER AS Code, CRNUMBER AS SubCode, 
                               CRNAME AS Name, CRNAME AS SubName, 
                               COALESCE(CRE_VAT_NO, '') AS VatNo, 
                               COALESCE(CRE_REG_NO, '') AS RegNo,
                               COALESCE(CRE_CONTACT, '') AS ContactPerson,
                               COALESCE(CRE_ADDRESS_CODE, '') AS Email,
                               COALESCE(SUBTYPES, 0) AS SubType
                        FROM subgeneralinfo 
                        WHERE COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y'
                        ORDER BY CRNAME ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    // Only the message is written to the console; the exception is swallowed and
                    // suppliers stays empty.
                    Console.WriteLine("Notice loading suppliers: " + ex.Message);
                }

                var clients = new List<ClientLookupItemDto>();
                try
                {
                    // The LEFT JOIN keeps clients that have no clients_info row, and their VAT,
                    // registration and contact fields become ''. A client appears once for each
                    // matching clients_info row.
                    clients = (await conn.QueryAsync<ClientLookupItemDto>(@"
                        SELECT c.DEB_CODE AS DebCode, c.DEB_NAME AS DebName, 
                               COALESCE(ci.DEB_VAT_NO, '') AS VatNo,
                               COALESCE(ci.DEB_REG_NO, '') AS RegNo,
                               COALESCE(ci.DEB_CONTACT_PERSON1, '') AS ContactPerson,
                               COALESCE(c.INVOICEBALANCE, 0) AS InvoiceBalance
                        FROM clients c
                        LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                        WHERE COALESCE(NULLIF(TRIM(c.SUSPENDED), ''), 'N') != 'Y'
                        ORDER BY c.DEB_NAME ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading clients: " + ex.Message);
                }

                var vehicles = new List<VehicleLookupItemDto>();
                try
                {
                    // Rows with a NULL or blank registration are excluded, and blank fleet numbers
                    // become ''. The sort uses the raw FLEETNO column, so in MySQL ascending order
                    // NULL fleet numbers come first.
                    vehicles = (await conn.QueryAsync<VehicleLookupItemDto>(@"
                        SELECT TRIM(REGISTRATIONO) AS RegNo, 
                               TRIM(COALESCE(FLEETNO, '')) AS FleetNo,
                               TRIM(COALESCE(MAKE, '')) AS Make,
                               COSTGROUP AS CostGroup,
                               VEHGROUP AS VehGroup,
                               CATEGORY AS VehCategory
                        FROM truckinfo 
                        WHERE REGISTRATIONO IS NOT NULL AND TRIM(REGISTRATIONO) != ''
                          AND COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y' 
                        ORDER BY FLEETNO ASC, REGISTRATIONO ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading truckinfo: " + ex.Message);
                }

                var trailers = new List<TrailerLookupItemDto>();
                try
                {
                    // FleetNo falls back to the registration only when FLEETNO is NULL; an empty
                    // string is kept. For example, NULL and ' ABC1 ' give FleetNo 'ABC1'. DISTINCT
                    // and ORDER BY work on the trimmed aliases, so rows that differ only in
                    // padding collapse into one.
                    trailers = (await conn.QueryAsync<TrailerLookupItemDto>(@"
                        SELECT DISTINCT 
                            TRIM(REGISTRATIONNO) AS RegNo, 
                            TRIM(COALESCE(FLEETNO, REGISTRATIONNO)) AS FleetNo,
                            TRIM(COALESCE(MAKE, '')) AS Make,
                            COSTGROUP AS CostGroup,
                            VEHGROUP AS VehGroup
                        FROM trailerainfo 
                        WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != ''
                          AND COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y'
                        ORDER BY FleetNo ASC, RegNo ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading trailerainfo: " + ex.Message);
                }

                // System types have no suspended filter, so every row is returned.
                var systemTypes = new List<LookupOptionDto>();
                try
                {
                    systemTypes = (await conn.QueryAsync<LookupOptionDto>(@"
                        SELECT SYSTEMNO AS Code, DESCRIPTION AS Description 
                        FROM systemtypes 
                        ORDER BY DESCRIPTION ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading systemtypes: " + ex.Message);
                }

                // Cost centres, vehicle types and vehicle groups use the same Code/Description
                // shape, each filtered by the same suspended test.
                var costCentres = new List<LookupOptionDto>();
                try
                {
                    costCentres = (await conn.QueryAsync<LookupOptionDto>(@"
                        SELECT CODE AS Code, DESCRIPTION AS Description 
                        FROM costgroups 
                        WHERE COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y' 
                        ORDER BY DESCRIPTION ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading costgroups: " + ex.Message);
                }

                var vehicleTypes = new List<LookupOptionDto>();
                try
                {
                    vehicleTypes = (await conn.QueryAsync<LookupOptionDto>(@"
                        SELECT CODE AS Code, DESCRIPTION AS Description 
                        FROM vehcategories 
                        WHERE COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y' 
                        ORDER BY DESCRIPTION ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading vehcategories: " + ex.Message);
                }

                var vehicleGroups = new List<LookupOptionDto>();
                try
                {
                    vehicleGroups = (await conn.QueryAsync<LookupOptionDto>(@"
                        SELECT CODE AS Code, DESCRIPTION AS Description 
                        FROM vehgroups 
                        WHERE COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y' 
                        ORDER BY DESCRIPTION ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading vehgroups: " + ex.Message);
                }

                var glAccounts = new List<GlAccountLookupItemDto>();
                try
                {
                    // GL codes and descriptions are trimmed in SQL, so the client gets values
                    // without padding.
                    glAccounts = (await conn.QueryAsync<GlAccountLookupItemDto>(@"
                        SELECT TRIM(GLCODE) AS GlCode, TRIM(GLDESCRIPTION) AS Description 
                        FROM glaccounts 
                        WHERE COALESCE(NULLIF(TRIM(SUSPENDED), ''), 'N') != 'Y' 
                        ORDER BY GLDESCRIPTION ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading glaccounts: " + ex.Message);
                }

                // Sites have no suspended filter. A NULL description becomes '', so SiteName is
                // never null.
                var sites = new List<SiteLookupItemDto>();
                try
                {
                    sites = (await conn.QueryAsync<SiteLookupItemDto>(@"
                        SELECT CODE AS SiteCode, 
                               COALESCE(DESCRIPTION, '') AS SiteName 
                        FROM sites 
                        ORDER BY DESCRIPTION ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading sites: " + ex.Message);
                }

                // Templates are read as dynamic rows, so the column aliases become the property
                // names in the response.
                var templates = new List<dynamic>();
                try
                {
                    // Only active INVOICE templates are returned, with the higher is_default
                    // values first and then by name.
                    templates = (await conn.QueryAsync<dynamic>(@"
                        SELECT autono AS Id, name AS Name, description AS Description, is_default AS IsDefault 
                        FROM document_templates 
                        WHERE template_type = 'INVOICE' AND is_active = 'Y' 
                        ORDER BY is_default DESC, name ASC;")).ToList();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Notice loading templates: " + ex.Message);
                }

                // This is awaited without a local catch, so a failure here returns 500 instead of
                // an empty value.
                decimal standardVat = await GetEffectiveVatRateAsync(conn, DateTime.Today);

                var vatTable = new List<dynamic>();
                try
                {
                    // The whole VAT history is returned, newest start date first, alongside the
                    // single rate computed for today.
                    vatTable = (await conn.QueryAsync<dynamic>(@"
                        SELECT VATPERC AS VatPerc, 
                                STARTDATE AS StartDate, 
                                ENDATE AS EndDate 
                        FROM vattable 
                        ORDER BY STARTDATE DESC;")).ToList();
                }
                catch (Exception ex)
                {
                    // A failure leaves vatTable empty, while StandardVat is still filled from the
                    // earlier call.
                    Console.WriteLine("Notice loading vattable: " + ex.Message);
                }

                // The helper returns a four-part tuple, which is split into the period list and
                // three separate period values. Null is passed as its second argument.
                var (financialPeriods, firstOpenPeriod, closePeriod, openPeriod) = await GetMaintenanceFinancialPeriodsInternalAsync(conn, null);

                // Each preview takes a sequence key, a prefix and two numeric arguments. The five
                // calls are awaited in order, and any failure falls to the outer catch.
                var customerDocNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("CUSTMAIN", "MI", 1, 6);
                var creditNoteDocNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("DCN", "CRN", 1, 5);
                var debitNoteDocNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("DDN", "DDN", 1, 5);
                var cashCreditNoteDocNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("CCN", "CCN", 1, 5);
                var cashDebitNoteDocNo = await _documentSequenceService.PreviewNextDocumentNumberAsync("CDN", "CDN", 1, 5);

                // Property names here form the response contract. The five previewed numbers are
                // nested under NextNumbers.
                return Ok(new
                {
                    Suppliers = suppliers,
                    Clients = clients,
                    Vehicles = vehicles,
                    Trailers = trailers,
                    SystemTypes = systemTypes,
                    CostCentres = costCentres,
                    VehicleTypes = vehicleTypes,
                    VehicleGroups = vehicleGroups,
                    GlAccounts = glAccounts,
                    Sites = sites,
                    Templates = templates,
                    StandardVat = standardVat,
                    VatTable = vatTable,
                    FinancialPeriods = financialPeriods,
                    FirstOpenPeriod = firstOpenPeriod,
                    ClosePeriod = closePeriod,
                    OpenPeriod = openPeriod,
                    NextNumbers = new
                    {
                        CustomerDocNo = customerDocNo,
                        CreditNoteDocNo = creditNoteDocNo,
                        DebitNoteDocNo = debitNoteDocNo,
                        CashCreditNoteDocNo = cashCreditNoteDocNo,
                        CashDebitNoteDocNo = cashDebitNoteDocNo
                    }
                });
            }
            catch (Exception ex)
            {
                // The client gets status 500 with the exception message in Details.
                return StatusCode(500, new { Message = "Failed to load maintenance invoicing lookups", Details = ex.Message });
            }
        }
    }
}
