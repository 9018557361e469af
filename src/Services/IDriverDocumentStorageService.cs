/*
 * Declares upload, download and delete of driver documents, each addressed by auto number,
 * employee code and display name.
 */
using System.Threading.Tasks;
using Dapper;
using FluentFTP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IDriverDocumentStorageService
    {
        Task<bool> UploadDriverDocumentAsync(int autoNo, string empCode, string displayName, byte[] fileBytes);
        /// <summary>
        /// Download takes the database blob as a fallback, and its result is nullable.
        /// </summary>
        Task<byte[]?> DownloadDriverDocumentAsync(int autoNo, string empCode, string displayName, byte[]? dbBlobFallback);
        Task<bool> DeleteDriverDocumentAsync(int autoNo, string empCode, string displayName);
    }
}
