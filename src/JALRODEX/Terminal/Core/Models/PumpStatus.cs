namespace JALRODEX.Terminal.Core.Models
{
    /// <summary>State of a forecourt pump: idle, or authorized (pre-authorized for an order).</summary>
    public enum PumpStatus
    {
        Idle,
        Authorized
    }
}
