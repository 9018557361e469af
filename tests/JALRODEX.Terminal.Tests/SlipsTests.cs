namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class SlipsTests(TerminalApp app)
{
    [Fact]
    public async Task TheFuelInvoiceSlipCarriesTheCompanyHeaderTheTotalsAndAGateExitQrCode()
    {
        var slip = await app.GetAsync("/api/slips/sample-fuel-invoice");

        var lines = slip.GetProperty("asciiSlip").GetString()!.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Assert.Contains("               KAROO TRUCK STOP               "[2..^2], lines);
        Assert.Contains("TOTAL RAND : R 20860.40", lines);
        Assert.Contains(lines, l => l.Contains(">>> VALID TO EXIT UNTIL: " + slip.GetProperty("qrValidUntil").GetString()));
        Assert.All(lines.Where(l => l.StartsWith("===")), l => Assert.Equal(42, l.Length));
        Assert.StartsWith("EXIT|CA 482-910|", slip.GetProperty("qrVerificationCode").GetString());
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(slip.GetProperty("qrImageBase64").GetString()!)[..4]);
    }
}
