/*
 * Declares processing of one pre-trip inspection's defects in a named company database, returning
 * a nullable int.
 */
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IPreTripMaintenanceService
    {
        Task<int?> ProcessPreTripDefectsAsync(string companyDb, int inspectionId);
    }
}
