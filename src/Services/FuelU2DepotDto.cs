namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// One FuelU 2.0 depot as read from its depots list.
    /// </summary>
    public class FuelU2DepotDto
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
