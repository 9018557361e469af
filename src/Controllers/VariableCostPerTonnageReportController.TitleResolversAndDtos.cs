/*
 * Builds the headers and the per-load text for a variable cost per tonnage transport report. One
 * static method turns an operational group code and description into a report title and version
 * code. Another assembles a load's debtor account, debtor name, delivery city and commodity from
 * raw database values, and falls back to a fixed table keyed by contract number when the name or
 * city comes out blank. Two small formatters trim, title-case and length-cap the text those
 * resolvers return. The nested classes carry the group lookups, contract lookups, per-load rows
 * and per-debtor totals the controller works with.
 */
using System.Globalization;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class VariableCostPerTonnageReportController : ControllerBase
{
    // ---------------------------------------------------------
    // UNIVERSAL REPORT TITLE RESOLVER
    // ---------------------------------------------------------
    private static (string Title, string Version) ResolveReportHeaderForGroup(int groupCode, string? groupDescription)
    {
        // A null description is treated as empty and trimmed. Comparisons use an upper-cased copy,
        // so matching ignores case while the titles keep the caller's own spelling.
        string desc = (groupDescription ?? string.Empty).Trim();
        string upperDesc = desc.ToUpperInvariant();

        // The three named descriptions are checked before the group-code test, so code 0 with
        // description "MOL" still gets version 514. Example: " powerville " trims to "powerville"
        // and yields the 511 title with "(powerville)" inside it.
        if (upperDesc == "MOL")
            return ("514 LD Driefontein - Transport Summary", "514");

        if (upperDesc == "POWERVILLE")
            return ($"511 LD Powerville ({desc}) - Transport Summary", "511");

        if (upperDesc == "DANIELSKUIL")
            return ($"512 Northgate Danielskuil ({desc}) - Transport Summary", "512");

        // Group code 0, a blank description or the literal all-groups text each map to the
        // combined report with version "ALL".
        if (groupCode == 0 || string.IsNullOrWhiteSpace(desc) || upperDesc == "ALL OPERATIONAL GROUPS")
            return ("All Operational Groups - Transport Summary", "ALL");

        // Any other group uses its description as the title and a version built from the code. For
        // example, code 7 with "North" gives "North - Transport Summary" and "GRP-7".
        return ($"{desc} - Transport Summary", $"GRP-{groupCode}");
    }

    // ---------------------------------------------------------
    // UNIVERSAL JDE DEBTOR & DESTINATION RESOLVER
    // ---------------------------------------------------------
    private static (string AccountNo, string JdeName, string City, string Commodity) ResolveJdeDebtorAndDestination(
        int contractNo, string? contractName, string? contractShortDesc, 
        string? clientCode, string? clientName, 
        string? rawCity, string? rawOffloadPoint, string? rawCommodity)
    {
        // 1. Start with raw DB values
        string accountNo = !string.IsNullOrWhiteSpace(clientCode) ? clientCode.Trim() : (contractNo > 0 ? contractNo.ToString() : "N/A");
        
        // JDE Debtor Name (Max 30 chars)
        string jdeName = !string.IsNullOrWhiteSpace(clientName) ? FormatCleanName(clientName) :
                         (!string.IsNullOrWhiteSpace(contractName) ? FormatCleanName(contractName) :
                         (!string.IsNullOrWhiteSpace(rawOffloadPoint) ? FormatCleanName(rawOffloadPoint) : string.Empty));
        
        // Title Case City (Max 12 chars)
        string city = !string.IsNullOrWhiteSpace(rawCity) ? FormatTitleCase(rawCity) : FormatTitleCase(rawOffloadPoint);
        // Title-casing runs before the 12-character cut, and the cut result is trimmed again, so
        // "SOUTH INDUSTRIAL AREA" becomes "South Indust". A blank city together with a blank
        // offload point leaves an empty string, which triggers the fallback below.
        if (city.Length > 12) city = city.Substring(0, 12).Trim();

        // Commodity standard (MOL -> MOLB, else raw or short desc)
        string commodity = !string.IsNullOrWhiteSpace(rawCommodity) && !rawCommodity.Equals("NONE", StringComparison.OrdinalIgnoreCase) 
            ? (rawCommodity.Equals("MOL", StringComparison.OrdinalIgnoreCase) ? "MOLB" : rawCommodity.Trim()) 
            : (!string.IsNullOrWhiteSpace(contractShortDesc) ? contractShortDesc.Trim() : "-");

        // 2. SUPREME OVERRIDE: Use explicit mapping if DB data is missing
        if (string.IsNullOrWhiteSpace(jdeName) || string.IsNullOrWhiteSpace(city))
        {
            (string fAcc, string fName, string fCity, string fComm) = contractNo switch
            {
                415 => ("560560", "Stonebrook Minerals (Pty)", "Westonaria", "MOLB"),
                417 => ("562510", "Kestrel Metals - Site 2 MOLB", "Carletonvi", "MOLB"),
                414 => ("563471", "Oakridge - Ore - Shaft A -De", "Randfontei", "MOLB"),
                416 => ("565782", "Bluefield - Site 1 MOLB Met", "Carletonvi", "MOLB"),
                479 => ("563472", "Oakridge - Ore - Shaft B -De", "Carletonvi", "MOLB"),
                _ => (accountNo, jdeName, city, commodity)
            };

            // Fallback values only fill gaps. For contract 415 with no client code, the
            // contract-number account "415" gives way to the fixed account, while a supplied
            // client code is always kept. For contracts outside the table the switch returns the
            // current values, so these assignments change nothing.
            if (string.IsNullOrWhiteSpace(clientCode)) accountNo = fAcc;
            if (string.IsNullOrWhiteSpace(jdeName)) jdeName = fName;
            if (string.IsNullOrWhiteSpace(city)) city = fCity;
            // Commodity is replaced only when it holds the "-" placeholder, meaning neither a
            // usable raw commodity nor a contract short description was found.
            if (commodity == "-") commodity = fComm;
        }

        // The account is never empty here: it is the trimmed client code, the contract number or
        // "N/A". Name and city can still be empty for contracts not in the table.
        return (accountNo, jdeName, city, commodity);
    }

    private static string FormatTitleCase(string? input)
    {
        // Null or blank input gives an empty string, which the resolver treats as a missing city.
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        // Lower-casing first matters because TextInfo.ToTitleCase leaves words that are entirely
        // upper case unchanged. The invariant culture keeps the result independent of the server's
        // locale.
        string lower = input.Trim().ToLowerInvariant();
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(lower);
    }

    private static string FormatCleanName(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        // The result is cut to 30 characters and trimmed again, so it can end up shorter than 30
        // when the cut lands just after a space.
        string clean = input.Trim();
        // Enforce strict 30-character limit for spreadsheet integrity
        if (clean.Length > 30) return clean.Substring(0, 30).Trim();
        return clean;
    }

    /// <summary>
    /// Lookup entry for one operational group. It holds a code and description, a title and
    /// version, a load count, and the earliest and latest load dates kept as nullable strings.
    /// </summary>
    public class OperationalGroupLookupDto
    {
        public int Code { get; set; }
        public string Description { get; set; } = string.Empty;
        public string ReportTitle { get; set; } = string.Empty;
        public string ReportVersion { get; set; } = string.Empty;
        public int LoadCount { get; set; }
        public string? MinLoadDate { get; set; }
        public string? MaxLoadDate { get; set; }
    }

    /// <summary>
    /// Lookup entry for one contract, with its debtor fields, a vehicle group, a display name and
    /// the number of loads.
    /// </summary>
    public class ContractLookupDto
    {
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = string.Empty;
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public string DebtorsNumber { get; set; } = string.Empty;
        public int VehGroup { get; set; }
        public string DebtorDisplayName { get; set; } = string.Empty;
        public int LoadCount { get; set; }
    }

    /// <summary>
    /// One load on the report, kept flat with one property per column. String fields default to
    /// empty rather than null.
    /// </summary>
    public class VariableCostPerTonnageRowDto
    {
        public int LoadConNo { get; set; }
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = string.Empty;
        
        // Debtor / Client Details
        public string ClientCode { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        
        // Grouping Display
        public int OperationalGroupCode { get; set; }
        public string OperationalGroupName { get; set; } = string.Empty;

        // Core Transaction Data
        public string DebtorsNumber { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DeliveryCity { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        
        // Date formats
        public string LoadDate { get; set; } = string.Empty;
        public string LoadDateFormatted { get; set; } = string.Empty;
        
        // Loads Table Specifics
        public string DeliveryNoteNo { get; set; } = string.Empty;
        public string IntecNumber { get; set; } = string.Empty;
        
        public string ActualShip { get; set; } = string.Empty;
        public string ActualShipFormatted { get; set; } = string.Empty;
        
        public string PoNumber { get; set; } = string.Empty;
        public string OrderNumber { get; set; } = string.Empty;
        public string ManualDeliveryNo { get; set; } = string.Empty;
        public string NoRcpt { get; set; } = string.Empty;
        public string OffloadPoint { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        
        public string TruckRegNo { get; set; } = string.Empty;
        public string TruckFleetNo { get; set; } = string.Empty;
        public string TrailerARegNo { get; set; } = string.Empty;
        public string TrailerAFleetNo { get; set; } = string.Empty;
        
        // Financials
        public decimal Quantity { get; set; }
        /// <summary>
        /// Defaults to "N" when no value is assigned.
        /// </summary>
        public string StrateRate { get; set; } = "N";
        public decimal FixedRate { get; set; }
        public decimal Adjustment { get; set; }
        public decimal ExtraCosts { get; set; }
        public decimal TotalAmount { get; set; }
    }

    /// <summary>
    /// Totals for one debtor and contract across its loads. AverageRate is stored as given, not
    /// computed by this class.
    /// </summary>
    public class DebtorBreakdownDto
    {
        public string DebtorsNumber { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DeliveryCity { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        
        public int ContractNo { get; set; }
        public string ContractName { get; set; } = string.Empty;
        public int TotalLoads { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal AverageRate { get; set; }
        public decimal TotalAdjustment { get; set; }
        public decimal TotalExtraCosts { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
