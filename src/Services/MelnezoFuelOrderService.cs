/*
 * Defines the JSON shapes exchanged with a fuel order service: order creation with its result,
 * order status queries with their result, and a depot list. Each order payload is nested under an
 * "order" key by a wrapper class. JsonPropertyName attributes fix the wire names, mostly
 * lowercase, with some camel-case or capitalised exceptions. Quantities, prices and dates are all
 * carried as strings rather than numbers.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// ProductCode has no real default, so a caller must set it or it serializes as null. The other
/// fields default to a fuel CREATE order for grade "1" and "0" litres.
/// </summary>
public class MelnezoOrderRequestDto
{
    [JsonPropertyName("productcode")]
    public string ProductCode { get; set; } = null!;

    [JsonPropertyName("ordertype")]
    public string OrderType { get; set; } = "FUEL";

    [JsonPropertyName("action")]
    public string Action { get; set; } = "CREATE";

    [JsonPropertyName("depot")]
    public string Depot { get; set; } = "";

    [JsonPropertyName("fuelgrade")]
    public string FuelGrade { get; set; } = "1";

    [JsonPropertyName("orderdate")]
    public string OrderDate { get; set; } = "";

    [JsonPropertyName("vehicleregno")]
    public string VehicleRegNo { get; set; } = "";

    [JsonPropertyName("drivername")]
    public string DriverName { get; set; } = "";

    [JsonPropertyName("litres")]
    public string Litres { get; set; } = "0";

    [JsonPropertyName("custorderref")]
    public string CustOrderRef { get; set; } = "";

    /// <summary>
    /// The token travels inside the order body rather than as a separate header.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

public class MelnezoOrderRequestWrapper
{
    [JsonPropertyName("order")]
    public MelnezoOrderRequestDto Order { get; set; } = new MelnezoOrderRequestDto();
}

public class MelnezoOrderResponseWrapper
{
    [JsonPropertyName("order")]
    public MelnezoOrderResult? Order { get; set; }
}

public class MelnezoOrderResult
{
    [JsonPropertyName("custorderref")]
    public string CustOrderRef { get; set; } = "";

    [JsonPropertyName("ordernumber")]
    public string OrderNumber { get; set; } = "";

    [JsonPropertyName("pin")]
    public string Pin { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("errorcode")]
    public string ErrorCode { get; set; } = "";

    /// <summary>
    /// With no JsonPropertyName attribute, this property maps by its C# name rather than a
    /// lowercase wire name.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public class MelnezoOrderStatusRequestWrapper
{
    [JsonPropertyName("order")]
    public MelnezoOrderStatusQueryDto Order { get; set; } = new MelnezoOrderStatusQueryDto();
}

public class MelnezoOrderStatusQueryDto
{
    [JsonPropertyName("custorderref")]
    public string CustOrderRef { get; set; } = "";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

public class MelnezoOrderStatusResponseWrapper
{
    [JsonPropertyName("order")]
    public MelnezoOrderStatusResult? Order { get; set; }
}

public class MelnezoOrderStatusResult
{
    [JsonPropertyName("custorderref")]
    public string CustOrderRef { get; set; } = "";

    [JsonPropertyName("ordernumber")]
    public string OrderNumber { get; set; } = "";

    [JsonPropertyName("dispensedate")]
    public string DispenseDate { get; set; } = "";

    /// <summary>
    /// Dispensed litres arrive as text, defaulting to "0", so callers must parse them themselves.
    /// </summary>
    [JsonPropertyName("dispenselitres")]
    public string DispenseLitres { get; set; } = "0";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("odometer")]
    public string Odometer { get; set; } = "";

    /// <summary>
    /// Unlike the other fields here, docNo and unitPrice use camel-case wire names.
    /// </summary>
    [JsonPropertyName("docNo")]
    public string DocNo { get; set; } = "";

    [JsonPropertyName("unitPrice")]
    public string UnitPrice { get; set; } = "";

    [JsonPropertyName("total")]
    public string Total { get; set; } = "";

    [JsonPropertyName("invoiceref")]
    public string InvoiceRef { get; set; } = "";

    [JsonPropertyName("maincustinvoiceref")]
    public string MainCustInvoiceRef { get; set; } = "";
}

public class MelnezoDepotsResponseWrapper
{
    [JsonPropertyName("depots")]
    public List<MelnezoDepotDto>? Depots { get; set; }
}

public class MelnezoDepotDto
{
    /// <summary>
    /// Typed as object, so System.Text.Json deserializes it to a JsonElement that can hold either a
    /// number or a string, and callers must convert it.
    /// </summary>
    [JsonPropertyName("DepotNumber")]
    public object DepotNumber { get; set; } = 0;

    [JsonPropertyName("DepotName")]
    public string DepotName { get; set; } = "";

    [JsonPropertyName("Discount")]
    public string Discount { get; set; } = "";
}
