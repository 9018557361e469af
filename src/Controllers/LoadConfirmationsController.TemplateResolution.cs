/*
 * Chooses the stored HTML template for a load confirmation by walking a chain of fallbacks, each
 * tried only when the step before it found no row. The override and company-type steps share one
 * lookup query that matches a key against name, template_code or autono. The last two steps search
 * only active LOADCON rows. The method only reads through the connection it is given, and it
 * returns the template's name, HTML, layout JSON and id, plus a label for the step that supplied
 * them.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Models;
using System.Text.Json;     
using System.Net.Mail;      
using FluentFTP;            
using Microsoft.Extensions.Caching.Memory;
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using FluentValidation;
using Talnomex.Dashboard.Backend.Services;
using System.Security.Claims;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Features;
using FluentFTP.Helpers;
using QuestPDF.Drawing.Exceptions;

// ✨ เพิ่ม using สำหรับ QRCoder
using QRCoder;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadConfirmationsController : ControllerBase
    {
        private const string TemplateLookupSql = @"
                    SELECT autono, name, content, layout_config FROM document_templates 
                    WHERE is_active = 'Y' AND (name = @Tpl OR template_code = @Tpl OR autono = @Tpl)
                    LIMIT 1;";

        /// <summary>
        /// Resolution order is override, company type, marked default, first active, built-in.
        /// TemplateSource says which step won so callers can report it. Only built_in returns null
        /// TemplateHtml, LayoutConfigJson and TemplateId.
        /// </summary>
        private static async Task<(string TemplateName, string? TemplateHtml, string TemplateSource, string? LayoutConfigJson, int? TemplateId)> ResolveLoadconTemplateAsync(
            IDbConnection conn, string? templateOverride, string? companyLoadconType)
        {
            // Explicitly requested template
            if (!string.IsNullOrWhiteSpace(templateOverride))
            {
                // Trimming makes " ABC " and "ABC" find the same row, and a blank or
                // whitespace-only override skips this step entirely.
                var tpl = await conn.QueryFirstOrDefaultAsync<dynamic>(TemplateLookupSql, new { Tpl = templateOverride.Trim() });
                if (tpl != null)
                {
                    // If the row's name is null, the requested key is reported as the name;
                    // Convert.ToInt32 requires autono to fit in an int.
                    return (tpl.name ?? templateOverride, (string)tpl.content, "override", (string)tpl.layout_config, (int?)Convert.ToInt32(tpl.autono));
                }
            }

            // Template configured for the company
            if (!string.IsNullOrWhiteSpace(companyLoadconType))
            {
                // This step is reached when the override was absent or matched no active row.
                var tpl = await conn.QueryFirstOrDefaultAsync<dynamic>(TemplateLookupSql, new { Tpl = companyLoadconType.Trim() });
                if (tpl != null)
                {
                    // The source label names the company setting, so callers can report where the
                    // choice came from.
                    return (tpl.name ?? companyLoadconType, (string)tpl.content, "companyinfo.LOADCONTYPE", (string)tpl.layout_config, (int?)Convert.ToInt32(tpl.autono));
                }
            }

            // Default load confirmation template
            var defaultTpl = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT autono, name, content, layout_config FROM document_templates 
                WHERE template_type = 'LOADCON' AND is_default = 'Y' AND is_active = 'Y'
                LIMIT 1;");
            // If several active LOADCON rows are marked is_default, LIMIT 1 picks one without a
            // defined order.
            if (defaultTpl != null)
            {
                return (defaultTpl.name ?? "Standard Load Confirmation", (string)defaultTpl.content, "default", (string)defaultTpl.layout_config, (int?)Convert.ToInt32(defaultTpl.autono));
            }

            // First active load confirmation template
            var firstTpl = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT autono, name, content, layout_config FROM document_templates 
                WHERE template_type = 'LOADCON' AND is_active = 'Y'
                ORDER BY autono ASC LIMIT 1;");
            // Ordering by autono makes this fallback repeatable: with active LOADCON rows 4, 9 and
            // 12, row 4 is chosen.
            if (firstTpl != null)
            {
                return (firstTpl.name ?? "Standard Load Confirmation", (string)firstTpl.content, "first_active", (string)firstTpl.layout_config, (int?)Convert.ToInt32(firstTpl.autono));
            }

            // This is reached only when neither key matched and no active LOADCON row exists; the
            // name is a fixed label.
            return ("Standard Load Confirmation", null, "built_in", null, null);
        }
    }
}
