/*
 * Holds the shared setup of an API controller routed at api/JobCardQuotations: an injected
 * database connection factory, audit service and hosting environment, plus helpers that prepare a
 * per-job-card folder on disk, pick the acting user name, and map file extensions to content
 * types.
 */
using System;
using System.IO;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class JobCardQuotationsController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly IWebHostEnvironment _env;

        public JobCardQuotationsController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            IWebHostEnvironment env)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _env = env;
        }

        /// <summary>
        /// Returns ContentRootPath/App_Data/JobCardQuotations/&lt;jobCardNo&gt;, so job card 42
        /// maps to folder "42". CreateDirectory creates any missing folders and does nothing if
        /// they exist, so callers always receive a path that exists.
        /// </summary>
        private string GetQuotationsRootDir(int jobCardNo)
        {
            var dir = Path.Combine(_env.ContentRootPath, "App_Data", "JobCardQuotations", jobCardNo.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A non-blank explicit value wins, then a non-blank X-User-Name request header, otherwise
        /// "SYSTEM". Values are trimmed, so "  ops " becomes "ops".
        /// </summary>
        private string ResolveUser(string explicitUser)
        {
            if (!string.IsNullOrWhiteSpace(explicitUser)) return explicitUser.Trim();
            if (Request.Headers.TryGetValue("X-User-Name", out var nameVals) && !string.IsNullOrWhiteSpace(nameVals))
                return nameVals.ToString().Trim();
            return "SYSTEM";
        }

        /// <summary>
        /// Expects the extension with its leading dot. Matching ignores case, so ".JPG" gives
        /// image/jpeg. Any other extension falls back to application/octet-stream.
        /// </summary>
        private static string GetMimeType(string ext)
        {
            switch (ext.ToLowerInvariant())
            {
                case ".pdf":  return "application/pdf";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png":  return "image/png";
                case ".webp": return "image/webp";
                default:      return "application/octet-stream";
            }
        }
    }
}
