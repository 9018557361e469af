namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// One row of the local bbsoft_products catalog.
    /// </summary>
    public class BbsoftProductDto
    {
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = string.Empty;
        public string ProductDescription { get; set; } = string.Empty;
    }
}
