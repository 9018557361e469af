/*
 * Resolves an account code into a display name, a type label and the list of account codes that
 * share its scope, reading through the caller's connection and transaction. Customer lookups try
 * the clients table first and fall back to subgeneralinfo, treating a match there as a
 * sub-contractor debtor. Supplier lookups read subgeneralinfo only and collect no linked codes.
 * The Links list always starts with the trimmed input code when it is not blank, followed by any
 * linked codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Infrastructure;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AccountAllocationController : ControllerBase
    {
        /// <summary>
        /// Linked codes are appended only when non-blank and not already present under a
        /// case-insensitive comparison, so the list never holds duplicates that differ only by
        /// case.
        /// </summary>
        private async Task<(string Code, string Name, string Type, List<string> Links)> ResolveAccountScopeAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tran, string accountCode, bool isCustomer)
        {
            // A null or blank code leaves codes empty, but the lookups below still run with an
            // empty parameter.
            string cleanCode = (accountCode ?? "").Trim();
            var codes = new List<string>();
            if (!string.IsNullOrWhiteSpace(cleanCode))
            {
                codes.Add(cleanCode);
            }

            // When no row matches, the name falls back to the trimmed code itself.
            string accountName = cleanCode;
            string typeLabel = isCustomer ? "Customer" : "Supplier";

            if (isCustomer)
            {
                // Both sides are trimmed so padded stored codes still match. The LEFT JOIN with
                // COALESCE gives DebType 0 for clients without a clients_info row.
                var client = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        TRIM(c.DEB_CODE) AS DebCode,
                        COALESCE(TRIM(c.DEB_NAME), '') AS DebName,
                        COALESCE(ci.DEB_TYPE, 0) AS DebType
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    WHERE TRIM(c.DEB_CODE) = @Code
                    LIMIT 1;", new { Code = cleanCode }, transaction: tran);

                if (client != null)
                {
                    accountName = Convert.ToString(client.DebName ?? cleanCode);
                    int debType = Convert.ToInt32(client.DebType ?? 0);
                    // DebType 1 and 2 get their own labels. Any other value, including the default
                    // 0, is labelled a transport or trade customer.
                    typeLabel = debType == 1 ? "Diesel Debtor" : debType == 2 ? "Maintenance Debtor" : "Transport / Trade Customer";

                    if (debType == 1) // Diesel Debtor
                    {
                        // This is a reverse lookup: it finds the creditor whose DieselLinkAccount
                        // points at this debtor. For example, debtor D100 with creditor C200
                        // holding DieselLinkAccount D100 yields Links [D100, C200].
                        string? dieselLinkCr = await conn.ExecuteScalarAsync<string>("SELECT TRIM(CRNUMBER) FROM subgeneralinfo WHERE TRIM(DieselLinkAccount) = @Code LIMIT 1;", new { Code = cleanCode }, transaction: tran);
                        if (!string.IsNullOrWhiteSpace(dieselLinkCr) && !codes.Contains(dieselLinkCr.Trim(), StringComparer.OrdinalIgnoreCase))
                        {
                            codes.Add(dieselLinkCr.Trim());
                        }
                    }
                    else if (debType == 2) // Maintenance Debtor
                    {
                        // Same reverse lookup through MaintenanceLinkAccount. Only the first
                        // matching creditor is taken because of LIMIT 1.
                        string? maintLinkCr = await conn.ExecuteScalarAsync<string>("SELECT TRIM(CRNUMBER) FROM subgeneralinfo WHERE TRIM(MaintenanceLinkAccount) = @Code LIMIT 1;", new { Code = cleanCode }, transaction: tran);
                        if (!string.IsNullOrWhiteSpace(maintLinkCr) && !codes.Contains(maintLinkCr.Trim(), StringComparer.OrdinalIgnoreCase))
                        {
                            codes.Add(maintLinkCr.Trim());
                        }
                    }
                }
                else
                {
                    // Not a client: query subgeneralinfo to see if it's a Sub-Contractor
                    var creditor = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT TRIM(CRNUMBER) AS CrNumber, COALESCE(TRIM(CRNAME), '') AS CrName,
                               TRIM(COALESCE(DieselLinkAccount, '')) AS DieselLink,
                               TRIM(COALESCE(MaintenanceLinkAccount, '')) AS MaintLink
                        FROM subgeneralinfo
                        WHERE TRIM(CRNUMBER) = @Code
                        LIMIT 1;", new { Code = cleanCode }, transaction: tran);

                    if (creditor != null)
                    {
                        accountName = Convert.ToString(creditor.CrName ?? cleanCode);
                        // Here the links are read forward from the creditor's own columns, which
                        // the SQL already turns from NULL into empty strings. Creditor C200 with
                        // DieselLink D100 and MaintLink M300 yields [C200, D100, M300], in
                        // diesel-then-maintenance order.
                        string dieselLink = Convert.ToString(creditor.DieselLink ?? "").Trim();
                        string maintLink = Convert.ToString(creditor.MaintLink ?? "").Trim();
                        
                        typeLabel = "Sub-Contractor Debtor";

                        if (!string.IsNullOrWhiteSpace(dieselLink) && !codes.Contains(dieselLink, StringComparer.OrdinalIgnoreCase))
                        {
                            codes.Add(dieselLink);
                        }
                        if (!string.IsNullOrWhiteSpace(maintLink) && !codes.Contains(maintLink, StringComparer.OrdinalIgnoreCase))
                        {
                            codes.Add(maintLink);
                        }
                    }
                }
            }
            else
            {
                // The link columns are selected here, but this branch only sets the name and label
                // and leaves Links holding just the input code.
                var supplier = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        TRIM(s.CRNUMBER) AS CrNumber,
                        COALESCE(TRIM(s.CRNAME), '') AS CrName,
                        COALESCE(s.SUBTYPES, 0) AS SubTypes,
                        TRIM(COALESCE(s.DieselLinkAccount, '')) AS DieselLink,
                        TRIM(COALESCE(s.MaintenanceLinkAccount, '')) AS MaintLink
                    FROM subgeneralinfo s
                    WHERE TRIM(s.CRNUMBER) = @Code
                    LIMIT 1;", new { Code = cleanCode }, transaction: tran);

                if (supplier != null)
                {
                    accountName = Convert.ToString(supplier.CrName ?? cleanCode);
                    int subTypes = Convert.ToInt32(supplier.SubTypes ?? 0);
                    // SubTypes 0 to 4 map to specific labels. Any other value falls through to the
                    // generic supplier or creditor label.
                    typeLabel = subTypes == 0 ? "Sub-Contractor" : subTypes == 1 ? "Diesel Supplier" : subTypes == 2 ? "Maintenance Supplier" : subTypes == 3 ? "AI - Assessor" : subTypes == 4 ? "Commodity Supplier" : "Supplier / Creditor";
                }
            }

            // Code is the trimmed input, not the value stored in the database.
            return (cleanCode, accountName, typeLabel, codes);
        }
    }
}
