using FluentFTP;
using MySqlConnector;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Data.Common;
using System.Data;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Stores load documents on FTP, keyed by auto number and load number.
    /// </summary>
    public interface ILoadDocumentStorageService
    {
        /// <summary>
        /// Uploads a physical document for a load.
        /// </summary>
        Task<bool> UploadLoadDocumentAsync(int autoNo, int loadConNo, string displayName, byte[] fileBytes);
        /// <summary>
        /// Uses the caller's open connection instead of opening a new one.
        /// </summary>
        Task<bool> UploadLoadDocumentWithConnectionAsync(IDbConnection connection, int autoNo, int loadConNo, string displayName, byte[] fileBytes);

        /// <summary>
        /// Downloads a physical document for a load.
        /// </summary>
        Task<byte[]?> DownloadLoadDocumentAsync(int autoNo, int loadConNo, string displayName, string? archived);

        /// <summary>
        /// Deletes the physical file.
        /// </summary>
        Task<bool> DeleteLoadDocumentAsync(int autoNo, int loadConNo, string displayName);

        /// <summary>
        /// Deletes the physical files of every document of a load.
        /// </summary>
        void Delete(int loadConNo);
    }
}
