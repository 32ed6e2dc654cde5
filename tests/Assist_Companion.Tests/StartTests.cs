/*
 * Checks start-up: the window logs its start and waits for the web app, health answers without an
 * Origin header before pairing, and a failed listen is shown while the window stays visible.
 */
using System.Net;
using System.Net.Sockets;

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
        // Holding this loopback port before the window starts makes the companion's listen fail,
        // and the port is released in finally even if an assertion throws.
        var portHolder = new TcpListener(IPAddress.Loopback, 48173);
        portHolder.Start();
        try
        {
            using var window = new CompanionWindow();
            Assert.Contains("Local connection could not start", window.Text("_activityTextBox"));
            Assert.Equal("Could not start local connection", window.Text("_connectionValueLabel"));
            Assert.True(window.OnUi(() => window.Form.Visible));
        }
        finally
        {
            portHolder.Stop();
        }
    }
}
