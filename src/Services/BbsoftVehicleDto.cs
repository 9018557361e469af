namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// A vehicle to register on Bbsoft, with the account and API details to register it under.
    /// </summary>
    public class BbsoftVehicleDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string AccountNo { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string BaseUrl { get; set; } = string.Empty;
    }
}
