namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// One FuelU 2.0 product as read from its products list.
    /// </summary>
    public class FuelU2ProductDto
    {
        public string Id { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
