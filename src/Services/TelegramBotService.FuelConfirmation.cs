/*
 * Records a driver's fuel-confirmation reply for an order in a Telegram bot conversation, then
 * asks the driver for a photo of the docket. The handler reads the order's authorised litres,
 * depot price and registration from dieseltrans. It hands the free text to ParseFuelDetails and
 * writes whatever was found back to the order, and it raises the truck's odometer when a reading
 * was given. It then moves the chat state from awaiting odometer and docket to awaiting the docket
 * photo, and replies with a summary of what was captured.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        private async Task<bool> HandleFuelConfirmOdoDocketTextMessageAsync(string db, string token, long chatId, string text, int orderNo)
        {
            // The connection is opened for the named database and disposed when the method
            // returns, so all the queries below share it.
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);
            
            // 1. Fetch original order load qty (ORDERLITER) and DEPOTPRICE from dieseltrans
            var orderRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT ORDERLITER, DEPOTPRICE, HORSEREGNO, INVOICELITERS 
                FROM dieseltrans 
                WHERE ODERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

            // A missing order row or NULL columns fall back to 0 or an empty string. An
            // authorisedLitres of 0 makes the parser skip its closest-to-authorised rule, and a
            // depotPrice of 0 stops the invoice amount from being recalculated.
            decimal authorizedLitres = orderRow != null && orderRow.ORDERLITER != null ? Convert.ToDecimal(orderRow.ORDERLITER) : 0m;
            decimal depotPrice = orderRow != null && orderRow.DEPOTPRICE != null ? Convert.ToDecimal(orderRow.DEPOTPRICE) : 0m;
            string regNo = orderRow != null && orderRow.HORSEREGNO != null ? Convert.ToString(orderRow.HORSEREGNO) : "";

            // 2. Parse litres, odometer, and docket from text using our helper
            var (parsedLitres, parsedOdo, parsedDocket) = ParseFuelDetails(text, authorizedLitres);

            // && binds tighter than ||, so the order is updated when any one of a positive litres
            // value, a positive odometer or a non-blank docket was parsed.
            if (parsedLitres != null && parsedLitres > 0 || parsedOdo != null && parsedOdo > 0 || !string.IsNullOrWhiteSpace(parsedDocket))
            {
                try
                {
                    // Each column keeps its stored value unless a new one was parsed. Litres fall
                    // back to an existing positive INVOICELITERS, or else to ORDERLITER. The
                    // amount is litres × depot price rounded to 2 places, for example 250.5 ×
                    // 21.30 = 5335.65. Both confirmation flags are set to 'Y' whichever fields
                    // changed.
                    await conn.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET INVOICELITERS = CASE WHEN @Litres > 0 THEN @Litres ELSE (CASE WHEN INVOICELITERS > 0 THEN INVOICELITERS ELSE ORDERLITER END) END,
                            INVOICEAMOUNT = CASE WHEN @Litres > 0 AND @DepotPrice > 0 THEN ROUND(@Litres * @DepotPrice, 2) ELSE (CASE WHEN INVOICEAMOUNT > 0 THEN INVOICEAMOUNT ELSE ORDERAMOUNT END) END,
                            ODOREADING = CASE WHEN @Odo > 0 THEN @Odo ELSE ODOREADING END,
                            KWSORDER = CASE WHEN @Docket != '' THEN @Docket ELSE KWSORDER END,
                            CRCONFIRM = 'Y',
                            telegram_fuel_confirmed = 'Y'
                        WHERE ODERNO = @OrderNo;", new { 
                            Litres = parsedLitres ?? 0m, 
                            DepotPrice = depotPrice, 
                            Odo = parsedOdo ?? 0, 
                            Docket = parsedDocket ?? string.Empty, 
                            OrderNo = orderNo 
                        });
                }
                catch (Exception ex)
                {
                    // A failed update is only logged, so the state change and the reply to the
                    // driver still happen.
                    _logger.LogWarning(ex, "Could not update fuel details for order #{OrderNo}", orderNo);
                }

                // Sync odometer to truckinfo immediately
                if (parsedOdo != null && parsedOdo > 0 && !string.IsNullOrWhiteSpace(regNo))
                {
                    try
                    {
                        // The WHERE clause only ever raises CURRENTKILOS. A reading lower than the
                        // stored one leaves truckinfo unchanged, while a NULL value is
                        // overwritten.
                        await conn.ExecuteAsync(@"
                            UPDATE truckinfo 
                            SET CURRENTKILOS = @Odo 
                            WHERE REGISTRATIONO = @RegNo 
                              AND (CURRENTKILOS IS NULL OR CURRENTKILOS < @Odo)",
                            new { Odo = parsedOdo.Value, RegNo = regNo.Trim() });
                    }
                    catch { }
                }
            }

            // 3. Update state in telegram_user_states to waiting for docket photo
            try
            {
                // The state moves only if the chat is still in FUEL_CONFIRM_AWAITING_ODO_DOCKET,
                // which makes a repeated message a no-op here. This step runs even when nothing
                // was parsed, and the new state expires four hours from now.
                await conn.ExecuteAsync(@"
                    UPDATE telegram_user_states 
                    SET state_action = 'FUEL_CONFIRM_AWAITING_DOCKET_PHOTO', 
                        created_at = NOW(), 
                        expires_at = DATE_ADD(NOW(), INTERVAL 4 HOUR)
                    WHERE chat_id = @ChatId AND state_action = 'FUEL_CONFIRM_AWAITING_ODO_DOCKET';", new { ChatId = chatId });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not update user state to FUEL_CONFIRM_AWAITING_DOCKET_PHOTO for chat {ChatId}", chatId);
            }

            // Litres shown to the driver come from the parsed value, then the order's authorised
            // litres, and otherwise the word "Captured". The odometer is formatted with thousands
            // separators and no decimals.
            string litresDisplay = parsedLitres != null && parsedLitres > 0 ? $"{parsedLitres.Value:F2} Litres" : (authorizedLitres > 0 ? $"{authorizedLitres:F2} Litres" : "Captured");
            string odoDisplay = parsedOdo != null && parsedOdo > 0 ? $"{parsedOdo.Value:N0} km" : "Captured";
            string docDisplay = !string.IsNullOrWhiteSpace(parsedDocket) ? parsedDocket : "Captured";

            await SendMessageAsync(token, chatId, $"📝 *Fuel Details Recorded for Order #{orderNo}*\n\n" +
                                                  $"• *Litres Filled:* `{litresDisplay}`\n" +
                                                  $"• *Odometer:* `{odoDisplay}`\n" +
                                                  $"• *Docket No:* `{docDisplay}`\n\n" +
                                                  "📸 Please take or attach a clear photo of the *Docket* now:");

            // Always returns true once it reaches here, telling the caller the message was
            // handled.
            return true;
        }

        /// <summary>
        /// Extracts litres, odometer and docket number from free text. Labelled regex matches are
        /// tried first, and a word-splitting fallback runs only for the values still missing. Blank
        /// input returns three nulls, and any value that cannot be found stays null.
        /// </summary>
        private static (decimal? litres, int? odo, string? docket) ParseFuelDetails(string input, decimal? authorizedLitres = null)
        {
            if (string.IsNullOrWhiteSpace(input))
                return (null, null, null);

            decimal? parsedLitres = null;
            int? parsedOdo = null;
            string? parsedDocket = null;

            // 1) Try matching common prefix/suffix patterns for Litres
            var litresMatch = System.Text.RegularExpressions.Regex.Match(input, @"(?:lit(?:res?|ers?|rs?|r)?|vol(?:ume)?|filled|fuel)\s*[:=]?\s*(\d+(?:[.,]\d+)?)|(?<![\d.,]|(?:odo(?:meter)?|reading|(?:km|kilos?)\s*[:=])\s*[:=]?\s*)(\d+(?:[.,]\d+)?)\s*(?:lit(?:res?|ers?|rs?|r)?|l)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (litresMatch.Success)
            {
                string valStr = !string.IsNullOrWhiteSpace(litresMatch.Groups[1].Value) ? litresMatch.Groups[1].Value : litresMatch.Groups[2].Value;
                // Decimal commas become points, so "250,5" parses as 250.5 under the invariant
                // culture. Zero or negative values are discarded.
                valStr = valStr.Replace(',', '.');
                if (decimal.TryParse(valStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var l) && l > 0)
                    parsedLitres = l;
            }

            // 2) Try matching common prefix/suffix patterns for Odometer
            var odoMatch = System.Text.RegularExpressions.Regex.Match(input, @"(?:odo(?:meter)?|km|kilos?|reading)\s*[:=]?\s*(\d{3,8})|(\d{4,8})\s*(?:km|kilos?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (odoMatch.Success)
            {
                string valStr = !string.IsNullOrWhiteSpace(odoMatch.Groups[1].Value) ? odoMatch.Groups[1].Value : odoMatch.Groups[2].Value;
                if (int.TryParse(valStr, out var o) && o > 0)
                    parsedOdo = o;
            }

            // 3) Try matching common prefix/suffix patterns for Docket
            var docketMatch = System.Text.RegularExpressions.Regex.Match(input, @"(?:docket|slip|ref|doc(?:ket)?no|inv(?:oice)?)\s*[:=]?\s*(?:no\b\.?\s*[:=]?\s*)?([A-Za-z0-9\-_/]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (docketMatch.Success)
            {
                parsedDocket = docketMatch.Groups[1].Value.Trim();
            }

            // 4) Fallback split-word or raw-number parser if structured labels miss anything
            if (parsedLitres == null || parsedOdo == null || string.IsNullOrWhiteSpace(parsedDocket))
            {
                // The text is split on spaces, commas, semicolons, tabs and newlines, and trailing
                // punctuation is stripped from each word.
                var words = input.Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Select(t => t.Trim().TrimEnd(',', ';', ':'))
                                 .Where(t => !string.IsNullOrWhiteSpace(t))
                                 .ToList();

                // Bare label words are dropped so they are not mistaken for a docket or a number.
                var remainingWords = words.Where(t => 
                    !t.Equals("odo", StringComparison.OrdinalIgnoreCase) && 
                    !t.Equals("odometer", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("km", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("kilos", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("litres", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("liters", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("liter", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("litre", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("l", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("docket", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("slip", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("no", StringComparison.OrdinalIgnoreCase) &&
                    !t.Equals("ref", StringComparison.OrdinalIgnoreCase)
                ).ToList();

                // Capture docket if not parsed
                if (string.IsNullOrWhiteSpace(parsedDocket))
                {
                    // The docket is taken from the first word that contains a letter and does not
                    // end in km or l, so unit-tagged numbers like "250L" or "900km" are left for
                    // the numeric pass.
                    var dMatch = remainingWords.FirstOrDefault(t => t.Any(char.IsLetter) && !t.EndsWith("km", StringComparison.OrdinalIgnoreCase) && !t.EndsWith("l", StringComparison.OrdinalIgnoreCase));
                    if (dMatch != null)
                    {
                        parsedDocket = dMatch;
                        remainingWords.Remove(dMatch);
                    }
                }

                // Capture numeric values
                var nums = new System.Collections.Generic.List<decimal>();
                var extraStrings = new System.Collections.Generic.List<string>();
                foreach (var w in remainingWords)
                {
                    // Trailing k, m and l letters are trimmed, so "120000km" becomes 120000 and
                    // "250L" becomes 250. Words that still fail to parse, or are not positive, are
                    // kept as candidate docket strings.
                    string clean = w.TrimEnd('k', 'K', 'm', 'M', 'l', 'L').Replace(',', '.');
                    if (decimal.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0)
                    {
                        nums.Add(n);
                    }
                    else
                    {
                        extraStrings.Add(w);
                    }
                }

                // Fallback to first non-numeric string if docket is still missing
                if (string.IsNullOrWhiteSpace(parsedDocket) && extraStrings.Count > 0)
                {
                    parsedDocket = extraStrings[0];
                }

                if (nums.Count > 0)
                {
                    // Odometer is usually at least 4 digits (+ 1000) or whole number greater than 1000
                    if (parsedOdo == null)
                    {
                        // The odometer is the largest whole number of at least 1000.
                        // FirstOrDefault returns 0 when none qualifies, which the > 0 test
                        // rejects. For "250.5 123456 9876" it picks 123456 and leaves [250.5,
                        // 9876].
                        var odoNum = nums.Where(n => n >= 1000 && n == Math.Floor(n)).OrderByDescending(n => n).FirstOrDefault();
                        if (odoNum > 0)
                        {
                            parsedOdo = (int)odoNum;
                            nums.Remove(odoNum);
                        }
                    }

                    // Assign remaining smallest number as Litres
                    if (parsedLitres == null && nums.Count > 0)
                    {
                        decimal lNum = 0;
                        if (authorizedLitres != null && authorizedLitres.Value > 0)
                        {
                            // With authorised litres known, the number closest to it wins.
                            // Continuing the example with 250 authorised, 250.5 is chosen over
                            // 9876.
                            lNum = nums.OrderBy(n => Math.Abs(n - authorizedLitres.Value)).First();
                        }
                        else
                        {
                            // Without authorised litres, fractional numbers sort ahead of whole
                            // ones and then by size, so 45.2 beats 30 and 30 beats 60.
                            lNum = nums.OrderBy(n => n % 1 == 0 ? 1 : 0).ThenBy(n => n).First();
                        }

                        if (lNum > 0)
                        {
                            parsedLitres = lNum;
                            nums.Remove(lNum);
                        }
                    }

                    // If docket is still missing, use first remaining unmatched number
                    if (string.IsNullOrWhiteSpace(parsedDocket) && nums.Count > 0)
                    {
                        // Any number still unused becomes the docket. In the example that is 9876,
                        // giving the docket "9876".
                        parsedDocket = nums[0].ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            return (parsedLitres, parsedOdo, parsedDocket);
        }
    }
}
