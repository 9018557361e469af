/*
 * Request body shapes nested in the intercompany API controller. They hold only settable
 * properties, with no logic or validation. Where a JsonPropertyName attribute appears,
 * System.Text.Json binds that exact JSON key in place of the property name, so the C# name and the
 * wire name can differ.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyApiController : ControllerBase
{
    public class CancelIntercompanyLoadRequestDto
    {
        public string? Reason { get; set; }
        public string? User { get; set; }
    }

    public class SyncIntercompanyDieselInvoiceRequestDto
    {
        /// <summary>
        /// OrderNo has no attribute, so it binds by the serializer's default name matching, unlike
        /// the snake_case keys below. Numeric fields stay zero when absent from the body.
        /// </summary>
        public int OrderNo { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("remote_order_no")]
        public string? RemoteOrderNo { get; set; }
        public decimal Amount { get; set; }
        public decimal Liters { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("unit_price")]
        public decimal UnitPrice { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("invoice_no")]
        public string? InvoiceNo { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("supplier_code")]
        public string? SupplierCode { get; set; }
    }

    public class UpdateSupplierDieselReferenceDto
    {
        /// <summary>
        /// The JSON key is localOrderNo, although the property is CustomerOrderNo. A body sending
        /// customerOrderNo leaves this at zero.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("localOrderNo")]
        public int CustomerOrderNo { get; set; }
    }

    public class IntercompanyWashTypeItemDto
    {
        public int WashType { get; set; }
        public int LocalWashType { get; set; }
        public string? WashTypeName { get; set; }
        public bool IsLinkedMapping { get; set; }
    }

    public class CreateIntercompanyWashbayOrderRequestDto
    {
        public int OriginatingOrderNo { get; set; }
        public string? HorseRegNo { get; set; }
        public string? FleetNo { get; set; }
        public string? OrderDate { get; set; }
        public int DepotCode { get; set; }
        public string? LocalDepotName { get; set; }
        public decimal Amount { get; set; }
        public string? SubCode { get; set; }
        public string? Docket { get; set; }
        public string? Driver { get; set; }
        /// <summary>
        /// A plain list of wash type numbers and richer mapping items can both arrive. Either list
        /// is null when omitted.
        /// </summary>
        public List<int>? WashTypes { get; set; }
        public List<IntercompanyWashTypeItemDto>? WashTypeItems { get; set; }
        public List<string>? Trailers { get; set; }
    }

    public class SyncIntercompanyWashbayInvoiceRequestDto
    {
        public int OrderNo { get; set; }
        public string? RemoteOrderNo { get; set; }
        /// <summary>
        /// The wire keys TotalAmount, SourceSyncId and ClientCode fill Amount, InvoiceNo and
        /// SupplierCode. So this body's keys differ from the diesel invoice body despite the
        /// matching property names.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("TotalAmount")]
        public decimal Amount { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("SourceSyncId")]
        public string? InvoiceNo { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ClientCode")]
        public string? SupplierCode { get; set; }
    }
}
