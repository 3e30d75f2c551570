/*
 * Tests the licensing paths against two servers: one that refuses every request and one that
 * cannot be reached. They cover trial status, deactivation, activation, clock rollback,
 * signed-token checks and when a stored key is dropped. Each test starts with an empty licence
 * store, because the base class gives it a new config folder.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Plant3DOpenEndMarker.Commands;
using Plant3DOpenEndMarker.Licensing;

using Xunit;

namespace Plant3DOpenEndMarker.Tests;

public sealed class LicensingTests : HostTest
{
    [Fact]
    public void TrialStatusPrintsTheRefusalAndKeepsTheTrialUsedUp()
    {
        string output = Capture(new OpenEndLicenseCommand().ShowTrialStatus);

        // A refusal is treated as a used-up trial: the message names all 3 runs, and the store
        // records 3.
        Assert.Contains("CD Open Ends: You have used all 3 free trial runs.", output);
        Assert.Equal(3, LocalLicenseStore.Load().TrialUsesConsumed);
    }

    [Fact]
    public void TrialStatusWithNoServerRequiresVerification()
    {
        UseServer(UnreachableServer);

        string output = Capture(new OpenEndLicenseCommand().ShowTrialStatus);

        // When the server can't be reached, no trial use is charged; the user is only asked to
        // connect.
        Assert.Contains("CD Open Ends: Connect to the internet once to start the 3-use free trial.", output);
        Assert.Equal(0, LocalLicenseStore.Load().TrialUsesConsumed);
    }

    [Fact]
    public void DeactivateSucceedsWithNothingStoredAndKeepsALicenceTheServerWontRelease()
    {
        var command = new OpenEndLicenseCommand();
        // With no key stored, deactivation reports success.
        Assert.Contains("CD Open Ends license deactivated on this PC.", Capture(command.DeactivateLicense));

        StoreLicence();

        // Once a key is stored, the server's refusal is shown to the user and the key stays
        // stored.
        Assert.Contains("License deactivation failed: The license server refused the request /deactivate.", Capture(command.DeactivateLicense));
        Assert.Equal("KEY-1", LocalLicenseStore.Load().LicenseKey);
    }

    [Fact]
    public void ActivatingABlankOrRefusedKeyFailsAndStoresNothing()
    {
        // A key that is only whitespace is rejected with this message.
        Assert.Equal("Enter a license key.", LicenseManager.ActivateLicense("  ").Error);

        ActivationResult refused = LicenseManager.ActivateLicense("KEY-1");

        Assert.False(refused.Success);
        Assert.Equal("The license server refused the request /activate.", refused.Error);
        Assert.Null(LocalLicenseStore.Load().LicenseKey);
    }

    [Fact]
    public void ClockSetBackKeepsTheLaterTime()
    {
        DateTime later = DateTime.UtcNow.AddDays(5);

        // LastSeenUtc is five days ahead of the clock. MonotonicUtcNow returns that later time,
        // and the next assertion shows it was also written to the store. The "o" format
        // round-trips to the tick, so the exact equality holds.
        Assert.Equal(later, LicenseTime.MonotonicUtcNow(new LocalLicenseState { LastSeenUtc = later.ToString("o") }));
        Assert.Equal(later.ToString("o"), LocalLicenseStore.Load().LastSeenUtc);
    }

    [Fact]
    public void TokensThatDoNotVerifyGrantNothing()
    {
        DateTime now = DateTime.UtcNow;
        // issued_at is an hour ago and expires_at a day ahead, so the token's times are valid and
        // only its signature can make it fail.
        string payload = "{\"kind\":\"trial\",\"app_id\":\"" + AppLicenseConfig.AppId + "\",\"issued_at\":\"" + now.AddHours(-1).ToString("o") + "\",\"expires_at\":\"" + now.AddDays(1).ToString("o") + "\"}";
        using RSA otherKey = RSA.Create(2048);
        // Signed with a newly made key, not the one the verifier expects.
        string signature = ToBase64Url(otherKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The token is the base64url payload, a dot, then the base64url signature.
        string foreign = ToBase64Url(Encoding.UTF8.GetBytes(payload)) + "." + signature;
        // The payload with "trial" replaced by "license", but carrying the signature made over the
        // original payload.
        string tampered = ToBase64Url(Encoding.UTF8.GetBytes(payload.Replace("trial", "license"))) + "." + signature;

        Assert.False(SignedAccessTokenVerifier.TryValidate(foreign, "trial", null, now, out _));
        Assert.False(SignedAccessTokenVerifier.TryValidate(tampered, "license", null, now, out _));
        // Not valid base64url; Assert.False also requires that the check returns false rather than
        // throwing.
        Assert.False(SignedAccessTokenVerifier.TryValidate("%%.%%", "trial", null, now, out _));
        // A stored trial token that doesn't verify gives no entitlement, even with a trial use
        // count on record.
        LocalLicenseStore.Save(new LocalLicenseState { TrialToken = foreign, TrialUsesConsumed = 4 });
        Assert.False(LicenseManager.HasValidSignedEntitlement());
    }

    [Fact]
    public void LicenceKeyIsClearedOnlyWhenTheServerRejectsIt()
    {
        StoreLicence();
        UseServer(UnreachableServer);
        // When the server can't be reached, the key is kept and the user is asked to verify.
        Assert.Equal(LicenseAccessKind.VerificationRequired, LicenseManager.CheckAccess().Kind);
        Assert.Equal("KEY-1", LocalLicenseStore.Load().LicenseKey);

        UseServer(RefusingServer);
        LicenseAccessDecision decision = LicenseManager.CheckAccess();

        // The trial path ran: the server refused the trial as well.
        Assert.Equal(LicenseAccessKind.TrialExpired, decision.Kind);
        LocalLicenseState state = LocalLicenseStore.Load();
        // The refusal removed the key and the instance id, and the trial path that followed
        // recorded 3 uses.
        Assert.Equal((null, null, 3), (state.LicenseKey, state.InstanceId, state.TrialUsesConsumed));
    }

    private static void StoreLicence() => LocalLicenseStore.Save(new LocalLicenseState { LicenseKey = "KEY-1", InstanceId = "instance-1" });

    /// <summary>
    /// Base64url without padding, the form the token parts are written in.
    /// </summary>
    private static string ToBase64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
