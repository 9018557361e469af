/*
 * Holds plain data shapes with no behavior: two request bodies, one with options for emailing a
 * single document and one for rendering several at once, plus a flat model of every value a
 * rendered document can show. The partial class declaration adds no members here. Non-nullable
 * strings default to empty, so they never start as null, while nullable strings mark values a
 * caller may leave out.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Security;

using Talnomex.Dashboard.Backend.Services;
using System.Net.Mail;
using System.Net.Mime;

namespace Talnomex.Dashboard.Backend.Controllers {
    public partial class LoadConfirmationsController : ControllerBase {
    }
    public class EmailLoadconRequest {
        /// <summary>
        /// To starts as an empty string, so a request that omits the recipient arrives with ""
        /// rather than null.
        /// </summary>
        public string To { get; set; } = "";
        public string? Cc { get; set; }
        /// <summary>
        /// Starts true, so a request that leaves this out asks for a copy to the sender; only an
        /// explicit false turns it off.
        /// </summary>
        public bool SendCopyToSender { get; set; } = true;
        /// <summary>
        /// Subject, Message and TemplateOverride stay null when omitted, so a consumer can tell
        /// "not given" apart from an empty value.
        /// </summary>
        public string? Subject { get; set; }
        public string? Message { get; set; }
        public string? TemplateOverride { get; set; }
    }
    public class BatchRenderRequest {
        /// <summary>
        /// Starts as an empty list, so a request that omits the numbers iterates zero items instead
        /// of hitting null.
        /// </summary>
        public List<int> LoadconNos { get; set; } = new();
        public string? TemplateOverride { get; set; }
    }
    /// <summary>
    /// Flat record of document, client, subcontractor, vehicle, route, weight, pricing and company
    /// fields; strings start empty and numbers start at zero.
    /// </summary>
    public class LoadconDataModel {
        public int LoadconNo { get; set; }
        public string FormattedDocNo { get; set; } = "";
        public string DocketNo { get; set; } = "";
        public string OrderNo { get; set; } = "";
        /// <summary>
        /// The dates start as DateTime.MinValue until they are set.
        /// </summary>
        public DateTime LoadingDate { get; set; }
        public DateTime OffloadingDate { get; set; }
        public string ClientName { get; set; } = "";
        public string ClientCode { get; set; } = "";
        public string ClientVatNo { get; set; } = "";
        public string ClientPhone { get; set; } = "";
        public string ClientEmail { get; set; } = "";
        public string ClientAddress { get; set; } = "";
        public string SubcontractorName { get; set; } = "";
        public string SubcontractorCode { get; set; } = "";
        public string SubcontractorPhone { get; set; } = "";
        public string SubcontractorEmail { get; set; } = "";
        public string VehicleReg { get; set; } = "";
        public string FleetNo { get; set; } = "";
        public string TrailerA { get; set; } = "";
        public string TrailerB { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string SecondaryDriver { get; set; } = "";
        public string DriverPhone { get; set; } = "";
        public string Controller { get; set; } = "";
        public string ContractNo { get; set; } = "";
        public string ContractName { get; set; } = "";
        public string LoadingPoint { get; set; } = "";
        public string LoadCity { get; set; } = "";
        public string LoadingTime { get; set; } = "";
        public string LoadingEta { get; set; } = "";
        public string OffloadingPoint { get; set; } = "";
        public string OffloadCity { get; set; } = "";
        public string OffloadingTime { get; set; } = "";
        public string OffloadingEta { get; set; } = "";
        public string Commodity { get; set; } = "";
        public string CommodityCode { get; set; } = "";
        public string LoadType { get; set; } = "";
        public string LoadingWaybill { get; set; } = "";
        public string OffloadingWaybill { get; set; } = "";
        /// <summary>
        /// Weights and money use decimal, which keeps amounts such as totals and VAT free of binary
        /// rounding.
        /// </summary>
        public decimal Tons { get; set; }
        public decimal LoadGross { get; set; }
        public decimal LoadTare { get; set; }
        public decimal Rate { get; set; }
        public decimal SubcontractorRate { get; set; }
        public decimal SubcontractorTotal { get; set; }
        public decimal DistanceKm { get; set; }
        public decimal TotalExcl { get; set; }
        public decimal VatPerc { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalIncl { get; set; }
        public string CompanyName { get; set; } = "";
        public string CompanyRegNo { get; set; } = "";
        public string CompanyVatNo { get; set; } = "";
        public string CompanyAddress { get; set; } = "";
        public string CompanyPhone { get; set; } = "";
        public string CompanyEmail { get; set; } = "";
        /// <summary>
        /// The logo and QR code travel as base64 text and are empty when absent.
        /// </summary>
        public string CompanyLogoBase64 { get; set; } = "";
        public string BankDetails { get; set; } = "";
        public string CompanyLoadconType { get; set; } = "";
        public string QrCodeBase64 { get; set; } = "";
    }
}
