/*
 * Defines general-ledger account and company ledger-mapping records, each in a storage-shaped form
 * and an API DTO form, plus lookup rows and a response that bundles the lookup lists. GlAccount
 * and GlAccountDto hold the same five values under different casing. CompanyGlDetail adds optional
 * description fields that CompanyGlDetailDto leaves out.
 */
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    // ======================================================================
    // SYSTEM LEDGER MODELS (PascalCase model, camelCase API DTO)
    // ======================================================================

    public class GlAccount
    {
        public string GLCODE { get; set; } = string.Empty;
        public string GLDESCRIPTION { get; set; } = string.Empty;
        /// <summary>
        /// The flags are 'Y'/'N' strings defaulting to 'N', and bankaccount and bankcard keep the
        /// same lower-case names in both account classes.
        /// </summary>
        public string SUSPENDED { get; set; } = "N";
        public string bankaccount { get; set; } = "N";
        public string bankcard { get; set; } = "N";
    }

    public class GlAccountDto
    {
        public string glCode { get; set; } = string.Empty;
        public string glDescription { get; set; } = string.Empty;
        public string suspended { get; set; } = "N";
        public string bankaccount { get; set; } = "N";
        public string bankcard { get; set; } = "N";
    }

    public class CompanyGlDetail
    {
        /// <summary>
        /// Fleet, value and system types are stored as ints, and their readable names come only
        /// from the optional description fields.
        /// </summary>
        public int fleettype { get; set; }
        public int valuetype { get; set; }
        public int systemtype { get; set; }
        public string glcode { get; set; } = string.Empty;
        
        // Optional extended deep-dive fields for UI
        public string? fleetDescription { get; set; }
        /// <summary>
        /// The description fields are nullable and stay null unless the filler sets them.
        /// </summary>
        public string? valueDescription { get; set; }
        public string? systemDescription { get; set; }
        public string? glDescription { get; set; }
    }

    public class CompanyGlDetailDto
    {
        public int fleettype { get; set; }
        public int valuetype { get; set; }
        public int systemtype { get; set; }
        public string glcode { get; set; } = string.Empty;
    }

    // -------------------- Lookup and response DTOs --------------------
    public class SystemTypeLookup
    {
        /// <summary>
        /// The lookup rows pair a numeric key with a nullable description.
        /// </summary>
        public int SYSTEMNO { get; set; }
        public string? DESCRIPTION { get; set; }
        public string? SYSTEMSECTION { get; set; }
    }

    public class FleetTypeLookup
    {
        public int autono { get; set; }
        public string? description { get; set; }
    }

    public class ValueTypeLookup
    {
        public int autono { get; set; }
        public string? description { get; set; }
    }

    public class SystemLedgerLookupsResponse
    {
        /// <summary>
        /// The lists are typed IEnumerable but start as empty List instances, so a response with no
        /// lookups yields empty collections rather than null.
        /// </summary>
        public IEnumerable<SystemTypeLookup> SystemTypes { get; set; } = new List<SystemTypeLookup>();
        public IEnumerable<FleetTypeLookup> FleetTypes { get; set; } = new List<FleetTypeLookup>();
        public IEnumerable<ValueTypeLookup> ValueTypes { get; set; } = new List<ValueTypeLookup>();
        /// <summary>
        /// GlAccounts uses the upper-case GlAccount shape rather than GlAccountDto.
        /// </summary>
        public IEnumerable<GlAccount> GlAccounts { get; set; } = new List<GlAccount>();
    }
}
