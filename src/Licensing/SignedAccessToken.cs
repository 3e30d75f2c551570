using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Plant3DOpenEndMarker.Licensing;

/// <summary>
/// What the licence server signs: the kind ("trial" or "license"), the app, the instance a licence
/// was activated on, and the validity window.
/// </summary>
internal sealed class SignedAccessTokenPayload
{
    public string? kind { get; set; }
    public string? app_id { get; set; }
    public string? instance_id { get; set; }
    public DateTimeOffset issued_at { get; set; }
    public DateTimeOffset expires_at { get; set; }
}

/// <summary>
/// A token is the payload's JSON and its RSA-SHA256 signature, each base64url, joined by a dot.
/// </summary>
internal static class SignedAccessTokenVerifier
{
    public static bool TryValidate(
        string? token,
        string kind,
        string? expectedInstanceId,
        DateTime nowUtc,
        out SignedAccessTokenPayload payload)
    {
        payload = null!;
        string[] parts = (token ?? string.Empty).Split('.');
        if (parts.Length != 2)
        {
            return false;
        }

        try
        {
            byte[] body = FromBase64Url(parts[0]);
            using RSA rsa = RSA.Create();
            rsa.FromXmlString(AppLicenseConfig.LicenseServerPublicKeyXml);
            if (!rsa.VerifyData(body, FromBase64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return false;
            }

            SignedAccessTokenPayload? candidate = JsonSerializer.Deserialize<SignedAccessTokenPayload>(body);
            if (candidate == null ||
                candidate.kind != kind ||
                candidate.app_id != AppLicenseConfig.AppId ||
                (expectedInstanceId != null && candidate.instance_id != expectedInstanceId))
            {
                return false;
            }

            DateTime issued = candidate.issued_at.UtcDateTime;
            DateTime expires = candidate.expires_at.UtcDateTime;
            // A licence token works offline for the grace period at most, whatever it says.
            if (kind == "license" && expires > issued.AddDays(AppLicenseConfig.OfflineLicenseGraceDays))
            {
                expires = issued.AddDays(AppLicenseConfig.OfflineLicenseGraceDays);
            }

            if (nowUtc < issued || nowUtc >= expires)
            {
                return false;
            }

            payload = candidate;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException)
        {
            return false;
        }
    }

    public static bool NeedsRefresh(SignedAccessTokenPayload payload, DateTime nowUtc)
    {
        return nowUtc >= payload.issued_at.UtcDateTime.AddHours(AppLicenseConfig.LicenseRefreshHours);
    }

    private static byte[] FromBase64Url(string value)
    {
        string base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '='));
    }
}
