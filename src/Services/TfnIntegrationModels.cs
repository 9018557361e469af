/*
 * Typed shapes for JSON exchanged with an external order and transaction service, plus result
 * objects handed back to the dashboard. An order holds its entries, and each entry lists the IDs
 * of linked transactions. A transaction's details list the orders it used, so the link appears in
 * both directions. Wire types fix their JSON names with attributes, while the simulation and
 * sub-account result classes follow whatever naming policy the serializer uses. String and list
 * members start empty, so an absent field reads as empty, though an explicit JSON null still sets
 * null.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Talnomex.Dashboard.Backend.Services
{
    public class TfnOrderSerializable
    {
        /// <summary>
        /// Each JsonPropertyName repeats the property name, which keeps the PascalCase spelling on
        /// the wire even when the serializer options apply camelCase or another naming policy.
        /// </summary>
        [JsonPropertyName("IsDeleted")]
        public bool IsDeleted { get; set; }

        [JsonPropertyName("OrderNumber")]
        public string OrderNumber { get; set; } = string.Empty;

        [JsonPropertyName("CustomerNumber")]
        public string CustomerNumber { get; set; } = string.Empty;

        [JsonPropertyName("SubContractorCustomerNumber")]
        public string SubContractorCustomerNumber { get; set; } = string.Empty;

        [JsonPropertyName("CustomerReference")]
        public string CustomerReference { get; set; } = string.Empty;

        [JsonPropertyName("StatusTitle")]
        public string StatusTitle { get; set; } = string.Empty;

        /// <summary>
        /// Initialised so an order sent without an Entries array can be iterated without a null
        /// check.
        /// </summary>
        [JsonPropertyName("Entries")]
        public List<TfnOrderEntrySerializable> Entries { get; set; } = new List<TfnOrderEntrySerializable>();

        [JsonPropertyName("Planned")]
        public bool Planned { get; set; }

        [JsonPropertyName("PlannedReasons")]
        public string PlannedReasons { get; set; } = string.Empty;

        [JsonPropertyName("EntriesCompleteAfterFirstUse")]
        public bool EntriesCompleteAfterFirstUse { get; set; }

        /// <summary>
        /// This is a double, whereas the money and litre figures on transactions are decimal, so
        /// copying values between them needs an explicit conversion.
        /// </summary>
        [JsonPropertyName("MaxAllocation")]
        public double MaxAllocation { get; set; }

        [JsonPropertyName("SubContractorAccepted")]
        public bool SubContractorAccepted { get; set; }

        [JsonPropertyName("SubContractorDeclined")]
        public bool SubContractorDeclined { get; set; }
    }

    public class TfnOrderEntrySerializable
    {
        [JsonPropertyName("IsDeleted")]
        public bool IsDeleted { get; set; }

        [JsonPropertyName("Position")]
        public int Position { get; set; }

        [JsonPropertyName("ProductCode")]
        public string ProductCode { get; set; } = string.Empty;

        [JsonPropertyName("VehicleRegistration")]
        public string VehicleRegistration { get; set; } = string.Empty;

        [JsonPropertyName("CardNumber")]
        public string CardNumber { get; set; } = string.Empty;

        [JsonPropertyName("DriverCellNumber")]
        public string DriverCellNumber { get; set; } = string.Empty;

        [JsonPropertyName("CurrentVirtualCardNumber")]
        public string CurrentVirtualCardNumber { get; set; } = string.Empty;

        /// <summary>
        /// Validity dates stay as raw strings, so nothing is parsed during deserialization and any
        /// date handling falls to the consumer.
        /// </summary>
        [JsonPropertyName("ValidDateStart")]
        public string ValidDateStart { get; set; } = string.Empty;

        [JsonPropertyName("ValidDateEnd")]
        public string ValidDateEnd { get; set; } = string.Empty;

        /// <summary>
        /// This is read as a JSON number, while TfnTransactionDetailsDto.SupplierNumber is a
        /// string, so the two cannot be compared without conversion.
        /// </summary>
        [JsonPropertyName("SupplierNumber")]
        public int SupplierNumber { get; set; }

        [JsonPropertyName("MaxAllocation")]
        public double MaxAllocation { get; set; }

        /// <summary>
        /// Holds only transaction IDs. The full records are TfnTransactionDetailsDto, whose
        /// UtilisedOrders refer back to orders by OrderNumber.
        /// </summary>
        [JsonPropertyName("LinkedTransactions")]
        public List<TfnLinkedTransactionDto> LinkedTransactions { get; set; } = new List<TfnLinkedTransactionDto>();
    }

    public class TfnLinkedTransactionDto
    {
        [JsonPropertyName("TransactionID")]
        public string TransactionID { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs an order with a validation outcome and message. Order is nullable so a result can
    /// carry only a message.
    /// </summary>
    public class TfnOrderProcessingResult
    {
        [JsonPropertyName("Order")]
        public TfnOrderSerializable? Order { get; set; }

        [JsonPropertyName("ValidationResult")]
        public string ValidationResult { get; set; } = string.Empty;

        [JsonPropertyName("Message")]
        public string Message { get; set; } = string.Empty;
    }

    public class TfnDepotProductDto
    {
        [JsonPropertyName("ProductCode")]
        public string ProductCode { get; set; } = string.Empty;

        [JsonPropertyName("ProductTitle")]
        public string ProductTitle { get; set; } = string.Empty;
    }

    public class TfnVehicleDto
    {
        [JsonPropertyName("Registration")]
        public string Registration { get; set; } = string.Empty;

        [JsonPropertyName("FleetNumber")]
        public string FleetNumber { get; set; } = string.Empty;

        [JsonPropertyName("TankSize")]
        public int TankSize { get; set; }

        [JsonPropertyName("Status")]
        public int Status { get; set; }

        [JsonPropertyName("ExternalNumber")]
        public string ExternalNumber { get; set; } = string.Empty;
    }

    public class TfnTransactionDetailsDto
    {
        [JsonPropertyName("TransactionID")]
        public string TransactionID { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a JSON null leaves no date. A present value must be in a form the
        /// System.Text.Json DateTime converter accepts, or deserialization throws.
        /// </summary>
        [JsonPropertyName("TransactionDate")]
        public DateTime? TransactionDate { get; set; }

        [JsonPropertyName("CapturedDate")]
        public DateTime? CapturedDate { get; set; }

        [JsonPropertyName("CustomerNumber")]
        public string CustomerNumber { get; set; } = string.Empty;

        [JsonPropertyName("ProductCode")]
        public string ProductCode { get; set; } = string.Empty;

        [JsonPropertyName("Amount")]
        public decimal Amount { get; set; }

        [JsonPropertyName("VAT")]
        public decimal VAT { get; set; }

        [JsonPropertyName("Litres")]
        public decimal Litres { get; set; }

        [JsonPropertyName("Odometer")]
        public decimal Odometer { get; set; }

        [JsonPropertyName("SupplierName")]
        public string SupplierName { get; set; } = string.Empty;

        [JsonPropertyName("SupplierNumber")]
        public string SupplierNumber { get; set; } = string.Empty;

        [JsonPropertyName("VehicleRegistration")]
        public string VehicleRegistration { get; set; } = string.Empty;

        [JsonPropertyName("VehicleFleetNumber")]
        public string VehicleFleetNumber { get; set; } = string.Empty;

        [JsonPropertyName("TransactionReference")]
        public string TransactionReference { get; set; } = string.Empty;

        [JsonPropertyName("UtilisedOrders")]
        public List<TfnUtilisedOrderDto> UtilisedOrders { get; set; } = new List<TfnUtilisedOrderDto>();
    }

    public class TfnUtilisedOrderDto
    {
        [JsonPropertyName("OrderNumber")]
        public string OrderNumber { get; set; } = string.Empty;

        [JsonPropertyName("CustomerReferences")]
        public string CustomerReferences { get; set; } = string.Empty;

        /// <summary>
        /// These allocated figures belong to one utilised order and sit alongside the
        /// transaction-level Litres and Amount.
        /// </summary>
        [JsonPropertyName("AllocatedLitres")]
        public decimal AllocatedLitres { get; set; }

        [JsonPropertyName("AllocatedAmount")]
        public decimal AllocatedAmount { get; set; }
    }

    /// <summary>
    /// Report for a dry-run pull of one order. It gathers the lookup input, connection settings,
    /// the fetched order and linked transactions, resolved local records, results per pull method,
    /// and field differences against the current database record.
    /// </summary>
    public class TfnTestPullSimulationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// The defaults describe a dry run that left the database untouched. Code that really
        /// writes must set both flags and replace Notice, or the report still says nothing changed.
        /// </summary>
        public bool IsDryRun { get; set; } = true;
        public bool DatabaseModified { get; set; } = false;
        public string Notice { get; set; } = "DRY-RUN SIMULATION ONLY: No data was written to or modified in the database.";
        public string OrderLookupInput { get; set; } = string.Empty;

        /// <summary>
        /// Connection details default to the live environment, so targeting another one means
        /// overwriting Environment and WebAddress together.
        /// </summary>
        public string Environment { get; set; } = "LIVE";
        public string WebAddress { get; set; } = "https://api.tfn.co.za";
        public string ApiUsername { get; set; } = string.Empty;
        public string CustomerNumber { get; set; } = string.Empty;

        /// <summary>
        /// Status starts as UNKNOWN with a neutral badge colour and HTTP 200, so a result returned
        /// before any step runs shows no error code.
        /// </summary>
        public string Status { get; set; } = "UNKNOWN";
        public string StatusBadgeColor { get; set; } = "slate";
        public string Message { get; set; } = string.Empty;
        public int HttpStatusCode { get; set; } = 200;

        /// <summary>
        /// Nullable so an unresolved order leaves these identifiers null rather than zero or empty.
        /// </summary>
        public int? LocalOrderNo { get; set; }
        public string? TfnOrderNo { get; set; }
        public string? TfnVirtualCardNumber { get; set; }
        public string? CreInvNo { get; set; }

        /// <summary>
        /// Typed as dynamic or object, so the serializer writes whatever runtime type is assigned,
        /// and the shape depends on the code that fills them.
        /// </summary>
        public dynamic? ResolvedVehicle { get; set; }
        public dynamic? ResolvedDepot { get; set; }
        public object? ResolvedSubcontractor { get; set; }
        public decimal? ResolvedTariffPrice { get; set; }

        public object? CurrentDatabaseRecord { get; set; }
        public TfnOrderSerializable? TfnOrder { get; set; }

        public List<TfnTransactionDetailsDto> LinkedTransactions { get; set; } = new List<TfnTransactionDetailsDto>();
        public object? SimulatedDatabaseState { get; set; }

        /// <summary>
        /// Raw response bodies are kept beside the parsed objects so the report can show exactly
        /// what the service returned.
        /// </summary>
        public string? RawOrderJson { get; set; }
        public string? RawTransactionJson { get; set; }

        public List<TfnPullMethodResult> MethodResults { get; set; } = new List<TfnPullMethodResult>();
        public string SelectedMethodId { get; set; } = string.Empty;
        public string SelectedMethodName { get; set; } = string.Empty;

        /// <summary>
        /// The comparison output lists start empty so results can be appended to them directly.
        /// </summary>
        public List<TfnDatabaseFieldDiff> FieldDiffs { get; set; } = new List<TfnDatabaseFieldDiff>();
        public string SimulatedSql { get; set; } = string.Empty;
        public List<string> Diagnostics { get; set; } = new List<string>();
    }

    /// <summary>
    /// Wire shape of one sub-account's balances.
    /// </summary>
    public class TfnSubAccountBalanceSerializable
    {
        [JsonPropertyName("CustomerNumber")]
        public string CustomerNumber { get; set; } = string.Empty;

        [JsonPropertyName("AccountBalance")]
        public decimal AccountBalance { get; set; }

        [JsonPropertyName("AccountAvailableBalance")]
        public decimal AccountAvailableBalance { get; set; }
    }

    /// <summary>
    /// Flattened result for the dashboard. Success and StatusCode report the call's outcome, the
    /// balances repeat the parsed values, and RawJson can keep the body as received.
    /// </summary>
    public class TfnSubAccountBalanceResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int StatusCode { get; set; }
        public string CustomerNumber { get; set; } = string.Empty;
        public decimal AccountBalance { get; set; }
        public decimal AccountAvailableBalance { get; set; }
        public string? RawJson { get; set; }
    }
}
