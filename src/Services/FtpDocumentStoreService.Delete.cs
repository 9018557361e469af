using Dapper;
using FluentFTP;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FtpDocumentStoreService : IFtpDocumentStoreService
{
    /// <summary>
    /// Deletes a document from the database
    /// </summary>
    /// <param name="entityType">Document type (1=Load, 3=Driver, 5=Sub, 6=Vehicle)</param>
    /// <param name="autoNo">Document AutoNo</param>
    /// <returns>True if deleted</returns>
    public async Task<bool> DeleteDocumentAsync(int entityType, int autoNo)
    {
        // The using declaration disposes the connection when the method returns.
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Determine table based on entity type
        var documentTable = entityType switch
        {
            1 => "SCANCSLOADS",
            3 => "SCANCSDRIVERS",
            5 => "SCANCSSUBS",
            6 => "SCANCSVEHICLES",
            _ => null
        };
        
        if (documentTable == null)
            return false;
        
        // Delete from database
        var deleteQuery = $@"
            DELETE FROM {documentTable} 
            WHERE AUTONO = @AutoNo";
        
        // The table name is interpolated, but it only ever comes from the fixed switch above,
        // while the row key stays a bound parameter. An unknown entityType deletes nothing
        // and returns false.
        var rowsAffected = await connection.ExecuteAsync(deleteQuery, new { AutoNo = autoNo });
        
        // A missing AutoNo deletes nothing and returns false rather than throwing.
        return rowsAffected > 0;
    }
}
