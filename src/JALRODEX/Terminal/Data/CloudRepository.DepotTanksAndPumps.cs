/*
 * Loads a depot's tanks and pumps through a shared database connection, and splits a shift's
 * payments into diesel and wash groups to fill a reconciliation's counts and totals. The fetch
 * awaits a schema step on the same connection before querying. The split sorts payments first by
 * module, then by payment type and sub code.
 */
using System.Data;
using System.Text.Json;
using JALRODEX.Terminal.Core.Models;
using Dapper;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    /// <summary>
    /// A null depotCode falls back to the configured depot code from settings.
    /// </summary>
    public async Task<DepotTanksAndPumpsResponse?> GetDepotTanksAndPumpsAsync(int? depotCode = null)
    {
        // The connection is disposed only after the awaited internal query finishes.
        using var conn = CreateConnection();
        // Runs on the same connection and finishes before the query starts.
        await EnsureWashbayAuthorizedSchemaAsync(conn);
        var effectiveDepotCode = depotCode ?? _settings.DepotCode;
        return await GetDepotTanksAndPumpsInternalAsync(conn, effectiveDepotCode);
    }

    /// <summary>
    /// Only writes fields on recon and leaves payments unchanged. Example: a CASH diesel payment of
    /// 100 for 50 L and an ACCOUNT one with sub code " 999999 " of 200 for 80 L give 2 orders, 130
    /// L, 300 revenue, own fleet 1/200/80 L and cash 1/100.
    /// </summary>
    private static void PopulateDepartmentBreakdown(ShiftReconciliation recon, List<WashbayDepotPayment> payments)
    {
        var diesel = payments.Where(p =>
            string.Equals(p.SystemModule?.Trim(), "DIESEL", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.SystemModule?.Trim(), "FUEL", StringComparison.OrdinalIgnoreCase)).ToList();

        // This is the exact complement of the diesel group, so a null or unknown SystemModule
        // lands in wash.
        var wash = payments.Where(p =>
            !string.Equals(p.SystemModule?.Trim(), "DIESEL", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(p.SystemModule?.Trim(), "FUEL", StringComparison.OrdinalIgnoreCase)).ToList();

        // PaymentType is compared untrimmed, while SubCode is trimmed. An ACCOUNT payment with a
        // null sub code counts as account, not own fleet. Payments of any other type still count
        // toward group totals but fall into no bucket.
        var diesAccount = diesel.Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase)).ToList();
        var diesOwnFleet = diesel.Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) && string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase)).ToList();
        var diesCash = diesel.Where(p => string.Equals(p.PaymentType, "CASH", StringComparison.OrdinalIgnoreCase)).ToList();
        var diesCard = diesel.Where(p => string.Equals(p.PaymentType, "CARD", StringComparison.OrdinalIgnoreCase)).ToList();

        recon.DieselOrdersCount = diesel.Count;
        recon.DieselLitersTotal = diesel.Sum(p => p.Liters);
        recon.DieselTotalRevenue = diesel.Sum(p => p.AmountIncl);
        // The fuel fields take the same values as the diesel totals.
        recon.FuelLitersDispensed = recon.DieselLitersTotal;
        recon.FuelTotalAmount = recon.DieselTotalRevenue;

        recon.DieselAccountCount = diesAccount.Count;
        recon.DieselAccountTotal = diesAccount.Sum(p => p.AmountIncl);
        recon.DieselOwnFleetCount = diesOwnFleet.Count;
        recon.DieselOwnFleetTotal = diesOwnFleet.Sum(p => p.AmountIncl);
        recon.DieselOwnFleetLiters = diesOwnFleet.Sum(p => p.Liters);
        recon.DieselCashCount = diesCash.Count;
        recon.DieselCashTotal = diesCash.Sum(p => p.AmountIncl);
        recon.DieselCardCount = diesCard.Count;
        recon.DieselCardTotal = diesCard.Sum(p => p.AmountIncl);

        var washAccount = wash.Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) && !string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase)).ToList();
        var washOwnFleet = wash.Where(p => string.Equals(p.PaymentType, "ACCOUNT", StringComparison.OrdinalIgnoreCase) && string.Equals(p.SubCode?.Trim(), "999999", StringComparison.OrdinalIgnoreCase)).ToList();
        var washCash = wash.Where(p => string.Equals(p.PaymentType, "CASH", StringComparison.OrdinalIgnoreCase)).ToList();
        var washCard = wash.Where(p => string.Equals(p.PaymentType, "CARD", StringComparison.OrdinalIgnoreCase)).ToList();

        recon.WashOnlyOrdersCount = wash.Count;
        // Only the overall wash totals split into excl, VAT and incl amounts. The wash buckets
        // below sum AmountIncl only.
        recon.WashOnlyTotalExcl = wash.Sum(p => p.AmountExcl);
        recon.WashOnlyTotalVat = wash.Sum(p => p.VatAmount);
        recon.WashOnlyTotalRevenue = wash.Sum(p => p.AmountIncl);

        recon.WashOnlyAccountCount = washAccount.Count;
        recon.WashOnlyAccountTotal = washAccount.Sum(p => p.AmountIncl);
        recon.WashOnlyOwnFleetCount = washOwnFleet.Count;
        recon.WashOnlyOwnFleetTotal = washOwnFleet.Sum(p => p.AmountIncl);
        recon.WashOnlyCashCount = washCash.Count;
        recon.WashOnlyCashTotal = washCash.Sum(p => p.AmountIncl);
        recon.WashOnlyCardCount = washCard.Count;
        recon.WashOnlyCardTotal = washCard.Sum(p => p.AmountIncl);
    }
}
