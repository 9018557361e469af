/*
 * Builds a per-load cost report for one date range and returns it as a single JSON object. It
 * reads the company and vehicle-group header data, loads every contract price row once, and
 * queries the non-cancelled loads together with their contract, client, vehicle and location data.
 * Each load row is turned into a report row with a quantity, rate, adjustment and total, with the
 * price list as a fallback when a load has no rate. Per-debtor totals are taken before the debtor
 * filter and text search are applied. The filtered rows are then sorted and summed into grand
 * totals and a finer breakdown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class VariableCostPerTonnageReportController : ControllerBase
    {
        /// <summary>
        /// All query parameters are optional. A missing date, group or contract falls back to a
        /// default, and a missing debtorFilter or search leaves the rows unfiltered.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetReport(
            [FromQuery] int? groupCode = null,
            [FromQuery] string? startDate = null,
            [FromQuery] string? endDate = null,
            [FromQuery] int? contractNo = null,
            [FromQuery] string? debtorFilter = null,
            [FromQuery] string? search = null)
        {
            // Any exception from the connection, a query or a conversion is caught at the bottom
            // and returned as a 500 response.
            try
            {
                using IDbConnection connection = _dbFactory.CreateConnection();

                // ── parse dates ──────────────────────────────────────────────
                if (!DateTime.TryParse(startDate, out DateTime sd))
                    sd = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // A missing or unparseable startDate becomes the first day of the current month.
                // Taking .Date drops any time part, so the range always starts at midnight.
                DateTime sDate = sd.Date;

                // The default end is one day short of a month after the start. A start on the 1st
                // gives that month's last day, while a start on the 10th gives the 9th of the next
                // month.
                if (!DateTime.TryParse(endDate, out DateTime ed))
                    ed = sDate.AddMonths(1).AddDays(-1);
                DateTime eDate = ed.Date;

                // A reversed range is swapped rather than rejected, so the query below always gets
                // a start that is not after the end.
                if (eDate < sDate) { var t = eDate; eDate = sDate; sDate = t; }

                // ── company info ─────────────────────────────────────────────
                const string companyInfoSql = @"SELECT COMPANYNAME, COALESCE(LOADCONPREFIX, '') AS CompanyCode FROM companyinfo LIMIT 1";
                // LIMIT 1 takes a single row from companyinfo. companyInfo is null when the table
                // is empty, and the null-conditional reads below allow for that.
                var companyInfo = await connection.QueryFirstOrDefaultAsync(companyInfoSql);

                // The trimmed company name is used both as companyName and as transporterName in
                // the header.
                string companyName = Convert.ToString(companyInfo?.COMPANYNAME)?.Trim() ?? "Transport Operations";
                // A blank transporter code later makes the header entity fall back to a fixed
                // label.
                string transporterCode = Convert.ToString(companyInfo?.CompanyCode)?.Trim() ?? "";

                // A null groupCode becomes 0, which the load query reads as no group filter. Only
                // a positive code triggers the description lookup below.
                int effectiveGroupCode = groupCode ?? 0;
                string groupDescription = "ALL OPERATIONAL GROUPS";
                if (effectiveGroupCode > 0)
                {
                    string? descSql = @"SELECT TRIM(DESCRIPTION) FROM vehgroups WHERE CODE = @Code LIMIT 1";
                    string? desc = await connection.QueryFirstOrDefaultAsync<string>(descSql, new { Code = effectiveGroupCode });
                    // An unknown code still filters the loads but is labelled by number, so code 7
                    // shows as "Group 7".
                    groupDescription = desc ?? $"Group {effectiveGroupCode}";
                }

                // The report title and version come from the helper, based on the group code and
                // the description resolved above.
                var (reportTitle, reportVersion) = ResolveReportHeaderForGroup(effectiveGroupCode, groupDescription);

                // Only rows with a positive cost price are returned. They are ordered newest start
                // date first, with ties broken by AUTONO descending. This order matters because
                // the fallback lookup in the loop takes the first row that matches.
                const string priceSql = @"
                    SELECT 
                        p.CONTRACTNO AS ContractNo,
                        p.STARTDATE AS StartDate,
                        p.ENDDATE AS EndDate,
                        COALESCE(p.COSTPRICE, 0) AS CostPrice,
                        COALESCE(p.TOLLPRICE, 0) AS TollPrice
                    FROM contract_price_list p
                    WHERE COALESCE(p.COSTPRICE, 0) > 0
                    ORDER BY p.STARTDATE DESC, p.AUTONO DESC";
                // Every price row is loaded once, whatever the date range or contract filter, so
                // the loop makes no further queries.
                var allPrices = (await connection.QueryAsync(priceSql)).ToList();
                // Keyed by contract number. GroupBy keeps the source order inside each group, so
                // each list stays newest first.
                var pricesByContract = allPrices
                    .GroupBy(r => Convert.ToInt32(r.ContractNo))
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Cancelled loads are excluded. The effective load date is the loaded date, then
                // the allocated date, then the creation date, and any date before 2000-01-01
                // counts as unset. The WHERE clause repeats the same expression. The vehicle group
                // is the load's own non-zero group, or else the truck's group. Client, city,
                // offload point and commodity fall back to the contract's values when the load's
                // own value is empty or zero.
                const string sql = @"
                    SELECT 
                        l.LOADCONNO AS LoadConNo,
                        COALESCE(l.CONTRACTNO, 0) AS ContractNo,
                        TRIM(COALESCE(c.CONTRACTNAME, '')) AS ContractName,
                        TRIM(COALESCE(c.SHORTDESC, '')) AS ContractShortDesc,
                        UPPER(TRIM(COALESCE(c.STRATERATE, 'N'))) AS StrateRate,
                        COALESCE(c.slots, 1) AS ContractSlots,
                        TRIM(COALESCE(NULLIF(l.DEBCODE, ''), c.DEBCODE, '')) AS ClientCode,
                        TRIM(COALESCE(cl.DEB_NAME, '')) AS ClientName,
                        COALESCE(NULLIF(l.VEHGROUP, 0), ti.VEHGROUP, 0) AS EffectiveVehGroup,
                        TRIM(COALESCE(vg.DESCRIPTION, '')) AS VehGroupName,
                        CASE 
                            WHEN l.LOADEDDATE >= '2000-01-01' THEN l.LOADEDDATE 
                            WHEN l.ALLOCATEDDATE >= '2000-01-01' THEN l.ALLOCATEDDATE 
                            ELSE l.LOADCREATE 
                        END AS EffectiveLoadDate,
                        CASE 
                            WHEN l.OFFLOADEDDATE >= '2000-01-01' THEN l.OFFLOADEDDATE 
                            WHEN l.LOADEDDATE >= '2000-01-01' THEN l.LOADEDDATE 
                            WHEN l.ALLOCATEDDATE >= '2000-01-01' THEN l.ALLOCATEDDATE 
                            ELSE l.LOADCREATE 
                        END AS EffectiveOffloadDate,
                        COALESCE(l.LOADMASS, 0) AS LoadMass,
                        COALESCE(l.OFFMASS, 0) AS OffMass,
                        COALESCE(l.OFFLOADMASS, 0) AS OffloadMass,
                        COALESCE(l.CINVTONS, 0) AS CInvTons,
                        COALESCE(l.CINVRATE, 0) AS CInvRate,
                        COALESCE(l.CINVSUBT, 0) AS CInvSubt,
                        COALESCE(l.tollfees, 0) AS TollFees,
                        COALESCE(l.CCREDITAMOUNT, 0) AS CreditAmount,
                        COALESCE(l.CDEBITAMOUNT, 0) AS DebitAmount,
                        TRIM(COALESCE(l.LOADWAYBILL, '')) AS LoadWaybill,
                        TRIM(COALESCE(l.OFFLOADWAYBILL, '')) AS OffloadWaybill,
                        TRIM(COALESCE(l.CORDERNO, '')) AS COrderNo,
                        TRIM(COALESCE(l.DOCKETNO, '')) AS DocketNo,
                        COALESCE(l.outref, 0) AS OutRef,
                        TRIM(COALESCE(l.REGNO, '')) AS TruckRegNo,
                        TRIM(COALESCE(NULLIF(TRIM(l.fleetno), ''), ti.FLEETNO, '')) AS TruckFleetNo,
                        TRIM(COALESCE(l.TRAILERA, '')) AS TrailerARegNo,
                        TRIM(COALESCE(ta.FLEETNO, '')) AS TrailerAFleetNo,
                        TRIM(COALESCE(ci.NAME, '')) AS OffloadCity,
                        TRIM(COALESCE(dp.NAME, '')) AS OffloadPoint,
                        TRIM(COALESCE(cm.NAME, '')) AS CommodityName,
                        TRIM(COALESCE(l.CANCELREASON, '')) AS CancelReason,
                        TRIM(CAST(COALESCE(l.MEMO, '') AS CHAR)) AS Memo
                    FROM loadcons l
                    LEFT JOIN truckinfo ti ON l.REGNO = ti.REGISTRATIONO AND l.REGNO != ''
                    LEFT JOIN trailerainfo ta ON l.TRAILERA = ta.REGISTRATIONNO AND l.TRAILERA != ''
                    LEFT JOIN vehgroups vg ON COALESCE(NULLIF(l.VEHGROUP, 0), ti.VEHGROUP, 0) = vg.CODE
                    LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                    LEFT JOIN clients cl ON COALESCE(NULLIF(l.DEBCODE, ''), c.DEBCODE) = cl.DEB_CODE
                    LEFT JOIN city ci ON COALESCE(NULLIF(l.OFFLOADCITYNO, 0), c.OFFLOADCITYNO) = ci.NO
                    LEFT JOIN loadinginfo dp ON COALESCE(NULLIF(l.OFFLOADINGNO, 0), c.OFFLOADINGNO) = dp.LOADINGNO
                    LEFT JOIN commodities cm ON COALESCE(NULLIF(l.COMMODITIESNO, 0), c.COMMODITIESNO) = cm.NO
                    WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                      AND (
                          CASE 
                              WHEN l.LOADEDDATE >= '2000-01-01' THEN l.LOADEDDATE 
                              WHEN l.ALLOCATEDDATE >= '2000-01-01' THEN l.ALLOCATEDDATE 
                              ELSE l.LOADCREATE 
                          END
                      ) >= @StartDate
                      AND (
                          CASE 
                              WHEN l.LOADEDDATE >= '2000-01-01' THEN l.LOADEDDATE 
                              WHEN l.ALLOCATEDDATE >= '2000-01-01' THEN l.ALLOCATEDDATE 
                              ELSE l.LOADCREATE 
                          END
                      ) <= @EndDateEndOfDay
                      AND (@GroupCode = 0 OR l.VEHGROUP = @GroupCode OR (COALESCE(l.VEHGROUP, 0) = 0 AND ti.VEHGROUP = @GroupCode))
                      AND (@ContractNo = 0 OR l.CONTRACTNO = @ContractNo)";

                // EndDateEndOfDay is one tick before the next midnight, so loads at any time on
                // the end date fall inside the range.
                var rows = (await connection.QueryAsync(sql, new
                {
                    StartDate = sDate,
                    EndDateEndOfDay = eDate.AddDays(1).AddTicks(-1),
                    GroupCode = effectiveGroupCode,
                    ContractNo = contractNo ?? 0
                })).ToList();

                // Sized to the row count, because each load row yields exactly one report row
                // before filtering.
                var report = new List<VariableCostPerTonnageRowDto>(rows.Count);

                foreach (var r in rows)
                {
                    int loadConNoInt = Convert.ToInt32(r.LoadConNo);
                    int contractNoInt = Convert.ToInt32(r.ContractNo);
                    string contractName = Convert.ToString(r.ContractName) ?? string.Empty;
                    string shortDesc = Convert.ToString(r.ContractShortDesc) ?? string.Empty;
                    string strateRate = Convert.ToString(r.StrateRate) ?? "N";
                    // Slots default to 1, and zero or negative values are forced to 1. The
                    // fixed-total path below multiplies the rate by this value and compares the
                    // quantity against it.
                    int contractSlots = Convert.ToInt32(r.ContractSlots ?? 1);
                    if (contractSlots <= 0) contractSlots = 1;

                    string clientCode = Convert.ToString(r.ClientCode) ?? string.Empty;
                    string clientName = Convert.ToString(r.ClientName) ?? string.Empty;

                    // This is the group the SQL resolved (load first, then truck), and it is shown
                    // on each row even when no group filter is set.
                    int effVehGroup = Convert.ToInt32(r.EffectiveVehGroup ?? 0);
                    string vehGroupName = Convert.ToString(r.VehGroupName) ?? string.Empty;

                    // A null effective load date falls back to the range start. A null offload
                    // date falls back to the load date.
                    DateTime effLoadDate = r.EffectiveLoadDate != null ? Convert.ToDateTime(r.EffectiveLoadDate).Date : sDate;
                    DateTime effOffloadDate = r.EffectiveOffloadDate != null ? Convert.ToDateTime(r.EffectiveOffloadDate).Date : effLoadDate;
                    // The ship date is clamped so it is never earlier than the load date.
                    if (effOffloadDate < effLoadDate) effOffloadDate = effLoadDate;

                    string offloadCity = Convert.ToString(r.OffloadCity) ?? string.Empty;
                    string offloadPoint = Convert.ToString(r.OffloadPoint) ?? string.Empty;
                    string commodityName = Convert.ToString(r.CommodityName) ?? string.Empty;

                    // The debtor number, name, delivery city and product returned here drive the
                    // debtor fields, every grouping key, the debtor filter and the search below.
                    var (debtorsNumber, debtorName, deliveryCity, product) = ResolveJdeDebtorAndDestination(
                        contractNoInt,
                        contractName,
                        shortDesc,
                        clientCode,
                        clientName,
                        offloadCity,
                        offloadPoint,
                        commodityName);

                    decimal cInvTons = Convert.ToDecimal(r.CInvTons ?? 0m);
                    decimal offMass = Convert.ToDecimal(r.OffMass ?? 0m);
                    decimal loadMass = Convert.ToDecimal(r.LoadMass ?? 0m);
                    decimal offloadMass = Convert.ToDecimal(r.OffloadMass ?? 0m);

                    // The quantity is the first positive value among OffMass, OffloadMass,
                    // LoadMass and CInvTons, and 0 when none is positive.
                    decimal quantity = offMass > 0 ? offMass : (offloadMass > 0 ? offloadMass : (loadMass > 0 ? loadMass : (cInvTons > 0 ? cInvTons : 0m)));
                    // Values above 500 are divided by 1000, so 34250 becomes 34.25. A value of
                    // 34.25, or exactly 500, is kept as it is. The result is rounded to four
                    // places.
                    if (quantity > 500) quantity = Math.Round(quantity / 1000m, 4);
                    else quantity = Math.Round(quantity, 4);

                    decimal cInvRate = Convert.ToDecimal(r.CInvRate ?? 0m);
                    decimal cInvSubt = Convert.ToDecimal(r.CInvSubt ?? 0m);
                    decimal creditAmount = Convert.ToDecimal(r.CreditAmount ?? 0m);
                    decimal debitAmount = Convert.ToDecimal(r.DebitAmount ?? 0m);
                    decimal tollFees = Convert.ToDecimal(r.TollFees ?? 0m);

                    // The price list is consulted only when the load's own rate is not positive.
                    // It takes the first row whose period covers the load date, where a null bound
                    // counts as open. If no period matches, it takes the newest row for the
                    // contract. A contract with no price rows keeps a rate of 0.
                    if (cInvRate <= 0m && pricesByContract.TryGetValue(contractNoInt, out var priceRows))
                    {
                        var match = priceRows.FirstOrDefault(p =>
                            (p.StartDate == null || Convert.ToDateTime(p.StartDate).Date <= effLoadDate) &&
                            (p.EndDate == null || Convert.ToDateTime(p.EndDate).Date >= effLoadDate)) ?? priceRows.FirstOrDefault();
                        if (match != null)
                            cInvRate = Convert.ToDecimal(match.CostPrice ?? 0m);
                    }

                    // The adjustment is the debit minus the credit, so a debit of 150 and a credit
                    // of 40 give 110.
                    decimal rawAdjustment = debitAmount - creditAmount;
                    decimal adjustment = Math.Round(rawAdjustment, 2);
                    // Toll fees are reported as extra costs and are added to the total after the
                    // rate calculation.
                    decimal extraCosts = Math.Round(tollFees, 2);

                    decimal fixedRate = 0m;
                    decimal totalAmount = 0m;

                    // StrateRate is upper-cased in SQL, so only "Y" selects this fixed-total path.
                    // Every other value uses the per-quantity path.
                    if (strateRate == "Y")
                    {
                        // The fixed total is the invoice subtotal when it is positive. Otherwise
                        // it is the rate times the slots, so a rate of 900 with 3 slots gives
                        // 2700.
                        decimal calcTotal = cInvSubt > 0m
                            ? Math.Round(cInvSubt, 2)
                            : Math.Round(cInvRate * contractSlots, 2);

                        // The rate is derived back from the total: 2700 over a quantity of 30
                        // gives 90.00. When the quantity is zero or equals the slot count, or the
                        // total is not positive, the invoice rate is shown instead.
                        fixedRate = quantity > 0m && quantity != contractSlots && calcTotal > 0m
                            ? Math.Round(calcTotal / quantity, 2)
                            : Math.Round(cInvRate, 2);
                        totalAmount = Math.Round(calcTotal, 2);
                    }
                    else
                    {
                        // The per-quantity path gives, for example, 34.25 × 120.50 = 4127.125.
                        // Math.Round's default to-even rounding turns that into 4127.12.
                        fixedRate = Math.Round(cInvRate, 2);
                        // With no quantity, the invoice subtotal stands in as the total, so a load
                        // without mass still carries its billed amount.
                        totalAmount = quantity > 0m
                            ? Math.Round(quantity * fixedRate, 2)
                            : Math.Round(cInvSubt, 2);
                    }

                    // The adjustment and extra costs are added to every total on both paths. For
                    // example, 4127.12 + 110 + 35 = 4272.12.
                    totalAmount = Math.Round(totalAmount + adjustment + extraCosts, 2);

                    string customerOrderNo = Convert.ToString(r.COrderNo)?.Trim() ?? string.Empty;
                    string docketNo = Convert.ToString(r.DocketNo)?.Trim() ?? string.Empty;
                    string loadWaybill = Convert.ToString(r.LoadWaybill)?.Trim() ?? string.Empty;
                    string offloadWaybill = Convert.ToString(r.OffloadWaybill)?.Trim() ?? string.Empty;

                    string deliveryNoteNo;
                    string orderNumber;
                    // When both an order number and a docket number are present, a docket starting
                    // "26" or an order starting "15" swaps their roles. The order number becomes
                    // the delivery note and the docket becomes the order number. Otherwise the
                    // docket is the delivery note.
                    if (!string.IsNullOrEmpty(customerOrderNo) && !string.IsNullOrEmpty(docketNo))
                    {
                        if (docketNo.StartsWith("26") || customerOrderNo.StartsWith("15"))
                        {
                            deliveryNoteNo = customerOrderNo;
                            orderNumber = docketNo;
                        }
                        else
                        {
                            deliveryNoteNo = docketNo;
                            orderNumber = customerOrderNo;
                        }
                    }
                    else if (!string.IsNullOrEmpty(customerOrderNo))
                    {
                        // With only an order number, the load waybill becomes the order number
                        // unless it is empty or the same as the order number.
                        deliveryNoteNo = customerOrderNo;
                        orderNumber = !string.IsNullOrEmpty(loadWaybill) && loadWaybill != customerOrderNo ? loadWaybill : string.Empty;
                    }
                    else if (!string.IsNullOrEmpty(docketNo))
                    {
                        // With only a docket of at least 8 characters that starts "26", the docket
                        // becomes the order number. The load waybill, when present, becomes the
                        // delivery note.
                        if (docketNo.StartsWith("26") && docketNo.Length >= 8)
                        {
                            deliveryNoteNo = !string.IsNullOrEmpty(loadWaybill) ? loadWaybill : docketNo;
                            orderNumber = docketNo;
                        }
                        else
                        {
                            deliveryNoteNo = docketNo;
                            orderNumber = string.Empty;
                        }
                    }
                    else if (!string.IsNullOrEmpty(loadWaybill))
                    {
                        // With no order or docket number, the load waybill is the delivery note.
                        deliveryNoteNo = loadWaybill;
                        orderNumber = string.Empty;
                    }
                    else
                    {
                        // As a last resort the load number is used, so the delivery note is never
                        // empty.
                        deliveryNoteNo = loadConNoInt.ToString();
                        orderNumber = string.Empty;
                    }

                    string manualDeliveryNo = string.Empty;
                    // The offload waybill is shown as the manual delivery number only when it
                    // repeats neither the delivery note nor the order number.
                    if (!string.IsNullOrEmpty(offloadWaybill) && offloadWaybill != deliveryNoteNo && offloadWaybill != orderNumber)
                        manualDeliveryNo = offloadWaybill;

                    string trailerAFleetNo = Convert.ToString(r.TrailerAFleetNo)?.Trim() ?? string.Empty;
                    string truckFleetNo = Convert.ToString(r.TruckFleetNo)?.Trim() ?? string.Empty;
                    string truckRegNo = Convert.ToString(r.TruckRegNo)?.Trim() ?? string.Empty;
                    string trailerARegNo = Convert.ToString(r.TrailerARegNo)?.Trim() ?? string.Empty;

                    // IntecNumber is the trailer A fleet number, then the truck fleet number, then
                    // the truck registration. It can still be empty when all three are blank.
                    string intecNumber = !string.IsNullOrEmpty(trailerAFleetNo)
                        ? trailerAFleetNo
                        : !string.IsNullOrEmpty(truckFleetNo) ? truckFleetNo : truckRegNo;

                    int outRef = Convert.ToInt32(r.OutRef ?? 0);
                    // Only a positive outref produces a PO number. A zero or negative value leaves
                    // it blank.
                    string poNumber = outRef > 0 ? outRef.ToString() : string.Empty;

                    // Cancelled loads are excluded by the query, so this is the cancel reason
                    // stored on a load that is still active.
                    string reason = Convert.ToString(r.CancelReason)?.Trim() ?? string.Empty;

                    // LoadDate and ActualShip use yyyy-MM-dd, so their string order is
                    // chronological, which the sort below relies on. The dd/MM/yy copies are
                    // formatted with the invariant culture for display.
                    report.Add(new VariableCostPerTonnageRowDto
                    {
                        LoadConNo = loadConNoInt,
                        ContractNo = contractNoInt,
                        ContractName = contractName,
                        ClientCode = clientCode,
                        ClientName = clientName,
                        OperationalGroupCode = effVehGroup,
                        OperationalGroupName = vehGroupName,
                        DebtorsNumber = debtorsNumber,
                        Name = debtorName,
                        DeliveryCity = deliveryCity,
                        Product = product,
                        LoadDate = effLoadDate.ToString("yyyy-MM-dd"),
                        LoadDateFormatted = effLoadDate.ToString("dd/MM/yy", CultureInfo.InvariantCulture),
                        Quantity = quantity,
                        DeliveryNoteNo = deliveryNoteNo,
                        FixedRate = fixedRate,
                        Adjustment = adjustment,
                        ExtraCosts = extraCosts,
                        TotalAmount = totalAmount,
                        IntecNumber = intecNumber,
                        ActualShip = effOffloadDate.ToString("yyyy-MM-dd"),
                        ActualShipFormatted = effOffloadDate.ToString("dd/MM/yy", CultureInfo.InvariantCulture),
                        PoNumber = poNumber,
                        OrderNumber = orderNumber,
                        ManualDeliveryNo = manualDeliveryNo,
                        NoRcpt = string.Empty,
                        Reason = reason,
                        TruckRegNo = truckRegNo,
                        TruckFleetNo = truckFleetNo,
                        TrailerARegNo = trailerARegNo,
                        TrailerAFleetNo = trailerAFleetNo,
                        OffloadPoint = offloadPoint,
                        StrateRate = strateRate
                    });
                }

                // These per-debtor totals are taken before the debtor filter and search, so they
                // cover every load in the date, group and contract range even when the returned
                // rows are narrower. Because the contract is part of the key, a debtor with two
                // contracts produces two entries.
                var groupedDebtors = report
                    .GroupBy(x => new { x.DebtorsNumber, x.Name, x.ContractNo, x.ContractName })
                    .Select(g => new
                    {
                        debtorsNumber = g.Key.DebtorsNumber,
                        name = g.Key.Name,
                        contractNo = g.Key.ContractNo,
                        contractName = g.Key.ContractName,
                        totalLoads = g.Count(),
                        totalQuantity = Math.Round(g.Sum(x => x.Quantity), 4),
                        totalAmount = Math.Round(g.Sum(x => x.TotalAmount), 2)
                    })
                    .OrderBy(x => x.debtorsNumber)
                    .ThenBy(x => x.name)
                    .ToList();

                // A blank value or "ALL" (in any case) means no filter. Otherwise a row is kept
                // when the trimmed value exactly matches its debtor number, contract number text
                // or client code, ignoring case.
                if (!string.IsNullOrWhiteSpace(debtorFilter) && !debtorFilter.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {
                    string df = debtorFilter.Trim();
                    report = report.Where(x => x.DebtorsNumber.Equals(df, StringComparison.OrdinalIgnoreCase)
                                            || x.ContractNo.ToString().Equals(df, StringComparison.OrdinalIgnoreCase)
                                            || x.ClientCode.Equals(df, StringComparison.OrdinalIgnoreCase))
                                    .ToList();
                }

                // The search runs after the debtor filter. It is a case-insensitive substring
                // match over the listed fields, including the load number as text.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    string q = search.Trim();
                    report = report.Where(x =>
                        x.DebtorsNumber.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.DeliveryCity.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.Product.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.DeliveryNoteNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.OrderNumber.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.IntecNumber.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.TruckFleetNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.TruckRegNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.ContractName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        x.LoadConNo.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                    ).ToList();
                }

                // Rows are sorted by debtor, name, load date, order number, delivery note and
                // finally load number. The load number gives equal keys a fixed order.
                report = report
                    .OrderBy(x => x.DebtorsNumber)
                    .ThenBy(x => x.Name)
                    .ThenBy(x => x.LoadDate)
                    .ThenBy(x => x.OrderNumber)
                    .ThenBy(x => x.DeliveryNoteNo)
                    .ThenBy(x => x.LoadConNo)
                    .ToList();

                // The grand totals use only the filtered rows. Each total is rounded once after
                // summing, so it can differ slightly from the sum of rounded group totals.
                decimal grandQty = Math.Round(report.Sum(x => x.Quantity), 4);
                decimal grandTotal = Math.Round(report.Sum(x => x.TotalAmount), 2);
                decimal grandAdjustment = Math.Round(report.Sum(x => x.Adjustment), 2);
                decimal grandExtraCosts = Math.Round(report.Sum(x => x.ExtraCosts), 2);
                int totalLoads = report.Count;
                // The average rate is the total over the quantity, so 12000.00 over 96.0000 gives
                // 125.00. With no quantity it falls back to the mean of the fixed rates, and with
                // no rows it is 0.
                decimal avgRate = grandQty > 0m
                    ? Math.Round(grandTotal / grandQty, 2)
                    : report.Count > 0 ? Math.Round(report.Average(x => x.FixedRate), 2) : 0m;

                // This breakdown uses the filtered rows and also splits by delivery city and
                // product. AverageRate follows the same rule as the summary, and every group has
                // at least one row, so Average never sees an empty set.
                var debtorBreakdown = report
                    .GroupBy(x => new { x.DebtorsNumber, x.Name, x.DeliveryCity, x.Product, x.ContractNo, x.ContractName })
                    .Select(g =>
                    {
                        decimal gQty = Math.Round(g.Sum(x => x.Quantity), 4);
                        decimal gTotal = Math.Round(g.Sum(x => x.TotalAmount), 2);
                        return new DebtorBreakdownDto
                        {
                            DebtorsNumber = g.Key.DebtorsNumber,
                            Name = g.Key.Name,
                            DeliveryCity = g.Key.DeliveryCity,
                            Product = g.Key.Product,
                            ContractNo = g.Key.ContractNo,
                            ContractName = g.Key.ContractName,
                            TotalLoads = g.Count(),
                            TotalQuantity = gQty,
                            AverageRate = gQty > 0m
                                ? Math.Round(gTotal / gQty, 2)
                                : Math.Round(g.Average(x => x.FixedRate), 2),
                            TotalAdjustment = Math.Round(g.Sum(x => x.Adjustment), 2),
                            TotalExtraCosts = Math.Round(g.Sum(x => x.ExtraCosts), 2),
                            TotalAmount = gTotal
                        };
                    })
                    .OrderBy(x => x.DebtorsNumber)
                    .ThenBy(x => x.Name)
                    .ToList();

                // Printed date and time come from the server's local clock.
                DateTime now = DateTime.Now;
                // totalDebtors counts breakdown groups, so a debtor appearing with two cities or
                // products counts twice. totalIntecNumbers counts distinct non-empty values.
                return Ok(new
                {
                    header = new
                    {
                        entity = string.IsNullOrWhiteSpace(transporterCode) ? "VCPT" : transporterCode,
                        reportVersion = reportVersion,
                        companyName = companyName,
                        reportTitle = reportTitle,
                        groupCode = effectiveGroupCode,
                        groupDescription = groupDescription,
                        transporterCode = transporterCode,
                        transporterName = companyName,
                        currency = "South African Rands",
                        fromDate = sDate.ToString("yyyy-MM-dd"),
                        toDate = eDate.ToString("yyyy-MM-dd"),
                        fromDateFormatted = sDate.ToString("dd/MM/yy", CultureInfo.InvariantCulture),
                        toDateFormatted = eDate.ToString("dd/MM/yy", CultureInfo.InvariantCulture),
                        printedOn = now.ToString("dd/MM/yy", CultureInfo.InvariantCulture),
                        printedTime = now.ToString("H:mm:ss", CultureInfo.InvariantCulture)
                    },
                    summary = new
                    {
                        grandTotalQuantity = grandQty,
                        grandTotalAmount = grandTotal,
                        grandTotalAdjustment = grandAdjustment,
                        grandTotalExtraCosts = grandExtraCosts,
                        totalLoads = totalLoads,
                        avgRatePerTon = avgRate,
                        totalDebtors = debtorBreakdown.Count,
                        totalIntecNumbers = report.Select(r => r.IntecNumber).Where(v => !string.IsNullOrEmpty(v)).Distinct().Count()
                    },
                    debtors = groupedDebtors,
                    debtorBreakdown = debtorBreakdown,
                    rows = report
                });
            }
            catch (Exception ex)
            {
                // The 500 response carries a fixed message plus the exception's own message in
                // detail.
                return StatusCode(500, new { message = "Failed to generate Variable Cost per Tonnage report.", detail = ex.Message });
            }
        }
    }
}
