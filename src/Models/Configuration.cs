/*
 * Plain data holders with public get/set properties and no behaviour, so any checking or lookup
 * happens in the code that fills or reads them. Most string properties start as empty strings
 * rather than null; the exceptions are displayName, which starts null, and subcontractorName,
 * which is declared nullable.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Talnomex.Dashboard.Backend.Models
{
    public class ApiTypeItem
    {
        public int apino { get; set; }
        public string displayName { get; set; }
        public string apidesc { get; set; } = string.Empty;
    }

    public class ApiServerConfig
    {
        public int apino { get; set; }
        public string apiurl { get; set; } = string.Empty;
        public string apiuser { get; set; } = string.Empty;
        public string apipassword { get; set; } = string.Empty;
        public string apikey { get; set; } = string.Empty;
        public string apiaccount { get; set; } = string.Empty;
        public string apiorderprefix { get; set; } = string.Empty;
        public string accesstokenurl { get; set; } = string.Empty;
        public string organisationId { get; set; } = string.Empty;
        /// <summary>
        /// A new instance counts as active until a caller sets this to false.
        /// </summary>
        public bool isActive { get; set; } = true;
    }

    public class ApiServerChildItem
    {
        public int apiserverno { get; set; }
        public string subcontractorno { get; set; } = string.Empty;
        public string apiaccountno { get; set; } = string.Empty;
        public string subsregno { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        /// <summary>
        /// Null means no date has been stored, which the nullable type keeps distinct from any real
        /// date.
        /// </summary>
        public DateTime? lastrundate { get; set; }
        public string? subcontractorName { get; set; }
    }

    public class EntityLookupItem
    {
        public string code { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
    }
}
