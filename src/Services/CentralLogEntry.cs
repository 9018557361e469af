/*
 * Holds one outgoing message record, tagged with company, order, depot, vehicle and controller
 * details; its defaults describe a standard, sent message without a QR code until callers set
 * otherwise.
 */
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Services;

internal class CentralLogEntry {
    public string CompanyDb { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public int OrderNo { get; set; }
    public string Channel { get; set; } = "";
    public string Provider { get; set; } = "";
    public int DepotCode { get; set; }
    public string DepotName { get; set; } = "";
    public string VehicleReg { get; set; } = "";
    public string ControllerCode { get; set; } = "";
    public string ControllerName { get; set; } = "";
    public string RecipientCell { get; set; } = "";
    public string TemplateType { get; set; } = "STANDARD";
    /// <summary>
    /// A one-letter string flag rather than a bool, defaulting to "N".
    /// </summary>
    public string HasQrCode { get; set; } = "N";
    public string MessageBody { get; set; } = "";
    public string Status { get; set; } = "SENT";
    public decimal CostAmount { get; set; }
    /// <summary>
    /// Unlike the string fields above, which start empty, these stay null unless set.
    /// </summary>
    public string? ResponsePayload { get; set; }
    public string? ErrorReason { get; set; }
}
