/*
 * Tests pairing in two ways: end to end through a live companion window, and directly against the
 * pairing service. The first test sends HTTP requests and clicks buttons, then restarts on the
 * same config folder to show that the pairing survives until it is reset. The other two tests
 * build the service on in-memory settings. One of them injects a clock, so request expiry can be
 * stepped past without waiting.
 */
using System.Net;
using System.Text.Json;

namespace Assist_Companion.Tests;

public sealed class PairingTests
{
    [Fact]
    public async Task AllowHandsTheTokenOutOnceAndResetUnpairs()
    {
        string token;
        string configFolder;
        // The first window is disposed before the second one opens on the same config folder, so
        // the restarted window can only learn of the pairing from that folder.
        using (var window = new CompanionWindow())
        {
            configFolder = window.ConfigFolder;
            Assert.Equal(HttpStatusCode.OK, (await window.Send("POST", "api/pair/request", new { requestId = "first" })).Status);
            CompanionWindow.WaitUntil(() => window.Text("_pairingRequestValueLabel").StartsWith("Assist wants to connect"), "The request was not shown.");
            // While the request is still pending, the API keeps refusing calls because no token
            // has been issued yet.
            Assert.Equal(HttpStatusCode.Unauthorized, (await window.Send("GET", "api/status")).Status);

            window.Click("_approvePairingButton");
            // The first status poll after approval carries the token, and a second poll for the
            // same request id returns a null token, so the token is handed out only once.
            var (_, collected) = await window.Send("GET", "api/pair/status?requestId=first");
            token = collected.GetProperty("token").GetString()!;
            var (_, again) = await window.Send("GET", "api/pair/status?requestId=first");
            Assert.Equal(JsonValueKind.Null, again.GetProperty("token").ValueKind);
            // Once a pairing exists, a new pairing request is answered with Conflict instead of
            // being shown.
            Assert.Equal(HttpStatusCode.Conflict, (await window.Send("POST", "api/pair/request", new { requestId = "second" })).Status);
            CompanionWindow.WaitUntil(() => window.Text("_pairingValueLabel") == "Paired", "The window did not show the pairing.");
        }

        using (var restarted = new CompanionWindow(configFolder: configFolder))
        {
            Assert.True((await restarted.Send("GET", "health")).Body.GetProperty("paired").GetBoolean());
            // The token collected before the restart still authorizes calls to the new process.
            restarted.Token = token;
            Assert.Equal(HttpStatusCode.OK, (await restarted.Send("GET", "api/status")).Status);

            // Reset asks for confirmation in a message box titled Assist Companion, and answering
            // Yes unpairs, so the same token is then refused with Unauthorized.
            var confirm = restarted.OpenDialog(() => restarted.Control<Button>("_resetPairingButton").PerformClick(), "Assist Companion");
            restarted.Press(confirm, "Yes");
            CompanionWindow.WaitUntil(() => restarted.Text("_pairingValueLabel") == "Not paired", "Reset pairing did not unpair.");
            Assert.Equal(HttpStatusCode.Unauthorized, (await restarted.Send("GET", "api/status")).Status);
        }
    }

    [Fact]
    public void DeniedExpiredAndUnknownRequestsGetNoToken()
    {
        // The clock delegate closes over now, so adding to now below moves the service's time
        // forward without any real waiting.
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var pairing = new CompanionPairingService(new CompanionSettings(), () => now);
        // A whitespace-only request id is not accepted, and with nothing pending there is nothing
        // to approve.
        Assert.False(pairing.StartRequest(new PairingStartRequest { RequestId = " " }).Succeeded);
        Assert.False(pairing.ApprovePendingRequest());

        pairing.StartRequest(new PairingStartRequest { RequestId = "denied" });
        Assert.True(pairing.DenyPendingRequest());
        Assert.Equal(new PairingStatusResult("denied", "The pairing request was denied in Assist Companion.", null), pairing.GetRequestStatus("denied"));
        // A denied request stops being pending, so a later approve finds nothing and fails.
        Assert.False(pairing.ApprovePendingRequest());

        pairing.StartRequest(new PairingStartRequest { RequestId = "slow" });
        Assert.Equal("pending", pairing.GetDisplayState().Status);
        // One second past RequestLifetime is enough for the pending request to lapse, so approval
        // fails and its status reads expired.
        now += CompanionPairingService.RequestLifetime + TimeSpan.FromSeconds(1);
        Assert.False(pairing.ApprovePendingRequest());
        Assert.Equal("expired", pairing.GetRequestStatus("slow").Status);

        pairing.StartRequest(new PairingStartRequest { RequestId = "late" });
        Assert.True(pairing.ApprovePendingRequest());
        // This request is approved, but its token is asked for only after the lifetime has passed,
        // so no token is given out, an unknown id gets none either, and the service still reports
        // not paired.
        now += CompanionPairingService.RequestLifetime + TimeSpan.FromSeconds(1);
        Assert.Null(pairing.GetRequestStatus("late").Token);
        Assert.Null(pairing.GetRequestStatus("other").Token);
        Assert.False(pairing.IsPaired);
    }

    [Fact]
    public void TokenIsCheckedByItsHashAndResetForgetsIt()
    {
        var settings = new CompanionSettings();
        var pairing = new CompanionPairingService(settings);
        pairing.StartRequest(new PairingStartRequest { RequestId = "r" });
        pairing.ApprovePendingRequest();
        var token = pairing.GetRequestStatus("r").Token!;

        // Settings keep a hash of the token, and this assertion checks that the raw token does not
        // appear inside the stored value.
        Assert.NotNull(settings.PairingTokenHash);
        Assert.DoesNotContain(token, settings.PairingTokenHash);
        Assert.True(pairing.ValidateToken(token));
        // A token with its first character cut off and a null token both fail validation.
        Assert.False(pairing.ValidateToken(token.Substring(1)));
        Assert.False(pairing.ValidateToken(null));
        // While a pairing exists, starting another request reports already_paired instead of
        // opening a new request.
        Assert.Equal("already_paired", pairing.StartRequest(new PairingStartRequest { RequestId = "again" }).Status);

        pairing.Reset();
        Assert.False(pairing.ValidateToken(token));
        Assert.Null(settings.PairingTokenHash);
    }
}
