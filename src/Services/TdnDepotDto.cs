/*
 * Plain data holder for a depot's id, name and stock flag.
 */
using Microsoft.Extensions.Options;
using Talnomex.Dashboard.Backend.Configuration;

namespace Talnomex.Dashboard.Backend.Services
{
    public class TdnDepotDto
    {
        public string DepotId { get; set; } = string.Empty;
        public string DepotName { get; set; } = string.Empty;
        /// <summary>
        /// HasStock defaults to "Y" when never set.
        /// </summary>
        public string HasStock { get; set; } = "Y";
    }
}
