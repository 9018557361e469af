namespace JALRODEX.Terminal.Core.Models
{
    /// <summary>Why a vehicle is in the yard; YardVisit.PurposeDescription names each one.</summary>
    public enum VisitPurpose
    {
        DieselFuel,
        Parking,
        Washbay,
        Breakdown
    }
}
