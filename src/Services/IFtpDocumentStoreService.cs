/*
 * Declares entity document storage: upload, download by file number, listing per entity, and
 * delete by auto number, each scoped by an entity type integer.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IFtpDocumentStoreService
    {
        /// <summary>
        /// The download result is nullable.
        /// </summary>
        Task<DocumentFileResponse?> DownloadDocumentAsync(string fileNo, int entityType);
        Task<DocumentFileResponse> UploadDocumentAsync(string entityKey, int entityType, string fileName, byte[] fileBytes, string displayName);
        Task<IEnumerable<DocumentAttachmentDto>> GetEntityDocumentsAsync(int entityType, string entityKey);
        Task<bool> DeleteDocumentAsync(int entityType, int autoNo);
    }
}
