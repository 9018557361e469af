/*
 * Serves client account data over HTTP: a filtered, sorted, paged list with totals, and one
 * client's full record. Each request opens its own connection from the injected factory and runs
 * parameterised Dapper queries over the clients and clients_info tables, joined on DEB_CODE. The
 * list builds one WHERE clause and one parameter set, and reuses both for a totals query and for
 * the page query. It then attaches age-analysis group codes with one batched lookup. The detail
 * call chains four lookups on one connection: the main record, its linked age groups, its email
 * contacts and its ten latest audit entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class ClientsController : ControllerBase
    {
        /// <summary>
        /// Each action takes a new connection from this factory and disposes it with a using block,
        /// so no connection outlives a request.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;

        public ClientsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }

        /// <summary>
        /// Returns one page of clients plus totals for every client matching the filters, not just
        /// those on the page. Filters combine with AND, and blank or unrecognised filter values add
        /// no condition. Example: page=3, pageSize=50, sortBy=balance, sortDirection=desc skips 100
        /// rows and returns the next 50, ordered by invoice plus order balance, highest first.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetClients(
            [FromQuery] string? search,
            [FromQuery] string? debType,
            [FromQuery] string? group,
            [FromQuery] string? status,
            [FromQuery] int? groupId,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50,
            [FromQuery] string? sortBy = "name",
            [FromQuery] string? sortDirection = "asc")
        {
            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // Each filter appends one fixed SQL condition here and binds its value in
                    // parameters, so request text is passed as a bound value rather than written
                    // into the SQL.
                    var whereClauses = new List<string>();
                    var parameters = new DynamicParameters();

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        whereClauses.Add(@"(
                        c.DEB_CODE LIKE @Search 
                        OR c.DEB_NAME LIKE @Search 
                        OR ci.DEB_VAT_NO LIKE @Search 
                        OR ci.DEB_REG_NO LIKE @Search 
                        OR ci.DEB_CONTACT_PERSON1 LIKE @Search
                        OR ci.DEB_TEL_NO1 LIKE @Search
                        OR ci.DEB_STATEMENT_EMAIL LIKE @Search
                        OR ci.DEB_INVOICE_EMAIL LIKE @Search
                    )");
                        // The term is trimmed and wrapped in % so it matches anywhere in each
                        // column; for example, search ' acme ' binds '%acme%'. One parameter
                        // serves all eight LIKE tests.
                        parameters.Add("Search", $"%{search.Trim()}%");
                    }

                    // debType wins when both are supplied. group is used only when debType is
                    // blank, so either query name filters the same type column.
                    string? finalTypeFilter = !string.IsNullOrWhiteSpace(debType) ? debType : group;

                    // ALL in any letter case means no type filter.
                    if (!string.IsNullOrWhiteSpace(finalTypeFilter) && finalTypeFilter.ToUpper() != "ALL")
                    {
                        // A value that is not an integer is dropped without an error, so group=abc
                        // returns results with no type filter.
                        if (int.TryParse(finalTypeFilter, out int typeId))
                        {
                            whereClauses.Add("ci.DEB_TYPE = @DebType");
                            parameters.Add("DebType", typeId);
                        }
                    }

                    // A NULL SUSPENDED flag counts as 'N', so such clients are listed under
                    // ACTIVE. Status values other than ACTIVE or SUSPENDED add no condition.
                    if (!string.IsNullOrWhiteSpace(status) && status.ToUpper() != "ALL")
                    {
                        if (status.ToUpper() == "ACTIVE")
                        {
                            whereClauses.Add("COALESCE(c.SUSPENDED, 'N') = 'N'");
                        }
                        else if (status.ToUpper() == "SUSPENDED")
                        {
                            whereClauses.Add("COALESCE(c.SUSPENDED, 'N') = 'Y'");
                        }
                    }

                    // Zero or negative ids are ignored. EXISTS tests for a link without joining
                    // rows in, so a client with several matching links still appears once.
                    if (groupId.HasValue && groupId.Value > 0)
                    {
                        whereClauses.Add(@"EXISTS (
                        SELECT 1 FROM client_age_analysis_links l 
                        WHERE l.deb_code = c.DEB_CODE AND l.group_id = @GroupId
                    )");
                        parameters.Add("GroupId", groupId.Value);
                    }

                    // With no filters the clause is empty, and both queries cover every client.
                    string whereClause = whereClauses.Any() ? "WHERE " + string.Join(" AND ", whereClauses) : "";

                    // Totals cover the whole filtered set before paging and use the same WHERE
                    // text and parameters as the page query, so the counts describe exactly the
                    // rows the user can page through. A row whose invoice or order balance is NULL
                    // adds nothing to TotalBalance, because the addition yields NULL and SUM skips
                    // it.
                    string statsSql = $@"
                    SELECT 
                        COUNT(*) AS TotalClients,
                        SUM(CASE WHEN COALESCE(c.SUSPENDED, 'N') = 'N' THEN 1 ELSE 0 END) AS ActiveCount,
                        SUM(CASE WHEN COALESCE(c.SUSPENDED, 'N') = 'Y' THEN 1 ELSE 0 END) AS SuspendedCount,
                        COALESCE(SUM(c.CREDITLIMIT), 0) AS TotalCreditLimit,
                        COALESCE(SUM(c.INVOICEBALANCE + c.ORDERBALANCE), 0) AS TotalBalance
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    {whereClause};";

                    // Returns a dynamic row; the null checks in the response cover the case where
                    // no row comes back.
                    var stats = await connection.QueryFirstOrDefaultAsync(statsSql, parameters);

                    // Column names cannot be bound as parameters, so the sort key is mapped to one
                    // of these fixed expressions. Any other or missing sortBy falls back to the
                    // client name.
                    string sortClause = sortBy?.ToLower() switch
                    {
                        "code" => "c.DEB_CODE",
                        "type" => "ci.DEB_TYPE",
                        "limit" => "c.CREDITLIMIT",
                        "balance" => "(c.INVOICEBALANCE + c.ORDERBALANCE)",
                        "avail" => "c.AVAILIBLECL",
                        _ => "c.DEB_NAME"
                    };

                    // Anything other than desc, in any letter case, sorts ascending.
                    string sortDir = sortDirection?.ToLower() == "desc" ? "DESC" : "ASC";
                    // Page numbers below 1 clamp to offset 0. For example, page=1 gives 0, and
                    // page=4 with pageSize=25 gives 75.
                    int offset = Math.Max(0, (page - 1) * pageSize);

                    parameters.Add("Offset", offset);
                    // The row limit is held between 1 and 200. For example, pageSize=0 fetches 1
                    // row and pageSize=1000 fetches 200.
                    parameters.Add("PageSize", Math.Min(Math.Max(1, pageSize), 200));

                    // Uses the same joins and filter as the totals query, plus clienttypes for the
                    // type label. A client with no clients_info or no matching type row still
                    // appears, with type 0 and the label CLIENTS. Amount columns return 0 instead
                    // of NULL.
                    string sql = $@"
                    SELECT 
                        c.DEB_CODE AS DebCode,
                        c.DEB_NAME AS DebName,
                        COALESCE(ci.DEB_TYPE, 0) AS DebType,
                        COALESCE(ct.DESCRIPTION, 'CLIENTS') AS TypeName,
                        COALESCE(c.SUSPENDED, 'N') AS Suspended,
                        ci.DEB_VAT_NO AS VatNo,
                        ci.DEB_REG_NO AS RegNo,
                        ci.DEB_CONTACT_PERSON1 AS ContactPerson,
                        ci.DEB_TEL_NO1 AS TelNo1,
                        ci.DEB_STATEMENT_EMAIL AS StatementEmail,
                        ci.DEB_INVOICE_EMAIL AS InvoiceEmail,
                        ci.DEB_GENERAL_EMAIL AS GeneralEmail,
                        COALESCE(c.CREDITLIMIT, 0) AS CreditLimit,
                        COALESCE(c.ORDERBALANCE, 0) AS OrderBalance,
                        COALESCE(c.INVOICEBALANCE, 0) AS InvoiceBalance,
                        COALESCE(c.AVAILIBLECL, 0) AS AvailableCl,
                        COALESCE(c.MAINBALANCE, 0) AS MainBalance,
                        ci.OPENEDDATE AS OpenedDate,
                        ci.VENDORNO AS VendorNo
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    LEFT JOIN clienttypes ct ON ci.DEB_TYPE = ct.NUMBER
                    {whereClause}
                    ORDER BY {sortClause} {sortDir}
                    LIMIT @PageSize OFFSET @Offset;";

                    // Materialised into a list because it is walked twice: once for the codes and
                    // once to attach groups.
                    var items = (await connection.QueryAsync<ClientListItemDto>(sql, parameters)).ToList();

                    // Skipped for an empty page, which also keeps an empty list out of the IN
                    // clause.
                    if (items.Any())
                    {
                        var codes = items.Select(x => x.DebCode).ToList();
                        const string groupsSql = @"
                        SELECT l.deb_code, g.group_code 
                        FROM client_age_analysis_links l
                        JOIN client_age_analysis_groups g ON l.group_id = g.id
                        WHERE l.deb_code IN @Codes;";

                        // Dapper expands the list into one parameter per code, so the group links
                        // for the whole page load in a single round trip instead of one query per
                        // client.
                        var groupLinks = await connection.QueryAsync<(string deb_code, string group_code)>(groupsSql, new { Codes = codes });

                        // Groups links by client code, so a client in several groups gets all of
                        // its group codes in one list.
                        var groupsDict = groupLinks
                            .GroupBy(x => x.deb_code)
                            .ToDictionary(g => g.Key, g => g.Select(x => x.group_code).ToList());

                        foreach (var item in items)
                        {
                            // Matching uses the exact code string. Clients with no links keep
                            // whatever LinkedAgeGroupCodes value the item already holds.
                            if (groupsDict.TryGetValue(item.DebCode, out var grps))
                            {
                                item.LinkedAgeGroupCodes = grps;
                            }
                        }
                    }

                    // Missing aggregates become 0. Page and PageSize echo the values from the
                    // request.
                    return Ok(new
                    {
                        Items = items,
                        TotalClients = (int)(stats?.TotalClients ?? 0),
                        ActiveCount = (int)(stats?.ActiveCount ?? 0),
                        SuspendedCount = (int)(stats?.SuspendedCount ?? 0),
                        TotalCreditLimit = (decimal)(stats?.TotalCreditLimit ?? 0m),
                        TotalBalance = (decimal)(stats?.TotalBalance ?? 0m),
                        Page = page,
                        PageSize = pageSize
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a connection error, returns 500 with the exception
                // message in the body.
                return StatusCode(500, new { error = "Failed to fetch clients: " + ex.Message });
            }
        }

        /// <summary>
        /// Returns one client's full record with its age-analysis groups, email contacts and latest
        /// audit entries. It returns 400 for a blank code and 404 when no client matches.
        /// </summary>
        [HttpGet("{code}")]
        public async Task<IActionResult> GetClient(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { error = "Account Code is required." });
            }

            // Trimmed once and reused by every lookup below, so all four queries use the same key.
            string cleanCode = code.Trim();

            try
            {
                using (var connection = _dbConnectionFactory.CreateConnection())
                {
                    // The comparison applies TRIM to the stored code, so codes saved with padding
                    // still match the trimmed input. Where a server setting exists in both tables,
                    // the clients value takes precedence over clients_info. Passwords come back
                    // only as eight asterisks when a stored value is non-empty, or as an empty
                    // string otherwise.
                    string sql = @"
                    SELECT 
                        c.DEB_CODE AS DebCode,
                        c.DEB_NAME AS DebName,
                        ci.DEB_VAT_NO AS DebVatNo,
                        ci.DEB_REG_NO AS DebRegNo,
                        COALESCE(ci.DEB_TYPE, 0) AS DebType,
                        COALESCE(ct.DESCRIPTION, 'CLIENTS') AS TypeName,
                        COALESCE(c.SUSPENDED, 'N') AS Suspended,
                        ci.OPENEDDATE AS OpenedDate,
                        ci.VENDORNO AS VendorNo,

                        ci.DEB_ADDRESS_NO1 AS Address1,
                        ci.DEB_ADDRESS_NO2 AS Address2,
                        ci.DEB_ADDRESS_NO3 AS Address3,
                        ci.DEB_ADDRESS_NO4 AS Address4,
                        ci.DEB_ADDRESS_CODE AS AddressCode,

                        ci.DEB_POSTAL_NO1 AS Postal1,
                        ci.DEB_POSTAL_NO2 AS Postal2,
                        ci.DEB_POSTAL_NO3 AS Postal3,
                        ci.DEB_POSTAL_NO4 AS Postal4,
                        ci.DEB_POSTAL_CODE AS PostalCode,

                        COALESCE(ci.DEB_AGREEMENT, 'N') AS Agreement,
                        ci.DEB_AGREEMENT_DATE AS AgreementDate,
                        ci.DEB_AGREEMENT_DATE_EXP AS AgreementDateExp,

                        COALESCE(ci.DEB_CREDIT_APP, 'N') AS CreditApp,
                        ci.DEB_CREDIT_APP_DATE AS CreditAppDate,
                        ci.DEB_CREDIT_APP_DATE_EXP AS CreditAppDateExp,

                        ci.DEB_CONTACT_PERSON1 AS ContactPerson1,
                        ci.DEB_CONTACT_PERSON2 AS ContactPerson2,
                        ci.DEB_CONTACT_PERSON3 AS ContactPerson3,
                        ci.DEB_TEL_NO1 AS TelNo1,
                        ci.DEB_TEL_NO2 AS TelNo2,
                        ci.DEB_TEL_NO3 AS TelNo3,
                        ci.DEB_FAX_NO AS FaxNo,

                        ci.DEB_STATEMENT_EMAIL AS StatementEmail,
                        ci.DEB_INVOICE_EMAIL AS InvoiceEmail,
                        ci.DEB_GENERAL_EMAIL AS GeneralEmail,

                        c.QUOTETYPE AS QuoteType,
                        c.INVOICETYPE AS InvoiceType,
                        c.invoicetypenoncon AS InvoiceTypeNonCon,
                        c.singlenoncon AS SingleNonCon,
                        c.LINKEDINVTYPE AS LinkedInvType,
                        c.STATEMENTTYPE AS StatementType,

                        COALESCE(c.CREDITLIMIT, 0) AS CreditLimit,
                        c.PREVCL AS PrevCl,
                        COALESCE(c.QUOTESYSTEM, 'N') AS QuoteSystem,
                        COALESCE(c.SECUREBOOK, 'N') AS SecureBook,
                        COALESCE(c.SHOWRECLOADS, 'N') AS ShowRecLoads,
                        COALESCE(c.MULTILOADINV, 'N') AS MultiLoadInv,
                        COALESCE(c.MULTICONTRACT, 'N') AS MultiContract,
                        COALESCE(c.CLIENTLINKED, 'N') AS ClientLinked,
                        COALESCE(c.CLIENTEMAIL, 'N') AS ClientEmail,
                        COALESCE(c.EXPORTLIST, 'N') AS ExportList,
                        COALESCE(c.EMAILLOADDOCS, 'N') AS EmailLoadDocs,
                        COALESCE(c.EXPORTLOADS, 'N') AS ExportLoads,

                        c.RENAMEFIELD AS RenameField,
                        c.ACCOUNTNUMBER AS AccountNumber,
                        c.EXPORTPATH AS ExportPath,

                        COALESCE(c.serverip, ci.serverip, '') AS ServerIp,
                        COALESCE(c.serverport, ci.serverport, 0) AS ServerPort,
                        COALESCE(c.serveruser, ci.serveruser, '') AS ServerUser,
                        CASE WHEN COALESCE(c.serverpassword, ci.serverpassword, '') <> '' THEN '********' ELSE '' END AS ServerPassword,
                        COALESCE(c.altserverip, ci.altserverip, '') AS AltServerIp,
                        COALESCE(c.altserverport, ci.altserverport, 0) AS AltServerPort,
                        COALESCE(c.altserveruser, ci.altserveruser, '') AS AltServerUser,
                        CASE WHEN COALESCE(c.altserverpassword, ci.altserverpassword, '') <> '' THEN '********' ELSE '' END AS AltServerPassword,
                        COALESCE(c.serveraccount, ci.serveraccount, '') AS ServerAccount,
                        COALESCE(c.serversystem, ci.serversystem, '') AS ServerSystem,

                        ci.ACCOUNTING_CODE AS AccountingCode,
                        ci.ACCOUNTING_CODE2 AS AccountingCode2,
                        COALESCE(ci.sageonlineimport, 'N') AS SageOnlineImport,
                        ci.TRADEDISC AS TradeDisc,
                        ci.INTEREST AS Interest,
                        ci.TERM AS Term,
                        ci.FUELCATEGORY AS FuelCategory,

                        COALESCE(c.ORDERBALANCE, 0) AS OrderBalance,
                        COALESCE(c.INVOICEBALANCE, 0) AS InvoiceBalance,
                        COALESCE(c.AVAILIBLECL, 0) AS AvailableCl,
                        COALESCE(c.MAINBALANCE, 0) AS MainBalance
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    LEFT JOIN clienttypes ct ON ci.DEB_TYPE = ct.NUMBER
                    WHERE TRIM(c.DEB_CODE) = @Code;";

                    // If several rows match after trimming, the first one is used.
                    var client = await connection.QueryFirstOrDefaultAsync<ClientDetailDto>(sql, new { Code = cleanCode });
                    if (client == null)
                    {
                        // The error message echoes the trimmed code.
                        return NotFound(new { error = $"Client '{cleanCode}' was not found." });
                    }

                    // The comparison l.is_default = 1 produces the IsDefault flag. Groups are
                    // sorted by name.
                    const string groupsSql = @"
                    SELECT 
                        g.id AS GroupId,
                        g.group_code AS GroupCode,
                        g.group_name AS GroupName,
                        (l.is_default = 1) AS IsDefault
                    FROM client_age_analysis_links l
                    JOIN client_age_analysis_groups g ON l.group_id = g.id
                    WHERE TRIM(l.deb_code) = @Code
                    ORDER BY g.group_name ASC;";

                    var groups = await connection.QueryAsync<ClientAgeGroupLinkDto>(groupsSql, new { Code = cleanCode });
                    // A client with no links gets an empty list here.
                    client.LinkedAgeGroups = groups.ToList();

                    // Passes the trimmed code and the contact fields just loaded from the main
                    // record; the result replaces EmailContacts on the response.
                    client.EmailContacts = await GetClientEmailContactsWithFallbackAsync(
                        connection,
                        cleanCode,
                        client.InvoiceEmail,
                        client.StatementEmail,
                        client.GeneralEmail,
                        client.ContactPerson1);

                    // Matches audit rows by the entity name 'Client' and the trimmed code as
                    // entity id. Rows come newest first, capped at ten.
                    const string auditSql = @"
                    SELECT 
                        id AS Id,
                        action AS Action,
                        changed_by_user_name AS ChangedByUserName,
                        created_at AS CreatedAt,
                        COALESCE(details, '') AS Details
                    FROM audit_logs
                    WHERE entity_name = 'Client' AND entity_id = @Code
                    ORDER BY created_at DESC
                    LIMIT 10;";

                    var audits = await connection.QueryAsync<AuditLogItemDto>(auditSql, new { Code = cleanCode });
                    client.RecentAudits = audits.ToList();

                    // The response is the detail object with its three lists filled in.
                    return Ok(client);
                }
            }
            catch (Exception ex)
            {
                // As in the list action, any failure returns 500 with the exception message.
                return StatusCode(500, new { error = "Failed to fetch client details: " + ex.Message });
            }
        }
    }
}
