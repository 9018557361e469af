/*
 * Adds endpoints for creating and deleting entries in the fuel type lookup table. Creating rejects
 * blank names, then takes the next numeric id as one above the current maximum and inserts under a
 * MySQL named lock, which a finally block releases. Deleting first counts depot price rows that
 * use the id and returns 400 if there are any.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Threading.Tasks;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpPost("lookups/fuel-types")]
        public async Task<IActionResult> CreateFuelType([FromBody] SaveFuelTypeRequest request)
        {
            // Whitespace-only names are rejected; any other name is trimmed before it is stored
            // and returned.
            if (string.IsNullOrWhiteSpace(request.FuelTypeName))
                return BadRequest(new { Message = "Fuel Type Name is required." });

            using var connection = _dbConnectionFactory.CreateConnection();
            
            // On an empty table COALESCE turns the NULL maximum into -1, so the first id is 0;
            // with ids 0 to 4 present, the next id is 5.
            string getMaxIdQuery = "SELECT COALESCE(MAX(fueltype), -1) + 1 FROM fueltypes";
            var query = @"
                INSERT INTO fueltypes (fueltype, fueltypename) 
                VALUES (@FuelType, @FuelTypeName);";

            // The named lock is held until the insert is done, so concurrent creates read the maximum one at a time.
            if (connection.State != ConnectionState.Open)
                connection.Open();
            // The lock name must match the one released below; 10 is the wait in seconds.
            await connection.ExecuteAsync("SELECT GET_LOCK('fueltypes_fueltype', 10)");
            int nextId;
            try
            {
                nextId = await connection.ExecuteScalarAsync<int>(getMaxIdQuery);
                await connection.ExecuteAsync(query, new { FuelType = nextId, FuelTypeName = request.FuelTypeName.Trim() });
            }
            finally
            {
                // Runs even if the read or insert throws, so this connection does not keep holding
                // the lock.
                await connection.ExecuteAsync("SELECT RELEASE_LOCK('fueltypes_fueltype')");
            }
            
            return Ok(new { FuelType = nextId, FuelTypeName = request.FuelTypeName.Trim(), Message = "Fuel type created successfully" });
        }

        [HttpDelete("lookups/fuel-types/{id}")]
        public async Task<IActionResult> DeleteFuelType(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            var checkQuery = "SELECT COUNT(*) FROM depot_price_list WHERE fueltype = @Id";
            var count = await connection.ExecuteScalarAsync<int>(checkQuery, new { Id = id });
            
            // Any single referencing price row blocks the delete.
            if (count > 0)
                return BadRequest(new { Message = "Cannot delete fuel type as it is associated with depot price records." });

            var deleteQuery = "DELETE FROM fueltypes WHERE fueltype = @Id";
            // An id with no matching row still gets the success response.
            await connection.ExecuteAsync(deleteQuery, new { Id = id });
            
            return Ok(new { Message = "Fuel type deleted successfully" });
        }
    }
}
