/*
 * Plain data shapes for the external API: a fuel order request and its reply, stored API
 * credentials and the input to create them, vehicle registration, an account balance reply and an
 * invoice postback. None of the classes holds logic, so every default below applies only when the
 * sender or caller leaves a member unset.
 */
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Only RegNo gets an initializer here; string members without one, such as FleetNo or SubCode,
    /// stay null when a request omits them, and numeric members fall to zero.
    /// </summary>
    public class ExternalFuelOrderRequestDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; }
        public int DepotCode { get; set; }
        /// <summary>
        /// Defaults to 1 rather than 0, so an omitted fuel type does not arrive as zero.
        /// </summary>
        public int FuelType { get; set; } = 1;
        public decimal OrderLiter { get; set; }
        public decimal DepotPrice { get; set; }
        public decimal OrderAmount { get; set; }
        /// <summary>
        /// Nullable, so an absent date stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTime? OrderDate { get; set; }
        public string DriverNumber { get; set; }
        public int OdoReading { get; set; }
        public int FuelFullType { get; set; }
        public string SubCode { get; set; }
        public string KwsOrder { get; set; }
        public string PastelRef { get; set; }
        /// <summary>
        /// String flag that holds "N" when the request does not supply it.
        /// </summary>
        public string OilOrder { get; set; } = "N";
        public int StSubOrderNo { get; set; }
        public string ExternalOrderNo { get; set; }
        public string ExternalDocket { get; set; }
        public string ControllerNotification { get; set; }
        public string AControllerNotification { get; set; }
        public string ControllerTelegramId { get; set; }
        public string AControllerTelegramId { get; set; }
    }

    /// <summary>
    /// Reports the order date as text and the total as TotalAmount, while the request carries a
    /// DateTime? OrderDate and an OrderAmount.
    /// </summary>
    public class ExternalFuelOrderResponseDto
    {
        public bool Success { get; set; }
        public int OrderNo { get; set; }
        public string TfnOrderNo { get; set; }
        public string VirtualCardNumber { get; set; }
        public string FuelU2OrderId { get; set; }
        public string FuelU2Otp { get; set; }
        public string RegNo { get; set; } = string.Empty;
        public string FleetNo { get; set; } = string.Empty;
        public int DepotCode { get; set; }
        public decimal OrderLiter { get; set; }
        public decimal DepotPrice { get; set; }
        public decimal TotalAmount { get; set; }
        public string OrderDate { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it holds DateTime.MinValue unless the code building the reply
        /// sets it.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// IsActive is a string flag defaulting to "Y"; ApiSecretHash, ApiSecretRaw and AllowedIps are
    /// nullable and may each be absent.
    /// </summary>
    public class ExternalApiCredentialModel
    {
        public int Id { get; set; }
        public string SubCode { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string? ApiSecretHash { get; set; }
        public string? ApiSecretRaw { get; set; }
        public string? AllowedIps { get; set; }
        public string IsActive { get; set; } = "Y";
    }

    /// <summary>
    /// Only SubCode is non-nullable; a caller may leave ClientName and AllowedIps out.
    /// </summary>
    public class GenerateApiCredentialDto
    {
        public string SubCode { get; set; } = string.Empty;
        public string? ClientName { get; set; }
        public string? AllowedIps { get; set; }
    }

    /// <summary>
    /// CostGroup and VehGroup are plain ints, so omitted values arrive as 0.
    /// </summary>
    public class ExternalVehicleRegistrationDto
    {
        public string RegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? SubCode { get; set; }
        public int CostGroup { get; set; }
        public int VehGroup { get; set; }
    }

    public class ExternalClientBalanceResponseDto
    {
        public bool Success { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        /// <summary>
        /// Currency and status start as "ZAR" and "Active" unless the code filling the reply
        /// overwrites them.
        /// </summary>
        public string Currency { get; set; } = "ZAR";
        public string AccountStatus { get; set; } = "Active";
        public decimal CreditLimit { get; set; }
        public decimal CurrentBalance { get; set; }
        public decimal OrderBalance { get; set; }
        public decimal AvailableBalance { get; set; }
        public int UninvoicedOrdersCount { get; set; }
        public decimal UninvoicedOrdersAmount { get; set; }
        public bool DieselAllowed { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class ExternalInvoicePostbackDto
    {
        /// <summary>
        /// Carries the order number as a string, whereas ExternalFuelOrderResponseDto.OrderNo is an
        /// int.
        /// </summary>
        public string OrderNo { get; set; } = string.Empty;
        public decimal DispensedLitres { get; set; }
        public decimal InvoiceAmount { get; set; }
        public string? InvoiceRef { get; set; }
    }
}
