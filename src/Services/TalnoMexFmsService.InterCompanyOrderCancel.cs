/*
 * Cancels an inter-company fuel order, either by writing the cancellation straight into the target
 * database or by posting a cancel request to the remote instance's API. Credentials resolved from
 * the depot decide which of these two paths runs. On the database path, the method first reads the
 * order row together with its depot's link flags and asks each enabled linked system (FuelU2, FMS,
 * TFFL, Melnezo and a further inter-company hop) to cancel. It then marks every matching
 * dieseltrans row as cancelled. Errors end in a false result instead of an exception.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TalnoMexFmsService : ITalnoMexFmsService
{
    /// <summary>
    /// Returns true only when the database update ran or the remote API reported success. hopDepth
    /// counts nested inter-company calls: starting at 0, recursion happens at depths 0, 1 and 2, so
    /// at most three further hops follow.
    /// </summary>
    public async Task<bool> CancelInterCompanyOrderInternalAsync(int localOrderNo, string remoteOrderNo, dynamic depot, string? sourceDatabase, int hopDepth)
    {
        try
        {
            // The depot row and the calling database pick the credentials, and their
            // ConnectionMode selects the path below.
            var credentials = await ResolveApiCredentialsAsync(depot, sourceDatabase);

            // A trailing slash is removed so that the cancel path appended later is joined with
            // exactly one slash.
            string remoteBaseUrl = credentials.BaseUrl.TrimEnd('/');
            string myApiKey = credentials.ApiKey;
            string mySecret = credentials.ApiSecret;

            // The remote order number is preferred. For example, an empty remoteOrderNo with
            // localOrderNo 512 gives "512".
            string orderIdRef = !string.IsNullOrWhiteSpace(remoteOrderNo) ? remoteOrderNo : localOrderNo.ToString();

            // The direct path needs both the DIRECT_DB mode (any case) and a named target
            // database; otherwise control falls through to the HTTP path.
            if (credentials.ConnectionMode.Equals("DIRECT_DB", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(credentials.TargetDatabase))
            {
                try
                {
                    using var connection = _dbConnectionFactory.CreateConnectionForDatabase(credentials.TargetDatabase);
                    int ordId = 0;
                    // A non-numeric reference such as "ST-77" leaves ordId at 0. The other two
                    // WHERE clauses still match by reference and local number.
                    Int32.TryParse(orderIdRef, out ordId);

                    // Cascade the cancellation to the systems linked to the order's depot
                    try
                    {
                        // Only the first matching row is read. Because of the LEFT JOIN, a missing
                        // depot yields null flag columns, which become "" below, so no linked
                        // system is cancelled.
                        var link = await SqlMapper.QueryFirstOrDefaultAsync<dynamic>(connection,
                            @"
                                SELECT dt.ODERNO, dt.HORSEREGNO, dt.SUBCODE, dt.DRIVERNUMBER, dt.ORDERDATE, dt.ORDERLITER,
                                       dt.PASTELREF, dt.CRE_INVNO, dt.DEPOTCODE,
                                       dd.fuelu2Link, dd.fuelu2onlinelink, dd.FMSonlinelink, dd.fmsonlinelink,
                                       dd.fmssupplier, dd.fmsdepotcode, dd.tfflonlinelink, dd.tfflsupplier, dd.tffldepotcode,
                                       dd.xfuelsonlinelink, dd.melnezoonlinelink, dd.xfuelssuppliers, dd.xfuelsdepotcode, dd.melnezodepotcode,
                                       dd.melnezotoken, dd.melnezoenvironment,
                                       dd.stonlinelink, dd.stsupplier, dd.stdepotcode
                                FROM dieseltrans dt
                                LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                                WHERE (dt.ODERNO = @OrdId OR dt.externalorderno = @Ref OR dt.stsuborderno = @LocalOrdNo)
                                LIMIT 1",
                            new
                            {
                                OrdId = ordId,
                                Ref = orderIdRef,
                                LocalOrdNo = localOrderNo
                            });

                        if (link != null)
                        {
                            int linkOrderNo = Convert.ToInt32(link.ODERNO);
                            // The reference handed to the downstream systems falls back from
                            // PASTELREF to CRE_INVNO to an empty string, then is trimmed.
                            string pastelRef = Convert.ToString(link.PASTELREF ?? link.CRE_INVNO ?? "").Trim();

                            // 1. FuelU2 Link Cancellation
                            if (string.Equals(Convert.ToString(link.fuelu2Link ?? link.fuelu2onlinelink ?? ""), "Y", StringComparison.OrdinalIgnoreCase))
                            {
                                // The service is resolved optionally; if the provider or the
                                // service is absent, the FuelU2 step is skipped without error.
                                var fuelU2Service = _serviceProvider?.GetService<IFuelU2Service>();
                                if (fuelU2Service != null)
                                {
                                    await fuelU2Service.CancelOrderAsync(linkOrderNo, "API", credentials.TargetDatabase);
                                }
                            }

                            // 2. FMS Link Cancellation
                            string fmsOnlineEnabled = Convert.ToString(link.FMSonlinelink ?? link.fmsonlinelink ?? "");
                            // A link counts as enabled for "Y" or "true" in any case, or for "1";
                            // any other value skips it. The same test is used for each link below.
                            if (fmsOnlineEnabled.Equals("Y", StringComparison.OrdinalIgnoreCase) || fmsOnlineEnabled.Equals("1") || fmsOnlineEnabled.Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                await CancelFmsFuelSystemOrderAsync(connection, linkOrderNo, Convert.ToString(link.HORSEREGNO ?? ""), Convert.ToString(link.SUBCODE ?? ""), pastelRef, link);
                            }

                            // 3. TFFL Link Cancellation
                            string tfflOnlineEnabled = Convert.ToString(link.tfflonlinelink ?? "");
                            if (tfflOnlineEnabled.Equals("Y", StringComparison.OrdinalIgnoreCase) || tfflOnlineEnabled.Equals("1") || tfflOnlineEnabled.Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                await CancelTfflOrderAsync(connection, linkOrderNo, pastelRef, link);
                            }

                            // 4. Melnezo Link Cancellation
                            string melnezoOnlineEnabled = Convert.ToString(link.xfuelsonlinelink ?? link.melnezoonlinelink ?? "");
                            if (melnezoOnlineEnabled.Equals("Y", StringComparison.OrdinalIgnoreCase) || melnezoOnlineEnabled.Equals("1") || melnezoOnlineEnabled.Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                // A missing order date falls back to today and missing litres fall
                                // back to 1, so Melnezo always receives values for these
                                // fields.
                                DateTime parsedDate = link.ORDERDATE != null ? Convert.ToDateTime(link.ORDERDATE) : DateTime.Today;
                                decimal parsedLiters = link.ORDERLITER != null ? Convert.ToDecimal(link.ORDERLITER) : 1M;
                                // A missing driver number is sent as "Driver".
                                await CancelMelnezoOrderAsync(connection, linkOrderNo, Convert.ToString(link.HORSEREGNO ?? ""), Convert.ToString(link.DRIVERNUMBER ?? "Driver"), parsedDate, parsedLiters, link);
                            }

                            // 5. Inter-company Link Cancellation
                            string stOnlineEnabled = Convert.ToString(link.stonlinelink ?? "");
                            // The hopDepth guard stops the recursion even if depots link to each
                            // other in a cycle.
                            if ((stOnlineEnabled.Equals("Y", StringComparison.OrdinalIgnoreCase) || stOnlineEnabled.Equals("1") || stOnlineEnabled.Equals("true", StringComparison.OrdinalIgnoreCase)) && hopDepth < 3)
                            {
                                // The depot is looked up again by the order's own DEPOTCODE to
                                // pass as the next hop's depot.
                                var stDepot = await SqlMapper.QueryFirstOrDefaultAsync<dynamic>(connection,
                                    "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode LIMIT 1",
                                    new { DepotCode = Convert.ToInt32(link.DEPOTCODE) });

                                if (stDepot != null)
                                {
                                    // The cascade recurses with pastelRef as the remote order
                                    // number and this target database as the source, so the next
                                    // hop resolves its credentials from here.
                                    await CancelInterCompanyOrderInternalAsync(linkOrderNo, pastelRef, stDepot, credentials.TargetDatabase, hopDepth + 1);
                                }
                            }
                        }
                    }
                    catch { }

                    // Any failure in the cascade above is swallowed by the empty catch, so this
                    // update still runs.
                    string cancelSql = @"
                            UPDATE dieseltrans 
                            SET CANCELORDER = 'Y', 
                                CANCELBY = 'API', 
                                CANCELDATE = CURDATE(),
                                CANCELTIME = @Time 
                            WHERE (ODERNO = @OrdId OR externalorderno = @Ref OR stsuborderno = @LocalOrdNo)";

                    // CANCELTIME comes from this process's UTC clock while CANCELDATE comes from
                    // the database server's CURDATE().
                    await SqlMapper.ExecuteAsync(connection, cancelSql, new { OrdId = ordId, Ref = orderIdRef, LocalOrdNo = localOrderNo, Time = DateTime.UtcNow.ToString("HH:mm:ss") });

                    // True is returned whatever the number of rows affected, since the
                    // ExecuteAsync count is not checked.
                    return true;
                }
                catch (Exception ex)
                {
                    // Connection or update errors are written to the console and reported as
                    // false.
                    Console.WriteLine("[CancelInterCompanyOrder Direct DB Error]: " + ex.Message);
                    return false;
                }
            }

            // The HTTP path needs a base URL and an API key. A URL starting with "Direct DB" is
            // treated as having no API endpoint.
            if (string.IsNullOrWhiteSpace(remoteBaseUrl) || string.IsNullOrWhiteSpace(myApiKey) || remoteBaseUrl.StartsWith("Direct DB", StringComparison.OrdinalIgnoreCase)) return false;

            // Posts the order reference and a reason to the remote cancel endpoint, passing the
            // key and secret to the request helper.
            var result = await SendSignedRequestAsync(
                $"{remoteBaseUrl}/api/external/fuel-orders/{orderIdRef}/cancel",
                HttpMethod.Post,
                new { orderId = orderIdRef, reason = "Cancelled by originating Talnomex instance" },
                myApiKey, mySecret);

            // The result mirrors the remote call's Success flag.
            return result.Success;
        }
        catch { return false; }
    }
}
