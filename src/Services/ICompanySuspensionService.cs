using FluentFTP;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Reports whether a company is suspended, with a message for the user and a reason.
    /// </summary>
    public interface ICompanySuspensionService
    {
        /// <summary>
        /// Returns whether the requested company is suspended.
        /// </summary>
        Task<(bool IsSuspended, string? AccountName, string ErrorMessage)> CheckSuspensionAsync(string? companyDb = null);
        
        /// <summary>
        /// Fast helper to check only suspended status.
        /// </summary>
        Task<bool> IsCompanySuspendedAsync(string? companyDb = null);
    }
}
