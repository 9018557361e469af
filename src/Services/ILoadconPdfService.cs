/*
 * Declares one call that turns a loadcon number into PDF bytes.
 */
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface ILoadconPdfService
    {
        Task<byte[]> GenerateLoadconPdfAsync(int loadconNo);
    }

}
