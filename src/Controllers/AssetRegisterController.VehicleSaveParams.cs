/*
 * Turns a vehicle save request into named Dapper query parameters, filling absent free-text fields
 * with empty strings and storing yes/no flags as "Y" or "N". The registration number and company
 * code come from the caller rather than from the request body. The resulting parameter set holds
 * no state between calls.
 */
namespace Talnomex.Dashboard.Backend.Controllers;

using System;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

public partial class AssetRegisterController : ControllerBase
{
    /// <summary>
    /// Text fields are trimmed, and null becomes empty, so the database never receives null for
    /// them. Dates, codes and numeric amounts are passed through unchanged with no defaulting.
    /// Dapper binds each entry by name, so renaming a key changes which placeholder it fills.
    /// </summary>
    private static DynamicParameters MapParams(VehicleSaveDto dto, string regNo, string companyCode)
    {
        DynamicParameters p = new ();
        // regNo is used as given, not trimmed or checked here, so the caller decides its final
        // form.
        p.Add("RegistrationNo",     regNo);
        p.Add("FleetNo",            dto.FleetNo?.Trim()            ?? string.Empty);
        p.Add("Controller",         dto.Controller?.Trim()         ?? string.Empty);
        p.Add("AssistantController",dto.AssistantController?.Trim() ?? string.Empty);
        p.Add("CompanyCode",        companyCode);
        // An explicit quantity wins; otherwise the length of the compartment list is used, and 0
        // if both are absent. For example, CompartmentQty null with a three-item Compartments list
        // gives 3.
        p.Add("CompQty",            dto.CompartmentQty ?? dto.Compartments?.Count ?? 0);
        p.Add("CofDate",            dto.CofDate);
        p.Add("VinNo",              dto.VinNo?.Trim()    ?? string.Empty);
        p.Add("EngineNo",           dto.EngineNo?.Trim() ?? string.Empty);
        p.Add("Make",               dto.Make?.Trim()     ?? string.Empty);
        p.Add("Model",              dto.Model?.Trim()    ?? string.Empty);
        p.Add("ManYear",            dto.ManYear);
        p.Add("CategoryCode",       dto.CategoryCode);
        p.Add("SiteCode",           dto.SiteCode);
        p.Add("VehGroupCode",       dto.VehGroupCode);
        p.Add("CostGroupCode",      dto.CostGroupCode);
        p.Add("TankSize",           dto.TankSize);
        p.Add("FuelType",           dto.FuelType);
        p.Add("InsuranceInventory", dto.InsuranceInventory?.Trim() ?? string.Empty);
        p.Add("DriveCamUnitNo",     dto.DriveCamUnitNo?.Trim()     ?? string.Empty);
        // Only a value equal to "Y" after trimming, in any case, counts as yes. So " y " gives
        // "Y", while null, "Yes" or "1" all give "N".
        p.Add("HasBlower",          string.Equals(dto.HasBlower?.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N");
        p.Add("BlowerMakeModel",    dto.BlowerMakeModel?.Trim()    ?? string.Empty);
        // A capacity of zero or less is replaced by the default of 100. For example, 0 becomes 100
        // and 250 stays 250.
        p.Add("BlowerTankCapacity", dto.BlowerTankCapacity > 0 ? dto.BlowerTankCapacity : 100);
        // Negative hour readings are clamped to 0, while 0 and positive values pass through
        // unchanged.
        p.Add("BlowerCurrentHours", dto.BlowerCurrentHours  >= 0 ? dto.BlowerCurrentHours : 0);
        p.Add("DriveCamExpDate",    dto.DriveCamExpDate);
        p.Add("TrackingUnitNo",     dto.TrackingUnitNo?.Trim()     ?? string.Empty);
        p.Add("TrackingExpDate",    dto.TrackingExpDate);
        p.Add("BackupUnitNo",       dto.BackupUnitNo?.Trim()       ?? string.Empty);
        p.Add("BackupExpDate",      dto.BackupExpDate);
        p.Add("TareWeight",         dto.TareWeight);
        p.Add("PowerOutput",        dto.PowerOutput);
        p.Add("Gvm",                dto.Gvm);
        p.Add("Gcm",                dto.Gcm);
        // These booleans always map to exactly "Y" or "N", in the same format as HasBlower.
        p.Add("DangerousGoods",     dto.DangerousGoods  ? "Y" : "N");
        p.Add("Suspended",          dto.Suspended       ? "Y" : "N");
        p.Add("FuelManManual",      dto.FuelManManual   ? "Y" : "N");
        p.Add("Pbs",                dto.Pbs             ? "Y" : "N");
        p.Add("TrailerA",           dto.TrailerA?.Trim() ?? string.Empty);
        p.Add("TrailerB",           dto.TrailerB?.Trim() ?? string.Empty);
        p.Add("PurchDate",          dto.PurchDate);
        p.Add("Supplier",           dto.Supplier?.Trim()  ?? string.Empty);
        p.Add("PurchRef",           dto.PurchRef?.Trim()  ?? string.Empty);
        p.Add("PurchPrice",         dto.PurchPrice);
        p.Add("SellDate",           dto.SellDate);
        p.Add("Buyer",              dto.Buyer?.Trim()     ?? string.Empty);
        p.Add("BuyContact",         dto.BuyContact?.Trim()?? string.Empty);
        p.Add("SellRef",            dto.SellRef?.Trim()   ?? string.Empty);
        p.Add("SellPrice",          dto.SellPrice);
        p.Add("FinHouseNo",         dto.FinHouseNo);
        p.Add("FinHouseAccNo",      dto.FinHouseAccNo?.Trim() ?? string.Empty);
        p.Add("InterestRate",       dto.InterestRate);
        p.Add("PaymentTerm",        dto.PaymentTerm);
        p.Add("FirstPaymentDate",   dto.FirstPaymentDate);
        p.Add("AnnualLicCost",      dto.AnnualLicCost);
        p.Add("MonthlyFinCost",     dto.MonthlyFinCost);
        p.Add("InsuranceCost",      dto.InsuranceCost);
        p.Add("GitCost",            dto.GitCost);
        p.Add("TrackingCost",       dto.TrackingCost);
        p.Add("CameraCost",         dto.CameraCost);
        p.Add("ServiceCost",        dto.ServiceCost);
        p.Add("TyreCost",           dto.TyreCost);
        return p;
    }
}
