/*
 * Saves a truck or trailer record posted from the asset register, either inserting a new row or
 * updating an existing one, all inside one database transaction. A custom finance house name is
 * first resolved to an existing finhouse row or inserted, and its number is written back into the
 * DTO so the later parameter mapping picks it up. Trucks go to truckinfo and also have their
 * trailer links reassigned. Trailers go to trailerainfo along with their compartments and
 * products. After commit an audit entry is written, and any exception rolls the transaction back
 * and returns a 500.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
        [HttpPost("vehicle")]
        public async Task<IActionResult> SaveVehicle([FromBody] VehicleSaveDto dto)
        {
            // Both required fields are checked before any connection is opened, so a rejected
            // request touches no database state.
            if (string.IsNullOrWhiteSpace(dto.RegistrationNo))
                return BadRequest(new { error = "Registration number is required." });
            
            if (string.IsNullOrWhiteSpace(dto.CompanyCode))
                return BadRequest(new { error = "Contracting company / subcontractor is required." });

            // Registration and company are trimmed and upper-cased once, and these forms are used
            // in every query and write below, e.g. " abc 123 " becomes "ABC 123" with the inner
            // space kept.
            string regNo = dto.RegistrationNo.Trim().ToUpper();
            string companyCode = dto.CompanyCode.Trim().ToUpper();
            // Anything other than "TRAILER" in any casing is treated as a truck, including a null
            // or empty AssetType.
            bool isTruck = !string.Equals(dto.AssetType, "TRAILER", StringComparison.OrdinalIgnoreCase);

            // The factory may hand back a connection that is not yet open, so it is opened here;
            // the cast is needed because OpenAsync lives on DbConnection, not on the interface.
            using var connection = _dbConnectionFactory.CreateConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await ((System.Data.Common.DbConnection)connection).OpenAsync();

            // Every statement below passes this transaction, so a rejection or an exception can
            // undo the fin house insert as well as the asset writes.
            using var tx = connection.BeginTransaction();
            try
            {
                // 0. FIN HOUSE AUTO-CREATION / SYNCHRONIZATION
                if (dto.FinHouseNo <= 0 && !string.IsNullOrWhiteSpace(dto.CustomFinHouse))
                {
                    // This block runs only when no fin house number was chosen but a free-text
                    // name was typed; a positive FinHouseNo skips it and is used as given.
                    string fhName = dto.CustomFinHouse.Trim();
                    // The name is matched case- and whitespace-insensitively, so "Acme Finance "
                    // reuses an existing "ACME FINANCE" row instead of creating a duplicate.
                    var existingFh = await connection.QueryFirstOrDefaultAsync<int?>(
                        "SELECT autono FROM finhouse WHERE UPPER(TRIM(description)) = UPPER(TRIM(@Desc)) LIMIT 1",
                        new { Desc = fhName }, tx);

                    if (existingFh.HasValue && existingFh.Value > 0)
                    {
                        dto.FinHouseNo = existingFh.Value;
                    }
                    else
                    {
                        // LAST_INSERT_ID() returns the new autono on this same connection, and
                        // assigning it to the DTO makes MapParams and the audit log see the new
                        // number.
                        dto.FinHouseNo = await connection.ExecuteScalarAsync<int>(
                            "INSERT INTO finhouse (description) VALUES (@Desc); SELECT LAST_INSERT_ID();",
                            new { Desc = fhName }, tx);
                    }
                }

                if (isTruck)
                {
                    // 1. COMPANY ISOLATION VALIDATION (TRUCKS)
                    const string assetCheckSql = @"
                        SELECT REGISTRATIONO, CRNUMBER
                        FROM truckinfo
                        WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))
                          AND UPPER(TRIM(CRNUMBER)) = UPPER(TRIM(@CompanyCode))";

                    // Finds a truck with the same registration under the same company; a match
                    // under a different company does not block the save here.
                    var assetExistsRow = await connection.QueryFirstOrDefaultAsync(assetCheckSql, new { RegNo = regNo, CompanyCode = companyCode }, tx);
                    // A match is rejected on create, or on an edit that renames onto an existing
                    // registration. Editing "ABC1" without renaming (OriginalRegNo "abc1 ")
                    // compares equal ignoring case and is allowed through.
                    if (assetExistsRow != null && (!dto.IsEdit || !string.Equals(dto.OriginalRegNo?.Trim(), regNo, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The rollback discards any fin house row inserted above before the error
                        // is returned.
                        tx.Rollback();
                        return BadRequest(new { error = $"Registration '{regNo}' is already loaded under subcontractor company '{dto.CompanyName ?? companyCode}' ({companyCode}). Duplicate registrations within the same subcontractor company are not permitted." });
                    }

                    // 2. UPDATE OR INSERT (TRUCK)
                    int count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM truckinfo WHERE UPPER(TRIM(REGISTRATIONO)) = UPPER(TRIM(@RegNo))", 
                        new { RegNo = dto.IsEdit ? (dto.OriginalRegNo?.Trim() ?? regNo) : regNo }, tx);
                    bool recordExists = count > 0;

                    if (!recordExists)
                    {
                        const string insertSql = @"
                            INSERT INTO truckinfo (
                                REGISTRATIONO, FLEETNO, CONTROLLER, acontroller, CRNUMBER, COFDATE,
                                VINNO, ENGINENO, MAKE, model, MANYEAR, CATEGORY, SITECODE, VEHGROUP, COSTGROUP,
                                tanksize, fueltype, INSURANCEINVENTORY, DRIVECAMUNITNO, DRIVECAMEXPDATE,
                                TRACKINGUNITNO, TRACKINGEXPDATE, BACKUPUNITNO, BACKUPEXPDATE,
                                TAREWEIGHT, POWEROUTPUT, GVM, GCM, DANGEROUSGOODS, SUSPENDED, fuelmanmanual, pbs,
                                TRAILERA, TRAILERB,
                                PURCHDATE, SUPPLIER, PURCHREF, PURCHPRICE,
                                SELLDATE, BUYER, BUYCONTACT, SELLREF, SELLPRICE,
                                finhouseno, finhouseaccno, interestrate, paymentterm, firstpaymentdate,
                                ANNUALLICCOST, MONTHLYFINCOST, INSURANCECOST, GITCOST, TRACKINGCOST, CAMERACOST, SERVICECOST, TYRECOST
                            ) VALUES (
                                @RegistrationNo, @FleetNo, @Controller, @AssistantController, @CompanyCode, @CofDate,
                                @VinNo, @EngineNo, @Make, @Model, @ManYear, @CategoryCode, @SiteCode, @VehGroupCode, @CostGroupCode,
                                @TankSize, @FuelType, @InsuranceInventory, @DriveCamUnitNo, @DriveCamExpDate,
                                @TrackingUnitNo, @TrackingExpDate, @BackupUnitNo, @BackupExpDate,
                                @TareWeight, @PowerOutput, @Gvm, @Gcm, @DangerousGoods, @Suspended, @FuelManManual, @Pbs,
                                @TrailerA, @TrailerB,
                                @PurchDate, @Supplier, @PurchRef, @PurchPrice,
                                @SellDate, @Buyer, @BuyContact, @SellRef, @SellPrice,
                                @FinHouseNo, @FinHouseAccNo, @InterestRate, @PaymentTerm, @FirstPaymentDate,
                                @AnnualLicCost, @MonthlyFinCost, @InsuranceCost, @GitCost, @TrackingCost, @CameraCost, @ServiceCost, @TyreCost
                            );";
                        // MapParams must supply every @name used in the insert; it receives the
                        // normalised registration and company rather than the raw DTO values.
                        await connection.ExecuteAsync(insertSql, MapParams(dto, regNo, companyCode), tx);
                    }
                    else
                    {
                        const string updateSql = @"
                            UPDATE truckinfo SET
                                REGISTRATIONO = @RegistrationNo,
                                FLEETNO = @FleetNo,
                                CONTROLLER = @Controller,
                                acontroller = @AssistantController,
                                CRNUMBER = @CompanyCode,
                                COFDATE = @CofDate,
                                VINNO = @VinNo,
                                ENGINENO = @EngineNo,
                                MAKE = @Make,
                                model = @Model,
                                MANYEAR = @ManYear,
                                CATEGORY = @CategoryCode,
                                SITECODE = @SiteCode,
                                VEHGROUP = @VehGroupCode,
                                COSTGROUP = @CostGroupCode,
                                tanksize = @TankSize,
                                fueltype = @FuelType,
                                INSURANCEINVENTORY = @InsuranceInventory,
                                DRIVECAMUNITNO = @DriveCamUnitNo,
                                DRIVECAMEXPDATE = @DriveCamExpDate,
                                TRACKINGUNITNO = @TrackingUnitNo,
                                TRACKINGEXPDATE = @TrackingExpDate,
                                BACKUPUNITNO = @BackupUnitNo,
                                BACKUPEXPDATE = @BackupExpDate,
                                TAREWEIGHT = @TareWeight,
                                POWEROUTPUT = @PowerOutput,
                                GVM = @Gvm,
                                GCM = @Gcm,
                                DANGEROUSGOODS = @DangerousGoods,
                                SUSPENDED = @Suspended,
                                fuelmanmanual = @FuelManManual,
                                pbs = @Pbs,
                                TRAILERA = @TrailerA,
                                TRAILERB = @TrailerB,
                                PURCHDATE = @PurchDate,
                                SUPPLIER = @Supplier,
                                PURCHREF = @PurchRef,
                                PURCHPRICE = @PurchPrice,
                                SELLDATE = @SellDate,
                                BUYER = @Buyer,
                                BUYCONTACT = @BuyContact,
                                SELLREF = @SellRef,
                                SELLPRICE = @SellPrice,
                                finhouseno = @FinHouseNo,
                                finhouseaccno = @FinHouseAccNo,
                                interestrate = @InterestRate,
                                paymentterm = @PaymentTerm,
                                firstpaymentdate = @FirstPaymentDate,
                                ANNUALLICCOST = @AnnualLicCost,
                                MONTHLYFINCOST = @MonthlyFinCost,
                                INSURANCECOST = @InsuranceCost,
                                GITCOST = @GitCost,
                                TRACKINGCOST = @TrackingCost,
                                CAMERACOST = @CameraCost,
                                SERVICECOST = @ServiceCost,
                                TYRECOST = @TyreCost
                            WHERE UPPER(TRIM(REGISTRATIONO)) = @TargetReg";

                        // The parameters from MapParams are extended with Add, so the SET list
                        // takes its values from the new regNo while the WHERE still finds the row
                        // by its stored registration.
                        var updateParams = MapParams(dto, regNo, companyCode);
                        // On a rename, e.g. OriginalRegNo "abc1" to "XYZ9", TargetReg is "ABC1",
                        // which matches UPPER(TRIM(REGISTRATIONO)) because it is already
                        // upper-cased and trimmed.
                        string targetRegTruck = dto.IsEdit ? (dto.OriginalRegNo?.Trim().ToUpper() ?? regNo) : regNo;
                        updateParams.Add("TargetReg", targetRegTruck);
                        await connection.ExecuteAsync(updateSql, updateParams, tx);
                    }

                    // 3. SYNC TRAILERS RELATION TABLE (TRUCKTRAILERS)
                    string trailerA = dto.TrailerA?.Trim() ?? "";
                    // Trailer registrations are trimmed but not upper-cased before storage;
                    // comparisons below use UPPER(TRIM()) on both sides. An empty string means
                    // that slot has no trailer.
                    string trailerB = dto.TrailerB?.Trim() ?? "";

                    // Step A: Detach these trailers from any other trucks.
                    if (!string.IsNullOrEmpty(trailerA))
                    {
                        // A trailer assigned here is taken off whichever other truck held it, in
                        // either slot. If truck "X" has TRAILERB "T1" and truck "Y" is saved with
                        // TrailerA "t1", X's TRAILERB becomes '' and its TRAILERA is left
                        // unchanged.
                        const string removeATruck = @"
                            UPDATE truckinfo 
                            SET TRAILERA = CASE WHEN UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrA)) THEN '' ELSE TRAILERA END,
                                TRAILERB = CASE WHEN UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrA)) THEN '' ELSE TRAILERB END
                            WHERE UPPER(TRIM(REGISTRATIONO)) != UPPER(TRIM(@RegNo))
                              AND (UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrA)) OR UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrA)))";
                        // Excluding this truck by regNo keeps its own columns, which were just
                        // written above, intact.
                        await connection.ExecuteAsync(removeATruck, new { RegNo = regNo, TrA = trailerA }, tx);

                        const string removeATrucktrailers = @"
                            DELETE FROM trucktrailers 
                            WHERE UPPER(TRIM(TRUCKREGNO)) != UPPER(TRIM(@RegNo)) 
                              AND UPPER(TRIM(TRAILERREGNO)) = UPPER(TRIM(@TrA))";
                        // The trucktrailers link rows of other trucks are removed for the same
                        // trailer, so both link stores agree after the detach.
                        await connection.ExecuteAsync(removeATrucktrailers, new { RegNo = regNo, TrA = trailerA }, tx);
                    }

                    if (!string.IsNullOrEmpty(trailerB))
                    {
                        // Same detach as for trailer A, applied to trailer B, so each of this
                        // truck's two trailers is released from any other truck.
                        const string removeBTruck = @"
                            UPDATE truckinfo 
                            SET TRAILERA = CASE WHEN UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrB)) THEN '' ELSE TRAILERA END,
                                TRAILERB = CASE WHEN UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrB)) THEN '' ELSE TRAILERB END
                            WHERE UPPER(TRIM(REGISTRATIONO)) != UPPER(TRIM(@RegNo))
                              AND (UPPER(TRIM(TRAILERA)) = UPPER(TRIM(@TrB)) OR UPPER(TRIM(TRAILERB)) = UPPER(TRIM(@TrB)))";
                        await connection.ExecuteAsync(removeBTruck, new { RegNo = regNo, TrB = trailerB }, tx);

                        const string removeBTrucktrailers = @"
                            DELETE FROM trucktrailers 
                            WHERE UPPER(TRIM(TRUCKREGNO)) != UPPER(TRIM(@RegNo)) 
                              AND UPPER(TRIM(TRAILERREGNO)) = UPPER(TRIM(@TrB))";
                        await connection.ExecuteAsync(removeBTrucktrailers, new { RegNo = regNo, TrB = trailerB }, tx);
                    }

                    // Step B: Replace trailers list for THIS cab tractor cleanly
                    try
                    {
                        // This truck's link rows are all deleted, then rebuilt from the two slots.
                        // Saving with both slots empty leaves it with no trucktrailers rows.
                        await connection.ExecuteAsync("DELETE FROM trucktrailers WHERE UPPER(TRIM(TRUCKREGNO)) = UPPER(TRIM(@RegNo))", new { RegNo = regNo }, tx);

                        if (!string.IsNullOrEmpty(trailerA))
                        {
                            // Position 1 corresponds to TRAILERA and position 2 to TRAILERB.
                            await connection.ExecuteAsync(@"INSERT INTO trucktrailers (TRUCKREGNO, TRAILERREGNO, TRAILERPOS) VALUES (@RegNo, @TrA, 1)", new { RegNo = regNo, TrA = trailerA }, tx);
                        }
                        if (!string.IsNullOrEmpty(trailerB))
                        {
                            await connection.ExecuteAsync(@"INSERT INTO trucktrailers (TRUCKREGNO, TRAILERREGNO, TRAILERPOS) VALUES (@RegNo, @TrB, 2)", new { RegNo = regNo, TrB = trailerB }, tx);
                        }
                    }
                    catch (Exception trucktrailersEx)
                    {
                        // A failure while rebuilding the link table is only written to the
                        // console; the save continues and the transaction is still committed
                        // below.
                        Console.WriteLine($"[AssetRegister] Note syncing trucktrailers: {trucktrailersEx.Message}");
                    }
                }
                else
                {
                    // 1. COMPANY ISOLATION VALIDATION (TRAILERS)
                    const string trailerCheckSql = @"
                        SELECT REGISTRATIONNO, COMPANY
                        FROM trailerainfo
                        WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))
                          AND UPPER(TRIM(COMPANY)) = UPPER(TRIM(@CompanyCode))";

                    // Same company duplicate check as for trucks, against the trailer table's
                    // COMPANY column.
                    var trailerExistsRow = await connection.QueryFirstOrDefaultAsync(trailerCheckSql, new { RegNo = regNo, CompanyCode = companyCode }, tx);
                    // Rejected on create, or on an edit whose new registration differs from the
                    // original, using the same rule as the truck branch.
                    if (trailerExistsRow != null && (!dto.IsEdit || !string.Equals(dto.OriginalRegNo?.Trim(), regNo, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Rolls back any fin house row created earlier before returning.
                        tx.Rollback();
                        return BadRequest(new { error = $"Trailer Registration '{regNo}' is already loaded under subcontractor company '{dto.CompanyName ?? companyCode}' ({companyCode}). Duplicate registrations within the same subcontractor company are not permitted." });
                    }

                    // 2. UPDATE OR INSERT (TRAILER)
                    int count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo))", 
                        new { RegNo = dto.IsEdit ? (dto.OriginalRegNo?.Trim() ?? regNo) : regNo }, tx);
                    bool recordExists = count > 0;

                    if (!recordExists)
                    {
                        const string insertSql = @"
                            INSERT INTO trailerainfo (
                                REGISTRATIONNO, FLEETNO, MAKE, model, COMPANY, COFDATE,
                                TAREWEIGHT, VIN, TRAILERPOS, GKM, GVM, MANYEAR,
                                DANGEROUSGOODS, SUSPENDED, pbs, CATEGORY, SITECODE, COSTGROUP, VEHGROUP,
                                PURCHDATE, SUPPLIER, PURCHREF, PURCHPRICE,
                                SELLDATE, BUYER, BUYCONTACT, SELLREF, SELLPRICE,
                                finhouseno, finhouseaccno, interestrate, paymentterm, firstpaymentdate,
                                ANNUALLICCOST, MONTHLYFINCOST, INSURANCECOST, TRACKINGCOST, CAMERACOST, SERVICECOST, TYRECOST,
                                COMPQTY,
                                has_blower, blower_tank_capacity, blower_current_hours, blower_make_model
                            ) VALUES (
                                @RegistrationNo, @FleetNo, @Make, @Model, @CompanyCode, @CofDate,
                                @TareWeight, @VinNo, @TrailerPos, @Gcm, @Gvm, @ManYear,
                                @DangerousGoods, @Suspended, @Pbs, @CategoryCode, @SiteCode, @CostGroupCode, @VehGroupCode,
                                @PurchDate, @Supplier, @PurchRef, @PurchPrice,
                                @SellDate, @Buyer, @BuyContact, @SellRef, @SellPrice,
                                @FinHouseNo, @FinHouseAccNo, @InterestRate, @PaymentTerm, @FirstPaymentDate,
                                @AnnualLicCost, @MonthlyFinCost, @InsuranceCost, @TrackingCost, @CameraCost, @ServiceCost, @TyreCost,
                                @CompQty,
                                @HasBlower, @BlowerTankCapacity, @BlowerCurrentHours, @BlowerMakeModel
                            );";
                        // The trailer insert also maps @Gcm to the GKM column and needs
                        // TrailerPos, which is added here.
                        var t2Params = MapParams(dto, regNo, companyCode);
                        // A zero or negative position defaults to 1, e.g. 0 becomes 1 and 2 stays
                        // 2.
                        t2Params.Add("TrailerPos", dto.TrailerPos <= 0 ? 1 : dto.TrailerPos);
                        await connection.ExecuteAsync(insertSql, t2Params, tx);
                    }
                    else
                    {
                        const string updateSql = @"
                            UPDATE trailerainfo SET
                                REGISTRATIONNO = @RegistrationNo,
                                FLEETNO = @FleetNo,
                                MAKE = @Make,
                                model = @Model,
                                COMPANY = @CompanyCode,
                                COFDATE = @CofDate,
                                TAREWEIGHT = @TareWeight,
                                VIN = @VinNo,
                                TRAILERPOS = @TrailerPos,
                                GKM = @Gcm,
                                GVM = @Gvm,
                                MANYEAR = @ManYear,
                                DANGEROUSGOODS = @DangerousGoods,
                                SUSPENDED = @Suspended,
                                pbs = @Pbs,
                                CATEGORY = @CategoryCode,
                                SITECODE = @SiteCode,
                                COSTGROUP = @CostGroupCode,
                                VEHGROUP = @VehGroupCode,
                                PURCHDATE = @PurchDate,
                                SUPPLIER = @Supplier,
                                PURCHREF = @PurchRef,
                                PURCHPRICE = @PurchPrice,
                                SELLDATE = @SellDate,
                                BUYER = @Buyer,
                                BUYCONTACT = @BuyContact,
                                SELLREF = @SellRef,
                                SELLPRICE = @SellPrice,
                                finhouseno = @FinHouseNo,
                                finhouseaccno = @FinHouseAccNo,
                                interestrate = @InterestRate,
                                paymentterm = @PaymentTerm,
                                firstpaymentdate = @FirstPaymentDate,
                                ANNUALLICCOST = @AnnualLicCost,
                                MONTHLYFINCOST = @MonthlyFinCost,
                                INSURANCECOST = @InsuranceCost,
                                TRACKINGCOST = @TrackingCost,
                                CAMERACOST = @CameraCost,
                                SERVICECOST = @ServiceCost,
                                TYRECOST = @TyreCost,
                                COMPQTY = @CompQty,
                                has_blower = @HasBlower,
                                blower_tank_capacity = @BlowerTankCapacity,
                                blower_current_hours = @BlowerCurrentHours,
                                blower_make_model = @BlowerMakeModel
                            WHERE UPPER(TRIM(REGISTRATIONNO)) = @TargetReg";
                        // Update parameters get the same TrailerPos defaulting as the insert, plus
                        // TargetReg.
                        var t2UpdateParams = MapParams(dto, regNo, companyCode);
                        t2UpdateParams.Add("TrailerPos", dto.TrailerPos <= 0 ? 1 : dto.TrailerPos);
                        // The original registration is upper-cased and trimmed so it matches the
                        // normalised column expression in the WHERE.
                        string targetRegTrailer = dto.IsEdit ? (dto.OriginalRegNo?.Trim().ToUpper() ?? regNo) : regNo;
                        t2UpdateParams.Add("TargetReg", targetRegTrailer);
                        await connection.ExecuteAsync(updateSql, t2UpdateParams, tx);
                    }

                    // 3. PERSIST COMPARTMENTS
                    if (dto.Compartments != null)
                    {
                        // A null Compartments list leaves existing rows untouched, while an empty
                        // list deletes them all. Plain equality works because regNo is already
                        // trimmed and upper-cased.
                        await connection.ExecuteAsync("DELETE FROM traileracomp WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo", new { RegNo = regNo }, tx);
                        int compNum = 1;
                        foreach (var comp in dto.Compartments)
                        {
                            // A positive Compartment number is kept; otherwise the item's 1-based
                            // position is used. For inputs 0, 5, 0 the stored numbers are 1, 5, 3,
                            // because compNum advances for every item.
                            int actualComp = comp.Compartment > 0 ? comp.Compartment : compNum;
                            // Missing weight or volume is stored as 0.
                            await connection.ExecuteAsync(@"
                                INSERT INTO traileracomp (REGISTRATIONNO, COMPARTMENT, COMPWEIGHT, COMPVOL)
                                VALUES (@RegNo, @Compartment, @CompWeight, @CompVol)",
                                new {
                                    RegNo = regNo,
                                    Compartment = actualComp,
                                    CompWeight = comp.CompWeight.GetValueOrDefault(0),
                                    CompVol = comp.CompVol.GetValueOrDefault(0)
                                }, tx);
                            compNum++;
                        }
                    }

                    // 4. PERSIST PRODUCTS
                    if (dto.ProductCodes != null || dto.Products != null)
                    {
                        // Products are replaced only when at least one of the two lists was sent;
                        // if both are null the existing product rows stay.
                        await connection.ExecuteAsync("DELETE FROM traileraproducts WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo", new { RegNo = regNo }, tx);
                        // The set merges codes from both lists and drops duplicates, e.g.
                        // ProductCodes [3, 0, 7] and Products with codes 7 and 9 insert 3, 7 and 9
                        // once each.
                        var productsToInsert = new System.Collections.Generic.HashSet<int>();
                        
                        if (dto.ProductCodes != null)
                        {
                            // Zero and negative codes are skipped.
                            foreach (var code in dto.ProductCodes.Where(c => c > 0)) productsToInsert.Add(code);
                        }
                        if (dto.Products != null)
                        {
                            foreach (var p in dto.Products.Where(p => p.CommodityCode > 0)) productsToInsert.Add(p.CommodityCode);
                        }

                        foreach (var code in productsToInsert)
                        {
                            await connection.ExecuteAsync(
                                "INSERT INTO traileraproducts (REGISTRATIONNO, COMMODITYCODE) VALUES (@RegNo, @CommodityCode)",
                                new { RegNo = regNo, CommodityCode = code }, tx);
                        }
                    }
                }

                // Commit happens only after every branch-specific write succeeded, or after the
                // trucktrailers step logged its own failure.
                tx.Commit();
                
                // The audit entry is written after commit and records the DTO, including any
                // FinHouseNo assigned above; the action is UPDATE or CREATE according to IsEdit.
                await _auditService.LogAsync(
                    isTruck ? "Truck" : "Trailer",
                    regNo,
                    dto.IsEdit ? "UPDATE" : "CREATE",
                    HttpContext,
                    postChangeValues: dto,
                    details: $"{(dto.IsEdit ? "Updated" : "Created")} {(isTruck ? "truck" : "trailer")} {dto.FleetNo ?? regNo} ({regNo})"
                );

                // The normalised registration is returned so the caller can show or reload the
                // saved record by its stored form.
                return Ok(new { success = true, registrationNo = regNo });
            }
            catch (Exception ex)
            {
                // Any exception from the queries, including the fin house step, rolls back every
                // write made on this transaction, and its message is returned in the 500 body.
                tx.Rollback();
                return StatusCode(500, new { error = ex.Message });
            }
        }
    }

}
