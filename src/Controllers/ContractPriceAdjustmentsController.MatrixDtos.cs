/*
 * Declares the data shapes, nested in the controller, for a customer's contract rate matrix and
 * for applying rate adjustments. A MatrixResponseDto ties a customer to a list of month columns
 * (MonthMetricDto) and a list of contract rows (ContractMatrixRowDto). Each row holds base prices
 * plus MonthlyRateDto entries that share the YearMonth string with the month columns.
 * ApplyAdjustmentsRequest carries the inbound side: target month, effective date, fuel prices,
 * fuel cost component and per-contract SaveContractRateItem values. The types hold data only;
 * strings start empty and lists start allocated, so a freshly constructed instance has no null
 * strings or lists.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Infrastructure;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractPriceAdjustmentsController : ControllerBase
    {
        public class CustomerDto
        {
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
        }

        public class MonthMetricDto
        {
            public string YearMonth { get; set; } = string.Empty;
            public string MonthLabel { get; set; } = string.Empty;
            public string HeaderDateText { get; set; } = string.Empty;
            public decimal PrevFuelPrice { get; set; }
            public decimal ThisFuelPrice { get; set; }
            public decimal FuelAdjustmentPerc { get; set; }
            public decimal RateAdjustmentPerc { get; set; }
            public decimal FuelMovement { get; set; }
            /// <summary>
            /// Defaults to 40.0 when not set, the same default as FuelCostComponent on
            /// ApplyAdjustmentsRequest.
            /// </summary>
            public decimal FuelCostComponentPerc { get; set; } = 40.0m;
            public bool IsCurrentMonth { get; set; }
        }

        public class MonthlyRateDto
        {
            public string YearMonth { get; set; } = string.Empty;
            public decimal Rate { get; set; }
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
            public decimal DedPrice { get; set; }
            public decimal SpePrice { get; set; }
            public bool IsRateChangeMonth { get; set; }
            public bool IsDbRecorded { get; set; }
        }

        public class ContractMatrixRowDto
        {
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public string ShortDesc { get; set; } = string.Empty;
            public decimal BaseRate { get; set; }
            public decimal BaseCostPrice { get; set; }
            public decimal BaseSubPrice { get; set; }
            public decimal BaseDedPrice { get; set; }
            public decimal BaseSpePrice { get; set; }
            /// <summary>
            /// Starts as an empty list, so a row with no monthly entries can be iterated without a
            /// null check.
            /// </summary>
            public List<MonthlyRateDto> MonthlyRates { get; set; } = new();
        }

        public class MatrixResponseDto
        {
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
            public List<MonthMetricDto> Months { get; set; } = new();
            public List<ContractMatrixRowDto> Contracts { get; set; } = new();
        }

        public class SaveContractRateItem
        {
            public int ContractNo { get; set; }
            public decimal NewRate { get; set; }
            /// <summary>
            /// Nullable, unlike NewRate, so a price left out stays null instead of reading as zero;
            /// the other three prices follow the same rule.
            /// </summary>
            public decimal? CostPrice { get; set; }
            public decimal? SubPrice { get; set; }
            public decimal? DedPrice { get; set; }
            public decimal? SpePrice { get; set; }
        }

        public class ApplyAdjustmentsRequest
        {
            public string DebCode { get; set; } = string.Empty;
            public string TargetYearMonth { get; set; } = string.Empty;
            public DateTime EffectiveDate { get; set; }
            public decimal PrevFuelPrice { get; set; }
            public decimal ThisFuelPrice { get; set; }
            public decimal FuelCostComponent { get; set; } = 40.0m;
            public List<SaveContractRateItem> ContractRates { get; set; } = new();
            /// <summary>
            /// Falls back to "SYSTEM" when the caller leaves the property unset.
            /// </summary>
            public string UserName { get; set; } = "SYSTEM";
        }
    }
}
