using System.Net;

namespace Assist_Companion.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task StartOpensTheWindowAndAnswersHealth()
    {
        using var window = new CompanionWindow();
        Assert.Contains("Companion started.", window.Text("_activityTextBox"));
        Assert.Equal("Waiting for Assist web app", window.Text("_connectionValueLabel"));

        var (status, health) = await window.Send("GET", "health", origin: null);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ready", health.GetProperty("status").GetString());
        Assert.Equal("1.0.0", health.GetProperty("version").GetString());
        Assert.False(health.GetProperty("paired").GetBoolean());
        Assert.True(health.GetProperty("pairingRequired").GetBoolean());
    }

    [Fact]
    public void FailedListenIsReportedAndTheWindowStays()
    {
        using var first = new CompanionWindow();
        using var second = new CompanionWindow();
        Assert.Contains("Local connection could not start", second.Text("_activityTextBox"));
        Assert.Equal("Could not start local connection", second.Text("_connectionValueLabel"));
        Assert.True(second.OnUi(() => second.Form.Visible));
    }
}
