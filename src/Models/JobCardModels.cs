/*
 * Defines the records used to create a job card: a header, trailer rows and item detail rows,
 * bundled in CreateJobCardRequest. JobCard uses upper-case property names plus a few lower-case
 * approval fields, while the detail and trailer DTOs use PascalCase, so any mapping to storage or
 * JSON depends on those exact spellings. Flags are 'Y'/'N' strings. Several fields start at fixed
 * defaults such as 'N', 0, a 15.00 VAT percentage or a system type of 4, so an unset value goes
 * out as that default instead of null.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Models
{
    public class JobCard
    {
        public int JOBCARDNO { get; set; }
        public int? MAINTENANCESCHEDULEID { get; set; }
        public int JOBCARDTYPE { get; set; }
        public DateTime? JOBCARDDATE { get; set; }
        public DateTime? JOBCARDENDDATE { get; set; }
        public DateTime? CAPTUREDATE { get; set; }
        public string? CAPTUREUSER { get; set; }
        public DateTime? COMPLETEDDATE { get; set; }
        public string? COMPLETEDUSER { get; set; }
        /// <summary>
        /// TOTALHOURS is typed object, so any assigned value passes through unconverted and readers
        /// must check its runtime type.
        /// </summary>
        public object? TOTALHOURS { get; set; }
        public decimal TOTALDAYS { get; set; }
        public decimal TOTALMANHOURS { get; set; }
        public decimal TOTALCOSTEXCL { get; set; }
        public decimal TOTALCOSTVAT { get; set; }
        public decimal TOTALCOSTINCL { get; set; }
        public decimal TOTALMANCOST { get; set; }
        public decimal TOTALMATERIALCOST { get; set; }
        public decimal TOTALSELLEXCL { get; set; }
        public decimal TOTALSELLVAT { get; set; }
        public decimal TOTALSELLINCL { get; set; }
        public decimal TOTALMANSELL { get; set; }
        public decimal TOTALMATERIALSELL { get; set; }
        public string? DOCKETNO { get; set; }
        public string? ACCOUNTCODE { get; set; }
        public int? SERVICETYPE { get; set; }
        public int? VEHCATEGORY { get; set; }
        public string? INSTRUCTIONMEMO { get; set; }
        public string? CANCELUSER { get; set; }
        public string? CANCELREASON { get; set; }
        /// <summary>
        /// The approval fields are lower-case while the rest of the header is upper-case, and any
        /// name-based mapping must match each casing as written.
        /// </summary>
        public string? approvedby { get; set; }
        public DateTime? approveddate { get; set; }
        public string? approvalreason { get; set; }
        public string TRUCKREGNO { get; set; } = string.Empty;
        public string COMPLETED { get; set; } = "N";
        public string FLEETNO { get; set; } = string.Empty;
        public string REFERENCENO { get; set; } = string.Empty;
        /// <summary>
        /// These int? fields start at 0 rather than null, so they are null only when a caller sets
        /// null explicitly.
        /// </summary>
        public int? KMREADING { get; set; } = 0;
        public int? SITECODE { get; set; } = 0;
        public int? ORDERNO { get; set; } = 0;
        public int? COSTGROUP { get; set; } = 0;
        /// <summary>
        /// SYSTEMTYPE defaults to 4, the same default as JobCardDetailDto.SystemType, so header and
        /// items agree unless one is changed.
        /// </summary>
        public int? SYSTEMTYPE { get; set; } = 4;
        public string JOBCARDCANCEL { get; set; } = "N";
        public string approved { get; set; } = "N";
    }

    public class JobCardDetailDto
    {
        /// <summary>
        /// Autono is nullable, so a detail row can be built without one.
        /// </summary>
        public int? Autono { get; set; }
        public int JobcardNo { get; set; }
        public int TrailerNo { get; set; }
        public string? SerialNo { get; set; }
        public DateTime? SerialDate { get; set; }
        public string StockItem { get; set; } = "Y";
        public string StockCode { get; set; } = string.Empty;
        public string StockDescription { get; set; } = string.Empty;
        public string? GlCode { get; set; }
        /// <summary>
        /// StockQty defaults to 1.00 and ReqQty to 0.00, so a new item counts as one unit until it
        /// is set.
        /// </summary>
        public decimal StockQty { get; set; } = 1.00m;
        public decimal ReqQty { get; set; } = 0.00m;
        public decimal StockUnitPrice { get; set; } = 0.00m;
        public string VatItem { get; set; } = "Y";
        public decimal VatPerc { get; set; } = 15.00m;
        /// <summary>
        /// The totals are stored, not computed from quantity, price and VatPerc. For example, a
        /// quantity of 2 at a unit price of 100 still leaves TotalExcl at 0 until the filler sets
        /// it.
        /// </summary>
        public decimal TotalExcl { get; set; } = 0.00m;
        public decimal TotalVat { get; set; } = 0.00m;
        public decimal TotalIncl { get; set; } = 0.00m;
        public int WarehouseNo { get; set; }
        public decimal StockSellPrice { get; set; } = 0.00m;
        /// <summary>
        /// The sell side has its own VAT percentage, also 15.00 by default, and its own stored
        /// totals, separate from the cost fields above.
        /// </summary>
        public decimal SellVatPerc { get; set; } = 15.00m;
        public decimal SellTotalExcl { get; set; } = 0.00m;
        public decimal SellTotalVat { get; set; } = 0.00m;
        public decimal SellTotalIncl { get; set; } = 0.00m;
        public string StockReplace { get; set; } = "N";
        public string WarrantyProduct { get; set; } = "N";
        public int SystemType { get; set; } = 4;
        public string? Reason { get; set; }
        public int Category { get; set; }
        public int CostDescription { get; set; }
        public int? JobTypeSelection { get; set; }
        public string? Regno { get; set; }
        public string? Fleetno { get; set; }
        /// <summary>
        /// DetlOrderNo is an int? that starts at 0, like the header's ORDERNO.
        /// </summary>
        public int? DetlOrderNo { get; set; } = 0;
        public string RepMain { get; set; } = "N";
    }

    public class JobCardTrailerDto
    {
        public int? Autono { get; set; }
        public int JobcardNo { get; set; }
        public string TrailerRegNo { get; set; } = string.Empty;
        /// <summary>
        /// TrailerPos defaults to 1, so each trailer added without a position reports position 1.
        /// </summary>
        public int TrailerPos { get; set; } = 1;
        public int Kilometers { get; set; }
        public string? FleetNo { get; set; }
    }

    public class CreateJobCardRequest
    {
        /// <summary>
        /// Header and both lists are created empty, so a request that omits trailers or items still
        /// has non-null collections.
        /// </summary>
        public JobCard Header { get; set; } = new();
        public List<JobCardTrailerDto> Trailers { get; set; } = new();
        public List<JobCardDetailDto> Items { get; set; } = new();
    }
}
