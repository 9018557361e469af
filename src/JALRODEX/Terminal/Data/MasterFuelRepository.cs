/*
 * Reads and writes the MasterFuel MySQL database through Dapper. Each call opens its own
 * connection from the connection string built by the injected settings. Pre-authorisations are
 * upserted into remote_auth and later removed by order number. Dispensed totals for an order are
 * summed from pump_display_data, whose rows can then be deleted. GetActivePumpStatesAsync turns
 * the current remote_auth rows into an eight-pump status snapshot. The connection test, database
 * listing and display-data delete swallow errors, while the other calls let database exceptions
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public class MasterFuelRepository
    {
        /// <summary>
        /// The only state; its connection string is rebuilt each time a connection is opened.
        /// </summary>
        private readonly MasterFuelDbSettings _settings;

        public MasterFuelRepository(MasterFuelDbSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Opens the connection before returning, so Dapper runs on an open connection; each caller
        /// disposes it with using, so no connection outlives a single call.
        /// </summary>
        private IDbConnection CreateConnection()
        {
            var conn = new MySqlConnection(_settings.BuildConnectionString());
            conn.Open();
            return conn;
        }

        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                using var conn = CreateConnection();
                int result = await conn.ExecuteScalarAsync<int>("SELECT 1;");
                return result == 1;
            }
            catch
            {
                // Any failure, whether opening the connection or running the query, is reported as
                // false rather than thrown.
                return false;
            }
        }

        public async Task<IEnumerable<string>> GetAvailableDatabasesAsync()
        {
            try
            {
                using var conn = CreateConnection();
                // SHOW DATABASES returns only the databases visible to the configured account.
                var dbs = await conn.QueryAsync<string>("SHOW DATABASES;");
                return dbs;
            }
            catch
            {
                // Fallback displaying common examples and preventing crash
                return new List<string> { "masterfuel_db", "masterfuelawd_db" };
            }
        }

        public async Task InsertPreAuthAsync(RemoteAuthRecord auth)
        {
            // INSERT ... ON DUPLICATE KEY UPDATE so an existing record is updated instead of failing
            using var conn = CreateConnection();
            // Dapper binds each @name to the same-named property of auth. On a duplicate key only
            // the nine columns after UPDATE are overwritten; pump, invoice, account, driver and
            // the remaining columns keep their stored values.
            string sql = @"
            INSERT INTO remote_auth (
                pumpnumber, hosenumber, transdatetime, unitname, shiftnumber,
                InvoiceNumber, UniqueNumber, Pump, Hose, FuelType,
                PPL, accountppl, Quantity, SaleTotal, SalePreAuth,
                preauthlitre, preauthmoney, FuelSale, SaleType, Debtor,
                accnum, AccName, VechReg, OrderNum, OdoMeter,
                Description, DriverName, RequestNum, Fleetnum, authtype, FollowNumber
            ) VALUES (
                @PumpNumber, @HoseNumber, @TransDateTime, @UnitName, @ShiftNumber,
                @InvoiceNumber, @UniqueNumber, @Pump, @Hose, @FuelType,
                @Ppl, @AccountPpl, @Quantity, @SaleTotal, @SalePreAuth,
                @PreAuthLitre, @PreAuthMoney, @FuelSale, @SaleType, @Debtor,
                @AccNum, @AccName, @VechReg, @OrderNum, @OdoMeter,
                @Description, @DriverName, @RequestNum, @FleetNum, @AuthType, @FollowNumber
            ) ON DUPLICATE KEY UPDATE
                hosenumber = @HoseNumber,
                transdatetime = @TransDateTime,
                Quantity = @Quantity,
                SaleTotal = @SaleTotal,
                SalePreAuth = @SalePreAuth,
                preauthlitre = @PreAuthLitre,
                preauthmoney = @PreAuthMoney,
                VechReg = @VechReg,
                OrderNum = @OrderNum;";

            // No try block here, so connection or SQL errors reach the caller.
            await conn.ExecuteAsync(sql, auth);
        }

        /// <summary>
        /// Deletes the pre-authorization record for the given order.
        /// </summary>
        public async Task DeletePreAuthAsync(string orderNo)
        {
            using var conn = CreateConnection();
            // Removes every row whose UniqueNumber or OrderNum equals orderNo, so a record is
            // found by either number; errors propagate.
            await conn.ExecuteAsync(
                "DELETE FROM remote_auth WHERE UniqueNumber = @OrderNo OR OrderNum = @OrderNo;",
                new { OrderNo = orderNo });
        }

        /// <summary>
        /// Deletes pump display data for a completed order after processing.
        /// </summary>
        public async Task DeletePumpDisplayDataAsync(string orderNo)
        {
            // Errors are swallowed, so a failed delete leaves the rows in place and the caller
            // cannot tell.
            try
            {
                using var conn = CreateConnection();
                await conn.ExecuteAsync(
                    "DELETE FROM pump_display_data WHERE preauthnumber = @OrderNo OR PreAuthNumber = @OrderNo;",
                    new { OrderNo = orderNo });
            }
            catch { }
        }

        /// <summary>
        /// Aggregates pump calculation results from pump_display_data for a specific pre-authorization order upon completion.
        /// </summary>
        public async Task<(decimal TotalLiters, decimal TotalAmount, DateTime? LatestTime)> GetAggregatedDispenseDataAsync(string orderNo)
        {
            using var conn = CreateConnection();
            // An aggregate without GROUP BY always yields one row. With no matching rows SUM gives
            // NULL, which COALESCE turns into 0, and MAX gives NULL. Example: rows of 20.5 L / 410
            // and 30 L / 600 give (50.5, 1010, the later transdatetime).
            string sql = @"
            SELECT 
                COALESCE(SUM(Quantity), 0) as TotalLiters,
                COALESCE(SUM(Saletotal), 0) as TotalAmount,
                MAX(transdatetime) as LatestTime
            FROM pump_display_data 
            WHERE PreAuthNumber = @OrderNo OR OrderNum = @OrderNo;";

            dynamic result = await conn.QueryFirstOrDefaultAsync(sql, new { OrderNo = orderNo });
            if (result != null && result.TotalLiters != null)
            {
                // Convert.ToDecimal accepts whatever numeric type the driver returns for the sums.
                return (Convert.ToDecimal(result.TotalLiters), Convert.ToDecimal(result.TotalAmount), (DateTime?)result.LatestTime);
            }
            return (0m, 0m, null);
        }

        public async Task<IEnumerable<MasterFuelPumpState>> GetActivePumpStatesAsync()
        {
            using var conn = CreateConnection();
            var states = new List<MasterFuelPumpState>();

            // Read remote_auth records to build state mapping
            var activeAuths = await conn.QueryAsync(
                "SELECT pumpnumber, hosenumber, UniqueNumber, VechReg, FuelType, PPL, Quantity, SalePreAuth, transdatetime FROM remote_auth;");

            // Map to physical pumps 1..8
            var authList = activeAuths.ToList();
            // When two remote_auth rows share a pumpnumber, the first row read is used for that
            // pump. A null pumpnumber converts to 0 and is never
            // matched by the 1..8 loop.
            var authByPump = authList.GroupBy(a => (int)Convert.ToInt32(a.pumpnumber)).ToDictionary(g => g.Key, g => g.First());

            // Produces exactly eight states in pump order, so authorisations on pump numbers above
            // 8 never appear in the result.
            for (int i = 1; i <= 8; i++)
            {
                if (authByPump.TryGetValue(i, out var auth))
                {
                    // Hose is fixed at 1 and LastTelemetryTime is the local clock at read time,
                    // not a database value. Null numeric columns become 0. ActiveOrderNo is set
                    // only when UniqueNumber parses as an integer, for example "1042" gives 1042
                    // and "A12" gives null.
                    states.Add(new MasterFuelPumpState
                    {
                        PumpNumber = i,
                        HoseNumber = 1,
                        Status = PumpStatus.Authorized,
                        FuelType = auth.FuelType?.ToString() ?? "DIESEL 50PPM",
                        PricePerLiter = auth.PPL != null ? Convert.ToDecimal(auth.PPL) : 0m,
                        PreAuthLiters = auth.Quantity != null ? Convert.ToDecimal(auth.Quantity) : 0m,
                        PreAuthAmount = auth.SalePreAuth != null ? Convert.ToDecimal(auth.SalePreAuth) : 0m,
                        ActiveOrderNo = int.TryParse(auth.UniqueNumber?.ToString(), out int oNum) ? oNum : null,
                        ActiveVehicleReg = auth.VechReg?.ToString(),
                        AuthTimestamp = (DateTime?)auth.transdatetime,
                        LastTelemetryTime = DateTime.Now
                    });
                }
                else
                {
                    // Pumps with no remote_auth row are reported Idle, with the same default fuel
                    // type and no order, vehicle or pre-auth amounts.
                    states.Add(new MasterFuelPumpState
                    {
                        PumpNumber = i,
                        HoseNumber = 1,
                        Status = PumpStatus.Idle,
                        FuelType = "DIESEL 50PPM",
                        LastTelemetryTime = DateTime.Now
                    });
                }
            }
            return states;
        }
    }
}
