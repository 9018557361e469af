/*
 * Exposes an HTTP API under api/Setup that reads, checks and changes the terminal's setup. GetInfo
 * and Unlock hand each lookup to the sync service as a cloud query paired with a local offline
 * query. GetInfo also echoes the connection settings, with the site API key masked.
 * TestConnections probes the MF repository and reads the sync status. SaveSettings first requires
 * either a verified session from an optional token service or a valid support PIN. It then
 * overwrites fields of the injected settings objects in place, calls PersistSettingsToDisk to
 * rewrite sections of the JSON config files under the content root, and reloads the depot for the
 * resulting DepotCode.
 */
using Microsoft.AspNetCore.Mvc;
using JALRODEX.Terminal.Data;
using JALRODEX.Terminal.Core.Engines;
using JALRODEX.Terminal.Forecourt;
using System.Text.Json.Nodes;

namespace JALRODEX.Terminal.Api.Controllers
{
    [Microsoft.AspNetCore.Mvc.ApiController]
    [Microsoft.AspNetCore.Mvc.Route("api/[controller]")]
    public class SetupController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        /// <summary>
        /// These three settings objects are read by GetInfo and PersistSettingsToDisk and changed
        /// in place by SaveSettings. _cloudSettings also supplies the DepotCode used for every
        /// depot lookup.
        /// </summary>
        private readonly JALRODEX.Terminal.Data.CloudDbSettings _cloudSettings;
        private readonly JALRODEX.Terminal.Data.MasterFuelDbSettings _mfSettings;
        private readonly JALRODEX.Terminal.Core.Models.AppsServerSyncSettings _syncSettings;
        private readonly JALRODEX.Terminal.Data.CloudRepository _cloudRepo;
        private readonly JALRODEX.Terminal.Data.LocalSqliteRepository _localRepo;
        /// <summary>
        /// Provides the current online state, the full status snapshot and the cloud-or-local
        /// wrapper that each lookup here goes through.
        /// </summary>
        private readonly JALRODEX.Terminal.Forecourt.LocalSyncHostedService _syncService;
        private readonly JALRODEX.Terminal.Data.MasterFuelRepository _mfRepo;
        /// <summary>
        /// Only ContentRootPath is used, as the folder in which PersistSettingsToDisk looks for the
        /// config files.
        /// </summary>
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;

        public SetupController(
            JALRODEX.Terminal.Data.CloudDbSettings cloudSettings,
            JALRODEX.Terminal.Data.MasterFuelDbSettings mfSettings,
            JALRODEX.Terminal.Core.Models.AppsServerSyncSettings syncSettings,
            JALRODEX.Terminal.Data.CloudRepository cloudRepo,
            JALRODEX.Terminal.Data.LocalSqliteRepository localRepo,
            JALRODEX.Terminal.Forecourt.LocalSyncHostedService syncService,
            JALRODEX.Terminal.Data.MasterFuelRepository mfRepo,
            Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        {
            _cloudSettings = cloudSettings;
            _mfSettings = mfSettings;
            _syncSettings = syncSettings;
            _cloudRepo = cloudRepo;
            _localRepo = localRepo;
            _syncService = syncService;
            _mfRepo = mfRepo;
            _env = env;
        }

        /// <summary>
        /// Runs four lookups one after another, each given as a cloud query and a local offline
        /// query. On the cloud side, depots and fuel depots are turned into lists with ToList
        /// before being returned.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpGet("info")]
        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.ActionResult> GetInfo()
        {
            var company = await _syncService.ExecuteWithOfflineFallbackAsync(() => _cloudRepo.GetCompanyInfoAsync(), () => _localRepo.GetCompanyInfoOfflineAsync());
            // Uses the DepotCode held in memory, so a depot code changed by SaveSettings is
            // reflected here on the next call.
            var depot = await _syncService.ExecuteWithOfflineFallbackAsync(() => _cloudRepo.GetDepotSettingsAsync(_cloudSettings.DepotCode), () => _localRepo.GetDepotSettingsOfflineAsync());
            var depots = await _syncService.ExecuteWithOfflineFallbackAsync(async () => (await _cloudRepo.GetAllDepotsAsync()).ToList(), () => _localRepo.GetAllDepotsOfflineAsync());
            var fuelDepots = await _syncService.ExecuteWithOfflineFallbackAsync(async () => (await _cloudRepo.GetAllFuelDepotsAsync()).ToList(), () => _localRepo.GetAllFuelDepotsOfflineAsync());

            return Ok(new
            {
                Company = company,
                Depot = depot,
                Depots = depots,
                FuelDepots = fuelDepots,
                MfConnection = new
                {
                    Server = _mfSettings.Server,
                    Port = _mfSettings.Port,
                    Database = _mfSettings.Database,
                    User = _mfSettings.User
                },
                SyncConnection = new
                {
                    Mode = _syncSettings.DeploymentMode,
                    AppsServerUrl = _syncSettings.AppsServerUrl,
                    CompanyDatabase = !string.IsNullOrWhiteSpace(_syncSettings.CompanyDatabase) ? _syncSettings.CompanyDatabase : _cloudSettings.DatabaseName,
                    SiteApiKey = string.IsNullOrWhiteSpace(_syncSettings.SiteApiKey) ? "" : "********",
                    HasSiteApiKey = !string.IsNullOrWhiteSpace(_syncSettings.SiteApiKey),
                    SnapshotIntervalSeconds = _syncSettings.SnapshotIntervalSeconds,
                    OutboxPushIntervalSeconds = _syncSettings.OutboxPushIntervalSeconds,
                    SimulateOfflineMode = _syncSettings.SimulateOfflineMode,
                    LiveOnline = _syncService.IsOnline
                }
            });
        }

        /// <summary>
        /// Body of the unlock call; Pin is the support password checked against the cloud or local
        /// store.
        /// </summary>
        public record UnlockRequest(string Pin);

        /// <summary>
        /// Answers 200 whether or not the password matches, so callers must read Success. Nothing
        /// is remembered between calls, and SaveSettings checks its own SupportPin again.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPost("unlock")]
        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.ActionResult> Unlock([Microsoft.AspNetCore.Mvc.FromBody] UnlockRequest req)
        {
            var ok = await _syncService.ExecuteWithOfflineFallbackAsync(
                () => _cloudRepo.VerifySupportPasswordAsync(req.Pin),
                () => _localRepo.VerifySupportPasswordOfflineAsync(req.Pin));

            return Ok(new
            {
                Success = ok,
                Message = ok ? "Talnomex Support authenticated." : "Invalid Support password. Access is restricted strictly to Talnomex Support."
            });
        }

        /// <summary>
        /// Success reflects only the MF connection test; the sync state and pending outbox count
        /// are reported alongside it but never change Success.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPost("test-connections")]
        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.ActionResult> TestConnections()
        {
            var mfOk = await _mfRepo.TestConnectionAsync();
            // EffectiveOnline and PendingOutboxCount both come from this single status snapshot.
            var status = await _syncService.GetFullStatusAsync();

            return Ok(new
            {
                Success = mfOk,
                Message = mfOk ? $"Connected to MasterFuel ({_mfSettings.Database})" : "MasterFuel Connection Failed",
                SyncStatus = status.EffectiveOnline,
                PendingOutbox = status.PendingOutboxCount
            });
        }

        /// <summary>
        /// Every field is nullable so a client can send only what it changes, and a null field
        /// keeps the current value. SupportPin defaults to null so it may be omitted when the
        /// caller relies on a session.
        /// </summary>
        public record SaveSettingsRequest(
            int? DepotCode,
            int? FuelDepotCode,
            int? WashbayCount,
            int? SlipPrintCount,
            List<string>? SlipCopyLabels,
            string? MfServer,
            int? MfPort,
            string? MfDatabase,
            string? MfUser,
            string? MfPassword,
            decimal? RefuelGraceHours,
            int? GateClearanceGraceMins,
            string? OverstayMode,
            decimal? Tier1Rate,
            decimal? Tier2DayRate,
            decimal? Tier3Rate,
            decimal? WalkinRate,
            bool? EnableForecourt,
            bool? EnableConnectedPumps,
            bool? EnableYardAccess,
            bool? EnableWashbay,
            bool? EnableShopPos,
        bool? EnableShifts,
        bool? EnableGuardScanner,
        bool? EnableSlipCenter,
        string? DeploymentMode,
        string? AppsServerUrl,
        string? CompanyDatabase,
        string? SiteApiKey,
        int? SnapshotIntervalSeconds,
        int? OutboxPushIntervalSeconds,
        string? SupportPin = null);

        /// <summary>
        /// Order matters: authorise, apply each field to the in-memory settings, persist, then
        /// reload the depot. PersistSettingsToDisk only logs write failures, so the response
        /// reports Success = true and the in-memory values stay changed even if no file was
        /// written.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPost("save-settings")]
        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.ActionResult> SaveSettings([Microsoft.AspNetCore.Mvc.FromBody] SaveSettingsRequest req)
        {
            // Allow authentication via either a valid Support PIN or a valid Talnomex ERP Staff Session token
            bool hasErpSession = HttpContext.RequestServices.GetService(typeof(Talnomex.Dashboard.Backend.Services.ISessionTokenService)) is Talnomex.Dashboard.Backend.Services.ISessionTokenService tokenSvc && tokenSvc.GetVerifiedSession(HttpContext) != null;
            bool supportAuthorized = false;
            // The password lookup runs only when a PIN is supplied, so a session-only caller
            // triggers no verification query.
            if (!string.IsNullOrWhiteSpace(req.SupportPin))
            {
                var ok = await _syncService.ExecuteWithOfflineFallbackAsync(
                    () => _cloudRepo.VerifySupportPasswordAsync(req.SupportPin),
                    () => _localRepo.VerifySupportPasswordOfflineAsync(req.SupportPin));
                supportAuthorized = ok;
            }

            // Either check is enough. With neither, the call returns 401 before any setting is
            // touched.
            if (!hasErpSession && !supportAuthorized)
            {
                return Unauthorized(new { Success = false, Message = "Valid Talnomex Support password is required to save settings." });
            }

            // Codes and counts of zero or below are ignored and keep their current values. The
            // depot code is written to both places so the two copies agree.
            if (req.DepotCode.HasValue && req.DepotCode.Value > 0)
            {
                _cloudSettings.DepotCode = req.DepotCode.Value;
                _cloudSettings.DepotPolicies.DepotCode = req.DepotCode.Value;
            }

            // Apply depot policy updates
            if (req.FuelDepotCode.HasValue && req.FuelDepotCode.Value > 0)
            {
                _cloudSettings.DepotPolicies.FuelDepotCode = req.FuelDepotCode.Value;
            }
            if (req.WashbayCount.HasValue && req.WashbayCount.Value > 0)
            {
                // A positive count is clamped to 1..20, so 35 is stored as 20. Zero or a negative
                // value is ignored rather than raised to 1.
                _cloudSettings.DepotPolicies.WashbayCount = Math.Clamp(req.WashbayCount.Value, 1, 20);
            }
            if (req.SlipPrintCount.HasValue && req.SlipPrintCount.Value > 0)
            {
                // Same rule with a 1..10 range: 12 is stored as 10, and 0 keeps the current count.
                _cloudSettings.DepotPolicies.SlipPrintCount = Math.Clamp(req.SlipPrintCount.Value, 1, 10);
            }

            // Runs on every save, even when no labels are sent, so the current labels are
            // normalised again against the possibly new SlipPrintCount. It must therefore come
            // after the count update above.
            _cloudSettings.DepotPolicies.SlipCopyLabels = JALRODEX.Terminal.Core.Models.WashbayDepot.NormalizeSlipCopyLabels(req.SlipCopyLabels ?? _cloudSettings.DepotPolicies.SlipCopyLabels, _cloudSettings.DepotPolicies.SlipPrintCount);

            if (req.EnableForecourt.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableForecourt = req.EnableForecourt.Value;
            }

            if (req.EnableConnectedPumps.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableConnectedPumps = req.EnableConnectedPumps.Value;
            }

            // Connected pumps depend on the forecourt. EnableForecourt=false with
            // EnableConnectedPumps=true in the same request stores false for both, and this check
            // sits after both updates so it sees their final values.
            if (!_cloudSettings.DepotPolicies.EnableForecourt)
            {
                _cloudSettings.DepotPolicies.EnableConnectedPumps = false;
            }

            if (req.EnableYardAccess.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableYardAccess = req.EnableYardAccess.Value;
            }

            if (req.EnableWashbay.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableWashbay = req.EnableWashbay.Value;
            }

            if (req.EnableShopPos.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableShopPos = req.EnableShopPos.Value;
            }

            if (req.EnableShifts.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableShifts = req.EnableShifts.Value;
            }

            if (req.EnableGuardScanner.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableGuardScanner = req.EnableGuardScanner.Value;
            }

            if (req.EnableSlipCenter.HasValue)
            {
                _cloudSettings.DepotPolicies.EnableSlipCenter = req.EnableSlipCenter.Value;
            }

            // Unlike codes and counts, grace values and rates accept any sent number, including
            // zero or negative. OverstayMode is skipped when blank and trimmed otherwise.
            if (req.RefuelGraceHours.HasValue) _cloudSettings.DepotPolicies.RefuelGraceHours = req.RefuelGraceHours.Value;
            if (req.GateClearanceGraceMins.HasValue) _cloudSettings.DepotPolicies.GateClearanceGraceMins = req.GateClearanceGraceMins.Value;
            if (!string.IsNullOrWhiteSpace(req.OverstayMode)) _cloudSettings.DepotPolicies.OverstayBillingMode = req.OverstayMode.Trim();
            if (req.Tier1Rate.HasValue) _cloudSettings.DepotPolicies.Tier1HourlyRate = req.Tier1Rate.Value;
            if (req.Tier2DayRate.HasValue) _cloudSettings.DepotPolicies.Tier2DayRate = req.Tier2DayRate.Value;
            if (req.Tier3Rate.HasValue) _cloudSettings.DepotPolicies.Tier3ExtendedRate = req.Tier3Rate.Value;
            if (req.WalkinRate.HasValue) _cloudSettings.DepotPolicies.WalkinFacilityRate = req.WalkinRate.Value;

            // Apply direct MasterFuel connection overrides
            if (!string.IsNullOrWhiteSpace(req.MfServer)) _mfSettings.Server = req.MfServer;
            // Port is taken as sent. The string fields around it skip blank input, so an empty
            // form field does not erase the current server, database or user.
            if (req.MfPort.HasValue) _mfSettings.Port = req.MfPort.Value;
            if (!string.IsNullOrWhiteSpace(req.MfDatabase)) _mfSettings.Database = req.MfDatabase;
            if (!string.IsNullOrWhiteSpace(req.MfUser)) _mfSettings.User = req.MfUser;
            // The password is kept only in encrypted form, and a blank one leaves the existing
            // encrypted value untouched.
            if (!string.IsNullOrWhiteSpace(req.MfPassword)) _mfSettings.PasswordEncrypted = JALRODEX.Terminal.Core.Engines.SecurityEngine.EncryptSecret(req.MfPassword);

            // Apply Apps Server (Cloud) Sync connection overrides
            if (!string.IsNullOrWhiteSpace(req.DeploymentMode)) _syncSettings.DeploymentMode = req.DeploymentMode.Trim();
            // Here only null leaves the value alone, while an empty string clears it. A cleared
            // CompanyDatabase makes GetInfo fall back to the cloud database name.
            if (req.AppsServerUrl != null) _syncSettings.AppsServerUrl = req.AppsServerUrl.Trim();
            if (req.CompanyDatabase != null) _syncSettings.CompanyDatabase = req.CompanyDatabase.Trim();
            // A key equal to the mask returned by GetInfo is treated as unchanged, so resubmitting
            // the info form keeps the stored key.
            if (req.SiteApiKey != null && req.SiteApiKey.Trim() != "********") _syncSettings.SiteApiKey = req.SiteApiKey.Trim();
            // Intervals below the minimums of 10 and 5 seconds are ignored. For example, a
            // snapshot interval of 3 keeps the current value.
            if (req.SnapshotIntervalSeconds.HasValue && req.SnapshotIntervalSeconds.Value >= 10) _syncSettings.SnapshotIntervalSeconds = req.SnapshotIntervalSeconds.Value;
            if (req.OutboxPushIntervalSeconds.HasValue && req.OutboxPushIntervalSeconds.Value >= 5) _syncSettings.OutboxPushIntervalSeconds = req.OutboxPushIntervalSeconds.Value;

            // Called after every in-memory update, so the files receive the final combined state,
            // including the forced pump flag and the normalised labels.
            PersistSettingsToDisk();

            // Looked up again with the possibly new DepotCode and returned as Data.
            var depot = await _syncService.ExecuteWithOfflineFallbackAsync(() => _cloudRepo.GetDepotSettingsAsync(_cloudSettings.DepotCode), () => _localRepo.GetDepotSettingsOfflineAsync());
            return Ok(new
            {
                Success = true,
                Message = "Client module selection, Apps Server Sync, MasterFuel & Depot Policy settings saved to disk.",
                Data = depot
            });
        }

        /// <summary>
        /// Each of the two config files that exists is processed on its own; a missing file is
        /// skipped, not created. An exception on one file is logged, and the other file is still
        /// attempted. No error reaches the caller.
        /// </summary>
        private void PersistSettingsToDisk()
        {
            var localFiles = new[]
            {
                System.IO.Path.Combine(_env.ContentRootPath, "appsettings.json"),
                System.IO.Path.Combine(_env.ContentRootPath, "appsettings.Local.json")
            };

            var p = _cloudSettings.DepotPolicies;
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

            foreach (var file in localFiles)
            {
                if (System.IO.File.Exists(file))
                {
                    try
                    {
                        var jsonText = System.IO.File.ReadAllText(file);
                        // A root that parses to something other than an object, such as an array
                        // or null, is replaced by an empty object, and the file is then rewritten
                        // with only the sections set below. Text that does not parse throws, goes
                        // to the catch and leaves the file unchanged.
                        var rootConfig = System.Text.Json.Nodes.JsonNode.Parse(jsonText) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();

                        // Sync DepotCode & DeploymentMode mode
                        rootConfig["DepotCode"] = _cloudSettings.DepotCode;
                        // DeploymentMode is written at the root next to DepotCode, not inside the
                        // AppsServerSync block built below.
                        rootConfig["DeploymentMode"] = _syncSettings.DeploymentMode;

                        // Update AppsServerSync parameters
                        var syncBlock = new System.Text.Json.Nodes.JsonObject
                        {
                            ["AppsServerUrl"] = _syncSettings.AppsServerUrl,
                            ["CompanyDatabase"] = _syncSettings.CompanyDatabase,
                            ["SiteApiKey"] = _syncSettings.SiteApiKey,
                            ["SnapshotIntervalSeconds"] = _syncSettings.SnapshotIntervalSeconds,
                            ["OutboxPushIntervalSeconds"] = _syncSettings.OutboxPushIntervalSeconds
                        };
                        // The whole AppsServerSync section is replaced, so any other keys it held
                        // in the file are dropped. SiteApiKey is written as stored, not masked.
                        rootConfig["AppsServerSync"] = syncBlock;

                        // Update DepotPolicies parameters
                        var labelsArray = new System.Text.Json.Nodes.JsonArray();
                        // Labels are normalised against the count once more, in the same way as
                        // SaveSettings, before they go into the JSON array.
                        foreach (var label in JALRODEX.Terminal.Core.Models.WashbayDepot.NormalizeSlipCopyLabels(p.SlipCopyLabels, p.SlipPrintCount))
                        {
                            labelsArray.Add(label);
                        }
                        // DepotPolicies is also replaced wholesale. SlipPrintCount is written as
                        // at least 1, so a stored 0 is saved as 1.
                        rootConfig["DepotPolicies"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["FuelDepotCode"] = p.FuelDepotCode,
                            ["WashbayCount"] = p.WashbayCount,
                            ["SlipPrintCount"] = p.SlipPrintCount > 0 ? p.SlipPrintCount : 1,
                            ["SlipCopyLabels"] = labelsArray,
                            ["EnableForecourt"] = p.EnableForecourt,
                            ["EnableConnectedPumps"] = p.EnableConnectedPumps,
                            ["EnableYardAccess"] = p.EnableYardAccess,
                            ["EnableWashbay"] = p.EnableWashbay,
                            ["EnableShopPos"] = p.EnableShopPos,
                            ["EnableShifts"] = p.EnableShifts,
                            ["EnableGuardScanner"] = p.EnableGuardScanner,
                            ["EnableSlipCenter"] = p.EnableSlipCenter,
                            ["RefuelGraceHours"] = p.RefuelGraceHours,
                            ["GateClearanceGraceMins"] = p.GateClearanceGraceMins,
                            ["OverstayBillingMode"] = p.OverstayBillingMode,
                            ["Tier1HourlyRate"] = p.Tier1HourlyRate,
                            ["Tier2DayRate"] = p.Tier2DayRate,
                            ["Tier3ExtendedRate"] = p.Tier3ExtendedRate,
                            ["WalkinFacilityRate"] = p.WalkinFacilityRate
                        };

                        // Update MasterFuelConnection parameters and keep existing password overrides unless updated
                        if (rootConfig["MasterFuelConnection"] is not System.Text.Json.Nodes.JsonObject mfBlock)
                        {
                            // Unlike the blocks above, an existing MasterFuelConnection object is
                            // reused, so keys in it that are not set here survive the rewrite.
                            mfBlock = new System.Text.Json.Nodes.JsonObject();
                        }
                        mfBlock["Server"] = _mfSettings.Server;
                        mfBlock["Port"] = _mfSettings.Port;
                        mfBlock["Database"] = _mfSettings.Database;
                        mfBlock["User"] = _mfSettings.User;
                        // An empty encrypted password leaves whatever password the file already
                        // holds.
                        if (!string.IsNullOrWhiteSpace(_mfSettings.PasswordEncrypted))
                        {
                            mfBlock["PasswordEncrypted"] = _mfSettings.PasswordEncrypted;
                        }
                        rootConfig["MasterFuelConnection"] = mfBlock;

                        // The tree is serialised with indentation, so the file's original layout
                        // is replaced by this formatting.
                        var updatedJson = rootConfig.ToJsonString(options);
                        System.IO.File.WriteAllText(file, updatedJson);
                    }
                    catch (Exception ex)
                    {
                        // The failure is only written to the console, so the caller of
                        // SaveSettings is not told which file failed.
                        System.Console.WriteLine($"[SetupController] Failed to persist settings to {file}: {ex.Message}");
                    }
                }
            }
        }
    }
}
