/*
 * Describes a journal header and its lines as data shapes. The header defaults to Draft status,
 * TRUCK asset type and the Standard journal type. Each line carries a GL account, with Debit and
 * Credit as separate decimals.
 */
using System.Collections.Generic;
using System;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public class FinancialJournalDto
    {
        /// <summary>
        /// The null! initialiser makes JournalNo non-nullable with no real default, so a caller or
        /// deserializer must set it, and likewise Lines, which otherwise stays null despite its
        /// type.
        /// </summary>
        public string JournalNo { get; set; } = null!;
        public DateTime JournalDate { get; set; }
        public int Period { get; set; }
        public int FinancialYear { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string AssetType { get; set; } = "TRUCK";
        public string JournalType { get; set; } = "Standard";
        public string? FleetNo { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public string Status { get; set; } = "Draft";
        public List<FinancialJournalLineDto> Lines { get; set; } = null!;
    }

    public class FinancialJournalLineDto
    {
        /// <summary>
        /// A line keeps its own optional RegNo, separate from the header's RegNo.
        /// </summary>
        public string? RegNo { get; set; }
        public string GlAccount { get; set; } = string.Empty;
        public string? GlDescription { get; set; }
        public string? CostCentre { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string? Description { get; set; }
        public string? TxType { get; set; }
    }
}
