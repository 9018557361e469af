/*
 * Serves HTTP GET endpoints that list a customer's contracts and report planned versus actual
 * kilometres per month over them. Each action opens its own connection from SqlService, runs a
 * Dapper query over the contract and mileage views, and turns the rows into DTOs or anonymous
 * objects. Mileage rows count only when their date lies inside the requested from/to range, on or
 * after 2023-01-01, and inside a contract's signing-to-end window; an empty contract end date is
 * read as 2099-12-31. The enriched endpoint adds a coefficient per contract, using the latest
 * contract-level value and falling back to a client-level one found through a deb-code to
 * company-id map. Private helpers normalise month text and expand a customer's contract span into
 * month starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data.SqlServer;
using Talnomex.Dashboard.Backend.Services.Sql;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractPriceAdjustmentsController : ControllerBase
    {
        #region ========== Модели запроса/ответа ==========

        // Договоры в фильтре
        public class ContractItemDto
        {
            /// <summary>
            /// Contract number; the month-headers, month-metrics and month-chuysky queries match
            /// mileage rows on it when one contract is selected.
            /// </summary>
            public string AGRNUM { get; set; }    // ключевой идентификатор для запросов
            /// <summary>
            /// Filled from CUGNAME, the customer code the queries filter on, not from a separate
            /// contract label.
            /// </summary>
            public string CODE { get; set; }      // можно показать "№/дата" в UI
            /// <summary>
            /// Signing date cast to a date, so any time part is dropped.
            /// </summary>
            public DateTime? STARTDATE { get; set; }
            /// <summary>
            /// The query replaces an empty end date with 2099-12-31, so rows from it carry a value
            /// here.
            /// </summary>
            public DateTime? ENDDATE { get; set; }
        }

        // Метрика за месяц
        public class PlanFactMonthMetricDto
        {
            /// <summary>
            /// Month key in "yyyy-MM" form, for example "2024-03".
            /// </summary>
            public string yearMonth { get; set; }
            /// <summary>
            /// Sum of CV_KILOMETERS for the month; 0 when SQL returns NULL.
            /// </summary>
            public decimal plan { get; set; }
            /// <summary>
            /// Sum of filledKM for the month; 0 when SQL returns NULL.
            /// </summary>
            public decimal fact { get; set; }
            /// <summary>
            /// plan minus fact, so a positive value means less was filled than planned.
            /// </summary>
            public decimal delta { get; set; }
            /// <summary>
            /// The code that builds these DTOs sets the sum fields to the same values as plan, fact
            /// and delta.
            /// </summary>
            public decimal sumPlan { get; set; }
            public decimal sumFact { get; set; }
            public decimal sumDelta { get; set; }
        }

        // Строка матрицы по 1 договору
        public class PlanFactMatrixRowDto
        {
            /// <summary>
            /// Grouping key of the matrix; one row per contract that has mileage in range.
            /// </summary>
            public string agrnum { get; set; }
            public string code { get; set; }                  // может отсутствовать — тогда фронт покажет agrnum
            /// <summary>
            /// Keyed by "yyyy-MM"; each value is an anonymous object, so the client sees property
            /// names, not a typed schema.
            /// </summary>
            public Dictionary<string, object> cells { get; set; } // "yyyy-MM" -> { plan, fact, delta, kTransport, allow, reasons[] }
        }

        // Месячные показатели по 1 договору
        public class ContractMonthsMetricDto
        {
            /// <summary>
            /// One entry per contract returned by the month-chuysky query.
            /// </summary>
            public string agrnum { get; set; }
            /// <summary>
            /// Months appear in the order the SQL sorts them within each contract.
            /// </summary>
            public List<PlanFactMonthMetricDto> monthMetrics { get; set; }
        }

        #endregion

        #region ========== 2) Список договоров клиента ==========

        /// <summary>
        /// Returns every contract whose CUGNAME equals debCode, without a date filter.
        /// </summary>
        [HttpGet("agreements-by-customer")]
        public async Task<IActionResult> GetAgreementsByCustomer([FromQuery] string debCode)
        {
            // The using declaration keeps the connection open until the method returns.
            using var con = SqlService.Instance.CreateConnection();

            // Получаем договоры по клиенту из БД транспорта
            const string sql =
            @"select
                TA.AGRNUM,
                TA.CUGNAME as CODE,
                cast(TA.DATEOFSIGNING as date) as STARTDATE,
                isnull(TA.END_DATE, '2099-12-31') as ENDDATE
            from AGRTABLE_KontrActExpCalc_ViewList TA with (nolock)
            --left join Transport.dbo.CUGTABLE CUG with (nolock)
            --  on CUG.abbrname = TA.CUGNAME
            where TA.CUGNAME = @debCode;";

            // Dapper maps columns to ContractItemDto by name, which is why the SQL aliases CUGNAME
            // as CODE.
            var rows = await con.QueryAsync<ContractItemDto>(sql, new { debCode });
            // Sorted in memory, newest signing first; a null STARTDATE compares lowest and ends up
            // last.
            return Ok(rows.OrderByDescending(x => x.STARTDATE).ToList());
        }
        #endregion

        #region ========== 3) Заголовки месяцев по договорам ==========
        // Показывает только те месяцы, которые попадают в хотя бы один договор
        [HttpGet("month-headers")]
        public async Task<IActionResult> GetMonthHeaders(
            [FromQuery] string debCode,
            [FromQuery] DateTime from,
            [FromQuery] DateTime to,
            [FromQuery] string agrnum = null)
        {
            // Lists the distinct months that have mileage inside at least one matching contract
            // window.
            using var con = SqlService.Instance.CreateConnection();

            // Without agrnum, mileage is matched to contracts by customer code on M.DEB_CODE; with
            // agrnum, by contract number. FORMAT yields zero-padded "yyyy-MM", so text order
            // equals calendar order.
            const string sql =
            @"with ag as (
                select TA.AGRNUM, TA.CUGNAME as CODE,
                       cast(TA.DATEOFSIGNING as date) as STARTDATE,
                       isnull(TA.END_DATE, '2099-12-31') as ENDDATE
                from AGRTABLE_KontrActExpCalc_ViewList TA with (nolock)
                --left join Transport.dbo.CUGTABLE CUG with (nolock)
                --    on CUG.abbrname = TA.CUGNAME
                where TA.CUGNAME = @debCode
                  and (@agrnum is null or TA.AGRNUM = @agrnum)
            )
            select distinct
                   format(M.CV_DATE,'yyyy-MM') yearMonth
              from Transport.dbo.RFM_VIEW_KontrActExpCalc_ViewList M with (nolock)
              join ag
                on (@agrnum is null and ag.CODE = M.DEB_CODE)
                or (@agrnum is not null and ag.AGRNUM = M.agrnum)
             where M.CV_DATE >= '2023-01-01'
               and M.CV_DATE <= @to
               and M.CV_DATE >= @from
               and M.CV_DATE >= ag.STARTDATE
               and M.CV_DATE <= ag.ENDDATE
             order by yearMonth;";

            // Returns only month strings; months with no mileage rows are absent rather than zero.
            var months = await con.QueryAsync<string>(sql, new { debCode, from, to, agrnum });
            return Ok(months.ToList());
        }
        #endregion

        #region ========== 4) Месячные показатели по общим или конкретному договору ==========

        /// <summary>
        /// Totals plan and fact per calendar month for all of a customer's contracts, or for one
        /// when agrnum is given.
        /// </summary>
        [HttpGet("month-metrics-by-customer")]
        public async Task<IActionResult> GetMonthMetricsByCustomer(
            [FromQuery] string debCode,
            [FromQuery] DateTime from,
            [FromQuery] DateTime to,
            [FromQuery] string agrnum = null)
        {
            // One connection per request, disposed when the action returns.
            using var con = SqlService.Instance.CreateConnection();

            // EXISTS counts each mileage row once even if several contract windows cover it. The
            // month is grouped as the first day of the month, built from YEAR and MONTH and
            // converted to DATE.
            const string sql =
            @"with ag as (
                select 
                    TA.AGRNUM,
                    TA.CUGNAME as CODE,
                    cast(TA.DATEOFSIGNING as date) as STARTDATE,
                    isnull(TA.END_DATE,'2099-12-31') as ENDDATE
                from  AGRTABLE_KontrActExpCalc_ViewList TA with (nolock)
                --left join Transport.dbo.CUGTABLE CUG with (nolock)
                --    on CUG.abbrname = TA.CUGNAME
                where TA.CUGNAME = @debCode
                  and (@agrnum is null or TA.AGRNUM = @agrnum)
            )
            select 
                CONVERT(DATE, CONCAT(CAST(YEAR(M.CV_DATE) AS CHAR(4)), '-', CAST(MONTH(M.CV_DATE) AS CHAR(2)), '-01')) yearMonth,
                SUM(M.filledKM) fact,
                SUM(M.CV_KILOMETERS) plan
              from Transport.dbo.RFM_VIEW_KontrActExpCalc_ViewList M with (nolock)
             where M.CV_DATE >= '2023-01-01'
               and M.CV_DATE <= @to
               and M.CV_DATE >= @from
               and exists (select 1 from ag
                where ((@agrnum is null and ag.CODE = M.DEB_CODE)
                    or (@agrnum is not null and ag.AGRNUM = M.agrnum))
                  and M.CV_DATE >= ag.STARTDATE
                  and M.CV_DATE <= ag.ENDDATE)
             group by 
                CONVERT(DATE, CONCAT(CAST(YEAR(M.CV_DATE) AS CHAR(4)), '-', CAST(MONTH(M.CV_DATE) AS CHAR(2)), '-01'))
             order by yearMonth;";

            // The null guard leaves an empty list, so the endpoint then returns an empty array
            // instead of failing.
            var rows = (await con.QueryAsync<dynamic>(sql, new { debCode, from, to, agrnum }))?.ToList() ?? new List<dynamic>();

            var result = rows.Select(r =>
            {
                // A DATE column normally arrives as DateTime and is formatted directly; text is
                // normalised through TryFormatSqlYearMonthToIso and passed on unchanged if that
                // returns null.
                string ym = r.yearMonth is DateTime dt
                    ? dt.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)
                    : TryFormatSqlYearMonthToIso((string)r.yearMonth) ?? (string)r.yearMonth;

                // Convert.ToDecimal handles whatever numeric type SUM returns; a NULL sum becomes
                // 0.
                decimal plan = r.plan == null ? 0m : Convert.ToDecimal(r.plan, System.Globalization.CultureInfo.InvariantCulture);
                decimal fact = r.fact == null ? 0m : Convert.ToDecimal(r.fact, System.Globalization.CultureInfo.InvariantCulture);
                // For example, plan 1200 and fact 950 give delta 250.
                decimal delta = plan - fact;

                // Decimal multiplication adds scales, so 1200 becomes 1200.0; the value itself
                // does not change.
                decimal sumPlan = plan * 1.0m;
                decimal sumFact = fact * 1.0m;
                decimal sumDelta = delta * 1.0m;

                return new PlanFactMonthMetricDto
                {
                    yearMonth = ym,
                    plan = plan,
                    fact = fact,
                    delta = delta,
                    sumPlan = sumPlan,
                    sumFact = sumFact,
                    sumDelta = sumDelta
                };
            }).ToList();

            return Ok(result);
        }
        #endregion

        #region ========== 5) Матрица по всем договорам клиента ==========

        /// <summary>
        /// Builds the customer × contract × month grid, always over all of the customer's
        /// contracts.
        /// </summary>
        [HttpGet("customer-vs-contracts-matrix")]
        public async Task<IActionResult> GetCustomerVsContractsMatrix(
            [FromQuery] string debCode,
            [FromQuery] DateTime from,
            [FromQuery] DateTime to)
        {
            // Opens the connection for this request only.
            using var con = SqlService.Instance.CreateConnection();

            // The inner join on contract number drops contracts without mileage in range, and
            // grouping by contract and formatted month gives one row per pair.
            const string sql =
            @"with ag as (
                select 
                    TA.AGRNUM,
                    TA.CUGNAME as CODE,
                    cast(TA.DATEOFSIGNING as date) as STARTDATE,
                    isnull(TA.END_DATE,'2099-12-31') as ENDDATE
                from Transport.dbo.AGRTABLE_KontrActExpCalc_ViewList TA with (nolock)
                --left join Transport.dbo.CUGTABLE CUG with (nolock)
                --    on CUG.abbrname = TA.CUGNAME
                where TA.CUGNAME = @debCode
            )
            select
                ag.agrnum as agrnum,
                FORMAT(M.CV_DATE,'yyyy-MM') yearMonth,
                SUM(M.filledKM) fact,
                SUM(M.CV_KILOMETERS) plan
              from Transport.dbo.RFM_VIEW_KontrActExpCalc_ViewList M with (nolock)
              join ag
                on ag.AGRNUM = M.agrnum
             where M.CV_DATE >= '2023-01-01'
               and M.CV_DATE <= @to
               and M.CV_DATE >= @from
               and M.CV_DATE >= ag.STARTDATE
               and M.CV_DATE <= ag.ENDDATE
             group by ag.agrnum, FORMAT(M.CV_DATE,'yyyy-MM')
             order by ag.agrnum, yearMonth;";

            // Rows arrive sorted by contract and month, which sets the contract order of the
            // result.
            var flat = (await con.QueryAsync<dynamic>(sql, new { debCode, from, to }))?.ToList() ?? new List<dynamic>();

            // Each contract becomes one row whose cells dictionary is keyed by month. Keys are
            // unique because the SQL already grouped by contract and month, so ToDictionary does
            // not meet duplicates.
            var byAgr = flat
                .GroupBy(r => (string)r.agrnum)
                .Select(g => new PlanFactMatrixRowDto
                {
                    agrnum = g.Key,
                    code = null,
                    cells = g.ToDictionary<dynamic, string, object>(
                        x => (string)x.yearMonth,
                        x =>
                        {
                            // Same NULL-to-zero rule as the other endpoints.
                            decimal plan = x.plan == null ? 0m : Convert.ToDecimal(x.plan, System.Globalization.CultureInfo.InvariantCulture);
                            decimal fact = x.fact == null ? 0m : Convert.ToDecimal(x.fact, System.Globalization.CultureInfo.InvariantCulture);
                            decimal delta = plan - fact;
                            // This endpoint sets kTransport to 1.0, allow to true and reasons to
                            // empty in every cell; only the enriched endpoint looks coefficients
                            // up.
                            return new
                            {
                                plan,
                                fact,
                                delta,
                                kTransport = 1.0m,
                                allow = true,
                                reasons = Array.Empty<string>()
                            };
                        })
                })
                .ToList();

            return Ok(byAgr);
        }
        #endregion

        #region ========== 7) Пробивка данных по выбранным месяцам ==========

        /// <summary>
        /// Returns per-contract monthly plan and fact, but only for the months listed in
        /// yearMonths.
        /// </summary>
        [HttpGet("month-chuysky")]
        public async Task<IActionResult> GetMonthChuyssky(
            [FromQuery] string debCode,
            [FromQuery] List<string> yearMonths, // несколько месяцев, формат "yyyy-MM"
            [FromQuery] string agrnum = null)
        {
            // The SQL needs at least one month in its IN list, so an empty request is rejected
            // first.
            if (yearMonths == null || yearMonths.Count == 0)
                return BadRequest("yearMonths is required");

            // The connection is opened only after the input check passes.
            using var con = SqlService.Instance.CreateConnection();

            // The month filter rebuilds "yyyy-MM" from CV_DATE, adding a leading '0' below October
            // so that March reads "2024-03" and matches the @m parameters. The min/max bounds also
            // narrow the date range before that filter.
            const string sqlTemplate =
            @"with ag as (
                select 
                    TA.AGRNUM,
                    TA.CUGNAME as CODE,
                    cast(TA.DATEOFSIGNING as date) as STARTDATE,
                    isnull(TA.END_DATE,'2099-12-31') as ENDDATE
                from  AGRTABLE_KontrActExpCalc_ViewList TA with (nolock)
                --left join Transport.dbo.CUGTABLE CUG with (nolock)
                --    on CUG.abbrname = TA.CUGNAME
                where TA.CUGNAME = @debCode
                  and (@agrnum is null or TA.AGRNUM = @agrnum)
            )
            select 
                ag.agrnum as agrnum,
                CONVERT(DATE, CONCAT(CAST(YEAR(M.CV_DATE) AS CHAR(4)), '-', CAST(MONTH(M.CV_DATE) AS CHAR(2)), '-01')) as yearMonth,
                SUM(M.CV_KILOMETERS) as plan,
                SUM(M.filledKM) as fact
              from Transport.dbo.RFM_VIEW_KontrActExpCalc_ViewList M with (nolock)
              join ag
                on ag.AGRNUM = M.agrnum
             where M.CV_DATE >= '2023-01-01'
               and M.CV_DATE <= @maxDate
               and M.CV_DATE >= @minDate
               and M.CV_DATE >= ag.STARTDATE
               and M.CV_DATE <= ag.ENDDATE
               and CONCAT(CAST(YEAR(M.CV_DATE) AS CHAR(4)), '-', CASE WHEN (MONTH(M.CV_DATE) < 10) THEN '0' + CAST(MONTH(M.CV_DATE) AS CHAR(2)) ELSE CAST(MONTH(M.CV_DATE) AS CHAR(2)) END) IN ({MONTH_PLACEHOLDERS})
             group by
                ag.agrnum,
                CONVERT(DATE, CONCAT(CAST(YEAR(M.CV_DATE) AS CHAR(4)), '-', CAST(MONTH(M.CV_DATE) AS CHAR(2)), '-01'))
             order by
                ag.agrnum,yearMonth;";

            // переменные вида @m0, @m1, ...
            var p = new DynamicParameters(new { debCode, agrnum });
            // Names of the generated @m parameters; they are joined into the IN list later.
            var monthParamNames = new List<string>();
            // Together with maxDate, the earliest and latest day across every requested month.
            DateTime? minDate = null;
            DateTime? maxDate = null;

            // Any malformed month rejects the whole request before a query runs.
            for (int i = 0; i < yearMonths.Count; i++)
            {
                // Expected as "yyyy-MM"; a null entry would fail on Split.
                string ym = yearMonths[i];
                // "2024-03" splits into two parts; "2024-03-01" gives three and is rejected.
                string[] parts = ym.Split('-');
                if (parts.Length != 2)
                    return BadRequest($"Invalid yearMonth: {ym}");

                // The 9998 cap keeps AddMonths(1) below year 10000, where DateTime would throw for
                // December 9999.
                if (!int.TryParse(parts[0], out int year) || !int.TryParse(parts[1], out int month)
                    || year < 1 || year > 9998 || month < 1 || month > 12)
                    return BadRequest($"Invalid yearMonth parts: {ym}");

                // First day of the month, for example 2024-02-01.
                DateTime start = new DateTime(year, month, 1);
                // Last day of the month: 2024-02-01 plus one month minus one day is 2024-02-29.
                DateTime end = start.AddMonths(1).AddDays(-1);

                // общая вилка дат по всем выбранным месяцам
                if (minDate == null || start < minDate) minDate = start;
                // For ["2024-03","2024-01"], minDate ends as 2024-01-01 and maxDate as 2024-03-31.
                if (maxDate == null || end > maxDate) maxDate = end;

                // Index-based names such as @m0 and @m1 keep every month a bound parameter.
                string paramName = $"@m{i}";
                monthParamNames.Add(paramName);
                // Re-formatted from the parsed date, so an input like "2024-3" is sent as
                // "2024-03".
                p.Add(paramName, start.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
            }

            // Both bounds are set, because the loop ran at least once.
            p.Add("@minDate", minDate);
            p.Add("@maxDate", maxDate);

            // Only parameter names go into the SQL text; for two months the IN list reads
            // "@m0,@m1".
            string sql = sqlTemplate.Replace("{MONTH_PLACEHOLDERS}", string.Join(",", monthParamNames));

            // Rows come back ordered by contract, then month.
            var flat = (await con.QueryAsync<dynamic>(sql, p))?.ToList() ?? new List<dynamic>();

            // Groups the flat rows into one entry per contract, keeping the SQL's month order
            // inside each entry.
            var resultByMonth = flat
                .GroupBy(r => (string)r.agrnum)
                .Select(g => new ContractMonthsMetricDto
                {
                    agrnum = g.Key,
                    monthMetrics = g.Select(r =>
                    {
                        // Same month normalisation as the per-customer endpoint.
                        string ym = r.yearMonth is DateTime dt
                            ? dt.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)
                            : TryFormatSqlYearMonthToIso((string)r.yearMonth) ?? (string)r.yearMonth;

                        // A NULL sum becomes 0.
                        decimal plan = r.plan == null ? 0m : Convert.ToDecimal(r.plan, System.Globalization.CultureInfo.InvariantCulture);
                        decimal fact = r.fact == null ? 0m : Convert.ToDecimal(r.fact, System.Globalization.CultureInfo.InvariantCulture);
                        // The sum fields below reuse these values unchanged.
                        decimal delta = plan - fact;

                        // Here the sum fields get the plain values, without the 1.0 scaling used
                        // in the per-customer endpoint.
                        return new PlanFactMonthMetricDto
                        {
                            yearMonth = ym,
                            plan = plan,
                            fact = fact,
                            delta = delta,
                            sumPlan = plan,
                            sumFact = fact,
                            sumDelta = delta
                        };
                    }).ToList()
                })
                .ToList();

            // Contracts with no mileage in the requested months are absent from the response.
            return Ok(resultByMonth);
        }
        #endregion

        #region ========== 6) Обогащённая матрица «клиент × договоры × месяца» ==========
        // Логика коэффициента (берём самый свежий):
        // 1) Пытаемся по договору (CLIENT_CONTRACT_VIEW_ID == ag.CLVCID)
        // Если 1 == null => Пытаемся по клиенту CLIENT_GROUP_ID == RDB_COMPANY_ID или debCodeToRdbId[ag.CODE])
        [HttpGet("enriched-contracts")]
        public async Task<IActionResult> GetEnrichedContracts(
            [FromQuery] string debCode,
            [FromQuery] DateTime from,
            [FromQuery] DateTime to)
        {
            // This one connection serves all four queries that follow, which run one after
            // another.
            using var con = SqlService.Instance.CreateConnection();

            // 1) Словарь "деб-код клиента → RDB_COMPANY_ID" (для клиентских коэффициентов)
            const string mapSql = @"
                SELECT
                    LTRIM(RTRIM(CAST(SW.SWAP_PARAM_VALUE AS NVARCHAR(100)))) AS DebCode,
                    R.RDB_COMPANY_ID AS RdbCompanyId
                FROM RDB.RDB_COMPANY AS R WITH (NOLOCK)
                INNER JOIN RDB.RDB_LOCAL_SWAP_PARAM AS SW WITH (NOLOCK)
                    ON SW.SWAP_PARAM_ID = -6
                   AND SW.SWAP_PARAM_VALUE = R.EMITENT_CODE;";
            // The map query has no customer filter, so it reads every deb-code to company pair
            // that carries the fixed parameter id.
            var mapRows = (await con.QueryAsync<dynamic>(mapSql))?.ToList() ?? new List<dynamic>();
            // Codes are trimmed and grouped, and only the first row per code is kept, so duplicate
            // codes do not make ToDictionary throw.
            var debCodeToRdbId = mapRows
                .Where(m => m.DebCode != null && m.RdbCompanyId != null)
                .GroupBy(m => ((string)m.DebCode).Trim())
                .ToDictionary(g => g.Key, g => (int)Convert.ToInt32(g.First().RdbCompanyId));

            // 2) План / Факт по месяцам
            const string sqlMatrix = @"
                with ag as (
                    select 
                        TA.AGRNUM,
                        TA.CUGNAME as CODE,
                        cast(TA.DATEOFSIGNING as date) as STARTDATE,
                        isnull(TA.END_DATE,'2099-12-31') as ENDDATE,
                        CVG.CLVCID 
                    from Transport.dbo.AGRTABLE_KontrActExpCalc_ViewList TA with (nolock)
                    --left join Transport.dbo.CUGTABLE CUG with (nolock)
                    --    on CUG.abbrname = TA.CUGNAME
                    left join Transport.dbo.RFM_VIEW_ClientContractGeneral_viewList CVG with (nolock) 
                        on (lower(CVG.dogovor) = lower(TA.AGRNUM))
                    where TA.CUGNAME = @debCode
                )
                select
                    ag.agrnum as agrnum,
                    ag.CODE as code,
                    ag.CLVCID as CLVCID,
                    format(M.CV_DATE,'yyyy-MM') yearMonth,
                    SUM(M.filledKM) fact,
                    SUM(M.CV_KILOMETERS) plan
                  from Transport.dbo.RFM_VIEW_KontrActExpCalc_ViewList M with (nolock)
                  join ag
                    on ag.AGRNUM = M.agrnum
                 where M.CV_DATE >= '2023-01-01'
                   and M.CV_DATE <= @to
                   and M.CV_DATE >= @from
                   and M.CV_DATE >= ag.STARTDATE
                   and M.CV_DATE <= ag.ENDDATE
                 group by ag.agrnum, ag.CODE, ag.CLVCID, format(M.CV_DATE,'yyyy-MM')
                 order by ag.agrnum, yearMonth;";
            // One row per contract and "yyyy-MM" month. CLVCID comes from a left join on the
            // contract number compared in lower case, so it is NULL when no general contract
            // record matches.
            var monthlyRows = (await con.QueryAsync<dynamic>(sqlMatrix, new { debCode, from, to }))?.ToList() ?? new List<dynamic>();

            // 3) Любой последний коэффициент по договору (CLIENT_CONTRACT_VIEW_ID == ag.CLVCID)
                const string sqlAnyByContract = @"
                WITH Joined AS (
                    SELECT
                        cc.CLIENT_CONTRACT_VIEW_ID AS CLVCID,
                        CAST(swc.SWAP_PARAM_VALUE AS FLOAT) AS K,
                        TRY_CONVERT(date, swc.SWAP_PARAM_DATEEDIT) AS SW_DATEEDIT,
                        sw.CHANGE_DATE,
                        sw.CHANGE_TIME,
                        cc.CCON_DATE_FROM
                    FROM Transport.dbo.RDB_CLIENT_CONTRACT cc
                    JOIN Transport.dbo.RDB_LOCAL_SWAP_PARAM_CLIENT_CONTRACT swc
                        ON swc.SWAP_PARAM_ID = -5
                      AND swc.CLIENT_CONTRACT_VIEW_ID = cc.CLIENT_CONTRACT_VIEW_ID
                    LEFT JOIN Transport.dbo.RDB_LOCAL_SWAP sw
                        ON sw.SWAP_ID = swc.SWAP_ID
                    WHERE cc.CLIENT_CONTRACT_VIEW_ID IN (
                        SELECT DISTINCT CVG.CLVCID
                        from Transport.dbo.AGRTABLE_KontrActExpCalc_ViewList TA with (nolock)
                        left join Transport.dbo.RFM_VIEW_ClientContractGeneral_viewList CVG with (nolock)
                            on (lower(CVG.dogovor) = lower(TA.AGRNUM))
                        where TA.CUGNAME = @debCode
                    )
                )
                SELECT
                    CLVCID,
                    K,
                    SW_DATEEDIT,
                    CHANGE_DATE,
                    CHANGE_TIME,
                    CCON_DATE_FROM,
                    ROW_NUMBER() OVER(
                    PARTITION BY CLVCID
                    ORDER BY SW_DATEEDIT DESC,
                    CHANGE_DATE  DESC,
                    CHANGE_TIME  DESC,
                    CCON_DATE_FROM DESC
                    ) AS rn
                    FROM Joined;";
            // Returns every coefficient row for the customer's contracts; rn ranks them by newest
            // edit date, then change date, change time and contract start date.
            var anyRows = (await con.QueryAsync<dynamic>(sqlAnyByContract, new { debCode }))?.ToList() ?? new List<dynamic>();

            // Keeping rn = 1 leaves one row per CLVCID, so the dictionary holds exactly the newest
            // coefficient for each contract.
            var contractAnyLatestK = anyRows
                .Where(r => r.rn == 1)
                .ToDictionary(r => (int)r.CLVCID, r => (decimal)r.K);

            // 4) Любой последний коэффициент по клиенту (CLIENT_GROUP_ID == RDB_COMPANY_ID)
            const string sqlAnyByClient = @"
                WITH Joined AS (
                    SELECT
                        cc.CLIENT_GROUP_ID,
                        CAST(ls.SWAP_PARAM_VALUE AS decimal(18,6)) AS K,
                        TRY_CONVERT(date, ls.SWAP_PARAM_DATEEDIT) AS SW_DATEEDIT,
                        sw.CHANGE_DATE,
                        sw.CHANGE_TIME,
                        cv.CCON_DATE_FROM
                    FROM Transport.dbo.RDB_CLIENT_CONTRACT_VIEW cc
                        LEFT JOIN Transport.dbo.RDB_CLIENT_CONTRACT cv ON cv.CLIENT_CONTRACT_VIEW_ID = cc.CLIENT_CONTRACT_VIEW_ID
                    JOIN Transport.dbo.RDB_LOCAL_SWAP_PARAM_CLIENT_CONTRACT_VIEW ls
                        ON ls.SWAP_PARAM_ID = -5
                     AND ls.CLIENT_CONTRACT_VIEW_ID = cc.CLIENT_CONTRACT_VIEW_ID
                    LEFT JOIN Transport.dbo.RDB_LOCAL_SWAP sw
                        ON sw.SWAP_ID = ls.SWAP_ID
                    WHERE cc.CLIENT_GROUP_ID IS NOT NULL
                )
                SELECT
                    CLIENT_GROUP_ID,
                    K,
                    SW_DATEEDIT,
                    CHANGE_DATE,
                    CHANGE_TIME,
                    CCON_DATE_FROM,
                    ROW_NUMBER() OVER (PARTITION BY CLIENT_GROUP_ID ORDER BY SW_DATEEDIT DESC, CHANGE_DATE DESC, CHANGE_TIME DESC, CCON_DATE_FROM DESC) AS rn
                FROM Joined;";
            // Not filtered by customer: it ranks the latest coefficient for every client group.
            var clientAnyRows = (await con.QueryAsync<dynamic>(sqlAnyByClient))?.ToList() ?? new List<dynamic>();

            // rn = 1 is unique per CLIENT_GROUP_ID, so each group key occurs once.
            var clientAnyLatestK = clientAnyRows
                .Where(r => r.rn == 1)
                .ToDictionary(r => (int)r.CLIENT_GROUP_ID, r => (decimal)r.K);

            // 5) Собираем матрицу с ожидаемыми полями под фронт
            var result = monthlyRows.Select(r =>
            {
                // A NULL sum becomes 0, as in the other endpoints.
                decimal plan = r.plan == null ? 0m : Convert.ToDecimal(r.plan, System.Globalization.CultureInfo.InvariantCulture);
                decimal fact = r.fact == null ? 0m : Convert.ToDecimal(r.fact, System.Globalization.CultureInfo.InvariantCulture);
                decimal delta = plan - fact;

                // Выбор коэффициента: по договору → по клиенту
                decimal? k = null;

                // 1) Приоритет — коэффициент по договору по CLVCID
                if (r.CLVCID != null)
                {
                    // CLVCID may arrive as any integer type, so it is converted before the
                    // dictionary lookup.
                    int clvcId = Convert.ToInt32(r.CLVCID);
                    if (contractAnyLatestK.TryGetValue(clvcId, out var contractK))
                        k = contractK;
                }

                // 2) Фолбэк — коэффициент по клиенту (через deb→rdb и ключ клиента)
                if (k == null && (object)r.code != null && debCodeToRdbId.TryGetValue(((string)r.code).Trim(), out var clientId))
                {
                    // When neither lookup succeeds, kTransport is sent as null instead of a
                    // default.
                    if (clientAnyLatestK.TryGetValue(clientId, out var clientK))
                        k = clientK;
                }

                // Unlike the matrix endpoint, each contract-month row becomes its own object
                // holding a single-cell dictionary, so one contract appears once per month.
                return new
                {
                    agrnum = r.agrnum,
                    code = null as string,
                    cells = new Dictionary<string, object>
                    {
                        [((string)r.yearMonth)] =
                            new
                            {
                                plan,
                                fact,
                                delta,
                                kTransport = k,      // <-- сюда пришёл «самый свежий»
                                allow = true,
                                reasons = Array.Empty<string>()
                            }
                    }
                };
            });

            // The Select is lazy and runs when the response is serialised; it only reads lists and
            // dictionaries already in memory.
            return Ok(result);
        }
        #endregion

        #region ========== Вспомогательные методы ==========

        /// <summary>
        /// Short month labels, January first, so index 0 is January.
        /// </summary>
        private static readonly string[] _monthHeaders =
        {
            "Янв","Фев","Мар","Апр","Май","Июн","Июл","Авг","Сен","Окт","Ноя","Дек"
        };

        /// <summary>
        /// Преобразует "202112" | "2021-12" | DateTime → "yyyy-MM"
        /// </summary>
        private static string FormatYearMonth(object ym)
        {
            // Null input returns null rather than an empty string.
            if (ym == null) return null;

            // A DateTime is formatted with the invariant culture.
            if (ym is DateTime dt)
                return dt.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

            // Other strings are trimmed, then tried against three forms in order.
            if (ym is string s)
            {
                s = s.Trim();

                // Only the first four characters are checked as a number; "202112" becomes
                // "2021-12".
                if (s.Length == 6 && int.TryParse(s.Substring(0, 4), out _))
                    return $"{s.Substring(0, 4)}-{s.Substring(4, 2)}";

                // Any seven-character string containing a dash is returned as is, without
                // validation.
                if (s.Length == 7 && s.Contains("-")) return s;

                // Parses with the current culture, so the result depends on server locale
                // settings.
                if (DateTime.TryParse(s, out var d))
                    return d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Anything unrecognised comes back as its own ToString text.
            return ym.ToString();
        }

        /// <summary>
        /// A month as SQL Server returns it in text ("2021-12-01", "202112", "2021-12") as
        /// "yyyy-MM"; null when the text is not a month.
        /// </summary>
        private static string? TryFormatSqlYearMonthToIso(string? ym)
        {
            // Blank input yields null, which lets callers fall back with ??.
            if (string.IsNullOrWhiteSpace(ym)) return null;
            // The trimmed text is what both checks below examine.
            var s = ym.Trim();
            // All six characters must parse as an integer; "202112" becomes "2021-12".
            if (s.Length == 6 && int.TryParse(s, out _)) return $"{s.Substring(0, 4)}-{s.Substring(4, 2)}";
            // Parses with the invariant culture, so a text such as "2021-12-01" gives "2021-12" on
            // any server locale.
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                ? d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// Получение дат договоров клиента из AGRTABLE_KontrActExpCalc_ViewList,
        /// затем расчёт общей вилки и список месяцев.
        /// </summary>
        private async Task<(DateTime minStart, DateTime maxEnd, List<DateTime> monthStarts, string agreementCode)>
            GetAgreementParamsByCustomer(string debCode)
        {
            // одной выборкой получаем оба параметра договоров клиента
            const string cpaParamsSql = @"
                SELECT
                    TA.AGRNUM,
                    TA.CUGNAME AS CODE,
                    cast(TA.DATEOFSIGNING as date)        AS STARTDATE,
                    isnull(TA.END_DATE, '2099-12-31')     AS ENDDATE
                FROM Transport.dbo.AGRTABLE_KontrActExpCalc_ViewList TA WITH (NOLOCK)
                --LEFT JOIN Transport.dbo.CUGTABLE CUG WITH (NOLOCK)
                --  ON CUG.abbrname = TA.CUGNAME
                WHERE TA.CUGNAME = @debCode;";

            // This helper opens its own connection, separate from any an action holds.
            using var con = SqlService.Instance.CreateConnection();
            // One row per contract of the customer, with the same 2099-12-31 default for an empty
            // end date.
            var dates = (await con.QueryAsync<dynamic>(cpaParamsSql, new { debCode }))?.ToList();

            // With no contracts there is no span, so the method throws instead of returning empty
            // lists.
            if (dates == null || dates.Count == 0)
                throw new InvalidOperationException("По клиенту не найден ни один договор (AGRTABLE_KontrActExpCalc_ViewList).");

            // Min and max run over every contract, so overlapping or separate contracts merge into
            // one span.
            var starts = dates.Select(x => (DateTime)x.STARTDATE).ToList();
            var ends   = dates.Select(x => (DateTime)x.ENDDATE).ToList();
            var minStart = starts.Min();
            var maxEnd   = ends.Max();

            // формируем список "пучок" дат
            var monthStarts = new List<DateTime>();
            // Both bounds snap to the first of their month, so partial months are included.
            var cur = new DateTime(minStart.Year, minStart.Month, 1);
            var end = new DateTime(maxEnd.Year, maxEnd.Month, 1);
            // Signing 2023-03-15 and ending 2023-05-02 gives 2023-03-01, 2023-04-01 and
            // 2023-05-01; an open-ended contract stretches the list to 2099-12.
            while (cur <= end)
            {
                monthStarts.Add(cur);
                cur = cur.AddMonths(1);
            }

            // выбираем самый первый AGRNUM как "код договора"
            var agreementCode = dates
                .OrderBy(x => (DateTime)x.STARTDATE)
                .Select(x => (string)x.AGRNUM)
                .FirstOrDefault();

            // The tuple has four parts; GetMonthStartsForCustomer keeps only the month list.
            return (minStart, maxEnd, monthStarts, agreementCode);
        }

        /// <summary>
        /// Обёртка: вычисляем МЕСЯЦНЫЕ даты по договору (для построения матрицы колонок)
        /// </summary>
        private async Task<List<DateTime>> GetMonthStartsForCustomer(string debCode)
        {
            // The other tuple parts are discarded, but the full query still runs on each call, and
            // the no-contract exception passes through to the caller.
            var (_, _, monthStarts, _) = await GetAgreementParamsByCustomer(debCode);
            return monthStarts;
        }

        #endregion
    }
}
