using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Stock Assembly (BOM) module — Bill of Material master, assembly cost
/// preview, assembly orders and approval flow.
/// </summary>
public interface IStockAssemblyService
{
    // ─── BOM master ──────────────────────────────────────────────────────────
    Task<IEnumerable<BomHeaderDto>> GetBomsAsync(string? search = null, string? stockCode = null, bool? activeOnly = true);
    /// <summary>
    /// Returns null when no BOM has that id.
    /// </summary>
    Task<BomHeaderDto?> GetBomByIdAsync(int bomId);
    /// <summary>
    /// A single save call is used for both creating and updating a BOM.
    /// </summary>
    Task<BomHeaderDto> SaveBomAsync(SaveBomRequest request, HttpContext? httpContext = null);
    /// <summary>
    /// Returns false when nothing was deleted.
    /// </summary>
    Task<bool> DeleteBomAsync(int bomId, HttpContext? httpContext = null);

    // ─── Cost preview ────────────────────────────────────────────────────────
    /// <summary>
    /// Calculates the assembly cost of a BOM for the requested product and site.
    /// </summary>
    Task<CostPreviewResult> PreviewAssemblyCostAsync(CostPreviewRequest request);

    // ─── Assembly orders + approval flow ─────────────────────────────────────
    Task<IEnumerable<AssemblyOrderDto>> GetAssemblyOrdersAsync(int? siteCode = null, string? status = null, string? search = null, DateTime? fromDate = null, DateTime? toDate = null);
    /// <summary>
    /// Returns null when no assembly order has that id.
    /// </summary>
    Task<AssemblyOrderDto?> GetAssemblyOrderByIdAsync(int assemblyId);
    /// <summary>
    /// New orders go through approval; stock is posted only by ApproveAssemblyOrderAsync.
    /// </summary>
    Task<AssemblyOrderDto> CreateAssemblyOrderAsync(CreateAssemblyOrderRequest request, HttpContext? httpContext = null);

    /// <summary>
    /// Approves and posts an assembly order.
    /// </summary>
    Task<ApproveAssemblyResult> ApproveAssemblyOrderAsync(int assemblyId, HttpContext? httpContext = null);
    /// <summary>
    /// A rejection carries its details in the request object.
    /// </summary>
    Task<bool> RejectAssemblyOrderAsync(int assemblyId, RejectAssemblyRequest request, HttpContext? httpContext = null);
}
