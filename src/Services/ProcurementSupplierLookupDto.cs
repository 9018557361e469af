namespace Talnomex.Dashboard.Backend.Services;

public class ProcurementSupplierLookupDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? VatNo { get; set; }
    public string? Tel { get; set; }
    public string? Email { get; set; }
}
