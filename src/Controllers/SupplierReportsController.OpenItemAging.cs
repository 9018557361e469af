/*
 * Ages a supplier's open balance by period and forces the bucket total to match netDue. Rows are
 * split into CI invoices, CD debit-type rows, and everything else, which is treated as a credit.
 * CD rows either add to an invoice they reference or become open documents of their own. Credits
 * reduce a referenced invoice and are otherwise ignored. A reference is found through LinkedInvNo
 * first, then through tokens in Reason. Each document's outstanding amount goes into a bucket by
 * Period, and any gap from netDue is trimmed from, or added to, the oldest buckets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Xml.Serialization;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierReportsController : ControllerBase
    {
        /// <summary>
        /// Open item aging buckets (TranTypes CI/CD), reconciled to the net amount due.
        /// </summary>
        private static (decimal Current, decimal Period1, decimal Period2, decimal Period3,
                        decimal Period4, decimal Period5, decimal Period6)
        CalculateOpenItemAgingBuckets(
            IReadOnlyList<dynamic> rows, int y01, int y02, int y03, int y04, int y05, int y06,
            decimal netDue)
        {
            // When netDue is half a cent or less, every bucket is zero, even if the rows still
            // show open invoices.
            if (netDue <= 0.005m)
                return (0, 0, 0, 0, 0, 0, 0);

            // With no rows, the whole positive netDue is reported as Current.
            if (rows == null || rows.Count == 0)
                return (netDue, 0, 0, 0, 0, 0, 0);

            // Keys are trimmed TranNo values compared case-insensitively. Only the first document
            // with a given number is stored, so later duplicates stay in invoices but cannot be
            // found by exact lookup.
            var invByTranNo = new Dictionary<string, OpenItemAgingDoc>(StringComparer.OrdinalIgnoreCase);
            var invoices = new List<OpenItemAgingDoc>();
            // Rows of any TranType other than CI or CD land in crNotes, including rows whose
            // TranType is blank.
            var crNotes = new List<dynamic>();
            var dnNotes = new List<dynamic>();

            foreach (var row in rows)
            {
                string tt = (Convert.ToString(row.TranType) ?? string.Empty).Trim().ToUpperInvariant();
                if (tt == "CI")
                {
                    decimal subtotal = Convert.ToDecimal(row.Subtotal ?? 0);
                    decimal vat = Convert.ToDecimal(row.VatAmount ?? 0);
                    decimal creditAmt = Convert.ToDecimal(row.CreditAmount ?? 0);
                    decimal debitAmt = Convert.ToDecimal(row.DebitAmount ?? 0);

                    // The invoice amount prefers CreditAmount and falls back to Subtotal plus VAT.
                    // For example, CreditAmount 0, Subtotal 100 and VAT 15 give 115. If the result
                    // is still 0 and DebitAmount is negative, its absolute value is used.
                    decimal invBase = creditAmt != 0m ? creditAmt : subtotal + vat;
                    if (invBase == 0m && debitAmt < 0m) invBase = Math.Abs(debitAmt);

                    DateTime tranDate = Convert.ToDateTime(row.TranDate);
                    int periodVal = Convert.ToInt32(row.Period ?? 0);
                    // A missing or non-positive Period falls back to year*100+month of TranDate.
                    // The thresholds y01..y06 must be in the same numeric form.
                    if (periodVal <= 0) periodVal = tranDate.Year * 100 + tranDate.Month;

                    string tranNo = (Convert.ToString(row.TranNo) ?? string.Empty).Trim();
                    var doc = new OpenItemAgingDoc { Period = periodVal, TranNo = tranNo, OriginalAmount = invBase };
                    invoices.Add(doc);
                    if (!string.IsNullOrEmpty(tranNo) && !invByTranNo.ContainsKey(tranNo))
                        invByTranNo[tranNo] = doc;
                }
                else if (tt == "CD")
                {
                    dnNotes.Add(row);
                }
                else
                {
                    crNotes.Add(row);
                }
            }

            // These separators split free-text Reason into candidate document numbers.
            char[] refSplitChars = { ' ', ',', ';', '-', '/', '\\', ':', '|', '#', '\t' };

            foreach (var row in dnNotes)
            {
                string cTranNo = (Convert.ToString(row.TranNo) ?? string.Empty).Trim();
                string cLinkedInv = (Convert.ToString(row.LinkedInvNo) ?? string.Empty).Trim();
                string cReason = (Convert.ToString(row.Reason) ?? string.Empty).Trim();
                DateTime cTranDate = Convert.ToDateTime(row.TranDate);
                int cPeriodRaw = Convert.ToInt32(row.Period ?? 0);
                int cDebitPeriod = cPeriodRaw > 0 ? cPeriodRaw : cTranDate.Year * 100 + cTranDate.Month;
                decimal cSubtotal = Convert.ToDecimal(row.Subtotal ?? 0);
                decimal cVat = Convert.ToDecimal(row.VatAmount ?? 0);
                decimal cCreditAmt = Convert.ToDecimal(row.CreditAmount ?? 0);
                decimal cDebitAmt = Convert.ToDecimal(row.DebitAmount ?? 0);
                // Unlike the credit loop below, CreditAmount keeps its sign here, so a negative
                // value lowers the matched invoice.
                decimal cSigned = cCreditAmt != 0m ? cCreditAmt : cSubtotal + cVat;
                if (cSigned == 0m && cDebitAmt != 0m) cSigned = Math.Abs(cDebitAmt);

                OpenItemAgingDoc matchedInv = null;
                // Only an exact LinkedInvNo lookup is tried here; there is no suffix fallback as
                // there is for credits.
                if (!string.IsNullOrWhiteSpace(cLinkedInv) && invByTranNo.TryGetValue(cLinkedInv, out var dInv))
                    matchedInv = dInv;

                if (matchedInv == null && !string.IsNullOrWhiteSpace(cReason))
                {
                    foreach (string token in cReason.Split(refSplitChars, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var dt = token.Trim();
                        // Tokens shorter than three characters are never looked up, and the first
                        // token that hits a document wins.
                        if (dt.Length >= 3 && invByTranNo.TryGetValue(dt, out var i))
                        {
                            matchedInv = i;
                            break;
                        }
                    }
                }

                if (matchedInv != null)
                {
                    // The adjustment is aged with the invoice's period, not with the CD row's own
                    // period.
                    matchedInv.DebitAdjustments += cSigned;
                }
                else
                {
                    // An unmatched CD row becomes an open document in its own period. Because this
                    // loop runs before the credit loop, later credits can match it by its TranNo.
                    var debitAsDoc = new OpenItemAgingDoc
                    {
                        Period = cDebitPeriod,
                        TranNo = cTranNo,
                        OriginalAmount = cSigned
                    };
                    invoices.Add(debitAsDoc);
                    if (!string.IsNullOrEmpty(cTranNo) && !invByTranNo.ContainsKey(cTranNo))
                        invByTranNo[cTranNo] = debitAsDoc;
                }
            }

            foreach (var row in crNotes)
            {
                string cLinkedInv = (Convert.ToString(row.LinkedInvNo) ?? string.Empty).Trim();
                string cReason = (Convert.ToString(row.Reason) ?? string.Empty).Trim();

                decimal cSubtotal = Convert.ToDecimal(row.Subtotal ?? 0);
                decimal cVat = Convert.ToDecimal(row.VatAmount ?? 0);
                decimal cCreditAmt = Convert.ToDecimal(row.CreditAmount ?? 0);
                decimal cDebitAmt = Convert.ToDecimal(row.DebitAmount ?? 0);
                // Credits are always positive. Their amount is taken from DebitAmount first, then
                // CreditAmount, then Subtotal plus VAT. For example, DebitAmount -50 gives a
                // credit of 50.
                decimal cSigned = cDebitAmt != 0m ? Math.Abs(cDebitAmt)
                    : cCreditAmt != 0m ? Math.Abs(cCreditAmt)
                    : Math.Abs(cSubtotal + cVat);

                OpenItemAgingDoc matchedInv = null;
                if (!string.IsNullOrWhiteSpace(cLinkedInv))
                {
                    if (invByTranNo.TryGetValue(cLinkedInv, out var fInv))
                        matchedInv = fInv;
                    else
                        matchedInv = invoices.FirstOrDefault(i =>
                            string.Equals(i.TranNo, cLinkedInv, StringComparison.OrdinalIgnoreCase)
                            || (!string.IsNullOrEmpty(i.TranNo)
                                && (i.TranNo.EndsWith(cLinkedInv, StringComparison.OrdinalIgnoreCase)
                                    || cLinkedInv.EndsWith(i.TranNo, StringComparison.OrdinalIgnoreCase))));
                }

                if (matchedInv == null && !string.IsNullOrWhiteSpace(cReason))
                {
                    foreach (string token in cReason.Split(refSplitChars, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var ft = token.Trim();
                        if (ft.Length >= 3 && invByTranNo.TryGetValue(ft, out var m))
                        {
                            matchedInv = m;
                            break;
                        }
                    }
                }

                // An unmatched credit changes no document, so its effect appears only through the
                // netDue reconciliation below.
                if (matchedInv != null)
                    matchedInv.TotalCredits += cSigned;
            }

            decimal current = 0, p1 = 0, p2 = 0, p3 = 0, p4 = 0, p5 = 0, p6 = 0;
            foreach (var item in invoices)
            {
                // Outstanding is the original amount plus debit adjustments minus credits, rounded
                // to two places; for example 115 + 10 − 50 = 75. Settled or overpaid documents are
                // skipped, so an overpayment never offsets another document.
                decimal outstanding = Math.Round(
                    item.OriginalAmount + item.DebitAdjustments - item.TotalCredits, 2);
                if (outstanding <= 0.005m) continue;

                // The thresholds act as descending cutoffs and must satisfy y01 ≥ y02 ≥ … ≥ y06. A
                // Period at or above y01 is Current, and anything below y06 falls into the oldest
                // bucket.
                if (item.Period >= y01) current += outstanding;
                else if (item.Period >= y02) p1 += outstanding;
                else if (item.Period >= y03) p2 += outstanding;
                else if (item.Period >= y04) p3 += outstanding;
                else if (item.Period >= y05) p4 += outstanding;
                else if (item.Period >= y06) p5 += outstanding;
                else p6 += outstanding;
            }

            decimal detailSum = current + p1 + p2 + p3 + p4 + p5 + p6;
            // Any excess above netDue is removed starting with the oldest bucket. For example,
            // with p6 = 30, p5 = 50 and an excess of 60, p6 becomes 0 and p5 becomes 20.
            if (detailSum > netDue + 0.005m)
            {
                decimal excess = detailSum - netDue;
                decimal reduce;
                reduce = Math.Min(excess, p6); p6 -= reduce; excess -= reduce;
                reduce = Math.Min(excess, p5); p5 -= reduce; excess -= reduce;
                reduce = Math.Min(excess, p4); p4 -= reduce; excess -= reduce;
                reduce = Math.Min(excess, p3); p3 -= reduce; excess -= reduce;
                reduce = Math.Min(excess, p2); p2 -= reduce; excess -= reduce;
                reduce = Math.Min(excess, p1); p1 -= reduce; excess -= reduce;
                reduce = Math.Min(excess, current); current -= reduce;
            }
            else if (detailSum < netDue - 0.005m)
            {
                // The whole shortfall is placed in the oldest bucket, which covers unmatched
                // credits or rows that do not explain netDue.
                p6 += netDue - detailSum;
            }

            // Each bucket is rounded separately, so the returned values can differ from netDue by
            // a cent or so of rounding.
            return (
                Math.Round(current, 2),
                Math.Round(p1, 2),
                Math.Round(p2, 2),
                Math.Round(p3, 2),
                Math.Round(p4, 2),
                Math.Round(p5, 2),
                Math.Round(p6, 2));
        }
    }
}
