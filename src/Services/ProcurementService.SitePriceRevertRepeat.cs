/*
 * Reverts a stock item's site-specific price to the global price by expiring that site's current
 * price rows. It does this only when every one of those rows matches some current global row
 * within a tolerance on cost, price and price-with-VAT. The existence and price reads go through
 * the repository outside any transaction. Only the expiry writes share one connection and one
 * transaction. Every failure path, including thrown exceptions, comes back as a failed result
 * rather than an exception.
 */
using System.Text.Json;
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Dtos.Common;
using Talnomex.Dashboard.Backend.Dtos.Procurement;
using Talnomex.Dashboard.Backend.Helpers;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {
        public async Task<ProcurementActionResult<bool>> RevertSitePriceToGlobalAsync(
            string stockCode,
            int siteCode,
            HttpContext? httpContext = null
        )
        {
            try
            {
                // The normalized code is used for every repository call below, so the lookups and
                // the expiry refer to the same stock.
                string normalizedStockCode = NormalizeStockCode(stockCode);

                if (!await _stockRepository.ExistsAsync(normalizedStockCode))
                {
                    return Failure<bool>(
                        "گد شرح فنی اصلاح در پایگاه داده وجود ندارد",
                        ProcurementErrorType.NotFound,
                        false
                    );
                }

                // Both price sets are loaded before either count is checked. When both are empty,
                // the site-price check fires first and reports a validation failure rather than
                // not-found.
                var currentSitePriceRows = (
                    await _stockRepository.GetCurrentSitePriceRowsAsync(
                        normalizedStockCode,
                        siteCode
                    )
                ).ToList();

                var currentGlobalPriceRows = (
                    await _stockRepository.GetCurrentGlobalPriceRowsAsync(normalizedStockCode)
                ).ToList();

                if (currentSitePriceRows.Count == 0)
                {
                    return Failure<bool>(
                        "قیمت سایت فعالی برای حذف وجود ندارد",
                        ProcurementErrorType.ValidationFailed,
                        false
                    );
                }

                if (currentGlobalPriceRows.Count == 0)
                {
                    return Failure<bool>(
                        "قیمت عمومی فعال برای بازگشت وجود ندارد",
                        ProcurementErrorType.NotFound,
                        false
                    );
                }

                foreach (var siteRow in currentSitePriceRows)
                {
                    // A site row passes if any one global row is within tolerance on all three
                    // amounts, and different site rows may match different global rows. A single
                    // amount off by the tolerance or more blocks the whole revert as a conflict.
                    bool matched = currentGlobalPriceRows.Any(globalRow =>
                        Math.Abs(globalRow.DefaultCost - siteRow.DefaultCost) <
                        EmergencyPriceTolerance
                        &&
                        Math.Abs(globalRow.DefaultPrice - siteRow.DefaultPrice) <
                        EmergencyPriceTolerance
                        &&
                        Math.Abs(globalRow.DefaultPriceWithVat - siteRow.DefaultPriceWithVat) <
                        EmergencyPriceTolerance
                    );

                    if (!matched)
                    {
                        return Failure<bool>(
                            "قیمت عمومی فعلی نسبت به اطلاعات موجود در گزارش اضطراری تغییر کرده است، به همین دلیل بازگشت قیمت امکان‌پذیر نیست",
                            ProcurementErrorType.Conflict,
                            false
                        );
                    }
                }

                // One timestamp is taken so every expired row gets the same end date.
                DateTime operationDate = NowDate();

                using var connection = new MySqlConnection(_connectionString);
                await connection.OpenAsync();

                // Disposing an uncommitted transaction rolls it back, so an exception midway
                // through the loop leaves no site row expired.
                using var transaction = await connection.BeginTransactionAsync();

                // Rows are only expired, not deleted, so the global rows checked above become the
                // price in effect.
                foreach (var siteRow in currentSitePriceRows)
                {
                    await _stockRepository.ExpireSitePriceAsync(
                        siteRow.PriceId,
                        operationDate,
                        connection,
                        transaction
                    );
                }

                await transaction.CommitAsync();

                return Success(true);
            }
            catch (Exception ex)
            {
                // Any exception, including a failure inside the transaction, is turned into a
                // generic failure with a user-facing message and no specific error type.
                return Failure<bool>(GetUserFriendlyErrorMessage(ex));
            }
        }
    }
}
