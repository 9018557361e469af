/*
 * Reads paged lists of purchase delivery headers with Dapper: one method covers all deliveries,
 * the other only rows whose INVOICED flag is not 'Y'. Each method clamps paging, turns whichever
 * optional filters are set into AND-joined conditions with named parameters, and runs a COUNT
 * query and then a page query over the same WHERE clause and parameter set. Supplier and site
 * names fall back to the account code or "Site #" plus the site code when the joined row is
 * missing or its name is blank.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class ProcurementService : IProcurementService
{
    public async Task<PagedProcurementResult<DeliverySummaryDto>> GetDeliveriesAsync(string? search, int? siteCode, DateTime? fromDate, DateTime? toDate, int page, int pageSize)
    {
        if (page < 1) page = 1;
        // A size outside 1..100 resets to 20, not to the nearest bound, so 150 becomes 20; with
        // page 3 and size 20 the offset is 40.
        if (pageSize < 1 || pageSize > 100) pageSize = 20;
        var offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();

        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(pd.DELNO LIKE @Search OR pd.ORDERNO LIKE @Search OR pd.SUPPREFNO LIKE @Search OR pd.ACCOUNTCODE LIKE @Search OR s.CRNAME LIKE @Search)");
            // The trimmed term is wrapped in % so it matches anywhere in the value, and the single
            // @Search parameter serves all five columns.
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        // A zero or negative site code counts as no site filter.
        if (siteCode != null && siteCode.Value > 0)
        {
            conditions.Add("pd.SITECODE = @SiteCode");
            parameters.Add("SiteCode", siteCode.Value);
        }

        if (fromDate.HasValue)
        {
            conditions.Add("pd.DELDATE >= @FromDate");
            // Both bounds are cut to midnight of their day and both comparisons are inclusive.
            parameters.Add("FromDate", fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            conditions.Add("pd.DELDATE <= @ToDate");
            parameters.Add("ToDate", toDate.Value.Date);
        }

        // With no filters the clause is empty and both queries cover every delivery.
        var  whereClause = conditions.Count > 0 ? $"WHERE {string.Join(" AND ", conditions)}" : "";

        // The supplier join is kept in the count because the search condition can refer to
        // s.CRNAME; no condition uses the sites table, so that join is left out here.
        var countQuery = $@"
                SELECT COUNT(*) 
                FROM purchdelivery pd
                LEFT JOIN subgeneralinfo s ON pd.ACCOUNTCODE = s.CRNUMBER
                {whereClause};";

        var total = await connection.ExecuteScalarAsync<int>(countQuery, parameters);

        var query = $@"
                SELECT 
                    pd.DELNO AS DelNo,
                    pd.ORDERNO AS OrderNo,
                    pd.DELDATE AS DelDate,
                    pd.SUPPREFNO AS SuppRefNo,
                    pd.ACCOUNTCODE AS AccountCode,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), pd.ACCOUNTCODE) AS SupplierName,
                    pd.TOTALCOSTEXCL AS TotalCostExcl,
                    pd.TOTALCOSTVAT AS TotalCostVat,
                    pd.TOTALCOSTINCL AS TotalCostIncl,
                    pd.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', pd.SITECODE)) AS SiteName,
                    pd.COMPLETED AS Completed,
                    pd.INVOICED AS Invoiced
                FROM purchdelivery pd
                LEFT JOIN subgeneralinfo s ON pd.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON pd.SITECODE = st.CODE
                {whereClause}
                ORDER BY pd.DELNO DESC
                LIMIT @Limit OFFSET @Offset;";

        // Limit and Offset are added only after the count has run, since only the page query uses
        // them.
        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var data = await connection.QueryAsync<DeliverySummaryDto>(query, parameters);

        return new PagedProcurementResult<DeliverySummaryDto>
        {
            Total = total, 
            Page = page, 
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling((double)total / pageSize),
            Data = data
        };
    }
    
    public async Task<PagedProcurementResult<UninvoicedDeliveryDto>> GetUninvoicedDeliveriesAsync(string search, int? siteCode, int page, int pageSize)
    {
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 100) pageSize = 20;
        var offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();

        // This condition is always present, so the WHERE clause built below is never empty; under
        // SQL comparison rules a NULL INVOICED value also fails it and is left out.
        var conditions = new List<string> { "pd.INVOICED != 'Y'" };
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(search))
        {
            conditions.Add("(pd.DELNO LIKE @Search OR pd.ORDERNO LIKE @Search OR pd.SUPPREFNO LIKE @Search OR pd.ACCOUNTCODE LIKE @Search OR s.CRNAME LIKE @Search)");
            // Same search as the all-deliveries list, over the same five columns.
            parameters.Add("Search", $"%{search.Trim()}%");
        }

        if (siteCode.HasValue && siteCode.Value > 0)
        {
            conditions.Add("pd.SITECODE = @SiteCode");
            parameters.Add("SiteCode", siteCode.Value);
        }

        var whereClause = $"WHERE {string.Join(" AND ", conditions)}";
        
        var countQuery = $@"
                SELECT COUNT(*) 
                FROM purchdelivery pd
                LEFT JOIN subgeneralinfo s ON pd.ACCOUNTCODE = s.CRNUMBER
                {whereClause};";

        var total = await connection.ExecuteScalarAsync<int>(countQuery, parameters);

        // ItemCount counts the detail rows sharing each DELNO, and this list runs in ascending
        // DELNO order, the reverse of the all-deliveries list.
        var query = $@"
                SELECT 
                    pd.DELNO AS DelNo,
                    pd.ORDERNO AS OrderNo,
                    pd.DELDATE AS DelDate,
                    pd.SUPPREFNO AS SuppRefNo,
                    pd.ACCOUNTCODE AS AccountCode,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), pd.ACCOUNTCODE) AS SupplierName,
                    pd.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', pd.SITECODE)) AS SiteName,
                    pd.TOTALCOSTEXCL AS TotalCostExcl,
                    pd.TOTALCOSTVAT AS TotalCostVat,
                    pd.TOTALCOSTINCL AS TotalCostIncl,
                    (SELECT COUNT(*) FROM purchdeliverydet pdd WHERE pdd.DELNO = pd.DELNO) AS ItemCount
                FROM purchdelivery pd
                LEFT JOIN subgeneralinfo s ON pd.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON pd.SITECODE = st.CODE
                {whereClause}
                ORDER BY pd.DELNO ASC
                LIMIT @Limit OFFSET @Offset;";

        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var data = await connection.QueryAsync<UninvoicedDeliveryDto>(query, parameters);

        // Page and PageSize report the clamped values, not the ones passed in.
        return new PagedProcurementResult<UninvoicedDeliveryDto>
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling((double)total / pageSize),
            Data = data
        };
    }
}
