/*
 * Defines the JSON request and item shapes that the intercompany intake endpoints bind for loads,
 * diesel and washbay orders. It also defines private row types for remote supplier transactions
 * and for local depot, wash type, contract and price-list rows. The static readers Str,
 * StrNullable, Dec and Int each pull one property from a JsonElement, share no state and can be
 * called in any order. Each returns its fallback or null when the property is missing, JSON null
 * or Undefined. Strings are trimmed, and numbers sent as strings are parsed. WashbayMappingCatalog
 * bundles the washbay depot, link, price and override rows into one object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Identifies the partner by either PartnerId or PartnerCode, both nullable, with an
        /// optional FromDate/ToDate window; the shape carries no rule about which of the two must
        /// be set.
        /// </summary>
        public class FetchIntakeOrdersRequestDto
        {
            public int? PartnerId { get; set; }
            public string? PartnerCode { get; set; }
            public DateTime? FromDate { get; set; }
            public DateTime? ToDate { get; set; }
            /// <summary>
            /// When the JSON body omits Module, the initializer keeps "loads"; an explicit value
            /// replaces it.
            /// </summary>
            public string Module { get; set; } = "loads";
        }

        /// <summary>
        /// A whole batch of intake items for one partner and module; AutoRegisterMissingVehicles is
        /// false unless the body sets it.
        /// </summary>
        public class CreateIntakeOrdersBatchDto
        {
            public int? PartnerId { get; set; }
            public string? PartnerCode { get; set; }
            public string Module { get; set; } = "loads";
            /// <summary>
            /// Starts as an empty list, so a body with no "orders" array yields zero items rather
            /// than null.
            /// </summary>
            public List<IntakeOrderItemDto> Orders { get; set; } = [];
            public bool AutoRegisterMissingVehicles { get; set; }
        }

        /// <summary>
        /// One intake order row combining remote values (RemoteOrderRef, RemoteRate,
        /// RemoteFacilityCode) with their local counterparts, plus match and validation state
        /// (VehicleMatched, HasLink, HasReg, IsDuplicate, IsValid, InvalidReason, ExistingLocalId);
        /// times of day are kept as strings separate from their DateTime fields.
        /// </summary>
        public class IntakeOrderItemDto
        {
            public DateTime OrderDate { get; set; }
            /// <summary>
            /// Time-of-day strings use the "HH:mm:ss" form, defaulting to "08:00:00" here and to
            /// "00:00:00" for the loading, offloading and booking times below.
            /// </summary>
            public string OrderTime { get; set; } = "08:00:00";
            public string RemoteOrderRef { get; set; } = string.Empty;
            public string RemoteStatus { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string SupplierVehicleReg { get; set; } = string.Empty;
            public string SupplierFleetNo { get; set; } = string.Empty;
            public string SelectedRegNo { get; set; } = string.Empty;
            public bool VehicleMatched { get; set; }
            /// <summary>
            /// These two defaults apply only when the item omits VehicleSubCode or VehicleSubName.
            /// </summary>
            public string VehicleSubCode { get; set; } = "999999";
            public string VehicleSubName { get; set; } = "OWN FLEET";
            public string Driver { get; set; } = string.Empty;
            public string DriverNumber { get; set; } = string.Empty;
            public string TrailerA { get; set; } = string.Empty;
            public string TrailerB { get; set; } = string.Empty;
            public int RemoteFacilityCode { get; set; }
            public int LocalFacilityCode { get; set; }
            public string RemoteFacilityName { get; set; } = string.Empty;
            public string LocalFacilityName { get; set; } = string.Empty;
            /// <summary>
            /// Quantity, the rates, RateVariance and the money fields are plain auto-properties;
            /// nothing in this class derives one from another, so Subtotal, VatAmount and
            /// TotalAmount are whatever the sender or the caller sets.
            /// </summary>
            public decimal Quantity { get; set; }
            public decimal UnitRate { get; set; }
            public decimal RemoteRate { get; set; }
            public decimal LocalContractRate { get; set; }
            public bool HasRateWarning { get; set; }
            public string RateWarningMessage { get; set; } = string.Empty;
            public decimal RateVariance { get; set; }
            public decimal Subtotal { get; set; }
            public decimal VatAmount { get; set; }
            /// <summary>
            /// VatPerc is the only money-related field with a non-zero default, 15, used when the
            /// item omits it.
            /// </summary>
            public decimal VatPerc { get; set; } = 15m;
            public decimal TotalAmount { get; set; }
            public int Odometer { get; set; }
            public string LoadWaybill { get; set; } = string.Empty;
            public string OffloadWaybill { get; set; } = string.Empty;
            public string DocketNo { get; set; } = string.Empty;
            public string PastelRef { get; set; } = string.Empty;
            public int FuelType { get; set; }
            public string FuelTypeName { get; set; } = string.Empty;
            /// <summary>
            /// LoadedFlag and OffloadedFlag are single-letter strings defaulting to "N".
            /// </summary>
            public string LoadedFlag { get; set; } = "N";
            public string OffloadedFlag { get; set; } = "N";
            public DateTime? AllocatedDate { get; set; }
            public DateTime? LoadedDate { get; set; }
            public DateTime? OffloadedDate { get; set; }
            public string LoadingSt1 { get; set; } = "00:00:00";
            public string LoadingEt1 { get; set; } = "00:00:00";
            public string OffloadingSt1 { get; set; } = "00:00:00";
            public string OffloadingEt1 { get; set; } = "00:00:00";
            public decimal LoadTare { get; set; }
            public decimal LoadGross { get; set; }
            public decimal LoadMass { get; set; }
            public decimal OffTare { get; set; }
            public decimal OffGross { get; set; }
            public decimal OffMass { get; set; }
            public int KiloReading { get; set; }
            public int KiloOffload { get; set; }
            public int TotalKilo { get; set; }
            public int Kms { get; set; }
            public DateTime? LoadingSt { get; set; }
            public DateTime? LoadingEt { get; set; }
            public DateTime? OffloadingSt { get; set; }
            public DateTime? OffloadingEt { get; set; }
            public DateTime? LoadingArrTime { get; set; }
            public DateTime? LoadingDepTime { get; set; }
            public DateTime? OffloadingArrTime { get; set; }
            public DateTime? OffloadingDepTime { get; set; }
            public DateTime? BookingDate { get; set; }
            public string BookingTime { get; set; } = "00:00:00";
            public DateTime? OffloadBookingDate { get; set; }
            public string OffloadBookingTime { get; set; } = "00:00:00";
            public string Driver2 { get; set; } = string.Empty;
            public string Memo { get; set; } = string.Empty;
            public string AddInfo1 { get; set; } = string.Empty;
            public string AddInfo2 { get; set; } = string.Empty;
            public string AddInfo3 { get; set; } = string.Empty;
            public string AddInfo4 { get; set; } = string.Empty;
            public string AddInfo5 { get; set; } = string.Empty;
            public string AddInfo6 { get; set; } = string.Empty;
            public string AddInfo7 { get; set; } = string.Empty;
            public string TripsheetNo { get; set; } = string.Empty;
            /// <summary>
            /// TripsheetPos starts at 1 rather than 0 when omitted.
            /// </summary>
            public int TripsheetPos { get; set; } = 1;
            /// <summary>
            /// Unlike the other list properties in this file, WashTypes has no initializer, so it
            /// is null unless the body supplies an array; readers of it must handle null.
            /// </summary>
            public List<WashbayDetailTypeDto> WashTypes { get; set; }
            public bool HasLink { get; set; }
            public bool HasReg { get; set; }
            public bool IsDuplicate { get; set; }
            public bool IsValid { get; set; }
            public string? InvalidReason { get; set; }
            public int ExistingLocalId { get; set; }
        }

        /// <summary>
        /// Reads prop as trimmed text. Missing, null or Undefined gives fallback. A JSON string
        /// gives its trimmed value, so "" stays "" rather than becoming fallback. Other kinds use
        /// JsonElement.ToString, so the number 12.50 comes back as "12.50". TryGetProperty throws
        /// InvalidOperationException if el is not a JSON object.
        /// </summary>
        internal static string Str(System.Text.Json.JsonElement el, string prop, string fallback = "")
        {
            // default(JsonValueKind) is Undefined, so this also covers an element that holds no
            // value.
            if (!el.TryGetProperty(prop, out var v) || v.ValueKind == System.Text.Json.JsonValueKind.Null || v.ValueKind == default)
            {
                return fallback;
            }

            if (v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return (v.GetString() ?? fallback).Trim();
            }

            // Non-string kinds (numbers, booleans, objects, arrays) are turned into text rather
            // than rejected.
            return v.ToString().Trim();
        }

        /// <summary>
        /// Same reading rules as Str, except that a missing value or a string that is empty after
        /// trimming returns null, so "   " becomes null. A number or boolean still comes back as
        /// text, never null.
        /// </summary>
        internal static string? StrNullable(System.Text.Json.JsonElement el, string prop)
        {
            if (!el.TryGetProperty(prop, out var v) || v.ValueKind == System.Text.Json.JsonValueKind.Null || v.ValueKind == default)
            {
                return null;
            }

            if (v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = (v.GetString() ?? string.Empty).Trim();
                return string.IsNullOrEmpty(s) ? null : s;
            }

            return v.ToString().Trim();
        }

        /// <summary>
        /// Reads prop as a decimal. A JSON number that fits decimal is returned as-is. A string is
        /// parsed with NumberStyles.Any and the invariant culture. A boolean, an unparseable string
        /// or a number too large for decimal returns fallback.
        /// </summary>
        internal static decimal Dec(System.Text.Json.JsonElement el, string prop, decimal fallback = 0m)
        {
            if (!el.TryGetProperty(prop, out var v) || v.ValueKind == System.Text.Json.JsonValueKind.Null || v.ValueKind == default)
            {
                return fallback;
            }

            if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetDecimal(out var d))
            {
                return d;
            }

            // With NumberStyles.Any and the invariant culture, the comma is a thousands separator
            // and surrounding spaces are allowed, so " 1,234.50 " parses to 1234.50.
            if (v.ValueKind == System.Text.Json.JsonValueKind.String && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d2))
            {
                return d2;
            }

            return fallback;
        }

        /// <summary>
        /// Reads prop as an int. A whole number in Int32 range is returned directly; a fractional
        /// number is rounded. A string must parse with int.TryParse, and anything else returns
        /// fallback.
        /// </summary>
        internal static int Int(System.Text.Json.JsonElement el, string prop, int fallback = 0)
        {
            if (!el.TryGetProperty(prop, out var v) || v.ValueKind == System.Text.Json.JsonValueKind.Null || v.ValueKind == default)
            {
                return fallback;
            }

            if (v.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                if (v.TryGetInt32(out var i))
                {
                    return i;
                }

                // Reached for fractions or numbers outside Int32 range. Math.Round uses banker's
                // rounding: 7.6 gives 8, 2.5 gives 2 and 3.5 gives 4. A whole number such as
                // 3000000000 fails TryGetInt32 and passes TryGetDecimal, so the cast throws
                // OverflowException.
                if (v.TryGetDecimal(out var d))
                {
                    return (int)Math.Round(d);
                }
            }

            // int.TryParse uses the current culture and integer style, so "12" and " 12 " give 12
            // while "12.0" falls through to fallback.
            if (v.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(v.GetString(), out var i2))
            {
                return i2;
            }

            return fallback;
        }

        // ── Local contract pricing helpers ────────────────────────────────────────

        private sealed class LocalContractPriceEntry
        {
            /// <summary>
            /// One local contract price row: an optional StartDate/EndDate validity window and
            /// several price columns (cost, sub, ded, spe, kms); Confirmed is a "Y"/"N"-style flag
            /// defaulting to "Y".
            /// </summary>
            public int ContractNo { get; set; }
            public int AutoNo { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public decimal CostPrice { get; set; }
            public decimal SubPrice { get; set; }
            public string Confirmed { get; set; } = "Y";
            public decimal DedPrice { get; set; }
            public decimal SpePrice { get; set; }
            public decimal KmsPrice { get; set; }
        }

        /// <summary>
        /// Pairs a remote wash type with a local wash type and price; this is the element type of
        /// IntakeOrderItemDto.WashTypes.
        /// </summary>
        public class WashbayDetailTypeDto
        {
            public int RemoteWashType { get; set; }
            public string WashTypeName { get; set; } = string.Empty;
            public int LocalWashType { get; set; }
            public decimal Price { get; set; }
        }

        // ── Diesel Onboarding DTOs ───────────────────────────────────────────────

        public class DieselOnboardingPreviewRequestDto
        {
            /// <summary>
            /// Same partner-by-id-or-code pattern as the loads request, with a StartDate/EndDate
            /// window and no Module field.
            /// </summary>
            public int? PartnerId { get; set; }
            public string? PartnerCode { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
        }

        public class DieselOnboardingCreateOrdersRequestDto
        {
            public int? PartnerId { get; set; }
            public string? PartnerCode { get; set; }
            /// <summary>
            /// Empty by default, so a body without "orders" yields no items.
            /// </summary>
            public List<DieselOnboardingCreateOrderItemDto> Orders { get; set; } = [];
        }

        public class DieselOnboardingCreateOrderItemDto
        {
            /// <summary>
            /// DepotCode is nullable, so an omitted local depot stays distinguishable from zero.
            /// RemoteDepotCode is a plain int and binds as 0 when omitted. OrderTime has no
            /// "08:00:00" default here, unlike the loads item.
            /// </summary>
            public string RemoteOrderNo { get; set; } = string.Empty;
            public string SelectedRegNo { get; set; } = string.Empty;
            public DateTime? OrderDate { get; set; }
            public string? OrderTime { get; set; }
            public int? DepotCode { get; set; }
            public int RemoteDepotCode { get; set; }
            public string? RemoteDepotName { get; set; }
            public int FuelType { get; set; }
            public decimal Litres { get; set; }
            public int Odometer { get; set; }
            public string? DocketNo { get; set; }
            public string? DriverNumber { get; set; }
        }

        private sealed class RemoteSupplierDieselTx
        {
            /// <summary>
            /// A remote diesel transaction holds the order number both as int and as string. It
            /// keeps order and invoice figures separately (OrderLiter/InvoiceLiters,
            /// OrderAmount/InvoiceAmount) alongside Effective fields that the caller fills in.
            /// Invoiced defaults to "N", and InvoiceDate is kept as text.
            /// </summary>
            public int RemoteOrderNo { get; set; }
            public string RemoteOrderNoStr { get; set; } = string.Empty;
            public DateTime OrderDate { get; set; }
            public string OrderTime { get; set; } = "08:00:00";
            public string HorseRegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public int RemoteDepotCode { get; set; }
            public string RemoteDepotName { get; set; } = string.Empty;
            public decimal OrderLiter { get; set; }
            public decimal InvoiceLiters { get; set; }
            public decimal EffectiveLitres { get; set; }
            public decimal SupplierUnitPrice { get; set; }
            public decimal OrderAmount { get; set; }
            public decimal InvoiceAmount { get; set; }
            public decimal EffectiveAmount { get; set; }
            public string Invoiced { get; set; } = "N";
            public string InvoiceNumber { get; set; } = string.Empty;
            public string InvoiceDate { get; set; } = string.Empty;
            public string DocketNo { get; set; } = string.Empty;
            public string PastelRef { get; set; } = string.Empty;
            public int Odometer { get; set; }
            public int FuelType { get; set; }
            public string DriverNumber { get; set; } = string.Empty;
            public int RemoteStSubOrderNo { get; set; }
            public string FuelTypeName { get; set; } = string.Empty;
        }

        private sealed class LocalPriceListEntry
        {
            /// <summary>
            /// A local fuel price-list row keyed by DepotCode and FuelType, with an optional
            /// FromDate/ToDate window; either end may be null.
            /// </summary>
            public int AutoNo { get; set; }
            public int DepotCode { get; set; }
            public DateTime? FromDate { get; set; }
            public DateTime? ToDate { get; set; }
            public decimal CostPrice { get; set; }
            public decimal StdPrice { get; set; }
            public decimal DedSubPrice { get; set; }
            public decimal SpecialPrice { get; set; }
            public int FuelType { get; set; }
        }

        // ── Washbay Onboarding DTOs ──────────────────────────────────────────────

        public class WashbayOnboardingPreviewRequestDto
        {
            /// <summary>
            /// Washbay preview request, identical in shape to the diesel preview request.
            /// </summary>
            public int? PartnerId { get; set; }
            public string? PartnerCode { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
        }

        public class WashbayOnboardingCreateOrdersRequestDto
        {
            public int? PartnerId { get; set; }
            public string? PartnerCode { get; set; }
            /// <summary>
            /// Empty by default, so a missing "orders" array gives zero washbay items.
            /// </summary>
            public List<WashbayOnboardingCreateOrderItemDto> Orders { get; set; } = [];
        }

        public class WashbayOnboardingWashTypeItemDto
        {
            /// <summary>
            /// Maps one remote wash type to a local one; RemoteWashTypeName is nullable and may be
            /// absent.
            /// </summary>
            public int RemoteWashType { get; set; }
            public string? RemoteWashTypeName { get; set; }
            public int LocalWashType { get; set; }
        }

        public class WashbayOnboardingTrailerItemDto
        {
            public string TrailerRegNo { get; set; } = string.Empty;
            /// <summary>
            /// TrailerPos defaults to 1 when the trailer entry omits it.
            /// </summary>
            public int TrailerPos { get; set; } = 1;
        }

        public class WashbayOnboardingCreateOrderItemDto
        {
            /// <summary>
            /// Both WashTypes and Trailers start empty, so a washbay item may carry neither; as
            /// with diesel, DepotCode is nullable while RemoteDepotCode defaults to 0.
            /// </summary>
            public string RemoteOrderNo { get; set; } = string.Empty;
            public string SelectedRegNo { get; set; } = string.Empty;
            public DateTime? OrderDate { get; set; }
            public int? DepotCode { get; set; }
            public int RemoteDepotCode { get; set; }
            public string? RemoteDepotName { get; set; }
            public string? DocketNo { get; set; }
            public string? Driver { get; set; }
            public List<WashbayOnboardingWashTypeItemDto> WashTypes { get; set; } = [];
            public List<WashbayOnboardingTrailerItemDto> Trailers { get; set; } = [];
        }

        private sealed class RemoteSupplierWashbayTx
        {
            /// <summary>
            /// A remote washbay transaction. Its wash types and trailers are value tuples rather
            /// than the DTOs above, and RemoteStSubOrderNo is a string here, whereas the diesel
            /// transaction uses an int. CInvoiced defaults to "N", while CInvExcl and
            /// EffectiveSupplierPrice are set by the caller.
            /// </summary>
            public int RemoteOrderNo { get; set; }
            public string RemoteOrderNoStr { get; set; } = string.Empty;
            public DateTime OrderDate { get; set; }
            public string HorseRegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public int RemoteDepotCode { get; set; }
            public string RemoteDepotName { get; set; } = string.Empty;
            public decimal DepotPrice { get; set; }
            public string CInvoiced { get; set; } = "N";
            public string CInvNo { get; set; } = string.Empty;
            public string CInvDate { get; set; } = string.Empty;
            public string DocketNo { get; set; } = string.Empty;
            public string Driver { get; set; } = string.Empty;
            public decimal Amount { get; set; }
            public string PastelRef { get; set; } = string.Empty;
            public string RemoteStSubOrderNo { get; set; } = string.Empty;
            public List<(int WashType, string WashTypeName)> WashTypes { get; set; } = [];
            public List<(string TrailerRegNo, int TrailerPos)> Trailers { get; set; } = [];
            public decimal CInvExcl { get; set; }
            public decimal EffectiveSupplierPrice { get; set; }
        }

        private sealed class LocalSupplierWashbayDepotRow
        {
            /// <summary>
            /// A local washbay depot row holding DepotName plus two precomputed normalized forms of
            /// it. StOnlineLink and StAutoCreate are "Y"/"N"-style flags defaulting to "N".
            /// HasPriceList records whether the depot has any price rows.
            /// </summary>
            public int DepotCode { get; set; }
            public string DepotName { get; set; } = string.Empty;
            public string NormalizedName { get; set; } = string.Empty;
            public string NormalizedStrippedName { get; set; } = string.Empty;
            public string StOnlineLink { get; set; } = "N";
            public string StAutoCreate { get; set; } = "N";
            public string StSupplier { get; set; } = string.Empty;
            public int StDepotCode { get; set; }
            public bool HasPriceList { get; set; }
        }

        private sealed class LocalWashTypeLinkRow
        {
            /// <summary>
            /// Links a local wash type at a local depot to a supplier wash type at a supplier depot
            /// under SupplierCode, with the local wash type's display name.
            /// </summary>
            public int DepotCode { get; set; }
            public int LocalWashType { get; set; }
            public int SupplierWashType { get; set; }
            public int SupplierDepotCode { get; set; }
            public string LocalWashTypeName { get; set; } = string.Empty;
            public string SupplierCode { get; set; } = string.Empty;
        }

        private sealed class LocalWashbayPriceEntry
        {
            /// <summary>
            /// A local washbay price row keyed by DepotCode and WashType, with an optional date
            /// window, four price columns and PriceConfirmed defaulting to "Y".
            /// </summary>
            public int AutoNo { get; set; }
            public int DepotCode { get; set; }
            public int WashType { get; set; }
            public DateTime? FromDate { get; set; }
            public DateTime? ToDate { get; set; }
            public decimal CostPrice { get; set; }
            public decimal StdPrice { get; set; }
            public decimal DebSubPrice { get; set; }
            public decimal SpecialPrice { get; set; }
            public string PriceConfirmed { get; set; } = "Y";
            public string WashTypeName { get; set; } = string.Empty;
        }

        private sealed class LocalWashbaySubPriceOverride
        {
            /// <summary>
            /// A sub-price override for one depot and wash type under a SubCode, valid within an
            /// optional FromDate/ToDate window.
            /// </summary>
            public int DepotCode { get; set; }
            public int WashType { get; set; }
            public DateTime? FromDate { get; set; }
            public DateTime? ToDate { get; set; }
            public decimal SubPrice { get; set; }
            public string SubCode { get; set; } = string.Empty;
        }

        private sealed class WashbayMappingCatalog
        {
            /// <summary>
            /// All five collections start empty rather than null, so readers can enumerate or look
            /// them up without null checks. PricelistByDepot groups price rows by depot code, and
            /// LocalWashTypeNames maps wash type codes to names.
            /// </summary>
            public List<LocalSupplierWashbayDepotRow> Depots { get; set; } = [];
            public List<LocalWashTypeLinkRow> WashTypeLinks { get; set; } = [];
            public Dictionary<int, List<LocalWashbayPriceEntry>> PricelistByDepot { get; set; } = [];
            public List<LocalWashbaySubPriceOverride> SubPriceOverrides { get; set; } = [];
            public Dictionary<int, string> LocalWashTypeNames { get; set; } = [];
        }
    }
}
