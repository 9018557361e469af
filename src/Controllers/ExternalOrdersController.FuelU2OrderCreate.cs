/*
 * Accepts an external fuel order as raw JSON and checks it in a fixed order: body, bearer token
 * against stored credentials, token NIT against the sent NIT, the one NIT the fuel client serves,
 * then field validation. It then resolves the retailer and the gas type, checks the external
 * service's daily quota and latest plan date, and splits the requested volume across distribution
 * fields in proportion to each field's dynamic maximum volume. For each share with a positive
 * volume, it inserts a quota row, creates an order in the external service using that row's id as
 * the code, and writes the external order id back to the row. One open database connection is
 * shared by every step, and the notifications and response use the first created order. Rejections
 * return 400 with an error code, and failed external creation returns 502.
 */
using Dapper;
using MySqlConnector;
using System.Data;
using System.Net;
using System.Net.Mail;
using System.Text.Json;
using FluentFTP;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Talnomex.Dashboard.Backend.Services.FuelU2;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using FluentValidation;
using Utilities.ExternalServices;
using Utilities.Formatting;
using Utilities.Shared;
using Utilities.Integrations;
using Utility.Utilities;
using Microsoft.Extensions.Caching.Memory;
using Talnomex.Dashboard.Backend.Security;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/external")]
public partial class ExternalOrdersController : ControllerBase
{
    [HttpPost("fuel-u2/orders")]
    [ConsumesOrEmptyJson]
    public async Task<IActionResult> CreateFuelU2Order()
    {
        // The body is read as raw text, so a blank body is reported as empty_body and malformed
        // JSON as invalid_json.
        string? bodyJson;
        try
        {
            using var reader = new StreamReader(Request.Body);
            bodyJson = await reader.ReadToEndAsync();
        }
        catch (IOException ex)
        {
            // An IOException while reading the stream returns 500, and the exception message is
            // placed in details.
            return StatusCode(StatusCodes.Status500InternalServerError, new
            {
                success = false,
                message = "No se pudo leer el cuerpo de la solicitud.",
                details = ex.Message
            });
        }

        if (string.IsNullOrWhiteSpace(bodyJson))
        {
            return BadRequest(new
            {
                success = false,
                message = "El cuerpo de la solicitud no puede estar vacio.",
                error = "empty_body"
            });
        }

        ExternalFuelOrderRequestDto? request;
        try
        {
            // Case-insensitive property matching lets keys such as nit_empresa or NIT_EMPRESA bind
            // to Nit_Empresa.
            request = JsonSerializer.Deserialize<ExternalFuelOrderRequestDto>(
                bodyJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return BadRequest(new
            {
                success = false,
                message = "El cuerpo de la solicitud no es JSON valido.",
                error = "invalid_json"
            });
        }

        // A body that is the JSON literal null deserializes to a null request and is answered like
        // a blank body.
        if (request is null)
        {
            return BadRequest(new
            {
                success = false,
                message = "El cuerpo de la solicitud no puede estar vacio.",
                error = "empty_body"
            });
        }

        // Only the first Authorization value is used. The prefix check ignores case, so "bearer
        // abc" is accepted, and a missing or malformed header gets 400 rather than 401.
        var authHeader = Request.Headers["Authorization"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(authHeader)
            || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new
            {
                success = false,
                message = "Autenticacion invalida.",
                error = "missing_auth_token"
            });
        }

        // Slices off the seven-character prefix and trims, so "Bearer  abc " yields "abc".
        var providedToken = authHeader["Bearer ".Length..].Trim();

        ConnectionHelper connectionHelper;
        try
        {
            // Reading the value may throw ExternalApiDatabaseNotConfiguredException, and that
            // exception is turned into its dedicated response instead of propagating.
            connectionHelper = _connectionHelper.Value;
        }
        catch (ExternalApiDatabaseNotConfiguredException)
        {
            return ExternalApiDatabaseNotConfigured();
        }

        // This single connection is reused for token validation, catalog lookups, the fuel client,
        // quota inserts and notification dispatch, and it is disposed when the method returns.
        using var db = connectionHelper.GetConnection();
        EnsureConnectionOpen(db);

        // The credential is dereferenced with ! below, so this relies on a valid result always
        // carrying a non-null credential.
        var (isValidToken, invalidTokenMessage, credential) = await ValidateExternalTokenAsync(db, providedToken);
        if (!isValidToken)
        {
            return BadRequest(new
            {
                success = false,
                message = invalidTokenMessage,
                error = "invalid_token"
            });
        }

        // The trimmed NIT is compared with the token's NIT case-insensitively.
        var nit = request.Nit_Empresa.Trim();
        if (!credential!.NitEmpresa.Equals(nit, StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new
            {
                success = false,
                message = "El token externo no corresponde al NIT enviado.",
                error = "token_nit_mismatch"
            });
        }

        // This is an exact, case-sensitive ordinal match against the fuel client's configured NIT,
        // so any other NIT is rejected even when the token matched it.
        if (nit != FuelU2ApiClient.NitEmpresa)
        {
            return BadRequest(new
            {
                success = false,
                message = "No existe conexion configurada para el NIT enviado.",
                error = "invalid_nit"
            });
        }

        // Field validation runs only after authentication and the NIT checks pass. Its errors are
        // returned as a dictionary from property name to messages.
        var requestValidation = await _requestValidator.ValidateAsync(request);
        if (!requestValidation.IsValid)
        {
            return BadRequest(new
            {
                success = false,
                message = "Los datos enviados no son validos.",
                errors = requestValidation.ToDictionary()
            });
        }

        // The trimmed retail code drives the catalog lookup, every external service call and the
        // store_id in the response.
        var normalizedRetailCode = request.Codigo_Minorista.Trim();

        // The retailer is looked up by code first, and the phone lookup is tried only when
        // Telefono_Envio is non-blank.
        var systemUserId = await ResolveSystemUserIdAsync(db);
        var retailer = await ResolveRetailerCatalogEntryAsync(db, normalizedRetailCode);
        if (retailer is null && !string.IsNullOrWhiteSpace(request.Telefono_Envio))
        {
            retailer = await ResolveRetailerCatalogEntryByPhoneAsync(db, request.Telefono_Envio);
        }

        if (retailer is null)
        {
            return BadRequest(new
            {
                success = false,
                message = "El minorista no existe en el catalogo.",
                error = "retailer_not_found"
            });
        }

        // A client is built for each request on the shared connection.
        var fuelU2Client = _fuelU2ClientFactory.CreateClient(db);
        var volume = request.Volumen_Solicitado;
        var normalizedFuelCode = request.Codigo_Combustible.Trim();

        // A fuel code that parses to a positive integer is used as the gas type id, and its
        // normalized text is used as the name. Otherwise the trimmed code is the name, and the
        // non-positive id later turns off gas type filtering of dynamic limits.
        var resolvedGasTypeId = ParseIntOrDefault(normalizedFuelCode);
        var resolvedGasTypeName = resolvedGasTypeId > 0
            ? NormalizeText(normalizedFuelCode)
            : normalizedFuelCode;
        var limitResponse = await fuelU2Client.GetRetailOrderLimitsAsync(
            new[] { normalizedRetailCode },
            new[] { resolvedGasTypeName });

        if (limitResponse.Data is null)
        {
            return BadRequest(new
            {
                success = false,
                message = "No se encontraron limites para el codigo de minorista enviado.",
                error = "retail_limits_not_found"
            });
        }

        // A maximum that comes out as zero or less ends with no_available_quota. If it is 5000, a
        // request for 6000 is rejected with max_assignable_volume 5000.
        var maxAssignableVolume = ParseDecimalOrDefault(limitResponse.Data.MaxQuantityPerDayAssigned);
        if (maxAssignableVolume <= 0)
        {
            return BadRequest(new
            {
                success = false,
                message = "No hay cupo disponible en la estacion para crear este pedido externo.",
                error = "no_available_quota"
            });
        }

        if (volume > maxAssignableVolume)
        {
            return BadRequest(new
            {
                success = false,
                message = "El pedido externo excede el cupo maximo de distribucion permitido para la estacion.",
                error = "requested_volume_exceeds_station_quota",
                max_assignable_volume = maxAssignableVolume
            });
        }

        var maximumDateToSet = limitResponse.Data.MaximumDateToSet;
        var parsedOrderDate = DateTime.Parse(request.Fecha);
        // Only calendar dates are compared, so any time on the last allowed day passes. A null
        // maximum date imposes no limit.
        if (maximumDateToSet.HasValue && parsedOrderDate.Date > maximumDateToSet.Value.Date)
        {
            return BadRequest(new
            {
                success = false,
                message = "La fecha del pedido excede la fecha maxima permitida por el plan.",
                error = "order_date_exceeds_plan_limit",
                maximum_date_to_set = maximumDateToSet.Value.ToString("yyyy-MM-dd")
            });
        }

        var fields = await fuelU2Client.GetFieldsAsync(normalizedRetailCode, resolvedGasTypeName);
        if (fields.Length == 0)
        {
            return BadRequest(new
            {
                success = false,
                message = "No existen campos de distribucion disponibles para el minorista y tipo de combustible.",
                error = "no_fields_found"
            });
        }

        // Each entry pairs a field with its positive maximum volume, which serves as its weight in
        // the split below.
        var weightedFields = new List<(FuelU2FieldOption Field, decimal MaxVolume)>();
        foreach (var field in fields)
        {
            // The fields are queried one at a time. The first limit matching the resolved gas type
            // id is taken, or the first limit of any type when no id was resolved. Fields with no
            // such limit, a null maximum or a non-positive maximum are dropped.
            var dynamicLimits = await fuelU2Client.GetDynamicLimitsAsync(new[] { field.Id });
            var firstLimit = dynamicLimits.FirstOrDefault(item =>
                resolvedGasTypeId <= 0 || item.GasTypeId == resolvedGasTypeId);

            if (firstLimit?.MaxVolume is not decimal maxVolume || maxVolume <= 0)
            {
                continue;
            }

            weightedFields.Add((field, maxVolume));
        }

        if (weightedFields.Count == 0)
        {
            return BadRequest(new
            {
                success = false,
                message = "No existen campos con cupo disponible para distribuir el pedido.",
                error = "no_distribution_capacity"
            });
        }

        // The volume is split in proportion to weight and rounded to whole units. With volume 100
        // and weights 1, 1, 1, the shares are 33, 33 and then 100 - 66 = 34.
        var totalWeight = weightedFields.Sum(item => item.MaxVolume);
        var createdOrders = new List<ExternalCreatedFuelOrderDto>();
        var allocatedTotal = 0m;

        for (var i = 0; i < weightedFields.Count; i++)
        {
            var isLast = i == weightedFields.Count - 1;
            decimal assignedVolume;

            if (isLast)
            {
                // The last field takes whatever remains after the rounded earlier shares, so
                // rounding drift lands here. It is rounded too, so a volume of 100.4 with the same
                // weights gives a last share of 34.
                assignedVolume = decimal.Round(volume - allocatedTotal, 0, MidpointRounding.AwayFromZero);
            }
            else
            {
                assignedVolume = decimal.Round((volume * weightedFields[i].MaxVolume) / totalWeight, 0, MidpointRounding.AwayFromZero);
                allocatedTotal += assignedVolume;
            }

            // A share that rounds to zero creates no quota row or order. With volume 1 and weights
            // 1 and 9, the first share is 0.1, rounds to 0 and is skipped, and the last share gets
            // 1.
            if (assignedVolume <= 0)
            {
                continue;
            }

            // A provider and plate are chosen anew for each share from the fuel code.
            var (fuelProviderId, placa) = AssignVehicle(normalizedFuelCode);
            // The quota row is inserted before the external call so that its id can be sent as the
            // order code, zero-padded to eight digits (Id 42 becomes "00000042").
            var record = await InsertQuotaRecordAsync(db, retailer, systemUserId);
            var recordRef = record.Id.ToString("D8");

            var orderRequest = new CreateOrderRequest
            {
                FuelField = weightedFields[i].Field.Id,
                EntityKey = normalizedRetailCode,
                GasTypeId = resolvedGasTypeId,
                GasType = resolvedGasTypeName,
                Volume = assignedVolume,
                FuelProviderId = fuelProviderId,
                Plate = placa,
                Code = recordRef,
                Date = request.Fecha
            };

            // A blank returned id ends the request with 502 right away. Orders and rows created in
            // earlier iterations stay as they are, and the current row keeps no FuelU2OrderId.
            var created = await fuelU2Client.CreateOrderAsync(orderRequest);
            if (string.IsNullOrWhiteSpace(created.Id))
            {
                return StatusCode(StatusCodes.Status502BadGateway, new
                {
                    success = false,
                    message = "Error al crear el pedido en el servicio externo de combustibles.",
                    error = "fuel_u2_order_create_failed"
                });
            }

            // This links the quota row to the external order. It runs outside any transaction,
            // with a 60-second timeout.
            await db.ExecuteAsync(
                "UPDATE `Cupo` SET `FuelU2OrderId` = @FuelU2OrderId WHERE `Id` = @Id",
                new
                {
                    FuelU2OrderId = created.Id,
                    record.Id
                },
                transaction: null,
                commandTimeout: 60,
                commandType: CommandType.Text);

            createdOrders.Add(new ExternalCreatedFuelOrderDto
            {
                Created = created,
                FuelField = weightedFields[i].Field.Id,
                FuelProviderId = fuelProviderId,
                Volume = assignedVolume
            });
        }

        // This is reached when every share rounded to zero or less, so nothing was created.
        if (createdOrders.Count == 0)
        {
            return StatusCode(StatusCodes.Status502BadGateway, new
            {
                success = false,
                message = "El servicio externo no genero ordenes para el pedido solicitado.",
                error = "fuel_u2_no_orders_created"
            });
        }

        // Notifications, the log entry and the response refer only to the first created order,
        // even when the volume was split across several.
        var firstCreatedOrder = createdOrders[0].Created;

        // Telegram and Messenger settings are resolved separately for the request's NIT.
        var (telegramEnabled, telegramApiKey, telegramChatId, telegramText) = await TryResolveTelegramNotificationSettingsForNitAsync(db, nit);
        var (messengerEnabled, messengerApiKey, messengerChatId, messengerText) = await TryResolveMessengerNotificationSettingsForNitAsync(db, nit);
        // The phone sent in the request takes precedence, and the retailer's catalog phone is used
        // when it is blank.
        var telegramPhone = string.IsNullOrWhiteSpace(request.Telefono_Envio)
            ? retailer.TelefonoMinorista
            : request.Telefono_Envio;

        // One dispatch produces the result that both delivery attempts below consume.
        var coreNotificationResult = await _notificationService.DispatchOrderCreatedAsync(db, new OrderConfirmationNotificationRequest
        {
            OrderId = firstCreatedOrder.Id,
            TelefonoMinorista = telegramPhone,
            MinoristaText = telegramText,
            MinoristaEnabled = telegramEnabled,
            MinoristaApiKey = telegramApiKey,
            MinoristaChatId = telegramChatId,
            MessengerEnabled = messengerEnabled,
            MessengerApiKey = messengerApiKey,
            MessengerChatId = messengerChatId,
            MessengerText = messengerText,
            ExternalApiSourceEnabled = true
        });
        // The Telegram attempt runs and is logged before the other deliveries. Missing delivery
        // details are logged as false, 0 or empty.
        var telegramDelivery = await AttemptTelegramDeliveriesAsync(coreNotificationResult);
        _logger.LogInformation(
            "Intento de envio de notificacion Telegram externa. ordenId={OrderId}, nit={Nit}, telefono={Telefono}, telegramHabilitado={Enabled}, telegramExitoso={Success}, telegramCodigoHttp={StatusCode}, resumen={Summary}",
            firstCreatedOrder.Id,
            nit,
            telegramPhone ?? "",
            telegramEnabled,
            telegramDelivery?.Success ?? false,
            telegramDelivery?.StatusCode ?? 0,
            telegramDelivery?.Summary ?? "");

        var notificationDelivery = await AttemptNotificationDeliveriesAsync(coreNotificationResult);

        // The response reports the originally requested volume and a fixed pending status, not the
        // per-field shares. The delivery date is parsed from the request's Fecha.
        return Ok(new
        {
            success = true,
            message = "Pedido creado exitosamente en el sistema externo.",
            data = new
            {
                store_id = normalizedRetailCode,
                order_number = firstCreatedOrder.Id,
                delivery_date = DateOnly.Parse(request.Fecha),
                fuel_code = normalizedFuelCode,
                volume_requested = volume,
                status = "PENDIENTE_POR_APROBAR"
            },
            fuel_u2_order_status = firstCreatedOrder.Status,
            external_api_source_enabled = true,
            telegram_delivery = telegramDelivery,
            notification_delivery = notificationDelivery
        });
    }
}
