/*
 * Maps price type codes 0–4 to display labels and to the price each code selects from a set of
 * candidate prices; other codes get a generic label and a zero price.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models.DTOs;
using Talnomex.Dashboard.Backend.Models.Requests;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TfnController : ControllerBase
{
    private static string GetPriceTypeLabel(int priceType) => priceType switch
    {
        0 => "Cost Price",
        1 => "Standard Price",
        2 => "Dedicated Sub Price",
        3 => "Special Price",
        4 => "Custom (Cost + Markup)",
        _ => $"Type {priceType}"
    };

    private static decimal ResolvePriceForType(int effectivePriceType, decimal effectiveCustomPrice,
        decimal costPrice, decimal stdPrice, decimal dedSubPrice, decimal specialPrice)
    {
        // Prices that are zero or negative resolve to 0. Type 4 adds the custom amount to the cost
        // price only when cost is positive: cost 1.50 plus 0.25 gives 1.75, but cost 0 gives 0
        // whatever the markup.
        return effectivePriceType switch
        {
            0 => costPrice > 0 ? costPrice : 0m,
            1 => stdPrice > 0 ? stdPrice : 0m,
            2 => dedSubPrice > 0 ? dedSubPrice : 0m,
            3 => specialPrice > 0 ? specialPrice : 0m,
            4 => costPrice > 0 ? costPrice + effectiveCustomPrice : 0m,
            _ => 0m
        };
    }
}
