/*
 * Serves one GET endpoint that returns every lookup list the load planner needs in a single
 * response. Ten read-only queries run one after another on one connection, and their rows are
 * wrapped in one anonymous object returned with status 200. Each query drops rows flagged
 * suspended or completed, or rows with blank names, and sorts by a display field. Rows are read as
 * dynamic, so each SQL alias becomes a property name in the output.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadsController : ControllerBase
    {
        [HttpGet("planner/lookup-data")]
        public async Task<IActionResult> GetPlannerLookupData()
        {
            // The connection is disposed when the method returns. Each query is awaited before the
            // next one starts, so commands never overlap on this connection.
            using var connection = _dbConnectionFactory.CreateConnection();

            // COALESCE supplies a default for each nullable column, so callers see 0, 'N' or 'Y'
            // instead of null. A contract is left out only when COMPLETED is exactly 'Y'; a NULL
            // value counts as open.
            string contractsSql = @"SELECT CONTRACTNO as ContractNo, CONTRACTNAME as ContractName, DEBCODE as DebCode, COALESCE(slots, 0) as Slots, 
                COALESCE(DISTANCE, 0) as Distance, COALESCE(STRATERATE, 'N') as StratRate,
                COALESCE(AVGTONS, 0) as AvgTons, COALESCE(PBSAVGTONS, 0) as PbsAvgTons, COALESCE(CLIENTLINKCONTRACT, 0) as ClientLinkContract,
                COALESCE(LOADCITYNO, 0) as LoadCityNo, COALESCE(LOADINGNO, 0) as LoadingNo,
                COALESCE(OFFLOADCITYNO, 0) as OffloadCityNo, COALESCE(OFFLOADINGNO, 0) as OffloadingNo,
                COALESCE(CHGLOAD, 'Y') as ChgLoad, COALESCE(CHGOFFLOAD, 'Y') as ChgOffload,
                COALESCE(COMMODITIESNO, 0) as CommoditiesNo
                FROM contracts WHERE COALESCE(COMPLETED, 'N') != 'Y' ORDER BY CONTRACTNAME ASC";

            string driversSql = "SELECT DRIVERNO as DriverNo, FULLNAMES as FullNames FROM drivers WHERE COALESCE(DRIVERSUSPENDED, 'N') != 'Y' ORDER BY FULLNAMES ASC";
            // A registration is left out if it also appears in truckinfo. Both sides are trimmed
            // and upper-cased before the comparison, so ' abc123' here matches 'ABC123 ' there.
            string trailersSql = "SELECT REGISTRATIONNO as RegistrationNo, FLEETNO as FleetNo, TRAILERPOS as TrailerPos, COMPANY as Company, VEHGROUP as VehGroup," +
                " COALESCE(pbs, 'N') as Pbs" +
                " FROM trailerainfo WHERE COALESCE(SUSPENDED, 'N') != 'Y' AND REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != ''" +
                " AND UPPER(TRIM(REGISTRATIONNO)) NOT IN (SELECT UPPER(TRIM(REGISTRATIONO)) FROM truckinfo WHERE REGISTRATIONO IS NOT NULL AND TRIM(REGISTRATIONO) != '') ORDER BY FLEETNO ASC";
            string operationsSql = @"SELECT CODE AS Code, DESCRIPTION AS Description FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY Description ASC";
            // The LEFT JOIN keeps clients that have no clients_info row. For those rows DEB_TYPE
            // becomes 0 through COALESCE, so they still pass the type filter. Any name containing
            // DIESEL or MAINTENANCE is dropped.
            string clientsSql = @"
                SELECT cl.DEB_CODE AS DebCode, cl.DEB_NAME AS DebName 
                FROM clients cl
                LEFT JOIN clients_info ci ON cl.DEB_CODE = ci.DEB_CODE
                WHERE cl.DEB_NAME IS NOT NULL AND cl.DEB_NAME != ''
                  AND COALESCE(cl.SUSPENDED, 'N') != 'Y'
                  AND COALESCE(ci.DEB_TYPE, 0) = 0
                  AND cl.DEB_NAME NOT LIKE '%DIESEL%'
                  AND cl.DEB_NAME NOT LIKE '%MAINTENANCE%'
                ORDER BY cl.DEB_NAME ASC;";
            // Names are trimmed both in the output and in the sort, so leading spaces do not
            // change the order.
            string commoditiesSql = @"SELECT NO AS No, TRIM(NAME) AS Name FROM commodities WHERE NAME IS NOT NULL AND TRIM(NAME) != '' ORDER BY TRIM(NAME) ASC";
            string citiesSql = @"SELECT NO AS No, TRIM(NAME) AS Name FROM city WHERE NAME IS NOT NULL AND TRIM(NAME) != '' ORDER BY TRIM(NAME) ASC";
            // CityNo defaults to 0, so a loading point whose city is NULL still returns a number.
            // That number is matched against the No values from the cities query.
            string loadingPointsSql = @"SELECT LOADINGNO AS LoadingNo, TRIM(NAME) AS Name, COALESCE(CITYNO, 0) AS CityNo FROM loadinginfo WHERE NAME IS NOT NULL AND TRIM(NAME) != '' ORDER BY TRIM(NAME) ASC";
            string loadTypesSql = @"SELECT CODE AS Code, DESCRIPTION AS Description FROM vehcategories WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
            string sitesSql = @"SELECT CODE AS Code, DESCRIPTION AS Description FROM sites WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";

            // Dapper maps each row to a dynamic object whose members follow the aliases in the SQL
            // above.
            var contracts = await connection.QueryAsync<dynamic>(contractsSql);
            var drivers = await connection.QueryAsync<dynamic>(driversSql);
            var trailers = await connection.QueryAsync<dynamic>(trailersSql);
            var operations = await connection.QueryAsync<dynamic>(operationsSql);
            var clients = await connection.QueryAsync<dynamic>(clientsSql);
            var commodities = await connection.QueryAsync<dynamic>(commoditiesSql);
            var cities = await connection.QueryAsync<dynamic>(citiesSql);
            var loadingPoints = await connection.QueryAsync<dynamic>(loadingPointsSql);
            var loadTypes = await connection.QueryAsync<dynamic>(loadTypesSql);
            var sites = await connection.QueryAsync<dynamic>(sitesSql);

            // A query that returns no rows gives an empty list under its property, not null.
            return Ok(new {
                Contracts = contracts,
                Drivers = drivers,
                Trailers = trailers,
                Operations = operations,
                Clients = clients,
                Commodities = commodities,
                Cities = cities,
                LoadingPoints = loadingPoints,
                LoadTypes = loadTypes,
                Sites = sites
            });
        }
    }
}
