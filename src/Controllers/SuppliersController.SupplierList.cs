/*
 * Serves a filtered, sorted, paged supplier list with summary counts, reading several tables over
 * one database connection. The request's filters become SQL WHERE fragments and named parameters,
 * which are shared by a total-count query and a page query. A separate query counts all suppliers
 * for the dashboard figures. The returned page is then enriched in memory: each row gets its
 * linked age-group codes, and subcontractors (SUBTYPES 0) get per-row compliance counts and a
 * status. The enrichment queries run only after the page rows are known, because they look up just
 * the supplier numbers on that page.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        /// <summary>
        /// Handles GET for the supplier list and returns items, paging totals and stats as one
        /// anonymous JSON object. Every filter is optional and combined with AND. Unrecognised
        /// status or complianceStatus values add no condition, so they act like "ALL". sortBy and
        /// sortDirection are mapped to fixed SQL text before use.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetSuppliers(
            [FromQuery] string? search,
            [FromQuery] int? subtype,
            [FromQuery] int? groupNo,
            [FromQuery] int? ageGroupId = null,
            [FromQuery] string? status = "ALL",
            [FromQuery] string? complianceStatus = null,
            [FromQuery] bool? pendingBankApproval = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 25,
            [FromQuery] string? sortBy = "CRNUMBER",
            [FromQuery] string? sortDirection = "ASC")
        {
            // Any exception from the queries or the row mapping ends up as a 500 response carrying
            // the exception message.
            try
            {
                // The connection is disposed when this block exits. The count, page, age-group and
                // legal-info queries all run on this one connection in sequence.
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Conditions and parameters are built together, so each fragment's @name has a
                    // matching entry. Both the count query and the page query reuse the same
                    // whereClause and parameters.
                    var whereConditions = new List<string>();
                    var parameters = new DynamicParameters();

                    // search
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        // The trimmed text is wrapped in % wildcards so it matches anywhere in the
                        // field. For example, " acme " becomes "%acme%". All seven columns share
                        // the single @Search parameter.
                        var searchTerm = "%" + search.Trim() + "%";
                        whereConditions.Add(@"(
                        s.CRNUMBER LIKE @Search OR 
                        s.CRNAME LIKE @Search OR 
                        s.CRE_CONTACT LIKE @Search OR 
                        s.CRE_REG_NO LIKE @Search OR 
                        s.CRE_VAT_NO LIKE @Search OR 
                        s.ACCOUNTING_CODE LIKE @Search OR 
                        s.CRE_TEL_NO1 LIKE @Search
                    )");
                        parameters.Add("Search", searchTerm);
                    }

                    // subtype
                    if (subtype.HasValue)
                    {
                        whereConditions.Add("s.SUBTYPES = @Subtype");
                        parameters.Add("Subtype", subtype.Value);
                    }

                    // group number
                    if (groupNo.HasValue)
                    {
                        whereConditions.Add("s.GROUPNO = @GroupNo");
                        parameters.Add("GroupNo", groupNo.Value);
                    }

                    // age group filter
                    if (ageGroupId.HasValue)
                    {
                        // Keeps a supplier only if it has a link row for the requested age group.
                        // Both supplier numbers are trimmed before comparison, so padded values
                        // still match.
                        whereConditions.Add(@"EXISTS (
                        SELECT 1 FROM supplier_age_analysis_links al 
                        WHERE TRIM(al.crnumber) = TRIM(s.CRNUMBER) AND al.group_id = @AgeGroupId
                    )");
                        parameters.Add("AgeGroupId", ageGroupId.Value);
                    }

                    // active/suspended status filter
                    if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status, "ALL", StringComparison.OrdinalIgnoreCase))
                    {
                        // ACTIVE treats NULL, 'N' and empty SUSPENDED as active. SUSPENDED matches
                        // only 'Y'. Any other SUSPENDED value falls into neither filter.
                        if (string.Equals(status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
                        {
                            whereConditions.Add("(s.SUSPENDED IS NULL OR s.SUSPENDED = 'N' OR s.SUSPENDED = '')");
                        }
                        else if (string.Equals(status, "SUSPENDED", StringComparison.OrdinalIgnoreCase))
                        {
                            whereConditions.Add("s.SUSPENDED = 'Y'");
                        }
                    }

                    // compliance statuses
                    if (!string.IsNullOrWhiteSpace(complianceStatus) && !string.Equals(complianceStatus, "ALL", StringComparison.OrdinalIgnoreCase))
                    {
                        // Normalised to upper case with no surrounding spaces so "expired " and
                        // "EXPIRED" choose the same branch. Each branch limits results to SUBTYPES
                        // 0.
                        var cleanStatus = complianceStatus.Trim().ToUpper();
                        if (cleanStatus == "EXPIRED")
                        {
                            // EXPIRED: some compulsory group that requires an expiry has a
                            // document dated before today, and the supplier has no document for
                            // that same group dated today or later. A renewed document therefore
                            // clears the older expired one.
                            whereConditions.Add(@"s.SUBTYPES = 0 AND EXISTS (
                            SELECT 1 FROM subslelgalgroups g
                            JOIN subslegalinformation i ON g.SLGNUMBER = i.SLGNUMBER AND TRIM(i.SUBCODE) = TRIM(s.CRNUMBER)
                            WHERE g.COMPULSARY = 'Y' AND g.EXPREQUIRED = 'Y' AND i.EXPIRYDATE < CURDATE()
                            AND NOT EXISTS (
                                SELECT 1 FROM subslegalinformation i2
                                WHERE TRIM(i2.SUBCODE) = TRIM(s.CRNUMBER) AND i2.SLGNUMBER = g.SLGNUMBER AND i2.EXPIRYDATE >= CURDATE()
                            )
                        )");
                        }
                        else if (cleanStatus == "MISSING")
                        {
                            // MISSING: at least one compulsory group has no legal-information row
                            // at all for this supplier, whatever its dates.
                            whereConditions.Add(@"s.SUBTYPES = 0 AND EXISTS (
                            SELECT 1 FROM subslelgalgroups g
                            WHERE g.COMPULSARY = 'Y'
                            AND NOT EXISTS (
                                SELECT 1 FROM subslegalinformation i
                                WHERE TRIM(i.SUBCODE) = TRIM(s.CRNUMBER) AND i.SLGNUMBER = g.SLGNUMBER
                            )
                        )");
                        }
                        else if (cleanStatus == "COMPLIANT")
                        {
                            // COMPLIANT is the conjunction of the negated EXPIRED and MISSING
                            // tests above. It does not exclude documents that are expiring soon.
                            whereConditions.Add(@"s.SUBTYPES = 0 AND NOT EXISTS (
                            SELECT 1 FROM subslelgalgroups g
                            JOIN subslegalinformation i ON g.SLGNUMBER = i.SLGNUMBER AND TRIM(i.SUBCODE) = TRIM(s.CRNUMBER)
                            WHERE g.COMPULSARY = 'Y' AND g.EXPREQUIRED = 'Y' AND i.EXPIRYDATE < CURDATE()
                            AND NOT EXISTS (
                                SELECT 1 FROM subslegalinformation i2
                                WHERE TRIM(i2.SUBCODE) = TRIM(s.CRNUMBER) AND i2.SLGNUMBER = g.SLGNUMBER AND i2.EXPIRYDATE >= CURDATE()
                            )
                        ) AND NOT EXISTS (
                            SELECT 1 FROM subslelgalgroups g
                            WHERE g.COMPULSARY = 'Y'
                            AND NOT EXISTS (
                                SELECT 1 FROM subslegalinformation i
                                WHERE TRIM(i.SUBCODE) = TRIM(s.CRNUMBER) AND i.SLGNUMBER = g.SLGNUMBER
                            )
                        )");
                        }
                        else if (cleanStatus == "EXPIRING_SOON")
                        {
                            // EXPIRING_SOON: some expiry-required compulsory document falls
                            // between today and 30 days from today, inclusive at both ends. This
                            // test can match suppliers that also match EXPIRED or MISSING.
                            whereConditions.Add(@"s.SUBTYPES = 0 AND EXISTS (
                            SELECT 1 FROM subslelgalgroups g
                            JOIN subslegalinformation i ON g.SLGNUMBER = i.SLGNUMBER AND TRIM(i.SUBCODE) = TRIM(s.CRNUMBER)
                            WHERE g.COMPULSARY = 'Y' AND g.EXPREQUIRED = 'Y' 
                              AND i.EXPIRYDATE >= CURDATE() AND i.EXPIRYDATE <= DATE_ADD(CURDATE(), INTERVAL 30 DAY)
                        )");
                        }
                    }

                    // pending bank approval
                    if (pendingBankApproval.HasValue && pendingBankApproval.Value == true)
                    {
                        // Relies on the ba alias from the LEFT JOIN that both the count and page
                        // queries contain. A non-null ba.id means a PENDING approval row was
                        // joined. A false value adds no condition.
                        whereConditions.Add("ba.id IS NOT NULL");
                    }

                    // With no conditions the clause is empty, so every supplier is counted and
                    // listed.
                    var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

                    // Only these fixed column names can reach the interpolated ORDER BY text. A
                    // null or unknown sortBy falls back to s.CRNUMBER.
                    string cleanSortBy = sortBy?.ToUpper() switch
                    {
                        "CRNAME" => "s.CRNAME",
                        "SUBTYPES" => "s.SUBTYPES",
                        "SUSPENDED" => "s.SUSPENDED",
                        "CRE_CONTACT" => "s.CRE_CONTACT",
                        "GROUPNO" => "s.GROUPNO",
                        _ => "s.CRNUMBER"
                    };

                    // Anything other than a case-insensitive "DESC", including null, sorts
                    // ascending.
                    string cleanSortDir = string.Equals(sortDirection, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                    // 1. Count Query
                    var countSql = $@"
                    SELECT COUNT(*) 
                    FROM subgeneralinfo s
                    LEFT JOIN (
                        SELECT id, crnumber, new_bankname, new_accountno, requested_at 
                        FROM supplier_bank_approvals 
                        WHERE status = 'PENDING'
                    ) ba ON TRIM(s.CRNUMBER) = TRIM(ba.crnumber)
                    {whereClause};";

                    // Counts the filtered rows before paging. This count drives total and
                    // totalPages in the response.
                    int totalRecords = await connection.ExecuteScalarAsync<int>(countSql, parameters);

                    // 2. Aggregate stats Query
                    var statsSql = @"
                    SELECT 
                        COUNT(*) AS TotalCount,
                        SUM(CASE WHEN s.SUSPENDED = 'Y' THEN 1 ELSE 0 END) AS SuspendedCount,
                        SUM(CASE WHEN s.SUSPENDED IS NULL OR s.SUSPENDED = 'N' OR s.SUSPENDED = '' THEN 1 ELSE 0 END) AS ActiveCount,
                        SUM(CASE WHEN s.SUBTYPES = 0 THEN 1 ELSE 0 END) AS SubcontractorCount,
                        SUM(CASE WHEN s.SUBTYPES = 2 THEN 1 ELSE 0 END) AS SupplierCount,
                        (SELECT COUNT(DISTINCT crnumber) FROM supplier_bank_approvals WHERE status = 'PENDING') AS PendingBankApprovalsCount
                    FROM subgeneralinfo s;";

                    // Runs without parameters or whereClause, so these figures always cover every
                    // row in subgeneralinfo, not the filtered set. The result is a dynamic row, or
                    // null when nothing is returned.
                    var stats = await connection.QueryFirstOrDefaultAsync(statsSql);

                    // 3. Paginated List Query
                    int offset = Math.Max(0, (page - 1) * pageSize);

                    // The offset is derived as (page - 1) * pageSize and clamped at 0. For
                    // example, page 3 with pageSize 25 gives offset 50, while page 0 or a negative
                    // page gives 0.
                    parameters.Add("Offset", offset);
                    parameters.Add("PageSize", pageSize);

                    // COALESCE supplies defaults in SQL, so most text columns arrive as empty
                    // strings rather than NULL. The group-name join and the pending-approval join
                    // are both LEFT, so suppliers without a group or a pending approval are still
                    // listed.
                    var sql = $@"
                    SELECT 
                        s.CRNUMBER AS CrNumber,
                        COALESCE(s.CRNAME, '') AS CrName,
                        COALESCE(s.SUBTYPES, 0) AS SubTypes,
                        COALESCE(s.SUSPENDED, 'N') AS Suspended,
                        s.GROUPNO AS GroupNo,
                        COALESCE(g.DESCRIPTION, '') AS GroupName,
                        COALESCE(s.CRE_CONTACT, '') AS ContactPerson,
                        COALESCE(s.CRE_TEL_NO1, '') AS TelNo1,
                        COALESCE(s.CRE_REG_NO, '') AS RegNo,
                        COALESCE(s.CRE_VAT_NO, '') AS VatNo,
                        COALESCE(s.ACCOUNTING_CODE, '') AS AccountingCode,
                        COALESCE(s.BANKNAME, '') AS BankName,
                        COALESCE(s.ACCOUNTNO, '') AS AccountNo,
                        COALESCE(s.BRANCHCODE, '') AS BranchCode,
                        COALESCE(s.is_preferred, 0) AS IsPreferred,
                        COALESCE(s.preferred_notes, '') AS PreferredNotes,
                        COALESCE(s.preferred_categories, '') AS PreferredCategories,
                        CASE WHEN ba.id IS NOT NULL THEN 1 ELSE 0 END AS HasPendingBankApproval,
                        ba.new_bankname AS PendingNewBankName,
                        ba.new_accountno AS PendingNewAccountNo,
                        ba.requested_at AS PendingRequestedAt
                    FROM subgeneralinfo s
                    LEFT JOIN subgroup g ON s.GROUPNO = g.AUTONO
                    LEFT JOIN (
                        SELECT id, crnumber, new_bankname, new_accountno, requested_at 
                        FROM supplier_bank_approvals 
                        WHERE status = 'PENDING'
                    ) ba ON TRIM(s.CRNUMBER) = TRIM(ba.crnumber)
                    {whereClause}
                    ORDER BY {cleanSortBy} {cleanSortDir}
                    LIMIT @PageSize OFFSET @Offset;";

                    // Parameters now hold the filter values plus @Offset and @PageSize for the
                    // LIMIT clause.
                    var rows = await connection.QueryAsync(sql, parameters);

                    // Dynamic rows are cast field by field. SubTypes defaults to 0 both in SQL and
                    // here, and the same value is passed to ResolveSubTypeName. IsPreferred goes
                    // through Convert.ToInt32 so any numeric column type compares with 1.
                    var items = rows.Select(r => new SupplierListItemDto
                    {
                        CrNumber = (string)r.CrNumber ?? string.Empty,
                        CrName = (string)r.CrName ?? string.Empty,
                        SubTypes = (int)(r.SubTypes ?? 0),
                        SubTypeName = ResolveSubTypeName((int)(r.SubTypes ?? 0)),
                        Suspended = (string)r.Suspended ?? "N",
                        GroupNo = (int?)r.GroupNo,
                        GroupName = r.GroupName,
                        ContactPerson = r.ContactPerson,
                        TelNo1 = r.TelNo1,
                        RegNo = r.RegNo,
                        VatNo = r.VatNo,
                        AccountingCode = r.AccountingCode,
                        BankName = r.BankName,
                        AccountNo = r.AccountNo,
                        BranchCode = r.BranchCode,
                        IsPreferred = Convert.ToInt32(r.IsPreferred ?? 0) == 1,
                        PreferredNotes = r.PreferredNotes,
                        PreferredCategories = r.PreferredCategories,
                        HasPendingBankApproval = (int)r.HasPendingBankApproval == 1,
                        PendingNewBankName = r.PendingNewBankName,
                        PendingNewAccountNo = r.PendingNewAccountNo,
                        PendingRequestedAt = (DateTime?)r.PendingRequestedAt
                    }).ToList();

                    // ENRICH WITH AGE GROUPS
                    if (items.Count > 0)
                    {
                        // Collects the distinct supplier numbers on this page. Dapper expands the
                        // list into the IN (...) parameter list.
                        var crNumbers = items.Select(i => i.CrNumber).Distinct().ToList();
                        var linksSql = @"
                        SELECT l.crnumber AS CrNumber, g.group_code AS GroupCode
                        FROM supplier_age_analysis_links l
                        JOIN supplier_age_analysis_groups g ON l.group_id = g.id
                        WHERE l.crnumber IN @CrNumbers";

                        // Rows map by position onto the named tuple fields CrNumber and GroupCode.
                        var linksRows = await connection.QueryAsync<(string CrNumber, string GroupCode)>(linksSql, new { CrNumbers = crNumbers });
                        // Groups by the trimmed, case-insensitive supplier number. The lookup
                        // below uses the same trim and comparer, so " ab1" and "AB1" hit the same
                        // entry.
                        var groupedLinks = linksRows.GroupBy(l => l.CrNumber.Trim(), StringComparer.OrdinalIgnoreCase)
                                                    .ToDictionary(g => g.Key, g => g.Select(x => x.GroupCode).ToList(), StringComparer.OrdinalIgnoreCase);

                        foreach (var item in items)
                        {
                            // Suppliers without any link keep whatever default LinkedAgeGroupCodes
                            // the DTO gives them.
                            if (groupedLinks.TryGetValue(item.CrNumber.Trim(), out var codes))
                            {
                                item.LinkedAgeGroupCodes = codes;
                            }
                        }

                        // ENRICH WITH COMPLIANCE STATUS FOR SUBCONTRACTORS
                        var subCodes = items.Where(i => i.SubTypes == 0).Select(i => i.CrNumber.Trim()).Distinct().ToList();
                        // Compliance is evaluated only for subcontractors on this page. Other
                        // items keep their default compliance fields, and no legal-information
                        // queries run when there are no subcontractors.
                        if (subCodes.Count > 0)
                        {
                            // Loads every compulsory group once. A NULL EXPREQUIRED becomes 'N',
                            // so that group is checked only for presence, not for dates.
                            var compulsoryGroupsRows = await connection.QueryAsync<(int SLGNUMBER, string SGLDESC, string EXPREQUIRED)>(
                                @"SELECT SLGNUMBER, SGLDESC, COALESCE(EXPREQUIRED, 'N')
                                  FROM subslelgalgroups
                                  WHERE COMPULSARY = 'Y'");
                            var compulsoryGroups = compulsoryGroupsRows.ToList();
                            // This count is stored on each subcontractor row as the denominator
                            // for its missing, expired and expiring-soon counts.
                            int totalCompulsory = compulsoryGroups.Count;

                            // FETCH ALL LEGAL INFO FOR THESE SUBCONTRACTORS IN ONE QUERY
                            var allLegalRows = await connection.QueryAsync(@"
                            SELECT SLINUMBER, TRIM(SUBCODE) AS SUBCODE, SLGNUMBER, CAPTUREDATE, STARTDATE, EXPIRYDATE
                            FROM subslegalinformation
                            WHERE TRIM(SUBCODE) IN @SubCodes
                            ORDER BY SLINUMBER DESC",
                                new { SubCodes = subCodes });
                            // All legal rows for the page's subcontractors are materialised once
                            // and filtered per supplier in memory below. This avoids running one
                            // query per row.
                            var allLegal = allLegalRows.ToList();

                            // Dates are taken from the UTC clock here. The SQL compliance filters
                            // above use the database's CURDATE instead.
                            var today = DateTime.UtcNow.Date;
                            var thirtyDaysFromNow = today.AddDays(30);

                            // Fills TotalCompulsoryCount, the three counters and ComplianceStatus
                            // for each subcontractor on the page.
                            foreach (var item in items.Where(i => i.SubTypes == 0))
                            {
                                item.TotalCompulsoryCount = totalCompulsory;
                                // With no compulsory groups defined, every subcontractor counts as
                                // compliant with zero counts.
                                if (totalCompulsory == 0)
                                {
                                    item.ComplianceStatus = "COMPLIANT";
                                    continue;
                                }

                                // Matches the SQL-trimmed SUBCODE against the trimmed supplier
                                // number, ignoring case.
                                var subLegal = allLegal.Where(l => string.Equals((string)l.SUBCODE, item.CrNumber.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                                int missingC = 0;
                                int expiredC = 0;
                                int expiringSoonC = 0;

                                foreach (var group in compulsoryGroups)
                                {
                                    // Picks one document per group: the latest expiry date, or the
                                    // capture date when expiry is NULL. Ties go to the higher
                                    // SLINUMBER. For example, documents expiring in 2 days and 40
                                    // days yield the 40-day one, so the group counts as neither
                                    // expired nor expiring.
                                    var latestDocForGroup = subLegal
                                        .Where(l => (int)l.SLGNUMBER == group.SLGNUMBER)
                                        .OrderByDescending(l => (DateTime?)(l.EXPIRYDATE ?? l.CAPTUREDATE))
                                        .ThenByDescending(l => (int)l.SLINUMBER)
                                        .FirstOrDefault();

                                    // No document at all for a compulsory group counts as missing,
                                    // whether or not that group requires an expiry.
                                    if (latestDocForGroup == null)
                                    {
                                        missingC++;
                                        continue;
                                    }

                                    // For groups that require an expiry, a NULL expiry counts as
                                    // expired, a date before today counts as expired, and a date
                                    // up to 30 days ahead counts as expiring soon. For example, an
                                    // expiry 10 days ahead increments expiringSoonC, while
                                    // yesterday increments expiredC.
                                    if (string.Equals(group.EXPREQUIRED, "Y", StringComparison.OrdinalIgnoreCase))
                                    {
                                        DateTime? dvalue = (DateTime?)latestDocForGroup.EXPIRYDATE;
                                        if (dvalue == null)
                                        {
                                            expiredC++;
                                        }
                                        else if (dvalue.Value.Date < today)
                                        {
                                            expiredC++;
                                        }
                                        else if (dvalue.Value.Date <= thirtyDaysFromNow)
                                        {
                                            expiringSoonC++;
                                        }
                                    }
                                }

                                item.MissingCompulsoryCount = missingC;
                                item.ExpiredCompulsoryCount = expiredC;
                                item.ExpiringSoonCompulsoryCount = expiringSoonC;

                                // Status priority is EXPIRED, then MISSING, then EXPIRING_SOON,
                                // then COMPLIANT. For example, one missing group plus one expiring
                                // group gives MISSING.
                                if (expiredC > 0)
                                {
                                    item.ComplianceStatus = "EXPIRED";
                                }
                                else if (missingC > 0)
                                {
                                    item.ComplianceStatus = "MISSING";
                                }
                                else if (expiringSoonC > 0)
                                {
                                    item.ComplianceStatus = "EXPIRING_SOON";
                                }
                                else
                                {
                                    item.ComplianceStatus = "COMPLIANT";
                                }
                            }
                        }
                    }

                    // totalPages rounds up. For example, 51 records at pageSize 25 gives 3. The
                    // stats fields fall back to 0 when the stats row or a value is null.
                    return Ok(new
                    {
                        items,
                        total = totalRecords,
                        page,
                        pageSize,
                        totalPages = (int)Math.Ceiling(totalRecords / (double)pageSize),
                        stats = new
                        {
                            total = (int)(stats?.TotalCount ?? 0),
                            active = (int)(stats?.ActiveCount ?? 0),
                            suspended = (int)(stats?.SuspendedCount ?? 0),
                            subcontractors = (int)(stats?.SubcontractorCount ?? 0),
                            suppliers = (int)(stats?.SupplierCount ?? 0),
                            both = (int)(stats?.SupplierCount ?? 0),
                            pendingBankApprovals = (int)(stats?.PendingBankApprovalsCount ?? 0)
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // The catch covers only this method's body. Callers get the raw exception message
                // inside the message text.
                return StatusCode(500, new { message = $"Error retrieving suppliers: {ex.Message}" });
            }
        }
    }
}
