/*
 * Declares PDF generation for invoices, transport documents, loadcons, jobcards and statements,
 * each returned as bytes. It also declares a preview built from a supplied layout and a check for
 * saved layout config. All five generators take a template id, and all but the transport document
 * also take an optional layout override.
 */
using System;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Models;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IDocumentPdfService
    {
        Task<bool> HasSavedLayoutConfigAsync(string documentType, int? templateId = null, string? preferredTemplateNameOrId = null);
        Task<byte[]> GeneratePreviewPdfAsync(string documentType, DocumentLayoutConfig layoutConfig);
        Task<byte[]> GenerateInvoicePdfAsync(string invoiceNo, DocumentLayoutConfig? overrideConfig = null, int? templateId = null);
        Task<byte[]> GenerateTransportDocumentPdfAsync(string docType, string docNo, int? templateId = null);
        /// <summary>
        /// Loadcon adds a string template override beside the numeric template id.
        /// </summary>
        Task<byte[]> GenerateLoadconPdfAsync(int loadconNo, DocumentLayoutConfig? overrideConfig = null, int? templateId = null, string? templateOverride = null);
        Task<byte[]> GenerateJobcardPdfAsync(int jobcardNo, DocumentLayoutConfig? overrideConfig = null, int? templateId = null);
        /// <summary>
        /// Both ends of the date range are optional.
        /// </summary>
        Task<byte[]> GenerateStatementPdfAsync(string debCode, DateTime? startDate = null, DateTime? endDate = null, DocumentLayoutConfig? overrideConfig = null, int? templateId = null);
    }
}
