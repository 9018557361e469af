/*
 * Declares an archive job for transport documents: preview what a cutoff date covers, start the
 * job, read its status, and cancel it.
 */
using System;
using System.IO.Compression;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IArchiveTransportDocsService
    {
        Task<ArchivePreviewDto> GetPreviewAsync(DateTime cutoffDate);
        Task<bool> StartArchiveJobAsync(DateTime cutoffDate, string userCode, string userName);
        /// <summary>
        /// Status and cancel take no job identifier.
        /// </summary>
        ArchiveJobStatus GetJobStatus();
        bool CancelJob();
    }

}
