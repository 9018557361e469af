/*
 * Declares document numbering: issue the next number for a transaction type, optionally inside a
 * caller's connection and transaction, check whether a number is already in use, and preview the
 * next number.
 */
using System.Data;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services;

public interface IDocumentSequenceService
{
    /// <summary>
    /// Defaults are an empty prefix, a minimum suffix of 1 and a padding length of 6.
    /// </summary>
    Task<string> GetNextDocumentNumberAsync(string tranType, string defaultPrefix = "", int defaultMinSuffix = 1, int paddingLength = 6, string? category = null);
    /// <summary>
    /// This overload draws the number within the caller's transaction.
    /// </summary>
    Task<string> GetNextDocumentNumberAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tran, string tranType, string defaultPrefix = "", int defaultMinSuffix = 1, int paddingLength = 6, string? category = null);
    Task<bool> IsDocumentNumberInUseAsync(string docNumber, string? tranType = null, System.Data.IDbConnection? existingConn = null, System.Data.IDbTransaction? existingTran = null);
    /// <summary>
    /// Preview takes no category, unlike the issuing overloads.
    /// </summary>
    Task<string> PreviewNextDocumentNumberAsync(string tranType, string defaultPrefix = "", int defaultMinSuffix = 1, int paddingLength = 6);
}
