/*
 * Takes a database connection factory and an audit service in the constructor and keeps them as
 * read-only state for the class's methods.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.DTOs;
using Talnomex.Dashboard.Backend.Interfaces;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class InventoryService : IInventoryService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;

        /// <summary>
        /// Both arguments are stored as given, without null checks, and the readonly fields cannot
        /// be reassigned after construction.
        /// </summary>
        public InventoryService(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
        }
    }
}
