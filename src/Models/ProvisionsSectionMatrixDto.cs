namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>One section of the provisions report: its fleet rows and their total.</summary>
    public class ProvisionsSectionMatrixDto
    {
        public string SectionKey { get; set; } = string.Empty;
        public string SectionName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<ProvisionsMatrixRowDto> Rows { get; set; } = new();
        public ProvisionsMatrixRowDto TotalRow { get; set; } = new();
    }
}
