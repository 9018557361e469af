/*
 * Builds one truck's monthly planner schedule, looked up by fleet number, and returns it as a list
 * of anonymous load objects. It resolves the registration number and default trailers first. It
 * then runs two queries with the same date and cancel filter: one for loads joined to contract,
 * client, driver, commodity and site names, and one for their slot rows, which are grouped by load
 * number. Each load row is mapped to an object with a derived status, trailer fallbacks, site and
 * route text, a link flag and durations from FormatDuration. Every query shares one connection
 * from _dbConnectionFactory.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class LoadsController : ControllerBase
{
    [HttpGet("planner/truck/{fleetNo}/schedule")]
    public async Task<IActionResult> GetPlannerTruckSchedule(string fleetNo, [FromQuery] string? month = null)
    {
        DateTime monthStart;
        // Appending "-01" lets a year-month value such as "2024-02" parse as the first day of that
        // month. A missing, empty or unparseable value falls through to the first day of the
        // current month.
        if (string.IsNullOrEmpty(month) || !DateTime.TryParse(month + "-01", out monthStart))
        {
            monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        }
        // The month end is midnight on the first day of the next month, and the queries use a <
        // test, so any time on the last calendar day is included. For example, 2024-02 gives 2024-03-01 00:00.
        DateTime monthEnd = monthStart.AddMonths(1);
        // This catches loads that started up to 30 days before the month and were still open or
        // offloaded on or after its first day, so trips spanning the month boundary still show. A
        // load with no offloaded date counts as still open.
        DateTime lookbackDate = monthStart.AddDays(-30);

        // The using declaration keeps the connection open for all four queries and disposes it
        // when the method returns.
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // 1. Get registration no
        var regNo = await connection.QueryFirstOrDefaultAsync<string>(
            "SELECT REGISTRATIONO FROM truckinfo WHERE FLEETNO = @FleetNo LIMIT 1", 
            new { FleetNo = fleetNo });

        // When no truckinfo row matches, the fleet number itself is used as the registration in
        // the trailer, load and slot queries.
        regNo ??= fleetNo;

        // 2. Fetch default trailers
        var trailers = await connection.QueryAsync<dynamic>(
            "SELECT TRAILERREGNO, TRAILERPOS FROM trucktrailers WHERE TRUCKREGNO = @RegNo ORDER BY TRAILERPOS",
            new { RegNo = regNo });
            
        var trailerList = trailers.ToList();
        string defaultTrailerA = "";
        string defaultTrailerB = "";

        // Trailer A is the trailer at position 1, or the one at position 0 when position 1 is
        // absent. It stays an empty string when neither exists.
        var posA = trailerList.FirstOrDefault(t => Convert.ToInt32(t.TRAILERPOS) == 1) ?? trailerList.FirstOrDefault(t => Convert.ToInt32(t.TRAILERPOS) == 0);
        if (posA != null) defaultTrailerA = (string)posA.TRAILERREGNO;

        // Trailer B is taken from position 2 when that row exists.
        var posB = trailerList.FirstOrDefault(t => Convert.ToInt32(t.TRAILERPOS) == 2);
        if (posB != null)
        {
            defaultTrailerB = (string)posB.TRAILERREGNO;
        }
        else
        {
            var posAnyB = trailerList.FirstOrDefault(t => Convert.ToInt32(t.TRAILERPOS) == 1);
            if (posAnyB != null && defaultTrailerA != (string)posAnyB.TRAILERREGNO)
            {
                defaultTrailerB = (string)posAnyB.TRAILERREGNO;
            }
        }

        // 3. Fetch loads in range
        var loadsSql = @"
                SELECT l.*, c.CONTRACTNAME as ContractName, COALESCE(c.CLIENTLINKCONTRACT, 0) as ClientLinkContract, cl.DEB_NAME as ClientName, COALESCE(d.FULLNAMES, l.DRIVER) as DriverName,
                       com.NAME as CommodityName,
                       c_load.NAME as LoadCityName, lp_load.NAME as LoadingPointName,
                       c_off.NAME as OffloadCityName, lp_off.NAME as OffloadingPointName
                FROM loadcons l
                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN clients cl ON l.DEBCODE = cl.DEB_CODE
                LEFT JOIN drivers d ON l.DRIVER = d.DRIVERNO
                LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                WHERE l.REGNO = @RegNo 
                  AND ((l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE < @MonthEnd)
                       OR (l.LOADEDDATE < @MonthStart AND COALESCE(l.OFFLOADEDDATE, @MonthStart) >= @MonthStart AND l.LOADEDDATE >= @LookbackDate))
                  AND l.CANCEL != 'Y'
                ORDER BY l.LOADEDDATE ASC";

        // This query repeats the load filter exactly, so it returns slots only for the loads the
        // first query returns.
        var slotsSql = @"
                SELECT ls.* 
                FROM loadconslots ls
                INNER JOIN loadcons l ON ls.loadconno = l.LOADCONNO
                WHERE l.REGNO = @RegNo 
                  AND ((l.LOADEDDATE >= @MonthStart AND l.LOADEDDATE < @MonthEnd)
                       OR (l.LOADEDDATE < @MonthStart AND COALESCE(l.OFFLOADEDDATE, @MonthStart) >= @MonthStart AND l.LOADEDDATE >= @LookbackDate))
                  AND l.CANCEL != 'Y'";

        // The queries run one after another on the same connection, and each result is
        // materialised with ToList before the next step.
        var loadsResult = await connection.QueryAsync<dynamic>(loadsSql, new { RegNo = regNo, MonthStart = monthStart, MonthEnd = monthEnd, LookbackDate = lookbackDate });
        var loads = loadsResult.ToList();

        var slotsResult = await connection.QueryAsync<dynamic>(slotsSql, new { RegNo = regNo, MonthStart = monthStart, MonthEnd = monthEnd, LookbackDate = lookbackDate });
        var slotsList = slotsResult.ToList();
        // Rows with a null loadconno are dropped. Keys are the load number converted to int and
        // boxed, so the int lookup below matches by value. Each slot value is the first non-null
        // of the Date, date or DATE member of the row.
        var slotsByLoadCon = slotsList.Where(s => s.loadconno != null).GroupBy(s => (object)Convert.ToInt32(s.loadconno)).ToDictionary(g => g.Key, g => g.Select(s => (object)(s.Date ?? s.date ?? s.DATE)).ToList());

        var result = new List<object>();

        foreach (var l in loads)
        {
            int loadConNo = Convert.ToInt32(l.LOADCONNO);
            // A load without any slot rows gets an empty list rather than null.
            var slots = slotsByLoadCon.ContainsKey(loadConNo) ? slotsByLoadCon[loadConNo] : new List<object>();

            // Trailers from load or default
            string? tA = l.TRAILERA as string;
            string? tB = l.TRAILERB as string;
            // A blank or whitespace trailer on the load falls back to the truck's default. For
            // example, TRAILERA null with default A set to that trailer's registration yields the
            // default.
            string assignedTrailerA = string.IsNullOrWhiteSpace(tA) ? defaultTrailerA : tA;
            string assignedTrailerB = string.IsNullOrWhiteSpace(tB) ? defaultTrailerB : tB;

            // Status
            string? allocated = l.ALLOCATED as string ?? "N";
            string? loaded = l.LOADED as string ?? "N";
            string? offloaded = l.OFFLOADED as string ?? "N";
            string? received = l.RECEIVED as string ?? "N";
            string? filescanned = l.FILESCANNED as string ?? "N";
            string? cinvoiced = l.CINVOICED as string ?? "N";
            string? cancel = l.CANCEL as string ?? "N";

            // The checks run from the latest stage back to the earliest, and the first "Y" or "y"
            // wins. For example, LOADED Y, OFFLOADED Y and RECEIVED N give "Delivered". With no
            // flag set, the status stays "Planned".
            string status = "Planned";
            if (cancel == "Y" || cancel == "y") status = "Cancelled";
            else if (cinvoiced == "Y" || cinvoiced == "y") status = "Invoiced";
            else if (filescanned == "Y" || filescanned == "y") status = "Ready To Invoice";
            else if (received == "Y" || received == "y") status = "Completed";
            else if (offloaded == "Y" || offloaded == "y") status = "Delivered";
            else if (loaded == "Y" || loaded == "y") status = "Dispatch";
            else if (allocated == "Y" || allocated == "y") status = "Planned";

            // Arrival and departure times are passed through unchanged. Only the start and end
            // times feed the durations below.
            DateTime? lStart = (DateTime?)l.LOADINGST;
            DateTime? lEnd = (DateTime?)l.LOADINGET;
            DateTime? aArr = (DateTime?)l.LOADINGARRTIME;
            DateTime? aDep = (DateTime?)l.LOADINGDEPTIME;
            DateTime? oStart = (DateTime?)l.OFFLOADINGST;
            DateTime? oEnd = (DateTime?)l.OFFLOADINGET;
            DateTime? aArrOff = (DateTime?)l.OFFLOADINGARRTIME;
            DateTime? aDepOff = (DateTime?)l.OFFLOADINGDEPTIME;

            // A contract number of -1 marks a non-contract load, and a null contract number is
            // read as 0.
            bool isNonContract = Convert.ToInt32(l.CONTRACTNO ?? 0) == -1;
            string? contractName = l.ContractName as string;
            string? clientName = l.ClientName as string;
            string name = contractName ?? "";
            // A non-contract load without a contract name is labelled from the client. For
            // example, client "X" gives "NON-CONTRACT: X", and no client gives "NON-CONTRACT: SPOT
            // LOAD".
            if (isNonContract && string.IsNullOrWhiteSpace(name))
            {
                name = $"NON-CONTRACT: {clientName ?? "SPOT LOAD"}";
            }

            string? lSite = l.LoadingPointName as string;
            // The loading point name is preferred, and the city name is used when the point name
            // is blank. The offload site below follows the same rule.
            string loadSite = string.IsNullOrWhiteSpace(lSite) ? (l.LoadCityName as string ?? "") : lSite;
                
            string? oSite = l.OffloadingPointName as string;
            string offloadSite = string.IsNullOrWhiteSpace(oSite) ? (l.OffloadCityName as string ?? "") : oSite;
                
            // If either site is present, the route is built and trimmed. For example, load "Depot"
            // with an empty offload site gives "Depot ->". When both sites are blank, the result
            // is "".
            string commRoute = !string.IsNullOrWhiteSpace(loadSite) || !string.IsNullOrWhiteSpace(offloadSite) 
                ? $"{loadSite} -> {offloadSite}".Trim() 
                : "";

            object? clientLinkValue = null;
            // ClientLinkContract is read through the row's dictionary view. If the row is not a
            // dictionary or lacks the key, the value is 0.
            int clientLinkContract = ((l as IDictionary<string, object>)?.TryGetValue("ClientLinkContract", out clientLinkValue) ?? false)
                ? Convert.ToInt32(clientLinkValue ?? 0)
                : 0;

            // A load counts as linked if any one test holds: CLIENTLC is "y" in any case once
            // trimmed, LINKEDLOADCON is positive, or the contract's client link is positive.
            bool isLinked = Convert.ToString(l.CLIENTLC ?? "").Trim().ToUpperInvariant() == "Y"
                || Convert.ToInt32(l.LINKEDLOADCON ?? 0) > 0
                || clientLinkContract > 0;

            // fleetNo falls back to the route value when the row has none. driverName falls back
            // to the driver number when no driver name joined. memo and notes both carry MEMO.
            result.Add(new
            {
                id = l.LOADCONNO,
                contractNo = l.CONTRACTNO,
                contractName = name,
                isNonContract = isNonContract,
                commodityNo = l.COMMODITIESNO,
                commodity = l.CommodityName ?? "",
                loadCityNo = l.LOADCITYNO,
                loadingNo = l.LOADINGNO,
                offloadCityNo = l.OFFLOADCITYNO,
                offloadingNo = l.OFFLOADINGNO,
                loadSite = loadSite,
                offloadSite = offloadSite,
                route = commRoute,
                invRate = l.INVRATE,
                invLoading = l.INVLOADING,
                invOffloading = l.INVOFFLOADING,
                sites = l.SITES,
                loadTypes = l.LOADTYPES,
                clientName = l.ClientName,
                debCode = l.DEBCODE,
                regNo = l.REGNO,
                fleetNo = !string.IsNullOrEmpty(l.FLEETNO as string) ? l.FLEETNO : fleetNo,
                driverNo = l.DRIVER,
                driverName = l.DriverName ?? l.DRIVER,
                driver2 = l.driver2,
                trailerA = assignedTrailerA,
                trailerB = assignedTrailerB,
                loadedDate = l.LOADEDDATE,
                offloadedDate = l.OFFLOADEDDATE,
                cInvTons = l.CINVTONS,
                cInvRate = l.CINVRATE,
                cInvSubTotal = l.CINVSUBT,
                cInvTotalExcl = l.CINVTOTALEXCL,
                cInvVat = l.CINVVAT,
                cInvVatPerc = l.CINVVATPERC,
                cInvTotal = l.CINVTOTAL,
                kmRate = l.Kmrate,
                kms = l.kms,
                kmsTotal = l.kmstotal,
                totalKilo = l.TOTALKILO,
                tollFees = l.tollfees,
                completed = l.COMPLETED,
                status = status,
                loaded = loaded,
                offloaded = offloaded,
                clientLc = l.CLIENTLC,
                linkedLoadCon = l.LINKEDLOADCON,
                clientLinkContract = clientLinkContract,
                isLinked = isLinked,
                slots = slots,
                loadingDuration = FormatDuration(lStart, lEnd),
                transitDuration = FormatDuration(lEnd, oStart),
                offloadingDuration = FormatDuration(oStart, oEnd),
                orderNo = l.CORDERNO as string,
                docketNo = l.DOCKETNO as string,
                loadWaybill = l.LOADWAYBILL as string,
                offloadWaybill = l.OFFLOADWAYBILL as string,
                loadTare = l.LOADTARE,
                loadGross = l.LOADGROSS,
                offTare = l.OFFTARE,
                offGross = l.OFFGROSS,
                loadingStart = lStart,
                loadingEnd = lEnd,
                loadingArrival = aArr,
                loadingDeparture = aDep,
                offloadingStart = oStart,
                offloadingEnd = oEnd,
                offloadingArrival = aArrOff,
                offloadingDeparture = aDepOff,
                kiloReading = l.KILOREADING,
                kiloOffload = l.KILOOFFLOAD,
                bookingDate = l.BOOKINGDATE,
                bookingTime = l.BOOKINGTIME,
                memo = l.MEMO as string ?? "",
                notes = l.MEMO as string ?? ""
            });
        }

        // The response is a 200 with the list, which is empty when the truck has no loads in
        // range.
        return Ok(result);
    }
}
