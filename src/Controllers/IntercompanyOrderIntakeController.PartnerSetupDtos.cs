/*
 * Request bodies for intercompany partner setup: issuing a labelled token, testing a partner
 * connection, saving a partner record, and lifting or imposing an IP ban. The empty partial class
 * only places these types beside the controller, and each type holds plain properties whose
 * initializers apply whenever a field is absent from the body.
 */
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
}

public class GenerateIntercompanyTokenDto
{
    public string TokenLabel { get; set; } = string.Empty;
    public string? PartnerCompany { get; set; }
    /// <summary>
    /// The default scope is one comma-separated string naming three areas.
    /// </summary>
    public string Scope { get; set; } = "loads,diesel,washbays";
    public string? SupplierCode { get; set; }
    public string? WashbaySupplierCode { get; set; }
    public string? ClientCode { get; set; }
    /// <summary>
    /// Omitting the field yields 365, while an explicit null in the body overrides the initializer
    /// and leaves it null.
    /// </summary>
    public int? ExpiresInDays { get; set; } = 365;
}

public class TestIntercompanyConnectionDto
{
    /// <summary>
    /// Defaults to DIRECT_DB when the caller sends no mode.
    /// </summary>
    public string ConnectionMode { get; set; } = "DIRECT_DB";
    public string? TargetDatabase { get; set; }
    public string? ServerHost { get; set; }
    public int? ServerPort { get; set; }
    public string? ServerUser { get; set; }
    public string? ServerPassword { get; set; }
    public string? ApiUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    public string? PairingToken { get; set; }
}

public class SaveIntercompanyPartnerDto
{
    public int Id { get; set; }
    public string? ClientCode { get; set; }
    public string PartnerName { get; set; } = string.Empty;
    public string? SupplierCode { get; set; }
    public string? WashbaySupplierCode { get; set; }
    public string PartnerRole { get; set; } = "SISTER_COMPANY";
    public string ConnectionMode { get; set; } = "DIRECT_DB";
    public string? TargetDatabase { get; set; }
    public string? ServerHost { get; set; }
    public int? ServerPort { get; set; }
    public string? ServerUser { get; set; }
    public string? ServerPassword { get; set; }
    public string? ApiUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    public string? PairingToken { get; set; }
    /// <summary>
    /// These flags are "Y"/"N" strings rather than booleans: both automation flags and IsActive
    /// default to Y, OwnFleetPricing to N.
    /// </summary>
    public string AutoCreateOrders { get; set; } = "Y";
    public string AutoDispatchLoads { get; set; } = "Y";
    public string IsActive { get; set; } = "Y";
    public string OwnFleetPricing { get; set; } = "N";
}

public class UnbanIpRequestDto
{
    public string IpAddress { get; set; } = string.Empty;
}

public class ManualBanRequestDto
{
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// A ban lasts 15 minutes unless the request supplies another duration.
    /// </summary>
    public int DurationMinutes { get; set; } = 15;
    public string Reason { get; set; } = "Manual administrator block";
}
