/*
 * Serves two read-only GET endpoints of a partial controller, each opening its own connection from
 * the shared `_dbConnectionFactory` field. The cost report loads one register row with its site,
 * city and province names and one company info row. It then merges cost lines from two tables,
 * totals them, and picks a report title from three Y/N flags. The lookups endpoint runs five
 * separate option queries and returns them together in one DTO. Both endpoints catch any exception
 * and answer 500 with its message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// The route id is matched against `airegister.AUTONO`; every later query filters on the
        /// same id.
        /// </summary>
        [HttpGet("{id:int}/cost-report")]
        public async Task<IActionResult> GetCostReport(int id)
        {
            try
            {
                // The connection is disposed when the using block ends, and every query here runs
                // on it one after another.
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    const string headerSql = @"
                    SELECT 
                        ar.AUTONO, 
                        ar.NCRNO, 
                        ar.TITLE, 
                        ar.AIDATE, 
                        ar.AITIME,
                        ar.PLACE,
                        ar.NCRINCIDENT, 
                        ar.NCRACCIDENT, 
                        ar.NCRNCR, 
                        s.DESCRIPTION AS SITENAME,
                        c.DESCRIPTION AS CITYNAME,
                        p.DESCRIPTION AS PROVINCENAME
                    FROM airegister ar
                    LEFT JOIN sites s ON s.CODE = ar.SITENO
                    LEFT JOIN aicity c ON c.AUTONO = ar.CITYNO
                    LEFT JOIN aiprovince p ON p.AUTONO = ar.PROVINCENO
                    WHERE ar.AUTONO = @Id";

                    // The LEFT JOINs keep the register row when its site, city or province is
                    // missing, leaving those name columns null rather than dropping the record.
                    var header = await connection.QueryFirstOrDefaultAsync<dynamic>(headerSql, new { Id = id });

                    if (header == null)
                    {
                        // The company and cost queries are never run for an unknown id.
                        return NotFound(new { message = "Record not found." });
                    }

                    const string companySql = @"
                    SELECT COMPANYNAME, ADDRESS1, ADDRESS2, ADDRESS3, ADDRESS4, ADDRESSCODE, COMPANYTEL, COMPANYREG, COMPANYVAT
                    FROM companyinfo
                    LIMIT 1";
                    // `company` is null when `companyinfo` is empty, and is then returned as a
                    // null `Company` rather than failing.
                    var company = await connection.QueryFirstOrDefaultAsync<dynamic>(companySql);

                    // 1. Direct Costs (aicosts)
                    const string directCostsSql = @"
                    SELECT 
                        c.AUTOINC AS AutoNo,
                        IFNULL(ct.DESCRIPTION, 'GENERAL') AS DescType,
                        c.DESCRIPTION AS Description,
                        CASE WHEN TRIM(IFNULL(c.QUOTENO, '')) <> '' THEN c.AMOUNTEXCL ELSE NULL END AS QuoteAmount,
                        c.QUOTENO AS QuoteNo,
                        CASE WHEN TRIM(IFNULL(c.ORDERNO, '')) <> '' THEN c.AMOUNTEXCL ELSE NULL END AS OrderAmount,
                        c.ORDERNO AS OrderNo,
                        CASE WHEN TRIM(IFNULL(c.INVOICENO, '')) <> '' THEN c.AMOUNTEXCL ELSE NULL END AS InvoiceAmount,
                        c.INVOICENO AS InvoiceNo
                    FROM aicosts c
                    LEFT JOIN aicosttypes ct ON ct.AUTONO = c.COSTTYPE
                    WHERE c.AINO = @Id";
                    // Each direct cost row places its `AMOUNTEXCL` only in the columns whose
                    // reference number is non-blank. For example, a row of 500 with a quote and an
                    // invoice number but no order number yields QuoteAmount 500, OrderAmount null
                    // and InvoiceAmount 500. A missing cost type reads as GENERAL.
                    var directCosts = await connection.QueryAsync<AiCostReportItemDto>(directCostsSql, new { Id = id });

                    // 2. Assessor Costs (aiassessor)
                    const string assessorCostsSql = @"
                    SELECT 
                        AUTONO AS AutoNo,
                        'ASSESSOR COST' AS DescType,
                        REASON AS Description,
                        QUOTEAMOUNT AS QuoteAmount,
                        QUOTENO AS QuoteNo,
                        ORDERAMOUNT AS OrderAmount,
                        ORDERNO AS OrderNo,
                        AMOUNTEXCL AS InvoiceAmount,
                        INVOICENO AS InvoiceNo
                    FROM aiassessor
                    WHERE AINUMBER = @Id AND BILLED = 'Y'";
                    // Only assessor rows billed as 'Y' are included; their three amounts come from
                    // separate columns, and every row gets the fixed type ASSESSOR COST.
                    var assessorCosts = await connection.QueryAsync<AiCostReportItemDto>(assessorCostsSql, new { Id = id });

                    // Direct costs come first in the list, followed by assessor costs.
                    var allCosts = directCosts.Concat(assessorCosts).ToList();

                    // Sums
                    decimal totalQuotation = allCosts.Sum(x => x.QuoteAmount ?? 0);
                    // Null amounts count as zero, so quote amounts of 100, null and 50 total 150;
                    // with no cost rows each total is 0.
                    decimal totalOrder = allCosts.Sum(x => x.OrderAmount ?? 0);
                    decimal totalInvoice = allCosts.Sum(x => x.InvoiceAmount ?? 0);

                    // Report Title Logic
                    string incident = header.NCRINCIDENT ?? "N";
                    // A null flag column is treated as "N".
                    string accident = header.NCRACCIDENT ?? "N";
                    string ncrFlag = header.NCRNCR ?? "N";

                    // These defaults remain when no branch matches. That covers all three flags N,
                    // all three Y, incident and accident both Y, or any flag value other than an
                    // uppercase Y or N.
                    string reportTitle = "NON-CONFORMANCE REPORT";
                    string reportLabel = "NCR # : ";

                    // The comparisons are exact and case-sensitive, so a lowercase "y" falls
                    // through to the default title.
                    if (incident == "Y" && accident == "N" && ncrFlag == "N")
                    {
                        reportTitle = "INCIDENT REPORT";
                        reportLabel = "IR # : ";
                    }
                    else if (incident == "N" && accident == "Y" && ncrFlag == "N")
                    {
                        reportTitle = "ACCIDENT REPORT";
                        reportLabel = "ACC # : ";
                    }
                    else if (incident == "N" && accident == "N" && ncrFlag == "Y")
                    {
                        reportTitle = "NON-CONFORMANCE REPORT";
                        reportLabel = "NCR # : ";
                    }
                    else if (incident == "Y" && accident == "N" && ncrFlag == "Y")
                    {
                        // A combined incident and NCR record keeps the incident label IR rather
                        // than NCR.
                        reportTitle = "INCIDENT / NCR REPORT";
                        reportLabel = "IR # : ";
                    }
                    else if (incident == "N" && accident == "Y" && ncrFlag == "Y")
                    {
                        reportTitle = "ACCIDENT / NCR REPORT";
                        reportLabel = "ACC # : ";
                    }

                    // The dynamic header row is passed through as loaded, so its column names
                    // appear in the response as the SQL returns them.
                    return Ok(new
                    {
                        Header = header,
                        Company = company,
                        ReportTitle = reportTitle,
                        ReportNumberLabel = reportLabel,
                        CostItems = allCosts,
                        Totals = new
                        {
                            QuotationAmount = totalQuotation,
                            OrderAmount = totalOrder,
                            InvoiceAmount = totalInvoice
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception message is sent to the caller in `details`.
                return StatusCode(500, new { message = "Error loading cost report", details = ex.Message });
            }
        }

        /// <summary>
        /// Every option list is sorted by its display column; the sites list sorts on the
        /// description, which becomes Name.
        /// </summary>
        [HttpGet("types-report/lookups")]
        public async Task<IActionResult> GetTypesReportLookups()
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // CODE is cast to text so it fits the string Code of the shared option DTO.
                    const string sitesSql = @"
                    SELECT CAST(CODE AS CHAR) AS Code, DESCRIPTION AS Name 
                    FROM sites 
                    ORDER BY DESCRIPTION";
                    var sites = await connection.QueryAsync<AiLookupOptionDto>(sitesSql);

                    // Subcontractors with a null or empty name are left out.
                    const string subsSql = @"
                    SELECT CRNUMBER AS Code, CRNAME AS Name 
                    FROM subgeneralinfo 
                    WHERE IFNULL(CRNAME, '') <> '' 
                    ORDER BY CRNAME";
                    var subs = await connection.QueryAsync<AiLookupOptionDto>(subsSql);

                    // Only clients with a non-blank name in `clients_info` are returned, so a
                    // client with no info row is dropped by the WHERE clause.
                    const string clientsSql = @"
                    SELECT c.DEB_CODE AS Code, IFNULL(ci.DEB_NAME, c.DEB_CODE) AS Name 
                    FROM clients c 
                    LEFT JOIN clients_info ci ON ci.DEB_CODE = c.DEB_CODE 
                    WHERE IFNULL(ci.DEB_NAME, '') <> '' 
                    ORDER BY ci.DEB_NAME";
                    var clients = await connection.QueryAsync<AiLookupOptionDto>(clientsSql);

                    // The registration number serves as both code and name. SubCode carries
                    // CRNUMBER, the same column the subcontractor list returns as Code, so trucks
                    // can be matched to a subcontractor.
                    const string trucksSql = @"
                    SELECT REGISTRATIONO AS Code, REGISTRATIONO AS Name, CRNUMBER AS SubCode 
                    FROM truckinfo 
                    WHERE IFNULL(REGISTRATIONO, '') <> '' 
                    ORDER BY REGISTRATIONO";
                    var trucks = await connection.QueryAsync<AiLookupOptionDto>(trucksSql);

                    // Drivers also carry CRNUMBER as SubCode; the numeric driver number is cast to
                    // text for Code.
                    const string driversSql = @"
                    SELECT CAST(DRIVERNO AS CHAR) AS Code, FULLNAMES AS Name, CRNUMBER AS SubCode 
                    FROM drivers 
                    WHERE IFNULL(FULLNAMES, '') <> '' 
                    ORDER BY FULLNAMES";
                    var drivers = await connection.QueryAsync<AiLookupOptionDto>(driversSql);

                    // Each result is materialized into a list before the connection is disposed.
                    return Ok(new AiTypesLookupsDto
                    {
                        Sites = sites.ToList(),
                        Subcontractors = subs.ToList(),
                        Clients = clients.ToList(),
                        Trucks = trucks.ToList(),
                        Drivers = drivers.ToList()
                    });
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error loading report lookups", details = ex.Message });
            }
        }
    }
}
