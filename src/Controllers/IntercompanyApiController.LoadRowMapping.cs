/*
 * Turns one dynamically typed load row into an anonymous object whose PascalCase properties hold
 * trimmed text, parsed numbers and formatted dates and times. Numeric columns go through
 * ParseApiSafeInt or ParseApiSafeDecimal, and date and time columns go through one of three
 * formatting helpers. The whole result is built in a single expression, so the mapping keeps no
 * state between rows.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Polly;
using Polly.Extensions.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyApiController : ControllerBase
{
    /// <summary>
    /// Because r is dynamic, each member access and helper call is bound at run time, and the
    /// result is typed as object. Mixed-case names such as EffectiveOrderDate, ContractName, Tons,
    /// SinvRate and Status are read exactly as written, beside the upper-case columns. The CORDERNO
    /// column is exposed as CustomerOrderNo.
    /// </summary>
    private object MapIntercompanyRow(dynamic r)
    {
        // For text fields, the value after the first ?? is used only when the member is null. A
        // blank value such as ALLOCATED = "  " trims to "" rather than "Y". The trailing ?? covers
        // a null result from Convert.ToString. Most numeric parses pass 0 or 0m as their second
        // argument, but TripSheetPos passes 1 and Tons passes 34.00m. Date-only columns go to
        // FormatApiValidDate and timestamp columns to FormatApiValidDateTime. The columns ending
        // in 1 and the booking-time columns go to FormatApiSafeTime.
        return new
        {
            LoadConNo = ParseApiSafeInt(r.LOADCONNO, 0),
            Allocated = Convert.ToString(r.ALLOCATED ?? "Y")?.Trim() ?? "Y",
            Loaded = Convert.ToString(r.LOADED ?? "N")?.Trim() ?? "N",
            Offloaded = Convert.ToString(r.OFFLOADED ?? "N")?.Trim() ?? "N",
            AllocatedDate = FormatApiValidDate(r.ALLOCATEDDATE),
            LoadedDate = FormatApiValidDate(r.LOADEDDATE),
            OffloadedDate = FormatApiValidDate(r.OFFLOADEDDATE),
            EffectiveOrderDate = FormatApiValidDate(r.EffectiveOrderDate),
            RegNo = Convert.ToString(r.REGNO ?? "")?.Trim() ?? "",
            FleetNo = Convert.ToString(r.FLEETNO ?? "")?.Trim() ?? "",
            Driver = Convert.ToString(r.DRIVER ?? "")?.Trim() ?? "",
            Driver2 = Convert.ToString(r.DRIVER2 ?? "")?.Trim() ?? "",
            TrailerA = Convert.ToString(r.TRAILERA ?? "")?.Trim() ?? "",
            TrailerB = Convert.ToString(r.TRAILERB ?? "")?.Trim() ?? "",
            LoadTare = ParseApiSafeDecimal(r.LOADTARE, 0m),
            LoadGross = ParseApiSafeDecimal(r.LOADGROSS, 0m),
            LoadMass = ParseApiSafeDecimal(r.LOADMASS, 0m),
            OffTare = ParseApiSafeDecimal(r.OFFTARE, 0m),
            OffGross = ParseApiSafeDecimal(r.OFFGROSS, 0m),
            OffMass = ParseApiSafeDecimal(r.OFFMASS, 0m),
            KiloReading = ParseApiSafeInt(r.KILOREADING, 0),
            KiloOffload = ParseApiSafeInt(r.KILOOFFLOAD, 0),
            Kms = ParseApiSafeInt(r.KMS, 0),
            LoadingSt = FormatApiValidDateTime(r.LOADINGST),
            LoadingEt = FormatApiValidDateTime(r.LOADINGET),
            OffloadingSt = FormatApiValidDateTime(r.OFFLOADINGST),
            OffloadingEt = FormatApiValidDateTime(r.OFFLOADINGET),
            LoadingSt1 = FormatApiSafeTime(r.LOADINGST1),
            LoadingEt1 = FormatApiSafeTime(r.LOADINGET1),
            OffloadingSt1 = FormatApiSafeTime(r.OFFLOADINGST1),
            OffloadingEt1 = FormatApiSafeTime(r.OFFLOADINGET1),
            LoadingArrTime = FormatApiValidDateTime(r.LOADINGARRTIME),
            LoadingDepTime = FormatApiValidDateTime(r.LOADINGDEPTIME),
            OffloadingArrTime = FormatApiValidDateTime(r.OFFLOADINGARRTIME),
            OffloadingDepTime = FormatApiValidDateTime(r.OFFLOADINGDEPTIME),
            BookingDate = FormatApiValidDate(r.BOOKINGDATE),
            BookingTime = FormatApiSafeTime(r.BOOKINGTIME),
            OffloadBookingDate = FormatApiValidDate(r.OFFLOADBOOKINGDATE),
            OffloadBookingTime = FormatApiSafeTime(r.OFFLOADBOOKINGTIME),
            Memo = Convert.ToString(r.MEMO ?? "")?.Trim() ?? "",
            AddInfo1 = Convert.ToString(r.ADDINFO1 ?? "")?.Trim() ?? "",
            AddInfo2 = Convert.ToString(r.ADDINFO2 ?? "")?.Trim() ?? "",
            AddInfo3 = Convert.ToString(r.ADDINFO3 ?? "")?.Trim() ?? "",
            AddInfo4 = Convert.ToString(r.ADDINFO4 ?? "")?.Trim() ?? "",
            AddInfo5 = Convert.ToString(r.ADDINFO5 ?? "")?.Trim() ?? "",
            AddInfo6 = Convert.ToString(r.ADDINFO6 ?? "")?.Trim() ?? "",
            AddInfo7 = Convert.ToString(r.ADDINFO7 ?? "")?.Trim() ?? "",
            TripSheetNo = Convert.ToString(r.TRIPSHEETNO ?? "")?.Trim() ?? "",
            TripSheetPos = ParseApiSafeInt(r.TRIPSHEETPOS, 1),
            ContractNo = ParseApiSafeInt(r.CONTRACTNO, 0),
            ContractName = Convert.ToString(r.ContractName ?? "")?.Trim() ?? "",
            Tons = ParseApiSafeDecimal(r.Tons, 34.00m),
            SinvRate = ParseApiSafeDecimal(r.SinvRate, 0m),
            OffloadWaybill = Convert.ToString(r.OFFLOADWAYBILL ?? "")?.Trim() ?? "",
            LoadWaybill = Convert.ToString(r.LOADWAYBILL ?? "")?.Trim() ?? "",
            DocketNo = Convert.ToString(r.DOCKETNO ?? "")?.Trim() ?? "",
            CustomerOrderNo = Convert.ToString(r.CORDERNO ?? "")?.Trim() ?? "",
            Status = Convert.ToString(r.Status ?? "Allocated")?.Trim() ?? "Allocated"
        };
    }
}
