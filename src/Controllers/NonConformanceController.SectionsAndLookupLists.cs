/*
 * Provides the HTTP actions of NonConformanceController that edit parts of a non-conformance
 * register record and maintain the lookup tables those records use. The record parts are the
 * corrective-actions and review sections, the cause type, injury rows and cost rows. The lookup
 * tables are injury types, cause types, provinces and cities, plus a read-only client list. Every
 * action opens its own connection from _dbConnectionFactory, runs Dapper SQL against MySQL-style
 * tables, and turns any exception into a 500 response carrying the exception message. The section
 * actions write one row per record keyed by AINO. Inserts read back the generated key with
 * LAST_INSERT_ID in the same batch. Lookup deletes are refused while a register or injury row
 * still references the entry.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using QRCoder;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class NonConformanceController : ControllerBase
    {
        /// <summary>
        /// Both routes bind to this action, so PUT .../corrective-actions and PUT .../correct
        /// behave identically. The route id is the register record number and is stored as AINO.
        /// </summary>
        [HttpPut("{id:int}/corrective-actions")]
        [HttpPut("{id:int}/correct")]
        public async Task<IActionResult> UpdateCorrectiveActionsSection(int id, [FromBody] AiTextSectionDto dto)
        {
            try
            {
                // The connection belongs to this request only and is disposed by the using
                // declaration when the method exits, whether it returns normally or through the
                // catch block.
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The count chooses between UPDATE and INSERT. A count of 0 means no section row
                // exists yet for this record, so repeated PUTs overwrite one row instead of adding
                // more.
                var exists = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM aicorrect WHERE AINO = @Id", new { Id = id });
                if (exists > 0)
                {
                    // Every column is overwritten from the body. A missing Completed becomes "N",
                    // so a body without it resets a completed section to not completed. A null
                    // Date writes NULL into CORDATE. Description goes through the class's
                    // ToBlobBytes helper before it reaches DESCRIPTION.
                    await connection.ExecuteAsync(@"
                        UPDATE aicorrect SET 
                            DESCRIPTION = @Desc, 
                            CORDATE = @Date, 
                            COMPLETED = @Comp 
                        WHERE AINO = @Id",
                        new { Id = id, Desc = ToBlobBytes(dto.Description), Date = dto.Date, Comp = dto.Completed ?? "N" });
                }
                else
                {
                    // The first save for a record creates the row with the same values and
                    // defaults as the update branch.
                    await connection.ExecuteAsync(@"
                        INSERT INTO aicorrect (AINO, DESCRIPTION, CORDATE, COMPLETED)
                        VALUES (@Id, @Desc, @Date, @Comp)",
                        new { Id = id, Desc = ToBlobBytes(dto.Description), Date = dto.Date, Comp = dto.Completed ?? "N" });
                }

                return Ok(new { message = "Corrective and preventative actions section updated successfully." });
            }
            catch (Exception ex)
            {
                // Connection, SQL and conversion failures all end here as a 500. Whatever
                // statements ran before the failure are not undone by this method.
                return StatusCode(500, new { message = "Failed to update corrective actions section", error = ex.Message });
            }
        }

        /// <summary>
        /// This uses the same look-up-then-update-or-insert sequence as the corrective actions
        /// section, against aireview, and also stores USERCODE.
        /// </summary>
        [HttpPut("{id:int}/review")]
        public async Task<IActionResult> UpdateReviewSection(int id, [FromBody] AiTextSectionDto dto)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // A count above 0 means a review row already exists for this AINO and is updated
                // in place.
                var exists = await connection.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM aireview WHERE AINO = @Id", new { Id = id });
                if (exists > 0)
                {
                    // A null UserCode in the body writes NULL into USERCODE, and a missing
                    // Completed writes "N".
                    await connection.ExecuteAsync(@"
                        UPDATE aireview SET 
                            DESCRIPTION = @Desc, 
                            REVIEWDATE = @Date, 
                            COMPLETED = @Comp,
                            USERCODE = @UserCode
                        WHERE AINO = @Id",
                        new { Id = id, Desc = ToBlobBytes(dto.Description), Date = dto.Date, Comp = dto.Completed ?? "N", UserCode = dto.UserCode });
                }
                else
                {
                    await connection.ExecuteAsync(@"
                        INSERT INTO aireview (AINO, DESCRIPTION, REVIEWDATE, COMPLETED, USERCODE)
                        VALUES (@Id, @Desc, @Date, @Comp, @UserCode)",
                        new { Id = id, Desc = ToBlobBytes(dto.Description), Date = dto.Date, Comp = dto.Completed ?? "N", UserCode = dto.UserCode });
                }

                return Ok(new { message = "Review effectiveness section updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update review effectiveness section", error = ex.Message });
            }
        }

        /// <summary>
        /// Only AICAUSETYPE on the airegister row whose AUTONO equals the route id is changed. The
        /// value should be a cause type code as returned by GetCauseTypes.
        /// </summary>
        [HttpPatch("{id:int}/causetype")]
        public async Task<IActionResult> UpdateAiCauseType(int id, [FromBody] AiCauseTypeUpdateRequest request)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Because of request?.AiCauseType, a null body clears the cause type to NULL. The
                // affected row count is not read, so an id that matches no record still gets a
                // 200.
                await connection.ExecuteAsync(
                    "UPDATE airegister SET AICAUSETYPE = @CauseType WHERE AUTONO = @Id",
                    new { CauseType = request?.AiCauseType, Id = id });

                return Ok(new { message = "Cause type updated." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update cause type", error = ex.Message });
            }
        }

        /// <summary>
        /// Adds one injury child row under the register record given by the route id.
        /// </summary>
        [HttpPost("{id:int}/injuries")]
        public async Task<IActionResult> AddInjury(int id, [FromBody] AiInjuryDto dto)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // LAST_INSERT_ID runs on the same connection right after the INSERT. It yields the
                // AUTONO generated for this new injury row, which ExecuteScalarAsync returns as
                // the batch's scalar result.
                var sql = @"
                    INSERT INTO aiinjuries (AINO, INJTYPE, INCOUNT)
                    VALUES (@AiNo, @InjType, @InCount);
                    SELECT LAST_INSERT_ID();";

                // InCount defaults to 1. For example, a body of {InjType: 3} stores INCOUNT 1 and
                // responds with the new AUTONO as injId. If the body binds to null, reading dto
                // throws and the catch returns a 500.
                var newId = await connection.ExecuteScalarAsync<int>(sql, new { AiNo = id, InjType = dto.InjType, InCount = dto.InCount ?? 1 });
                return Ok(new { injId = newId, message = "Injury record added." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to add injury", error = ex.Message });
            }
        }

        [HttpDelete("{id:int}/injuries/{injId:int}")]
        public async Task<IActionResult> DeleteInjury(int id, int injId)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Both the injury key and the parent AINO must match. An injId that belongs to
                // another record, or that does not exist, deletes nothing and still returns 200.
                await connection.ExecuteAsync(
                    "DELETE FROM aiinjuries WHERE AUTONO = @InjId AND AINO = @AiNo",
                    new { InjId = injId, AiNo = id });

                return Ok(new { message = "Injury record deleted." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete injury", error = ex.Message });
            }
        }

        [HttpGet("injury-types")]
        public async Task<IActionResult> GetInjuryTypes()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The column aliases match the DTO property names so Dapper can map them. The list
                // is sorted alphabetically by description.
                var types = await connection.QueryAsync<AiInjTypeLookupDto>(
                    "SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM aiinjtypes ORDER BY DESCRIPTION");

                return Ok(types);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to load injury types", error = ex.Message });
            }
        }

        [HttpPost("injury-types")]
        public async Task<IActionResult> AddInjuryType([FromBody] AiInjuryTypeRequest request)
        {
            try
            {
                // The text is trimmed before validation and storage, so "  Burn  " is saved as
                // "Burn". A null request, a null description, or whitespace alone gives a 400
                // before any connection is opened.
                var desc = request?.Description?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(desc))
                {
                    return BadRequest(new { message = "Description is required." });
                }

                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The new AUTONO is read back in the same batch and echoed as id together with the
                // trimmed description.
                var sql = "INSERT INTO aiinjtypes (DESCRIPTION) VALUES (@Description); SELECT LAST_INSERT_ID();";
                var newId = await connection.ExecuteScalarAsync<int>(sql, new { Description = desc });

                return Ok(new { id = newId, description = desc, message = "Injury type created." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create injury type", error = ex.Message });
            }
        }

        [HttpPut("injury-types/{id:int}")]
        public async Task<IActionResult> UpdateInjuryType(int id, [FromBody] AiInjuryTypeRequest request)
        {
            try
            {
                var desc = request?.Description?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(desc))
                {
                    return BadRequest(new { message = "Description is required." });
                }

                using var connection = _dbConnectionFactory.CreateConnection();
                
                // There is no existence check and the row count is ignored. An unknown id returns
                // 200 with the submitted values echoed back.
                await connection.ExecuteAsync(
                    "UPDATE aiinjtypes SET DESCRIPTION = @Description WHERE AUTONO = @Id",
                    new { Description = desc, Id = id });

                return Ok(new { id = id, description = desc, message = "Injury type updated." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update injury type", error = ex.Message });
            }
        }

        [HttpDelete("injury-types/{id:int}")]
        public async Task<IActionResult> DeleteInjuryType(int id)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Check for associated records first
                var linkedCount = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM aiinjuries WHERE INJTYPE = @Id", 
                    new { Id = id });

                // Any aiinjuries row using this type blocks the delete. With two linked injuries
                // the 400 message reads "linked to 2 existing record(s)", and nothing is removed.
                if (linkedCount > 0)
                {
                    return BadRequest(new { message = $"Cannot delete injury type: It is linked to {linkedCount} existing record(s)." });
                }

                // This is reached only when no injury references the type. An id that matches no
                // type still returns 200.
                await connection.ExecuteAsync(
                    "DELETE FROM aiinjtypes WHERE AUTONO = @Id", 
                    new { Id = id });

                return Ok(new { message = "Injury type deleted." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete injury type", error = ex.Message });
            }
        }

        [HttpGet("cause-types")]
        public async Task<IActionResult> GetCauseTypes()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // NAME is selected twice to fill both Name and Description on the DTO. NO becomes
                // Code, which is the value compared with airegister.AICAUSETYPE in
                // DeleteCauseType. The identifiers are backtick-quoted in MySQL syntax.
                var types = await connection.QueryAsync<AiCauseTypeDto>(
                    "SELECT `NO` AS Code, `NAME` AS Name, `NAME` AS Description FROM aitypes ORDER BY `NAME`");

                return Ok(types);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to load cause types", error = ex.Message });
            }
        }

        [HttpDelete("cause-types/{code:int}")]
        public async Task<IActionResult> DeleteCauseType(int code)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Check for associated records first
                var linkedCount = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM airegister WHERE AICAUSETYPE = @Code", 
                    new { Code = code });

                // A cause type still set on any register record cannot be removed. The response is
                // a 400 with the number of referencing records, and aitypes is left unchanged.
                if (linkedCount > 0)
                {
                    return BadRequest(new { message = $"Cannot delete cause type: It is linked to {linkedCount} existing register record(s)." });
                }

                await connection.ExecuteAsync(
                    "DELETE FROM aitypes WHERE `NO` = @Code", 
                    new { Code = code });

                return Ok(new { message = "Cause type deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete cause type", error = ex.Message });
            }
        }

        [HttpGet("provinces")]
        public async Task<IActionResult> GetProvinces()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Provinces use the same AUTONO/DESCRIPTION shape as the other lookup tables and
                // are ordered by description.
                var provinces = await connection.QueryAsync<AiProvinceDto>(
                    "SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM aiprovince ORDER BY DESCRIPTION");

                return Ok(provinces);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to load provinces", error = ex.Message });
            }
        }

        [HttpPost("provinces")]
        public async Task<IActionResult> AddProvince([FromBody] AiProvinceRequest request)
        {
            try
            {
                // This applies the same trim-and-require rule as injury types, so an empty or
                // whitespace description is rejected with a 400.
                var desc = request?.Description?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(desc))
                {
                    return BadRequest(new { message = "Province description is required." });
                }

                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The generated key is returned under autoNo rather than id, unlike the injury
                // type actions.
                var sql = "INSERT INTO aiprovince (DESCRIPTION) VALUES (@Description); SELECT LAST_INSERT_ID();";
                var newId = await connection.ExecuteScalarAsync<int>(sql, new { Description = desc });

                return Ok(new { autoNo = newId, description = desc, message = "Province created successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create province", error = ex.Message });
            }
        }

        [HttpPut("provinces/{autoNo:int}")]
        public async Task<IActionResult> UpdateProvince(int autoNo, [FromBody] AiProvinceRequest request)
        {
            try
            {
                var desc = request?.Description?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(desc))
                {
                    return BadRequest(new { message = "Province description is required." });
                }

                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The row count is not checked, so a missing province still produces a 200 echoing
                // autoNo and the trimmed description.
                await connection.ExecuteAsync(
                    "UPDATE aiprovince SET DESCRIPTION = @Description WHERE AUTONO = @AutoNo",
                    new { Description = desc, AutoNo = autoNo });

                return Ok(new { autoNo = autoNo, description = desc, message = "Province updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update province", error = ex.Message });
            }
        }

        [HttpDelete("provinces/{autoNo:int}")]
        public async Task<IActionResult> DeleteProvince(int autoNo)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Register records refer to provinces through PROVINCENO. Any match makes the
                // action return 400 and skip the DELETE.
                var linkedCount = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM airegister WHERE PROVINCENO = @AutoNo", 
                    new { AutoNo = autoNo });

                if (linkedCount > 0)
                {
                    return BadRequest(new { message = $"Cannot delete province: It is linked to {linkedCount} existing non-conformance register record(s)." });
                }

                await connection.ExecuteAsync(
                    "DELETE FROM aiprovince WHERE AUTONO = @AutoNo", 
                    new { AutoNo = autoNo });

                return Ok(new { message = "Province deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete province", error = ex.Message });
            }
        }

        [HttpGet("cities")]
        public async Task<IActionResult> GetCities()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // City rows are returned in the same AutoNo/Description shape as provinces, sorted
                // by description.
                var cities = await connection.QueryAsync<AiCityDto>(
                    "SELECT AUTONO AS AutoNo, DESCRIPTION AS Description FROM aicity ORDER BY DESCRIPTION");

                return Ok(cities);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to load cities", error = ex.Message });
            }
        }

        [HttpPost("cities")]
        public async Task<IActionResult> AddCity([FromBody] AiCityRequest request)
        {
            try
            {
                // The trim comes before the emptiness test, so a description of only spaces is
                // rejected rather than stored as an empty string.
                var desc = request?.Description?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(desc))
                {
                    return BadRequest(new { message = "City description is required." });
                }

                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The INSERT and the LAST_INSERT_ID read share one connection and batch, so the
                // key returned is the one generated by this insert.
                var sql = "INSERT INTO aicity (DESCRIPTION) VALUES (@Description); SELECT LAST_INSERT_ID();";
                var newId = await connection.ExecuteScalarAsync<int>(sql, new { Description = desc });

                return Ok(new { autoNo = newId, description = desc, message = "City created successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create city", error = ex.Message });
            }
        }

        [HttpPut("cities/{autoNo:int}")]
        public async Task<IActionResult> UpdateCity(int autoNo, [FromBody] AiCityRequest request)
        {
            try
            {
                var desc = request?.Description?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(desc))
                {
                    return BadRequest(new { message = "City description is required." });
                }

                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Only DESCRIPTION changes. The AUTONO is kept, so register rows that point to
                // this city through CITYNO then show the new name.
                await connection.ExecuteAsync(
                    "UPDATE aicity SET DESCRIPTION = @Description WHERE AUTONO = @AutoNo",
                    new { Description = desc, AutoNo = autoNo });

                return Ok(new { autoNo = autoNo, description = desc, message = "City updated successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to update city", error = ex.Message });
            }
        }

        [HttpDelete("cities/{autoNo:int}")]
        public async Task<IActionResult> DeleteCity(int autoNo)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Register records refer to cities through CITYNO. A city in use is refused with a
                // 400 giving the count of linked records.
                var linkedCount = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM airegister WHERE CITYNO = @AutoNo", 
                    new { AutoNo = autoNo });

                if (linkedCount > 0)
                {
                    return BadRequest(new { message = $"Cannot delete city: It is linked to {linkedCount} existing non-conformance register record(s)." });
                }

                await connection.ExecuteAsync(
                    "DELETE FROM aicity WHERE AUTONO = @AutoNo", 
                    new { AutoNo = autoNo });

                return Ok(new { message = "City deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to delete city", error = ex.Message });
            }
        }
        [HttpGet("clients")]
        public async Task<IActionResult> GetClients()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The LEFT JOIN keeps clients that have no clients_info row, and COALESCE turns
                // their missing contact person and telephone into empty strings. Clients whose
                // SUSPENDED is NULL count as active along with those set to 'N'.
                var sql = @"
                    SELECT 
                        c.DEB_CODE AS Code,
                        c.DEB_NAME AS Description,
                        c.DEB_NAME AS DebName,
                        COALESCE(ci.DEB_CONTACT_PERSON1, '') AS ContactPerson,
                        COALESCE(ci.DEB_TEL_NO1, '') AS Telephone
                    FROM clients c
                    LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                    WHERE c.SUSPENDED = 'N' OR c.SUSPENDED IS NULL
                    ORDER BY c.DEB_NAME";

                // The rows are not mapped to a typed DTO, so the SQL aliases alone define the
                // field names the client receives.
                var clients = await connection.QueryAsync<object>(sql);
                return Ok(clients);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to load clients", error = ex.Message });
            }
        }

        /// <summary>
        /// Adds one cost row under the register record given by the route id and returns its
        /// generated key.
        /// </summary>
        [HttpPost("{id:int}/costs")]
        public async Task<IActionResult> AddCost(int id, [FromBody] AiCostDto dto)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // The sixteen columns are filled in one INSERT, and LAST_INSERT_ID in the same
                // batch returns the new row's key.
                var sql = @"
                    INSERT INTO aicosts (
                        AINO, COSTTYPE, DESCRIPTION, AMOUNTEXCL, AMOUNTVAT, AMOUNTINCL,
                        QUOTENO, ORDERNO, ORDERCONFIRM, INVOICENO, ORDERSCANNED, INVOICEDSCANNED,
                        REGNO, EMPNO, SUBCODE, TRAILERREG
                    ) VALUES (
                        @AiNo, @CostType, @Description, @AmountExcl, @AmountVat, @AmountIncl,
                        @QuoteNo, @OrderNo, @OrderConfirm, @InvoiceNo, @OrderScanned, @InvoicedScanned,
                        @RegNo, @EmpNo, @SubCode, @TrailerReg
                    );
                    SELECT LAST_INSERT_ID();";

                // Missing text fields become empty strings, missing amounts become 0, and missing
                // flags become "N". CostType is passed through unchanged, so a null CostType is
                // written as NULL.
                var newId = await connection.ExecuteScalarAsync<int>(sql, new
                {
                    AiNo = id,
                    CostType = dto.CostType,
                    Description = dto.Description ?? string.Empty,
                    AmountExcl = dto.AmountExcl ?? 0m,
                    AmountVat = dto.AmountVat ?? 0m,
                    AmountIncl = dto.AmountIncl ?? 0m,
                    QuoteNo = dto.QuoteNo ?? string.Empty,
                    OrderNo = dto.OrderNo ?? string.Empty,
                    OrderConfirm = dto.OrderConfirm ?? "N",
                    InvoiceNo = dto.InvoiceNo ?? string.Empty,
                    OrderScanned = dto.OrderScanned ?? "N",
                    InvoicedScanned = dto.InvoicedScanned ?? "N",
                    RegNo = dto.RegNo ?? string.Empty,
                    EmpNo = dto.EmpNo ?? string.Empty,
                    SubCode = dto.SubCode ?? string.Empty,
                    TrailerReg = dto.TrailerReg ?? string.Empty
                });

                return Ok(new { costId = newId, message = "Cost record added." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to add cost", error = ex.Message });
            }
        }
    }
}
