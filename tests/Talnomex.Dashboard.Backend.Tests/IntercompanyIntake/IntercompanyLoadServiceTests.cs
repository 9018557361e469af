using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Controllers;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.IntercompanyIntake;

/// <summary>
/// Loads exchanged with a client company that is another company database of this backend on the
/// same server (the partner is reached by database, behind its pairing token).
/// </summary>
[Collection("app")]
public class IntercompanyLoadServiceTests(TestApp app) : IAsyncLifetime
{
    private static readonly string PartnerDb = TestApp.DatabaseName + "_partner";

    public async Task InitializeAsync()
    {
        await app.CreateCompanyDatabaseAsync(PartnerDb);
        await using (var partner = app.Db(PartnerDb))
            await partner.ExecuteAsync(@"
                INSERT INTO intercompany_tokens (token_label, token_value, supplier_code, scope) VALUES ('Our carrier', 'pair-loads-1', 'ICCARR', 'loads');
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, COMMODITIESNO) VALUES ('900', 'Coal run', 'END1', 0);
                INSERT INTO contract_price_list (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, SUBPRICE) VALUES (900, '2026-01-01', '2026-12-31', 120.50, 0);");
        await using var db = app.Db();
        await db.ExecuteAsync(@"
            DELETE FROM intercompany_partners WHERE client_code = 'ICCLI1'; DELETE FROM contracts WHERE CONTRACTNO = '7701';
            DELETE FROM loadcons WHERE LOADCONNO IN (88001, 88002, 88003);
            INSERT INTO intercompany_partners (partner_name, client_code, connection_mode, target_database, api_key) VALUES ('Sister Client', 'ICCLI1', 'DIRECT_DB', @PartnerDb, 'pair-loads-1');
            INSERT INTO contracts (CONTRACTNO, DEBCODE, CLIENTLINKCONTRACT) VALUES ('7701', 'ICCLI1', 900);", new { PartnerDb });
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private static IIntercompanyLoadService Service(IServiceProvider sp) => sp.GetRequiredService<IIntercompanyLoadService>();

    [Fact]
    public async Task A_load_on_a_linked_contract_is_created_at_the_client_priced_from_its_contract()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO loadcons (LOADCONNO, CONTRACTNO, DEBCODE) VALUES (88001, '7701', 'ICCLI1');");
        using var scope = app.Services.CreateScope();
        var service = Service(scope.ServiceProvider);
        var request = new CaptureLoadRequest { RegNo = "ICT 1 GP", FleetNo = "T1", LoadedDate = new DateTime(2026, 3, 2) };

        var result = await service.CreateClientLoadAsync(88001, 7701, request);

        Assert.True(result.Success, result.Message);
        await using (var partner = app.Db(PartnerDb))
        {
            var copy = await partner.QuerySingleAsync("SELECT * FROM loadcons WHERE CONTRACTNO = '900';");
            Assert.Equal("ICCARR", (string)copy.SUBCODE);   // the sub code the pairing token names
            Assert.Equal("END1", (string)copy.DEBCODE);
            Assert.Equal(34m, (decimal)copy.CINVTONS);       // no tonnage given
            Assert.Equal(4097.00m, (decimal)copy.SINVSUBT);
            Assert.Equal(614.55m, (decimal)copy.SINVVAT);
            Assert.Equal(4711.55m, (decimal)copy.SINVTOTAL);
        }
        await using (var db = app.Db())
        {
            var local = await db.QuerySingleAsync("SELECT CLIENTLC, LINKEDLOADCON FROM loadcons WHERE LOADCONNO = 88001;");
            Assert.Equal("Y", (string)local.CLIENTLC);
            Assert.Equal(result.ClientLoadConNo, (int)local.LINKEDLOADCON);
        }

        var again = await service.CreateClientLoadAsync(88001, 7701, request);
        Assert.True(again.Success);
        Assert.Equal($"Load #88001 was already linked to client load #{result.ClientLoadConNo}.", again.Message);
        await using (var partner = app.Db(PartnerDb))
            Assert.Equal(1, await partner.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM loadcons WHERE CONTRACTNO = '900';"));
    }

    [Fact]
    public async Task The_clients_copy_follows_the_offload_and_is_cancelled_only_while_not_yet_loaded()
    {
        await using (var partner = app.Db(PartnerDb))
            await partner.ExecuteAsync("INSERT INTO loadcons (LOADCONNO, CONTRACTNO) VALUES (501, '900'), (502, '900');");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO loadcons (LOADCONNO, CONTRACTNO, DEBCODE, CLIENTLC, LINKEDLOADCON) VALUES
                (88002, '7701', 'ICCLI1', 'Y', 501), (88003, '7701', 'ICCLI1', 'Y', 502);");
        using var scope = app.Services.CreateScope();
        var service = Service(scope.ServiceProvider);

        Assert.True(await service.SyncClientLoadStatusAsync(88002, isLoaded: false, isOffloaded: true, new DateTime(2026, 3, 5)));
        var refused = await service.CancelClientLoadAsync(88002, "Plan changed", "PLANNER");
        var cancelled = await service.CancelClientLoadAsync(88003, "Truck broke down", "PLANNER");

        Assert.False(refused.Success);
        Assert.Equal("Cannot cancel: Linked client load #501 is already marked as Loaded.", refused.Message);
        Assert.True(cancelled.Success, cancelled.Message);
        await using var check = app.Db(PartnerDb);
        var offloaded = await check.QuerySingleAsync("SELECT LOADED, OFFLOADED, OFFLOADEDDATE, CANCEL FROM loadcons WHERE LOADCONNO = 501;");
        Assert.Equal(("Y", "Y", new DateTime(2026, 3, 5), "N"), ((string)offloaded.LOADED, (string)offloaded.OFFLOADED, (DateTime)offloaded.OFFLOADEDDATE, (string)offloaded.CANCEL));
        var gone = await check.QuerySingleAsync("SELECT CANCEL, CANCELBY, CANCELREASON FROM loadcons WHERE LOADCONNO = 502;");
        Assert.Equal(("Y", "PLANNER", "Truck broke down"), ((string)gone.CANCEL, (string)gone.CANCELBY, (string)gone.CANCELREASON));
    }

    [Fact]
    public async Task Partial_credit_notes_count_once_each_and_settle_the_invoice_they_use_up()
    {
        await using (var partner = app.Db(PartnerDb))
            await partner.ExecuteAsync(@"INSERT INTO loadcons (LOADCONNO, CONTRACTNO, SUBCODE, SINVOICED, SINVOICENO) VALUES (503, '900', 'ICCARR', 'Y', 'SI-503');
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, CREDITAMOUNT, BALANCEDUE, LOADDIESELORDER, FULLPAID) VALUES ('CI', 'SI-503', 'ICCARR', 1150, 1150, 503, 'N');");
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM loadcons WHERE LOADCONNO = 88004; INSERT INTO loadcons (LOADCONNO, CONTRACTNO, DEBCODE, CLIENTLC, LINKEDLOADCON) VALUES (88004, '7701', 'ICCLI1', 'Y', 503);");
        using var scope = app.Services.CreateScope();
        var service = Service(scope.ServiceProvider);

        foreach (var cn in new[] { "CN-1", "CN-1", "CN-2" })
            Assert.True((await service.DispatchClientCreditNoteAsync(88004, cn, "SI-503", new DateTime(2026, 3, 6), "PARTIAL", 17, 29.41m, 500, 75, 575)).Success);

        await using var check = app.Db(PartnerDb);
        Assert.Equal(1150m, await check.ExecuteScalarAsync<decimal>("SELECT SCREDITAMOUNT FROM loadcons WHERE LOADCONNO = 503;"));
        Assert.Equal("Y", await check.ExecuteScalarAsync<string>("SELECT FULLPAID FROM audittrans WHERE TRANTYPE = 'CI' AND TRANNO = 'SI-503';"));
    }

    [Fact]
    public async Task A_credit_note_goes_to_the_clients_database_when_the_clients_api_cannot_be_reached()
    {
        await using (var partner = app.Db(PartnerDb))
            await partner.ExecuteAsync("INSERT INTO loadcons (LOADCONNO, CONTRACTNO, SUBCODE, SINVOICED, SINVOICENO) VALUES (504, '900', 'ICCARR', 'Y', 'SI-504');");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"UPDATE intercompany_partners SET connection_mode = 'TOKEN_API', api_url = 'http://127.0.0.1:9' WHERE client_code = 'ICCLI1';
                DELETE FROM loadcons WHERE LOADCONNO = 88005; INSERT INTO loadcons (LOADCONNO, CONTRACTNO, DEBCODE, CLIENTLC, LINKEDLOADCON) VALUES (88005, '7701', 'ICCLI1', 'Y', 504);");
        using var scope = app.Services.CreateScope();

        var result = await Service(scope.ServiceProvider).DispatchClientCreditNoteAsync(88005, "CN-4", "SI-504", new DateTime(2026, 3, 6), "FULL", 34, 120.50m, 4097, 614.55m, 4711.55m);

        Assert.True(result.Success, result.Message);
        await using var check = app.Db(PartnerDb);
        Assert.Equal("N", await check.ExecuteScalarAsync<string>("SELECT SINVOICED FROM loadcons WHERE LOADCONNO = 504;"));
    }

    [Fact]
    public async Task The_clients_contracts_are_read_only_with_a_live_pairing_token_for_loads()
    {
        using var scope = app.Services.CreateScope();
        var service = Service(scope.ServiceProvider);

        var listed = await service.GetClientContractsAsync("ICCLI1");
        await using var partner = app.Db(PartnerDb);
        await partner.ExecuteAsync("UPDATE intercompany_tokens SET scope = 'diesel,washbays';");
        var wrongScope = await service.GetClientContractsAsync("ICCLI1");
        await partner.ExecuteAsync("UPDATE intercompany_tokens SET scope = 'loads', is_active = 'N';");
        var revoked = await service.GetClientContractsAsync("ICCLI1");
        var unknown = await service.GetClientContractsAsync("NOSUCH");

        Assert.Equal("Coal run", Assert.Single(listed.Contracts).ContractName);
        Assert.Equal(PartnerDb, listed.WebDbServer);
        Assert.StartsWith($"Access Denied: The pairing token in '{PartnerDb}' does not have permission for scope 'loads'", wrongScope.Message);
        Assert.Empty(wrongScope.Contracts);
        Assert.Equal($"Access Denied: The pairing token for database '{PartnerDb}' has been revoked or deactivated.", revoked.Message);
        Assert.False(unknown.IsLinked);
    }

    [Fact]
    public async Task An_external_credential_opens_the_clients_contracts_only_with_its_secret()
    {
        await using (var partner = app.Db(PartnerDb))
            await partner.ExecuteAsync("INSERT INTO external_api_credentials (sub_code, client_name, api_key, api_secret_raw) VALUES ('ICCARR', 'Our carrier', 'ext-loads-1', 'ext-secret-1');");
        await using var db = app.Db();
        await db.ExecuteAsync("UPDATE intercompany_partners SET api_key = 'ext-loads-1', api_secret = 'old-secret' WHERE client_code = 'ICCLI1';");
        using var scope = app.Services.CreateScope();
        var service = Service(scope.ServiceProvider);

        var wrongSecret = await service.GetClientContractsAsync("ICCLI1");
        await db.ExecuteAsync("UPDATE intercompany_partners SET api_secret = 'ext-secret-1' WHERE client_code = 'ICCLI1';");
        var rightSecret = await service.GetClientContractsAsync("ICCLI1");

        Assert.Empty(wrongSecret.Contracts);
        Assert.Equal("Coal run", Assert.Single(rightSecret.Contracts).ContractName);
    }
}
