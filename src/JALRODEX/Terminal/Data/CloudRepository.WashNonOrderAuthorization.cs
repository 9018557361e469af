/*
 * Authorizes a wash for a vehicle that arrives without a prior order. It checks the request and
 * prices the chosen wash types from the depot's active tariffs. For account customers it enforces
 * the debtor's credit limit, which a supervisor password can override. It then writes the vehicle
 * (if new), a washbaytrans order, one washordertypes row per wash type, the trailers and a
 * washbayauthorized tracking row, all on one connection, and returns a WashbayJob. The order
 * insert must run first, because its LAST_INSERT_ID becomes the order number that every later
 * insert references.
 */
using System.Data;
using MySqlConnector;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    /// <summary>
    /// Validation and credit failures throw InvalidOperationException, and the message text is
    /// written for display to the operator.
    /// </summary>
    public async Task<WashbayJob> AuthorizeWashPerNonOrderAsync(AuthorizeWashNonOrderRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.HorseRegNo))
            throw new InvalidOperationException("Vehicle registration number is required.");

        if (request.WashTypeIds == null || request.WashTypeIds.Count == 0)
            throw new InvalidOperationException("Please select at least one active Wash Type.");

        using var conn = CreateConnection();
        // Runs before any query, so the washbayauthorized insert below finds its expected schema.
        await EnsureWashbayAuthorizedSchemaAsync(conn);

        // 1. Get selected tariffs for the selected wash type IDs
        var allTariffs = await GetActiveWashTypesForDepotAsync(_settings.DepotCode);
        // Filtering the depot tariffs, not the request, drops IDs with no active tariff here and
        // keeps repeated request IDs from producing repeated tariffs.
        var selectedTariffs = allTariffs.Where(t => request.WashTypeIds.Contains(t.WashTypeId)).ToList();

        if (selectedTariffs.Count == 0)
        {
            // An empty match is an error only when the depot has some tariffs. A depot with none
            // at all falls back to the single built-in tariff below.
            if (allTariffs.Any())
            {
                throw new InvalidOperationException("None of the selected Wash Types has an active tariff at this depot.");
            }
            else
            {
                selectedTariffs = new List<WashTypeTariff>
                {
                    new WashTypeTariff
                    {
                        // The default of 1 would apply only to an empty ID list, which the earlier
                        // check already rejects, so the first requested ID is used.
                        WashTypeId = request.WashTypeIds.FirstOrDefault(1),
                        WashTypeName = "Truck Full Wash",
                        DepotCode = _settings.DepotCode,
                        StdPrice = 450m,
                        DebSubPrice = 450m,
                        CostPrice = 350m
                    }
                };
            }
        }

        // A blank sub code becomes "999999", and any other code is trimmed.
        string subCode = string.IsNullOrWhiteSpace(request.SubCode) ? "999999" : request.SubCode.Trim();
        // "999999" or "CASH" in any letter case is priced at standard rates and skips the credit
        // check.
        bool isWalkInOrOwn = subCode == "999999" || string.Equals(subCode, "CASH", StringComparison.OrdinalIgnoreCase);
        
        // Each tariff uses StdPrice for walk-in and DebSubPrice for account customers, falling
        // back to EffectivePrice when that price is 0. Example: walk-in tariffs with StdPrice 450
        // and StdPrice 0 / EffectivePrice 200 total 650.
        decimal totalExcl = selectedTariffs.Sum(t => isWalkInOrOwn ? (t.StdPrice > 0 ? t.StdPrice : t.EffectivePrice) : (t.DebSubPrice > 0 ? t.DebSubPrice : t.EffectivePrice));
        // Cost uses the same fallback: CostPrice when positive, otherwise EffectivePrice.
        decimal totalCost = selectedTariffs.Sum(t => t.CostPrice > 0 ? t.CostPrice : t.EffectivePrice);

        // 2. Check & Enforce Debtor Credit Limit
        string subName = request.SubName ?? "Walk-In / Cash";
        // Stored in washbayauthorized.supervisor and set to 1 only when a supervisor override
        // authorized an over-limit wash.
        int supervisorFlag = 0;

        if (!isWalkInOrOwn)
        {
            // When no debtor record is found, the credit check is skipped and the name from the
            // request (or the walk-in default) is kept.
            var creditDebtor = await GetSingleDebtorCreditCheckAsync(conn, subCode, true);
            if (creditDebtor != null)
            {
                if (!string.IsNullOrWhiteSpace(creditDebtor.SubName))
                {
                    subName = creditDebtor.SubName;
                }

                decimal availableCredit = creditDebtor.AvailableCredit;
                decimal availableSupervisor = creditDebtor.AvailableCreditWithSupervisor;
                // A limit is enforced only if the base limit or extra limit is positive or the
                // balance is non-zero. A debtor with all three at 0 passes at any amount.
                bool hasSetLimit = creditDebtor.CalculatedBaseCreditLimit > 0 || creditDebtor.ExtraLimit > 0 || creditDebtor.SageOnlineBalance != 0;

                if (hasSetLimit && totalExcl > availableCredit)
                {
                    // Exceeded credit limit!
                    if (string.IsNullOrWhiteSpace(request.SupervisorPin))
                    {
                        throw new InvalidOperationException($"Client credit limit exceeded (Available: R {availableCredit:F2}, Sage Bal: R {creditDebtor.SageOnlineBalance:F2}, Required: R {totalExcl:F2}). Enter Supervisor Override Password to authorize.");
                    }

                    // Authenticate Supervisor Password
                    bool isSupPass = await VerifySupportPasswordAsync(request.SupervisorPin);
                    // When the support password does not match, any attendant flagged as
                    // supervisor whose password equals the trimmed PIN is accepted.
                    if (!isSupPass)
                    {
                        var attendants = await GetAttendantsAsync();
                        isSupPass = attendants.Any(a => a.IsSupervisor && a.Password == request.SupervisorPin.Trim());
                    }

                    if (!isSupPass)
                    {
                        throw new InvalidOperationException("Invalid Supervisor Override Password.");
                    }

                    // Check Extra Limit cap
                    if (creditDebtor.ExtraLimit > 0 && totalExcl > availableSupervisor)
                    {
                        // The supervisor ceiling applies only when ExtraLimit is positive.
                        // Example: available 1000, with-supervisor 1500, total 1200 passes; total
                        // 1600 throws here. With ExtraLimit 0, any valid override is accepted.
                        throw new InvalidOperationException($"Wash amount (R {totalExcl:F2}) exceeds even the Supervisor Extra Credit Limit (Max Available with Extra Limit: R {availableSupervisor:F2}).");
                    }

                    supervisorFlag = 1;
                }
            }
        }

        // 3. Mirror vehicle in truckinfo if new
        string horseReg = request.HorseRegNo.Trim().ToUpperInvariant();
        // A null fleet number becomes an empty string, matching the trimmed, upper-cased
        // registration format.
        string fleetNo = (request.FleetNo ?? string.Empty).Trim().ToUpperInvariant();

        try
        {
            // The lookup ignores case and surrounding spaces. A new vehicle is stored under the
            // sub code with tank size 1200, and any exception in this step is caught so the order
            // still proceeds.
            int trExists = await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM truckinfo WHERE UPPER(TRIM(registrationo)) = @Reg;", new { Reg = horseReg });
            if (trExists == 0)
            {
                await conn.ExecuteAsync(
                    "INSERT INTO truckinfo (registrationo, crnumber, tanksize) VALUES (@Reg, @SubCode, 1200);",
                    new { Reg = horseReg, SubCode = subCode });
            }
        }
        catch { }

        // Bay 0 or below becomes bay 1, and a blank attendant is named after the bay, e.g. "Bay 3
        // Attendant".
        int bayNo = request.BayNumber > 0 ? request.BayNumber : 1;
        string attendant = !string.IsNullOrWhiteSpace(request.AttendantName) ? request.AttendantName.Trim() : $"Bay {bayNo} Attendant";
        string driverName = (request.DriverName ?? string.Empty).Trim();
        // An empty docket is stored as empty, but the returned DocketNumber falls back to "WB-"
        // plus the order number.
        string docketRef = (request.DocketRef ?? string.Empty).Trim();

        // 4. Create active washbaytrans order directly!
        int newOrderNo = await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO washbaytrans (
                HORSEREGNO, FLEETNO, ORDERDATE, MANUALTRAN, DEPOTCODE, DEPOTPRICE, AMOUNT, SUBCODE,
                CAPTUREDATETIME, CAPTUREBY, CANCELORDER, DOCKET, DRIVER, TIMEIN,
                CINVOICED, SINVOICED, ORDERCOMP, ORDERCOSTPRICE, INVOICECOSTPRICE, busywash
            ) VALUES (
                @HorseRegNo, @FleetNo, CURDATE(), 'Y', @DepotCode, @DepotPrice, @Amount, @SubCode,
                NOW(), 'STWASH', 'N', @Docket, @DriverName, CURTIME(),
                'N', 'N', 'N', @CostPrice, @CostPrice, 'Y'
            );
            SELECT LAST_INSERT_ID();",
            new { HorseRegNo = horseReg, FleetNo = fleetNo, DepotCode = _settings.DepotCode, DepotPrice = totalExcl, Amount = totalExcl, SubCode = subCode, Docket = docketRef, DriverName = (driverName.Length > 20 ? driverName.Substring(0, 20) : driverName), CostPrice = totalCost });

        // 5. Save wash types details in washordertypes
        foreach (var tariff in selectedTariffs)
        {
            // newOrderNo comes from the washbaytrans insert above, which stores totalExcl as both
            // DEPOTPRICE and AMOUNT and cuts the driver name to 20 characters.
            await conn.ExecuteAsync("INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE) VALUES (@OrderNo, @WashType, @DepotCode);", 
                new { OrderNo = newOrderNo, WashType = tariff.WashTypeId, DepotCode = _settings.DepotCode });
        }

        // 6. Save trailers
        var cleanTrailers = (request.TrailerRegNos ?? new List<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().ToUpperInvariant())
            .ToList();
            
        // Blank entries are removed before numbering, so positions stay contiguous from 1.
        // Example: "abc1", " ", "xyz2" become ABC1 at 1 and XYZ2 at 2. Each trailer's insert
        // failure is ignored separately.
        for (int i = 0; i < cleanTrailers.Count; i++)
        {
            try
            {
                await conn.ExecuteAsync("INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS) VALUES (@OrderNo, @TrailerReg, @Pos);",
                    new { OrderNo = newOrderNo, TrailerReg = cleanTrailers[i], Pos = i + 1 });
            }
            catch { }
        }

        // 7. Insert into washbayauthorized status tracking table
        string wtCodes = string.Join(",", selectedTariffs.Select(t => t.WashTypeId));
        // Codes are joined with "," and names with ", ". Only the stored copy of the names is cut
        // to 250 characters; the full string is returned as ServiceTypeName.
        string wtNames = string.Join(", ", selectedTariffs.Select(t => t.WashTypeName));

        // The bay number fills both bayno and preauthbay, the row is marked non-order with status
        // AUTHORIZED, and its generated id becomes JobId.
        int jobId = await conn.ExecuteScalarAsync<int>(@"
            INSERT INTO washbayauthorized (
                washorder, depotcode, bayno, preauthbay, processdate, preauthdatetime,
                is_non_order, washtypes_codes, washtypes_names, washstatus,
                supervisor, attendant, drivername, completed, invoicecompleted, invoiceamount
            ) VALUES (
                @OrderNo, @DepotCode, @BayNo, @BayNo, NOW(), NOW(),
                'Y', @WtCodes, @WtNames, 'AUTHORIZED',
                @Supervisor, @Attendant, @DriverName, 'N', 'N', @Amount
            );
            SELECT LAST_INSERT_ID();",
            new {
                OrderNo = newOrderNo,
                DepotCode = _settings.DepotCode,
                BayNo = bayNo,
                WtCodes = wtCodes,
                WtNames = (wtNames.Length > 250 ? wtNames.Substring(0, 250) : wtNames),
                Supervisor = supervisorFlag,
                Attendant = attendant,
                DriverName = driverName,
                Amount = totalExcl
            });

        // CreatedAt is the application's local time rather than the database NOW(), and DriverName
        // is returned untruncated.
        return new WashbayJob
        {
            JobId = jobId,
            OrderNo = newOrderNo,
            DocketNumber = !string.IsNullOrWhiteSpace(docketRef) ? docketRef : $"WB-{newOrderNo}",
            VehicleReg = horseReg,
            FleetNo = fleetNo,
            TrailerRegNos = cleanTrailers,
            SubCode = subCode,
            TransporterName = subName,
            IsNonOrder = true,
            WashTypeIds = selectedTariffs.Select(t => t.WashTypeId).ToList(),
            ServiceTypeName = wtNames,
            Price = totalExcl,
            BayNumber = bayNo,
            Status = "AUTHORIZED",
            CreatedAt = DateTime.Now,
            AttendantName = attendant,
            DriverName = driverName
        };
    }
}
