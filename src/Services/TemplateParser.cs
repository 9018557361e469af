/*
 * Plain data holders for a parsed template: file details, suggested name and type, generated HTML
 * and a list of per-field records.
 */
using System.Collections.Generic;
namespace Talnomex.Dashboard.Backend.Services;

public class ParsedTemplateResult
{
    public string FileName { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public string SuggestedName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "INVOICE" when no other type is assigned.
    /// </summary>
    public string SuggestedType { get; set; } = "INVOICE";
    /// <summary>
    /// Both lists start empty rather than null, so callers can add to or iterate them without a
    /// null check.
    /// </summary>
    public List<ExtractedFieldDto> ExtractedFields { get; set; } = new();
    public List<string> StaticLabels { get; set; } = new();
    public string GeneratedHtml { get; set; } = string.Empty;
    public string RawContentSummary { get; set; } = string.Empty;
}

public class ExtractedFieldDto
{
    public string RawFieldName { get; set; } = string.Empty;
    public string ComponentType { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public string SuggestedDbField { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
