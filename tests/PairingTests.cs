/*
 * Exercises the store pairing flow against a local server that each test starts for itself and
 * names in OU_API. A pairing is started, its browser address is fetched to approve it, and Wait
 * then either returns the approval or throws SetupException. Dispose forgets any saved pairing and
 * clears OU_API, so the next test finds no pairing on disk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EldeLio.Setup;
using Xunit;

public class PairingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server process from
    /// Vendor.Start rather than the shared Vendor.Url.
    /// </summary>
    public PairingTests() { Environment.SetEnvironmentVariable("OU_API", Vendor.Start()); }

    public void Dispose()
    {
        StorePairing.Forget();
        Environment.SetEnvironmentVariable("OU_API", null);
    }

    /// <summary>
    /// Waits with no cancellation and throws away the progress messages.
    /// </summary>
    static Task<IDictionary<string, object>> Wait(StorePairing pairing) { return pairing.Wait(CancellationToken.None, message => { }); }

    [Fact]
    public async Task APairingIsApprovedOnceTheBrowserPageIsVisited()
    {
        StorePairing pairing = StorePairing.Start();
        Assert.True(pairing.CanResume);
        // Fetching the browser address is what approves the pairing; the approval must then name
        // the brand and carry a capability matching StoreProtocol.Capability.
        Scep.Fetch(pairing.BrowserUri + "&entry=signup", null, null);
        IDictionary<string, object> approval = await Wait(pairing);
        Assert.Equal("Family Safe VPN", StoreProtocol.BrandName(StoreProtocol.BrandId(approval)));
        Assert.Matches(StoreProtocol.Capability, (string)approval["capability"]);
    }

    [Fact]
    public async Task AnAccountThatHasThisPCAnswersRecovery()
    {
        // Setting up this machine name first means the pairing finds a device already registered,
        // so Wait throws and the pairing reports recovery with that device id.
        var setup = StoreProtocol.Post("api/v1/setup", new Dictionary<string, object> { { "code", Vendor.SetupCode() }, { "device_name", Environment.MachineName } });
        StorePairing pairing = StorePairing.Start();
        Scep.Fetch(pairing.BrowserUri, null, null);
        await Assert.ThrowsAsync<SetupException>(() => Wait(pairing));
        Assert.True(pairing.NeedsDeviceRecovery);
        Assert.Equal(setup["device_id"], pairing.ApprovedDeviceId);
        // Restore reads the saved pairing, so the recovery flag and the device id must survive a
        // reload.
        StorePairing restored = StorePairing.Restore();
        Assert.True(restored.NeedsDeviceRecovery);
        Assert.Equal(setup["device_id"], restored.ApprovedDeviceId);
    }

    [Fact]
    public async Task AnUnknownPairingIsForgotten()
    {
        StorePairing pairing = StorePairing.Start();
        // The server does not know this id; once Wait fails the saved pairing is dropped, so
        // Restore gives null.
        pairing.Id = "unknown";
        await Assert.ThrowsAsync<SetupException>(() => Wait(pairing));
        Assert.Null(StorePairing.Restore());
    }

    [Fact]
    public void ASetupCodeIsTakenAndAShortOneRefused()
    {
        Assert.Matches(StoreProtocol.Capability, Vendor.SetupCode());
        // An empty code and a code missing its first character must both fail the pattern.
        Assert.DoesNotMatch(StoreProtocol.Capability, "");
        Assert.DoesNotMatch(StoreProtocol.Capability, Vendor.SetupCode().Substring(1));
    }

    [Fact]
    public void ConfigureRefusesAPCThatHasAnInstallRecord()
    {
        // An install record written through SaveState makes --configure return 1638; the finally
        // deletes the state so other tests do not see it.
        StoreApplication.SaveState("{}");
        try { Assert.Equal(1638, StartTests.Run("--configure", Vendor.SetupCode())); }
        finally { State.Delete(); }
    }
}
