namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class SmokeTests(TerminalApp app)
{
    [Fact]
    public async Task Pumps()
    {
        var r = await app.CreateClient().GetAsync("/api/forecourt/pumps");
        Assert.Equal(200, (int)r.StatusCode);
    }
}
