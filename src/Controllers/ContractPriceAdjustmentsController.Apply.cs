/*
 * Handles the contract price adjustment endpoint, which writes a customer's fuel prices and new
 * contract rates to the database in one transaction. It first upserts the fuel price for the
 * target month, and the previous month's price when one is given. For each contract rate it then
 * either overwrites a confirmed price row that already starts on the effective date, or closes the
 * open period and inserts a new confirmed one. Every applied rate also gets an audit row. The
 * commit happens before the separate audit service call, and any exception rolls back all database
 * writes.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ContractPriceAdjustmentsController : ControllerBase
    {
        /// <summary>
        /// Validates the payload, then performs all fuel and price writes on one connection and
        /// transaction, and returns the number of contract rates it applied. Rate items whose four
        /// prices are all zero or negative are skipped and not counted.
        /// </summary>
        [HttpPost("apply")]
        public async Task<IActionResult> ApplyAdjustments([FromBody] ApplyAdjustmentsRequest request)
        {
            // A missing customer code or an empty rate list returns 400 before any connection is
            // opened.
            if (request == null || string.IsNullOrWhiteSpace(request.DebCode))
            {
                return BadRequest(new { Message = "Invalid request payload." });
            }

            if (request.ContractRates == null || !request.ContractRates.Any())
            {
                return BadRequest(new { Message = "No contract rates provided to apply." });
            }

            // The factory's connection may already be open, so it is opened only when needed,
            // because BeginTransaction requires an open connection.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // Every statement below passes this transaction, so a failure on any item rolls back
            // the fuel upserts and all earlier items together.
            using var transaction = connection.BeginTransaction();
            try
            {
                // 1. Upsert the active Fuel Price into customer_fuel_price_history for the target period
                const string upsertFuelSql = @"
                    INSERT INTO customer_fuel_price_history (`debcode`, `year_month`, `fuel_price`, `fuel_cost_component`, `created_by`)
                    VALUES (@DebCode, @YearMonth, @FuelPrice, @FuelCostComponent, @CreatedBy)
                    ON DUPLICATE KEY UPDATE
                        `fuel_price` = VALUES(`fuel_price`),
                        `fuel_cost_component` = VALUES(`fuel_cost_component`),
                        `updated_at` = CURRENT_TIMESTAMP;";

                // An explicit TargetYearMonth is used as given; otherwise the month comes from
                // EffectiveDate, so an effective date in March of some year yields that year's
                // "yyyy-03".
                string targetYm = string.IsNullOrWhiteSpace(request.TargetYearMonth)
                    ? request.EffectiveDate.ToString("yyyy-MM")
                    : request.TargetYearMonth;

                // The upsert relies on a unique key over the customer and month, so re-applying
                // the same month replaces the fuel values rather than adding a row. A null
                // UserName becomes SYSTEM here, but the name is not truncated.
                await connection.ExecuteAsync(upsertFuelSql, new
                {
                    request.DebCode,
                    YearMonth = targetYm,
                    FuelPrice = request.ThisFuelPrice,
                    request.FuelCostComponent,
                    CreatedBy = request.UserName ?? "SYSTEM"
                }, transaction: transaction);

                // Also upsert previous month's fuel price if it is provided
                if (request.PrevFuelPrice > 0)
                {
                    // Appending "-01" makes the month string parseable as the first day of that
                    // month. If TargetYearMonth does not parse, EffectiveDate is used instead.
                    DateTime dtTarget = DateTime.TryParse(targetYm + "-01", out var parsed) ? parsed : request.EffectiveDate;
                    // One month back from the target: "yyyy-03" gives "yyyy-02", and a January
                    // target rolls back to December of the previous year.
                    string prevYm = dtTarget.AddMonths(-1).ToString("yyyy-MM");
                    
                    await connection.ExecuteAsync(upsertFuelSql, new
                    {
                        request.DebCode,
                        YearMonth = prevYm,
                        FuelPrice = request.PrevFuelPrice,
                        request.FuelCostComponent,
                        CreatedBy = request.UserName ?? "SYSTEM"
                    }, transaction: transaction);
                }

                // Counts only the items that were actually written, and it feeds both the audit
                // details and the response.
                int updatedContractsCount = 0;
                // The time of day is dropped so that the STARTDATE equality check below matches
                // rows stored as plain dates.
                DateTime newStartDate = request.EffectiveDate.Date;
                // The new period is open-ended, marked by the far-future end date.
                DateTime newEndDate = new DateTime(9999, 12, 31);
                // The period being closed ends on the day before the new start, so the two periods
                // neither overlap nor leave a gap.
                DateTime prevEndDate = newStartDate.AddDays(-1);

                // A blank name becomes SYSTEM, and longer names keep only their first 10
                // characters, so a 14-character name is stored as its first 10.
                string safeUser = string.IsNullOrWhiteSpace(request.UserName) ? "SYSTEM" : (request.UserName.Length > 10 ? request.UserName.Substring(0, 10) : request.UserName);

                // Loop through each contract rate item to apply adjustment
                foreach (var item in request.ContractRates)
                {
                    // CostPrice falls back to NewRate when it is absent; the other three prices
                    // default to zero.
                    decimal costPrice = item.CostPrice ?? item.NewRate;
                    decimal subPrice = item.SubPrice ?? 0;
                    decimal dedPrice = item.DedPrice ?? 0;
                    decimal spePrice = item.SpePrice ?? 0;

                    // An item is skipped only when none of its four prices is positive, so it gets
                    // no price row and no audit row.
                    if (costPrice <= 0 && subPrice <= 0 && dedPrice <= 0 && spePrice <= 0)
                    {
                        continue;
                    }

                    // Check for an existing Confirmed record starting on newStartDate
                    const string checkConfirmedSql = @"
                        SELECT AUTONO 
                        FROM contract_price_list 
                        WHERE CONTRACTNO = @ContractNo 
                          AND STARTDATE = @NewStartDate 
                          AND CONFIREMED = 'Y' 
                        LIMIT 1";

                    // Returns null when no confirmed row starts on the new start date.
                    var existingAutoNo = await connection.ExecuteScalarAsync<int?>(
                        checkConfirmedSql,
                        new { ContractNo = item.ContractNo, NewStartDate = newStartDate },
                        transaction: transaction
                    );

                    // Re-applying the same effective date overwrites the existing confirmed row
                    // instead of inserting a duplicate period. That row's KMSPRICE, TOLLPRICE and
                    // dates stay as they are.
                    if (existingAutoNo.HasValue && existingAutoNo.Value > 0)
                    {
                        // Update existing record directly
                        const string updateConfirmedSql = @"
                            UPDATE contract_price_list
                            SET COSTPRICE = @CostPrice,
                                SUBPRICE = @SubPrice,
                                DEDPRICE = @DedPrice,
                                SPEPRICE = @SpePrice,
                                PRICELOADDATE = NOW(),
                                PRICELOADBY = @User,
                                PRICECONFIRMDATE = NOW(),
                                PRICECONFIRMBY = @User
                            WHERE AUTONO = @AutoNo;";

                        await connection.ExecuteAsync(updateConfirmedSql, new
                        {
                            AutoNo = existingAutoNo.Value,
                            CostPrice = costPrice,
                            SubPrice = subPrice,
                            DedPrice = dedPrice,
                            SpePrice = spePrice,
                            User = safeUser
                        }, transaction: transaction);
                    }
                    else
                    {
                        // Retrieve current active rates to carry over KMSPRICE/TOLLPRICE
                        const string currentRateSql = @"
                            SELECT COALESCE(KMSPRICE, 0) AS KmsPrice, COALESCE(TOLLPRICE, 0) AS TollPrice
                            FROM contract_price_list
                            WHERE CONTRACTNO = @ContractNo AND CONFIREMED = 'Y'
                            ORDER BY STARTDATE DESC, AUTONO DESC
                            LIMIT 1;";

                        // Takes the most recent confirmed row by start date, with ties broken by
                        // highest AUTONO. A contract with no confirmed row gets null here.
                        var currentRate = await connection.QueryFirstOrDefaultAsync<dynamic>(
                            currentRateSql,
                            new { ContractNo = item.ContractNo },
                            transaction: transaction
                        );

                        // The SQL already coalesces to 0, and the extra null checks cover the case
                        // where no row was found. Convert turns the dynamic column values into
                        // decimals.
                        decimal kmsPrice = currentRate != null ? Convert.ToDecimal(currentRate.KmsPrice ?? 0) : 0;
                        decimal tollPrice = currentRate != null ? Convert.ToDecimal(currentRate.TollPrice ?? 0) : 0;

                        // Close old active period by setting ENDDATE to effective date's prior day
                        const string updateOldRateSql = @"
                            UPDATE contract_price_list
                            SET ENDDATE = @PrevEndDate
                            WHERE CONTRACTNO = @ContractNo
                              AND CONFIREMED = 'Y'
                              AND STARTDATE < @NewStartDate
                              AND ENDDATE >= @NewStartDate;";

                        // Only confirmed periods that began before the new start and still cover
                        // it are shortened to end on prevEndDate. Periods starting on or after the
                        // new start are left unchanged.
                        await connection.ExecuteAsync(updateOldRateSql, new
                        {
                            ContractNo = item.ContractNo,
                            PrevEndDate = prevEndDate,
                            NewStartDate = newStartDate
                        }, transaction: transaction);

                        // Insert New contract_price_list record
                        const string insertNewRateSql = @"
                            INSERT INTO contract_price_list
                            (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, KMSPRICE, TOLLPRICE, CONFIREMED, PRICELOADDATE, PRICELOADBY, PRICECONFIRMDATE, PRICECONFIRMBY)
                            VALUES
                            (@ContractNo, @StartDate, @EndDate, @CostPrice, @SubPrice, @DedPrice, @SpePrice, @KmsPrice, @TollPrice, 'Y', NOW(), @User, NOW(), @User);";

                        // The new confirmed period takes the submitted prices plus the
                        // carried-over KMSPRICE and TOLLPRICE, or zeros when the contract had no
                        // confirmed row.
                        await connection.ExecuteAsync(insertNewRateSql, new
                        {
                            ContractNo = item.ContractNo,
                            StartDate = newStartDate,
                            EndDate = newEndDate,
                            CostPrice = costPrice,
                            SubPrice = subPrice,
                            DedPrice = dedPrice,
                            SpePrice = spePrice,
                            KmsPrice = kmsPrice,
                            TollPrice = tollPrice,
                            User = safeUser
                        }, transaction: transaction);
                    }

                    // Log event to contract_price_audit
                    const string insertAuditSql = @"
                        INSERT INTO contract_price_audit
                        (processtype, contractno, startdate, enddate, COSTPRICE, SUBPRICE, DEDPRICE, SPEPRICE, confirmed, user, processdatetime)
                        VALUES
                        ('CHANGE', @ContractNo, @StartDate, @EndDate, @CostPrice, @SubPrice, @DedPrice, @SpePrice, 'Y', @User, NOW());";

                    // Written in both branches with the new start date and the open-ended end
                    // date, even when an existing row was updated in place.
                    await connection.ExecuteAsync(insertAuditSql, new
                    {
                        ContractNo = item.ContractNo,
                        StartDate = newStartDate,
                        EndDate = newEndDate,
                        CostPrice = costPrice,
                        SubPrice = subPrice,
                        DedPrice = dedPrice,
                        SpePrice = spePrice,
                        User = safeUser
                    }, transaction: transaction);

                    updatedContractsCount++;
                }

                // Everything after the commit happens outside the transaction, so the audit
                // service entry is not rolled back together with the price changes.
                transaction.Commit();

                // Log to regular audit trail
                await _auditService.LogAsync(
                    entityName: "ContractPriceAdjustment",
                    entityId: request.DebCode,
                    action: "UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: null,
                    postChangeValues: request,
                    details: $"Applied contract price adjustments for customer '{request.DebCode}'. {updatedContractsCount} contract rates updated.");

                // Updated counts the applied items, not the rows the SQL touched.
                return Ok(new { Success = true, Message = $"Successfully updated {updatedContractsCount} contract prices.", Updated = updatedContractsCount });
            }
            catch (Exception ex)
            {
                // Undoes every fuel and price write made in this request, and the exception
                // message is returned in the 500 response.
                transaction.Rollback();
                return StatusCode(500, new { Message = "Error applying contract price adjustments: " + ex.Message });
            }
        }
    }
}
