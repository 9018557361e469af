/*
 * Holds the data shapes for syncing washbay depots and orders with the TFN API. The raw responses
 * share an envelope of FResult, FError and an FList of items: TWashbayDepotsJson for depots, and
 * ExternalWashbayApiResponse for orders, each order with its wash-type lines. The processed DTOs
 * keep the same order fields and add local counterparts (local order, depot and wash type),
 * subscriber and pricing data, and validation flags. A batch request groups processed orders under
 * one supplier code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Middleware;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>Depot list response returned by the TFN API.</summary>
        public class TWashbayDepotsJson
        {
            /// <summary>
            /// JsonPropertyName fixes the wire name, so a serializer naming policy such as
            /// camelCase cannot rename these envelope keys.
            /// </summary>
            [JsonPropertyName("FResult")]
            public bool FResult { get; set; }

            /// <summary>
            /// Nullable, so a response without a list leaves this null and callers must check it
            /// before iterating.
            /// </summary>
            [JsonPropertyName("FList")]
            public List<TWashbayDepotItem>? FList { get; set; }

            [JsonPropertyName("FError")]
            public string? FError { get; set; }
        }

        public class SyncTfnDepotsRequest
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public string? CustomerNumber { get; set; }
            public string? BaseUrl { get; set; }
            public bool IncludeAllDepots { get; set; }
        }

        public class FetchExternalWashbayOrdersRequest
        {
            public string? SupplierCode { get; set; }
            /// <summary>
            /// These are non-nullable, so a request that omits either date binds DateTime.MinValue
            /// rather than failing.
            /// </summary>
            public DateTime FromDate { get; set; }
            public DateTime ToDate { get; set; }
        }

        public class ProcessedWashbayOrderItemDto
        {
            public int AutoNo { get; set; }
            public bool Iu { get; set; }
            public int LocalOrder { get; set; }
            public int SupplierOrder { get; set; }
            /// <summary>
            /// Invoiced flags here are "N"/other strings that default to "N", while the raw item
            /// carries a bool, so any mapping between them must convert.
            /// </summary>
            public string Invoiced { get; set; } = "N";
            public string LocalInvoiced { get; set; } = "N";
            public int LocalDepot { get; set; }
            public int SupplierDepot { get; set; }
            public string? DepotName { get; set; }
            public string? RegNo { get; set; }
            public string? SubCode { get; set; }
            public string? SubName { get; set; }
            public int OdoReading { get; set; }
            public DateTime? OrderDate { get; set; }
            public string? InvoiceNo { get; set; }
            public DateTime? InvoiceDate { get; set; }
            public string? CreditNo { get; set; }
            public DateTime? CreditDate { get; set; }
            public decimal AmountExcl { get; set; }
            public decimal AmountVat { get; set; }
            public decimal AmountIncl { get; set; }
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
            /// <summary>
            /// Starts as an empty list, so an order built or deserialized without lines has zero
            /// Types rather than null.
            /// </summary>
            public List<ProcessedWashbayOrderDetailDto> Types { get; set; } = new List<ProcessedWashbayOrderDetailDto>();

            // Validation warnings / accounting flags
            public bool HasDepot { get; set; }
            /// <summary>
            /// These flags carry per-order check results alongside the data, so one batch can
            /// include orders that did not pass.
            /// </summary>
            public bool HasSub { get; set; }
            public bool HasReg { get; set; }
            public bool HasAllWashTypes { get; set; }
            public bool IsValid { get; set; }
            public bool PriceMismatch { get; set; }
        }

        public class ProcessedWashbayOrderDetailDto
        {
            public int AutoNo { get; set; }
            public int TranHeader { get; set; }
            public int LocalWashType { get; set; }
            public int SupplierWashType { get; set; }
            public string? WashTypeName { get; set; }
            /// <summary>
            /// Defaults to 1, so a line whose quantity is never set counts as a single wash.
            /// </summary>
            public decimal Qty { get; set; } = 1;
            public decimal AmountExcl { get; set; }
            public decimal AmountVat { get; set; }
            public decimal AmountIncl { get; set; }
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
        }

        public class ProcessWashbayOrdersBatchRequest
        {
            public string? SupplierCode { get; set; }
            /// <summary>
            /// Nullable, so a batch posted without an Orders array leaves this null.
            /// </summary>
            public List<ProcessedWashbayOrderItemDto>? Orders { get; set; }
        }

        public class ExternalWashbayApiResponse
        {
            [JsonPropertyName("FResult")]
            public bool FResult { get; set; }

            [JsonPropertyName("FError")]
            public string? FError { get; set; }

            [JsonPropertyName("FList")]
            public List<ExternalWashbayOrderRawItem>? FList { get; set; }
        }

        /// <summary>
        /// Unlike the processed DTO, this raw order has no local order, subscriber or cost fields,
        /// only the supplier-side values.
        /// </summary>
        public class ExternalWashbayOrderRawItem
        {
            public int ExternalOrder { get; set; }
            public int SupplierOrder { get; set; }
            public int SupplierDepot { get; set; }
            public string? RegNo { get; set; }
            /// <summary>
            /// These lower-case members have no JsonPropertyName, so they bind by their C# names
            /// under the serializer's own naming and case options.
            /// </summary>
            public decimal amountexcl { get; set; }
            public decimal amountvat { get; set; }
            public decimal amountincl { get; set; }
            public int OdoReading { get; set; }
            public DateTime? OrderDate { get; set; }
            /// <summary>
            /// A bool here, while ProcessedWashbayOrderItemDto uses an "N"-style string for the
            /// same idea.
            /// </summary>
            public bool Invoiced { get; set; }
            public string? InvoiceNo { get; set; }
            public DateTime? InvoiceDate { get; set; }
            public string? CreditNo { get; set; }
            public DateTime? CreditDate { get; set; }
            /// <summary>
            /// Nullable, unlike the processed Types list, so an order sent without wash lines
            /// leaves this null.
            /// </summary>
            public List<ExternalWashbayDetailRawItem>? Types { get; set; }
        }

        public class ExternalWashbayDetailRawItem
        {
            public int washtype { get; set; }
            public decimal amountexcl { get; set; }
            public decimal amountvat { get; set; }
            public decimal amountincl { get; set; }
            /// <summary>
            /// Defaults to 1, so a payload that omits qty still yields one unit, since the
            /// deserializer leaves a missing property at its initial value.
            /// </summary>
            public decimal qty { get; set; } = 1;
        }
    }
}
