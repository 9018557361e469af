namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// The Bbsoft base URL, API key, account number and fuel type resolved for a depot.
    /// </summary>
    public class BbsoftCredentialInfo
    {
        public string BaseUrl { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string AccountNo { get; set; } = string.Empty;
        public int FuelType { get; set; }
    }
}
