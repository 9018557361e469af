/*
 * Serves one supplier or sub-contractor record as a single detail response, looked up by account
 * code. The code is trimmed and matched against trimmed key columns in every query. After the main
 * row is read, the method recomputes the LC order and balance totals from load and transaction
 * data, and falls back to the stored columns if that fails. It then attaches related lists to the
 * same DTO: pending bank change, emails, portal users, compliance documents, audit entries, age
 * groups, contract and depot arrangements, own diesel accounts and API access. All queries run one
 * after another on one connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        /// <summary>
        /// The code comes from the URL segment. The method returns 400 for a blank code, 404 when
        /// no supplier row matches, 500 on any uncaught failure, and otherwise 200 with the
        /// assembled SupplierDetailDto.
        /// </summary>
        [HttpGet("{code}")]
        public async Task<IActionResult> GetSupplier(string code)
        {
            // Null, empty and whitespace-only codes are rejected here, before any connection is
            // opened.
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new { message = "Account Code is required" });
            }

            // Everything below shares this outer handler. Only the LC recomputation and the API
            // access section have their own try blocks, so a failure in any other query or cast
            // ends the whole request with a 500.
            try
            {
                // The `using var` disposes the connection when the method returns, after every
                // query below has used it.
                using var connection = _dbConnectionFactory.CreateConnection();

                // COALESCE makes most columns arrive with a fixed default ('' for text, 'N' for
                // flags, 0 for amounts). GROUPNO and the three price-type columns are left
                // uncoalesced and may be null, which is why they are cast to nullable types later.
                // The LEFT JOIN keeps suppliers that have no group row and gives them an empty
                // GroupName.
                var query = @"
                    SELECT 
                        s.CRNUMBER AS CrNumber,
                        COALESCE(s.CRNAME, '') AS CrName,
                        COALESCE(s.SUBTYPES, 0) AS SubTypes,
                        COALESCE(s.SUSPENDED, 'N') AS Suspended,
                        s.GROUPNO AS GroupNo,
                        COALESCE(g.DESCRIPTION, '') AS GroupName,
                        COALESCE(s.CRE_CONTACT, '') AS ContactPerson,
                        COALESCE(s.CRE_REG_NO, '') AS RegNo,
                        COALESCE(s.CRE_VAT_NO, '') AS VatNo,
                        COALESCE(s.ACCOUNTING_CODE, '') AS AccountingCode,
                        COALESCE(s.ACCOUNTING_CODE2, '') AS AccountingCode2,
                        COALESCE(s.CRE_TEL_NO1, '') AS TelNo1,
                        COALESCE(s.CRE_TEL_NO2, '') AS TelNo2,
                        COALESCE(s.CRE_FAX_NO, '') AS FaxNo,
                        COALESCE(s.CRE_ADDRESS_NO1, '') AS Address1,
                        COALESCE(s.CRE_ADDRESS_NO2, '') AS Address2,
                        COALESCE(s.CRE_ADDRESS_NO3, '') AS Address3,
                        COALESCE(s.CRE_ADDRESS_NO4, '') AS Address4,
                        COALESCE(s.CRE_ADDRESS_CODE, '') AS AddressCode,
                        COALESCE(s.CRE_POSTAL_NO1, '') AS Postal1,
                        COALESCE(s.CRE_POSTAL_NO2, '') AS Postal2,
                        COALESCE(s.CRE_POSTAL_NO3, '') AS Postal3,
                        COALESCE(s.CRE_POSTAL_NO4, '') AS Postal4,
                        COALESCE(s.CRE_POSTAL_CODE, '') AS PostalCode,
                        COALESCE(s.MONTHLYCL, 0) AS MonthlyCreditLimit,
                        COALESCE(s.TOTALCL, 0) AS TotalCreditLimit,
                        COALESCE(s.SUPTERMS, 0) AS PaymentTerms,
                        COALESCE(s.BANKNAME, '') AS BankName,
                        COALESCE(s.BRANCHNAME, '') AS BranchName,
                        COALESCE(s.BRANCHCODE, '') AS BranchCode,
                        COALESCE(s.ACCOUNTNO, '') AS AccountNo,
                        s.DIESELPRICETYPE AS DieselPriceType,
                        COALESCE(s.dieselcustomprice, 0) AS DieselCustomPrice,
                        s.LOADPRICETYPE AS LoadPriceType,
                        s.MAINPRICETYPE AS MainPriceType,
                        COALESCE(s.DIESELALLOW, 'N') AS DieselAllow,
                        COALESCE(s.ALLOWMAINTENANCE, 'N') AS AllowMaintenance,
                        COALESCE(s.automaildieselstatement, 'N') AS AutoMailDieselStatement,
                        COALESCE(s.DIESELLINKACCOUNT, '') AS DieselLinkAccount,
                        COALESCE(s.MAINTENANCELINKACCOUNT, '') AS MaintenanceLinkAccount,
                        COALESCE(s.UPFRONTCL, 0) AS UpfrontCreditLimit,
                        COALESCE(s.DCLARRANGEMENT, 'N') AS DclArrangement,
                        COALESCE(s.DCLPERC, 0) AS DclPerc,
                        COALESCE(s.ownfleetpricing, 'N') AS InterCompanyOwnFleet,
                        COALESCE(s.FINDONOTIMPORT, 'N') AS FinDoNotImport,
                        COALESCE(s.DIESELRTSFINIMPORT, 'N') AS DieselRtsFinImport,
                        COALESCE(s.MAINTENANCERTSFINIMPORT, 'N') AS MaintenanceRtsFinImport,
                        COALESCE(s.CURRENTBALANCE, 0) AS CurrentBalance,
                        COALESCE(s.ORDERBALANCE, 0) AS OrderBalance,
                        COALESCE(s.LCBALANCE, 0) AS LcBalance,
                        COALESCE(s.LCORDERS, 0) AS LcOrders,
                        COALESCE(s.MAINBALANCE, 0) AS MainBalance,
                        COALESCE(s.MAINORDER, 0) AS MainOrder,
                        COALESCE(s.subwebaccess, 'N') AS SubWebAccess,
                        COALESCE(s.fuelmanprocess, 1) AS FuelmanProcess,
                        COALESCE(s.fuelmanprintslipprice, 'N') AS FuelmanPrintSlipPrice,
                        COALESCE(s.extralimit, 0) AS ExtraLimit
                    FROM subgeneralinfo s
                    LEFT JOIN subgroup g ON s.GROUPNO = g.AUTONO
                    WHERE TRIM(s.CRNUMBER) = @Code LIMIT 1;";

                // Trimming both sides means " ABC01 " in the URL matches a stored "ABC01 " key.
                // When no row matches, QueryFirstOrDefaultAsync yields null.
                var row = await connection.QueryFirstOrDefaultAsync<dynamic>(query, new { Code = code.Trim() });

                // The 404 message echoes the code as received, untrimmed.
                if (row == null)
                {
                    return NotFound(new { message = $"Supplier / Sub-Contractor with code '{code}' not found." });
                }

                // Dynamically compute outstanding unpaid LC financing limit balances natively from loadcons instead of relying on stale stored balances
                decimal dynamicLcBalance = 0;
                // These two values replace the stored LCORDERS and LCBALANCE columns in the DTO.
                // They keep the stored values only when the catch below runs.
                decimal dynamicLcOrders = 0;
                // A failure in either recomputation query is swallowed, so the detail can still be
                // returned with the stored balances.
                try
                {
                    // This sums loads that are loaded and offloaded (either by flag or by date)
                    // but not supplier-invoiced, have no invoice number and are not cancelled.
                    // Each load is valued at SINVSUBT if that is non-zero. Otherwise it is
                    // SINVRATE times the first non-zero of SINVTONS, OFFMASS and LOADMASS. For
                    // example, SINVSUBT 0, SINVRATE 150, SINVTONS 0 and OFFMASS 32 give 4800. A
                    // null rate makes the product null, and the outer COALESCE turns that into 0.
                    var unpaidLoadsQuery = @"
                        SELECT COALESCE(SUM(
                            COALESCE(NULLIF(l.SINVSUBT, 0), l.SINVRATE * COALESCE(NULLIF(l.SINVTONS, 0), NULLIF(l.OFFMASS, 0), NULLIF(l.LOADMASS, 0), 0), 0)
                        ), 0)
                        FROM loadcons l
                        WHERE TRIM(l.SUBCODE) = @Code
                          AND (UPPER(TRIM(l.LOADED)) = 'Y' OR l.LOADEDDATE IS NOT NULL)
                          AND (UPPER(TRIM(l.OFFLOADED)) = 'Y' OR l.OFFLOADEDDATE IS NOT NULL)
                          AND (l.SINVOICED != 'Y' AND l.SINVOICED != 'y' OR l.SINVOICED IS NULL)
                          AND (l.SINVOICENO IS NULL OR TRIM(l.SINVOICENO) = '')
                          AND (l.CANCEL != 'Y' AND l.CANCEL != 'y' OR l.CANCEL IS NULL);";
                    // The outer COALESCE on the SUM guarantees a non-null scalar, so a supplier
                    // with no qualifying loads gets 0.
                    dynamicLcOrders = await connection.ExecuteScalarAsync<decimal>(unpaidLoadsQuery, new { Code = code.Trim() });

                    // The open balance has two parts. The first is the non-zero BALANCEDUE on CI
                    // transactions of system type 1. The second is invoiced, uncancelled loads
                    // that are not yet represented by such a transaction: either the invoice
                    // number is blank or no CI TRANNO matches it. Loads with a matching
                    // transaction are counted only through BALANCEDUE, so they are not counted
                    // twice. A load is valued at SINVTOTAL, else SINVSUBT, else 0. For example,
                    // balances of 1000 and -200 plus one unmatched load with SINVTOTAL 0 and
                    // SINVSUBT 500 give 1300.
                    var openInvoicedloadsQuery = @"
                        SELECT 
                            COALESCE((
                                SELECT SUM(a.BALANCEDUE)
                                FROM audittrans a
                                WHERE TRIM(a.ACCOUNT) = @Code
                                  AND a.SYSTEMTYPE = 1
                                  AND a.TRANTYPE = 'CI'
                                  AND a.BALANCEDUE <> 0
                            ), 0) +
                            COALESCE((
                                SELECT SUM(COALESCE(NULLIF(l.SINVTOTAL, 0), NULLIF(l.SINVSUBT, 0), 0))
                                FROM loadcons l
                                WHERE TRIM(l.SUBCODE) = @Code
                                  AND UPPER(TRIM(l.SINVOICED)) = 'Y'
                                  AND (l.CANCEL != 'Y' AND l.CANCEL != 'y' OR l.CANCEL IS NULL)
                                  AND (
                                      l.SINVOICENO IS NULL 
                                      OR TRIM(l.SINVOICENO) = ''
                                      OR NOT EXISTS (
                                          SELECT 1 FROM audittrans a2
                                          WHERE TRIM(a2.ACCOUNT) = @Code
                                            AND a2.SYSTEMTYPE = 1
                                            AND a2.TRANTYPE = 'CI'
                                            AND TRIM(a2.TRANNO) = TRIM(l.SINVOICENO)
                                      )
                                  )
                            ), 0);";
                    // Both parts are wrapped in COALESCE(..., 0), so this scalar is 0 when nothing
                    // is open.
                    var openBalance = await connection.ExecuteScalarAsync<decimal>(openInvoicedloadsQuery, new { Code = code.Trim() });
                    
                    dynamicLcBalance = openBalance;
                }
                catch
                {
                    // Both values are reset from the stored row here, even if the first query had
                    // already succeeded. That way the pair always comes from the same source.
                    dynamicLcOrders = (decimal)(row.LcOrders ?? 0);
                    dynamicLcBalance = (decimal)(row.LcBalance ?? 0);
                }

                // Each explicit cast unboxes the dynamic column value and must match the type the
                // provider returns. A mismatch throws, which the outer handler turns into a 500.
                // DieselCustomPrice goes through Convert.ToDecimal instead, so it accepts any
                // numeric column type. SubTypeName is derived from the same defaulted SubTypes
                // value. LcBalance and LcOrders take the computed values, not the row.
                var detail = new SupplierDetailDto
                {
                    CrNumber = row.CrNumber ?? string.Empty,
                    CrName = row.CrName ?? string.Empty,
                    SubTypes = (int)(row.SubTypes ?? 0),
                    SubTypeName = ResolveSubTypeName((int)(row.SubTypes ?? 0)),
                    Suspended = row.Suspended ?? "N",
                    GroupNo = (int?)row.GroupNo,
                    GroupName = row.GroupName,
                    ContactPerson = row.ContactPerson,
                    RegNo = row.RegNo,
                    VatNo = row.VatNo,
                    AccountingCode = row.AccountingCode,
                    AccountingCode2 = row.AccountingCode2,
                    TelNo1 = row.TelNo1,
                    TelNo2 = row.TelNo2,
                    FaxNo = row.FaxNo,
                    Address1 = row.Address1,
                    Address2 = row.Address2,
                    Address3 = row.Address3,
                    Address4 = row.Address4,
                    AddressCode = row.AddressCode,
                    Postal1 = row.Postal1,
                    Postal2 = row.Postal2,
                    Postal3 = row.Postal3,
                    Postal4 = row.Postal4,
                    PostalCode = row.PostalCode,
                    MonthlyCreditLimit = (decimal?)row.MonthlyCreditLimit,
                    TotalCreditLimit = (decimal?)row.TotalCreditLimit,
                    PaymentTerms = (int?)row.PaymentTerms,
                    BankName = row.BankName,
                    BranchName = row.BranchName,
                    BranchCode = row.BranchCode,
                    AccountNo = row.AccountNo,
                    DieselPriceType = (short?)row.DieselPriceType,
                    DieselCustomPrice = row.DieselCustomPrice == null ? 0 : Convert.ToDecimal(row.DieselCustomPrice),
                    LoadPriceType = (short?)row.LoadPriceType,
                    MainPriceType = (short?)row.MainPriceType,
                    DieselAllow = row.DieselAllow,
                    AllowMaintenance = row.AllowMaintenance,
                    AutoMailDieselStatement = row.AutoMailDieselStatement,
                    DieselLinkAccount = row.DieselLinkAccount,
                    MaintenanceLinkAccount = row.MaintenanceLinkAccount,
                    UpfrontCreditLimit = (decimal?)row.UpfrontCreditLimit,
                    DclArrangement = row.DclArrangement,
                    DclPerc = (decimal?)row.DclPerc,
                    InterCompanyOwnFleet = row.InterCompanyOwnFleet,
                    FinDoNotImport = row.FinDoNotImport,
                    DieselRtsFinImport = row.DieselRtsFinImport,
                    MaintenanceRtsFinImport = row.MaintenanceRtsFinImport,
                    CurrentBalance = (decimal?)row.CurrentBalance,
                    OrderBalance = (decimal?)row.OrderBalance,
                    LcBalance = dynamicLcBalance,
                    LcOrders = dynamicLcOrders,
                    MainBalance = (decimal?)row.MainBalance,
                    MainOrder = (decimal?)row.MainOrder,
                    SubWebAccess = row.SubWebAccess ?? "N",
                    FuelmanProcess = (int)(row.FuelmanProcess ?? 1),
                    FuelmanPrintSlipPrice = row.FuelmanPrintSlipPrice ?? "N",
                    ExtraLimit = (decimal)(row.ExtraLimit ?? 0m)
                };

                // 1.5) Fetch Pending Bank Approval Requests
                var approvalQuery = @"
                    SELECT 
                        id AS Id,
                        crnumber AS CrNumber,
                        old_bankname AS OldBankName,
                        old_branchname AS OldBranchName,
                        old_branchcode AS OldBranchCode,
                        old_accountno AS OldAccountNo,
                        new_bankname AS NewBankName,
                        new_branchname AS NewBranchName,
                        new_branchcode AS NewBranchCode,
                        new_accountno AS NewAccountNo,
                        status AS Status,
                        requested_by AS RequestedBy,
                        requested_at AS RequestedAt,
                        request_reason AS RequestReason
                    FROM supplier_bank_approvals
                    WHERE TRIM(crnumber) = @Code AND status = 'PENDING'
                    ORDER BY requested_at DESC LIMIT 1;";
                // Only status 'PENDING' is considered, and the newest request by requested_at
                // wins. If none exists, the property is null.
                detail.PendingBankApproval = await connection.QueryFirstOrDefaultAsync<BankApprovalDto>(approvalQuery, new { Code = code.Trim() });

                // 2) Fetch Email Notifications (subsemail)
                var emailQuery = @"
                    SELECT AUTONO AS AutoNo, MAILTYPE AS MailType, MAILNAME AS MailName, MAILADDRESS AS MailAddress
                    FROM subsemail 
                    WHERE TRIM(SUBCODE) = @Code
                    ORDER BY AUTONO ASC";
                // Rows are ordered by AUTONO, so emails appear in insertion-key order.
                var emailsRaw = await connection.QueryAsync<dynamic>(emailQuery, new { Code = code.Trim() });
                // A null MAILTYPE is treated as 1 both for the stored type and for the division
                // name lookup, so the two always agree. Null names and addresses become empty
                // strings.
                detail.Emails = emailsRaw.Select(e => new SupplierEmailDto
                {
                    AutoNo = (int)e.AutoNo,
                    MailType = (int)(e.MailType ?? 1),
                    DivisionName = ResolveMailDivisionName((int)(e.MailType ?? 1)),
                    MailName = ((string)e.MailName) ?? string.Empty,
                    MailAddress = ((string)e.MailAddress) ?? string.Empty
                }).ToList();

                // 3) Fetch Portal Users (subsaccess + subscompany linked users)
                var usersQuery = @"
                    SELECT 
                        a.autono AS AutoNo,
                        a.emailaddress AS Email,
                        a.contact_name AS ContactName,
                        a.cellno AS CellNo,
                        COALESCE(a.resetpassword, 'N') AS ResetPassword,
                        COALESCE(a.is_active, 'Y') AS IsActive,
                        a.created_at AS CreatedAt,
                        a.last_login AS LastLogin
                    FROM subsaccess a
                    INNER JOIN subscompany c ON c.subsaccessno = a.autono
                    WHERE TRIM(c.subscode) = @Code
                    ORDER BY a.emailaddress ASC;";
                // Users are linked to the supplier through subscompany rows. A user account linked
                // to several codes appears once per link row for this code.
                var usersRaw = await connection.QueryAsync<dynamic>(usersQuery, new { Code = code.Trim() });
                var usersList = usersRaw.ToList();
                
                // One extra query runs per user below, so the number of round trips grows with the
                // number of linked users.
                var portalUserList = new List<SubcontractorPortalUserDto>();
                // Each iteration awaits its own query on the shared connection before moving on,
                // so the queries never overlap.
                foreach (var u in usersList)
                {
                    int uId = (int)u.AutoNo;
                    // The current code is excluded, so OtherLinkedCompanies lists only the
                    // additional accounts the same login can reach. DISTINCT collapses repeated
                    // link rows for the same code.
                    var otherLinksQuery = "\n                        SELECT DISTINCT subscode \n                        FROM subscompany \n                        WHERE subsaccessno = @UserId AND TRIM(subscode) <> @Code";
                    // The user id comes from the already-cast AutoNo, so a non-int key would have
                    // failed on the line above.
                    var otherLinks = await connection.QueryAsync<string>(otherLinksQuery, new { UserId = uId, Code = code.Trim() });
                    var otherLinkedCompanies = otherLinks.ToList();
                    
                    // ResetPassword is true only for "Y" in any case. IsActive is false only for
                    // "N", so any other value, including blank, counts as active. A null is_active
                    // was already turned into 'Y' by the query.
                    portalUserList.Add(new SubcontractorPortalUserDto
                    {
                        AutoNo = uId,
                        Email = (string)u.Email,
                        ContactName = (string)u.ContactName,
                        CellNo = (string)u.CellNo,
                        ResetPassword = string.Equals((string)u.ResetPassword, "Y", StringComparison.OrdinalIgnoreCase),
                        IsActive = !string.Equals((string)u.IsActive, "N", StringComparison.OrdinalIgnoreCase),
                        CreatedAt = (DateTime?)u.CreatedAt,
                        LastLogin = (DateTime?)u.LastLogin,
                        OtherLinkedCompanies = otherLinkedCompanies
                    });
                }
                // The list is empty, not null, when no users are linked.
                detail.PortalUsers = portalUserList;

                // 4) Fetch Legal Compliance Documents (subslegalinformation joined with definition groups)
                var legalQuery = @"
                    SELECT 
                        li.SLINUMBER AS SliNumber,
                        li.SLGNUMBER AS SlgNumber,
                        COALESCE(lg.SGLDESC, 'Document') AS Description,
                        li.CAPTUREDATE AS CaptureDate,
                        li.STARTDATE AS StartDate,
                        li.EXPIRYDATE AS ExpiryDate,
                        li.USERCODE AS UserCode
                    FROM subslegalinformation li
                    LEFT JOIN subslelgalgroups lg ON li.SLGNUMBER = lg.SLGNUMBER
                    WHERE TRIM(li.SUBCODE) = @Code
                    ORDER BY li.EXPIRYDATE ASC";
                // Documents are ordered by EXPIRYDATE ascending, so the soonest-expiring appear
                // first. A missing group definition shows as 'Document'.
                var legalRaw = await connection.QueryAsync<dynamic>(legalQuery, new { Code = code.Trim() });
                // IsExpired compares against the current UTC date. A document whose expiry date
                // equals today is not yet expired, and a null expiry is never expired. SliNumber
                // and SlgNumber use non-nullable int casts, so a null in either column fails the
                // request.
                detail.ComplianceDocs = legalRaw.Select(d => new SupplierComplianceDocDto
                {
                    SliNumber = (int)d.SliNumber,
                    SlgNumber = (int)d.SlgNumber,
                    Description = (string)d.Description,
                    CaptureDate = (DateTime?)d.CaptureDate,
                    StartDate = (DateTime?)d.StartDate,
                    ExpiryDate = (DateTime?)d.ExpiryDate,
                    UserCode = (string)d.UserCode,
                    IsExpired = d.ExpiryDate != null && (DateTime)d.ExpiryDate < DateTime.UtcNow.Date
                }).ToList();

                // 5) Fetch Recent Audit Trail for Subcontractor
                var auditQuery = @"
                    SELECT 
                        id AS Id,
                        action AS Action,
                        changed_by_user_code AS ChangedByUserCode,
                        changed_by_user_name AS ChangedByUserName,
                        pre_change_values AS PreChangeValues,
                        post_change_values AS PostChangeValues,
                        details AS Details,
                        created_at AS CreatedAt
                    FROM audit_logs
                    WHERE entity_name IN ('Supplier', 'Subcontractor', 'SupplierBankDetails')
                      AND TRIM(entity_id) = @Code
                    ORDER BY created_at DESC
                    LIMIT 20;";
                // Entries for the three entity names are merged, and only the 20 newest by
                // created_at are returned, newest first.
                var auditLogs = await connection.QueryAsync<AuditLogItemDto>(auditQuery, new { Code = code.Trim() });
                detail.RecentAudits = auditLogs.ToList();

                // 6) Fetch Supplier Age Analysis Linked Groups
                var ageGroupsQuery = @"
                    SELECT 
                        l.group_id AS GroupId,
                        g.group_code AS GroupCode,
                        g.group_name AS GroupName,
                        (l.is_default = 1) AS IsDefault
                    FROM supplier_age_analysis_links l
                    INNER JOIN supplier_age_analysis_groups g ON l.group_id = g.id
                    WHERE TRIM(l.crnumber) = @Code
                    ORDER BY l.is_default DESC, g.group_name ASC;";
                // The comparison (l.is_default = 1) yields 1 or 0 for the IsDefault flag. Sorting
                // by is_default DESC puts the default group first, then the rest by name.
                var ageGroups = await connection.QueryAsync<SupplierLinkedAgeGroupDto>(ageGroupsQuery, new { Code = code.Trim() });
                detail.LinkedAgeGroups = ageGroups.ToList();

                // 7) Fetch Contractor Special Arrangements
                var specialArrangementsQuery = @"
                    SELECT 
                        sa.CONTRACTNO AS ContractNo,
                        COALESCE(c.CONTRACTNAME, CONCAT('Contract #', sa.CONTRACTNO)) AS ContractName,
                        sa.CRNUMBER AS CrNumber,
                        sa.STARTDATE AS StartDate,
                        sa.ENDDATE AS EndDate,
                        COALESCE(sa.FIXEDAMOUNT, 'N') AS FixedAmount,
                        COALESCE(sa.COSTPRICE, 0) AS CostPrice,
                        COALESCE(sa.STDPRICE, 0) AS StdPrice
                    FROM contract_sa sa
                    LEFT JOIN contracts c ON sa.CONTRACTNO = c.CONTRACTNO
                    WHERE TRIM(sa.CRNUMBER) = @Code
                    ORDER BY sa.STARTDATE DESC, sa.CONTRACTNO ASC;";
                // A contract number with no contracts row gets a name built as 'Contract #'
                // followed by the number. Newest start dates come first, with ties ordered by
                // contract number.
                var specialRows = await connection.QueryAsync<dynamic>(specialArrangementsQuery, new { Code = code.Trim() });
                // StartDate is cast to a non-nullable DateTime while EndDate stays nullable, so a
                // row with a null STARTDATE makes the request fail with a 500.
                detail.SpecialArrangements = specialRows.Select(s => new SpecialArrangementDto
                {
                    ContractNo = (int)s.ContractNo,
                    ContractName = (string)s.ContractName,
                    CrNumber = (string)s.CrNumber,
                    StartDate = (DateTime)s.StartDate,
                    EndDate = (DateTime?)s.EndDate,
                    FixedAmount = (string)s.FixedAmount,
                    CostPrice = (decimal)s.CostPrice,
                    StdPrice = (decimal)s.StdPrice
                }).ToList();

                // 8) Fetch Depot Arrangements
                var depotArrangementsQuery = @"
                    SELECT 
                        s.crnumber AS CrNumber,
                        s.depotcode AS DepotCode,
                        COALESCE(d.DEPOTNAME, '') AS DepotName,
                        COALESCE((
                            SELECT p.COSTPRICE
                            FROM depot_price_list p
                            WHERE p.DEPOTCODE = s.depotcode AND p.COSTPRICE IS NOT NULL
                            ORDER BY p.FROMDATE DESC, p.AUTONO DESC
                            LIMIT 1
                        ), 0) AS CostPrice,
                        COALESCE(s.customprice, 0) AS CustomPrice,
                        COALESCE(s.pricetype, 1) AS PriceType
                    FROM subsdepotprice s
                    LEFT JOIN diesel_depots d ON s.depotcode = d.DEPOTCODE
                    WHERE TRIM(s.crnumber) = @Code
                    ORDER BY d.DEPOTNAME ASC;";
                // CostPrice is the latest non-null depot price, ordered by FROMDATE with AUTONO
                // breaking ties. It is 0 when the depot has no price rows. A missing PriceType
                // defaults to 1 and a missing CustomPrice to 0.
                var depotRows = await connection.QueryAsync<dynamic>(depotArrangementsQuery, new { Code = code.Trim() });
                // DepotCode is cast to int, so the column must come back as an int for the cast to
                // succeed.
                detail.DepotArrangements = depotRows.Select(s => new SubcontractorDepotArrangementDto
                {
                    CrNumber = (string)s.CrNumber,
                    DepotCode = (int)s.DepotCode,
                    DepotName = (string)s.DepotName,
                    CostPrice = (decimal)s.CostPrice,
                    CustomPrice = (decimal)s.CustomPrice,
                    PriceType = (int)s.PriceType
                }).ToList();

                // 9) Fetch Diesel Own Accounts
                var ownDieselQuery = @"
                    SELECT 
                        o.crnumber AS CrNumber,
                        o.supplier AS Supplier,
                        COALESCE(s.CRNAME, '') AS SupplierName,
                        o.dieselaccount AS DieselAccount
                    FROM subsowndiesel o
                    LEFT JOIN subgeneralinfo s ON o.supplier = s.CRNUMBER
                    WHERE TRIM(o.crnumber) = @Code
                    ORDER BY s.CRNAME ASC, o.dieselaccount ASC;";
                // subgeneralinfo is joined a second time, on the supplier column, to show that
                // account's name. The name is '' when no matching supplier exists.
                var ownDieselRows = await connection.QueryAsync<dynamic>(ownDieselQuery, new { Code = code.Trim() });
                // DieselAccount is cast directly and may be null when the column is null.
                detail.OwnDieselAccounts = ownDieselRows.Select(s => new SubcontractorOwnDieselDto
                {
                    CrNumber = (string)s.CrNumber,
                    Supplier = (string)s.Supplier,
                    SupplierName = (string)s.SupplierName,
                    DieselAccount = (string)s.DieselAccount
                }).ToList();

                // This section has its own handler. A failure is logged to the console and leaves
                // an empty list, and the rest of the detail is still returned.
                try
                {
                    // 10) Fetch Supplier API Access Information (supplierapiaccessinfo) with API Type check query
                    string apiAccessInfoQuery = @"
                        SELECT 
                            sai.apitype AS ApiType,
                            COALESCE(at.apidesc, CONCAT('API Type #', sai.apitype)) AS ApiTypeName,
                            COALESCE(sai.crnumber, '') AS CrNumber,
                            COALESCE(sai.crnumber, '') AS SupplierCode,
                            COALESCE(sai.url, '') AS Url,
                            COALESCE(CAST(sai.port AS CHAR), '') AS Port,
                            COALESCE(sai.username, '') AS Username,
                            CASE WHEN COALESCE(sai.password, '') <> '' THEN '********' ELSE '' END AS Password,
                            COALESCE(sai.accountno, '') AS AccountNo,
                            COALESCE(sai.webserverurl, '') AS WebServerUrl,
                            COALESCE(sai.webserverusername, '') AS WebServerUsername,
                            CASE WHEN COALESCE(sai.webserverkey, '') <> '' THEN '********' ELSE '' END AS WebServerKey,
                            CASE WHEN COALESCE(sai.webserverpassword, '') <> '' THEN '********' ELSE '' END AS WebServerPassword
                        FROM supplierapiaccessinfo sai
                        LEFT JOIN apitypes at ON sai.apitype = at.apino
                        WHERE TRIM(sai.crnumber) = @Code
                        ORDER BY sai.apitype ASC;";
                    // Password, WebServerKey and WebServerPassword are replaced in SQL by
                    // '********' when non-empty and '' otherwise. The stored values never reach
                    // the DTO, but the client can still tell whether each one is set. Port is cast
                    // to text so a null port becomes ''.
                    var apiRows = await connection.QueryAsync<SupplierApiAccessInfoDto>(apiAccessInfoQuery, new { Code = code.Trim() });
                    detail.ApiAccessInfo = apiRows.ToList();
                }
                catch (Exception ex) { Console.WriteLine($"Notice loading supplier API access info for {code}: {ex.Message}"); detail.ApiAccessInfo = new List<SupplierApiAccessInfoDto>(); }

                // Every list property has been assigned by this point, and each list is empty
                // rather than null when there are no rows.
                return Ok(detail);
            }
            catch (Exception ex)
            {
                // Any failure not handled above (the connection, any query outside the two guarded
                // sections, or a cast) ends here. The exception message is appended to the
                // response text.
                return StatusCode(500, new { message = "Error retrieving supplier details: " + ex.Message });
            }
        }
    }
}
