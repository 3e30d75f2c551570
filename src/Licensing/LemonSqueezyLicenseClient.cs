using System;
using System.Net.Http;
using System.Net.Http.Json;

namespace Plant3DOpenEndMarker.Licensing;

/// <summary>
/// The licence server's JSON reply. Activation also returns the new instance_id.
/// </summary>
internal sealed class LicenseApiResponse
{
    public bool ok { get; set; }
    public string? token { get; set; }
    public string? price { get; set; }
    public string? buy_url { get; set; }
    public int uses_consumed { get; set; }
    public string? error { get; set; }
    public string? instance_id { get; set; }
}

internal sealed class ValidationResult
{
    public bool Success { get; set; }
    public string? SignedToken { get; set; }
    public bool NetworkUnavailable { get; set; }
    public string? Error { get; set; }
}

internal sealed class ActivationResult
{
    public bool Success { get; set; }
    public string? InstanceId { get; set; }
    public string? SignedToken { get; set; }
    public string? Error { get; set; }
}

internal sealed class DeactivationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// JSON over HTTPS to the licence server. Every request names the app.
/// </summary>
internal static class LemonSqueezyLicenseClient
{
    /// <summary>
    /// When set, the base address of another licence server (such as the stand-in) that takes the
    /// API requests and serves prices.json.
    /// </summary>
    internal const string ServerVariable = "OPENEND_LICENSE_SERVER";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string? Server => Environment.GetEnvironmentVariable(ServerVariable);

    /// <summary>
    /// Network failures propagate to the caller.
    /// </summary>
    public static LicenseApiResponse? RequestTrial(bool consumeUse, int usesConsumed)
    {
        return Post("trial", new { app_id = AppLicenseConfig.AppId, consume = consumeUse, uses_consumed = usesConsumed });
    }

    /// <summary>
    /// Only a reply is a refusal; no reply, or one that can't be read, is reported as NetworkUnavailable.
    /// </summary>
    public static ValidationResult Validate(string licenseKey, string instanceId)
    {
        try
        {
            LicenseApiResponse? response = Post("validate", new { app_id = AppLicenseConfig.AppId, license_key = licenseKey, instance_id = instanceId });
            return response != null && IsLicenseToken(response, instanceId)
                ? new ValidationResult { Success = true, SignedToken = response.token }
                : new ValidationResult { NetworkUnavailable = response == null, Error = response?.error ?? "The license could not be validated." };
        }
        catch (Exception exception)
        {
            return new ValidationResult { NetworkUnavailable = true, Error = exception.Message };
        }
    }

    public static ActivationResult Activate(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new ActivationResult { Error = "Enter a license key." };
        }

        try
        {
            LicenseApiResponse? response = Post("activate", new { app_id = AppLicenseConfig.AppId, license_key = licenseKey.Trim(), instance_name = Environment.MachineName });
            return response != null && IsLicenseToken(response, response.instance_id)
                ? new ActivationResult { Success = true, InstanceId = response.instance_id, SignedToken = response.token }
                : new ActivationResult { Error = response?.error ?? "The license server did not return a valid license." };
        }
        catch (Exception exception)
        {
            return new ActivationResult { Error = "The license server could not be reached: " + exception.Message };
        }
    }

    public static DeactivationResult Deactivate(string licenseKey, string instanceId)
    {
        try
        {
            LicenseApiResponse? response = Post("deactivate", new { app_id = AppLicenseConfig.AppId, license_key = licenseKey, instance_id = instanceId });
            return response is { ok: true }
                ? new DeactivationResult { Success = true }
                : new DeactivationResult { Error = response?.error ?? "The license server did not confirm the deactivation." };
        }
        catch (Exception exception)
        {
            return new DeactivationResult { Error = "The license server could not be reached: " + exception.Message };
        }
    }

    /// <summary>
    /// Reads price and buy_url from prices.json; false when it can't be had.
    /// </summary>
    public static bool FetchRemotePricing(out string price, out string buyUrl)
    {
        price = string.Empty;
        buyUrl = string.Empty;
        try
        {
            string url = Server == null ? AppLicenseConfig.PricesJsonUrl : new Uri(new Uri(Server), "prices.json").ToString();
            LicenseApiResponse? prices = Http.GetFromJsonAsync<LicenseApiResponse>(url).GetAwaiter().GetResult();
            if (prices == null)
            {
                return false;
            }

            price = prices.price ?? string.Empty;
            buyUrl = prices.buy_url ?? string.Empty;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsLicenseToken(LicenseApiResponse response, string? instanceId)
    {
        return response.ok &&
            !string.IsNullOrWhiteSpace(instanceId) &&
            SignedAccessTokenVerifier.TryValidate(response.token, "license", instanceId, DateTime.UtcNow, out _);
    }

    /// <summary>
    /// Any status is read as a reply, since the server answers a refusal with ok false and an error.
    /// </summary>
    private static LicenseApiResponse? Post(string action, object body)
    {
        string url = new Uri(new Uri(Server ?? AppLicenseConfig.LicenseApiBaseUrl), action).ToString();
        using HttpResponseMessage reply = Http.PostAsJsonAsync(url, body).GetAwaiter().GetResult();
        return reply.Content.ReadFromJsonAsync<LicenseApiResponse>().GetAwaiter().GetResult();
    }
}
