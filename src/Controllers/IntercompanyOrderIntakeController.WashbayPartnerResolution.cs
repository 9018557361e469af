/*
 * Picks one intercompany partner row for washbay onboarding by trying the given id, then a trimmed
 * code matched against several columns, then the first active partner that has a supplier code.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Returns the matched row as a dynamic object, or null when all three lookups find
        /// nothing; an id of zero or less skips straight to the code lookup.
        /// </summary>
        private static async Task<object> ResolvePartnerForWashbayOnboardingAsync(System.Data.IDbConnection localConn, int? partnerId, string partnerCode)
        {
            dynamic partner = null;
            if (partnerId.HasValue && partnerId.Value > 0)
            {
                partner = await localConn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT * FROM intercompany_partners WHERE id = @Id LIMIT 1;",
                    new { Id = partnerId.Value });
            }

            if (partner == null && !string.IsNullOrWhiteSpace(partnerCode))
            {
                // Both sides are trimmed, so input with surrounding spaces still matches; among
                // several matches a washbay supplier code beats a supplier code, which beats
                // client code or name, and ties go to the lowest id.
                var code = partnerCode.Trim();
                partner = await localConn.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT * FROM intercompany_partners
                    WHERE TRIM(COALESCE(washbay_supplier_code, '')) = @Code
                       OR TRIM(COALESCE(supplier_code, '')) = @Code
                       OR TRIM(COALESCE(client_code, '')) = @Code
                       OR TRIM(COALESCE(partner_name, '')) = @Code
                    ORDER BY CASE
                        WHEN TRIM(COALESCE(washbay_supplier_code, '')) = @Code THEN 0
                        WHEN TRIM(COALESCE(supplier_code, '')) = @Code THEN 1
                        ELSE 2
                    END, id ASC
                    LIMIT 1;",
                    new { Code = code });
            }

            // This fallback also runs when an id or code was given but matched nothing, so such a
            // caller still receives a partner.
            if (partner == null)
            {
                partner = await localConn.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT * FROM intercompany_partners
                    WHERE is_active = 'Y'
                      AND (
                          (washbay_supplier_code IS NOT NULL AND TRIM(washbay_supplier_code) != '')
                          OR (supplier_code IS NOT NULL AND TRIM(supplier_code) != '')
                      )
                    ORDER BY CASE WHEN washbay_supplier_code IS NOT NULL AND TRIM(washbay_supplier_code) != '' THEN 0 ELSE 1 END, id ASC
                    LIMIT 1;");
            }

            return partner;
        }
    }
}
