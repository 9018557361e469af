namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// One account holder's fund adjustment as posted to ContractPriceAdjustmentsController add,
    /// update, debug and adjustment-exists; the names are the ContractPriceAdjustments columns.
    /// </summary>
    public class AdjustmentRequest
    {
        public string DateAdded { get; set; } = string.Empty;
        public string RSA_ID { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string SchemeMemberNumber { get; set; } = string.Empty;
        public string? AccountHolderName { get; set; }
        public string? JD { get; set; }
        public int? NewRetirementAge { get; set; }
        public decimal? OriginalRetirementValue { get; set; }
        public decimal? NewFundValueLESS_R122Charge { get; set; }
        public decimal? PreviousFundValue { get; set; }
        public decimal? PreviousMemberContribution { get; set; }
        public decimal? PreviousEmployerContribution { get; set; }
        public decimal? NewMemberContribution { get; set; }
        public decimal? NewEmployerContribution { get; set; }
        public decimal? NewFundValueBeforeMemberAge { get; set; }
        public decimal? NewFundValueAfterMemberAge { get; set; }
        public decimal? NewFundValueAfterMemberAge_GteOriginalRetirementValue { get; set; }
        public decimal? AdjustmentAmount { get; set; }
        public decimal? AmountToBeSplit_30Percent { get; set; }
        public decimal? FundValueCreditedOnEffectiveDate { get; set; }
        public decimal? FundCashCreditedOnDateOfVariation_WithInSixMonths { get; set; }
        public decimal? AmountCreditedToClient_IncludesVATWhereApplicable { get; set; }
        public decimal? PAW_AdjustmentsIndexation { get; set; }
        public decimal? PAW_AdjustmentsOnTransfers { get; set; }
        public string? Rundate { get; set; }
        public string? Quadrant { get; set; }
    }
}
