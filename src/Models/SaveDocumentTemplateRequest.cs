namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Body of DocumentTemplatesController create and update: one document_templates row, with
    /// IsDefault and IsActive as "Y"/"N" flags.
    /// </summary>
    public class SaveDocumentTemplateRequest
    {
        public string? TemplateCode { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TemplateType { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? Content { get; set; }
        public string? FilePath { get; set; }
        public string? IsDefault { get; set; }
        public string? IsActive { get; set; }
        public string? SourceSystem { get; set; }
        public string? SourceTables { get; set; }
        public string? CreatedBy { get; set; }
    }
}
