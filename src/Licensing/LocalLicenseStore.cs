using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

using Microsoft.Win32;

namespace Plant3DOpenEndMarker.Licensing;

/// <summary>
/// What this PC keeps of the paid licence and the trial. Times are round-trip ("o") UTC strings.
/// </summary>
internal sealed class LocalLicenseState
{
    public string? LicenseKey { get; set; }
    public string? InstanceId { get; set; }
    public string? LicenseToken { get; set; }
    public string? LastLicenseValidationUtc { get; set; }
    public string? TrialToken { get; set; }
    public int TrialUsesConsumed { get; set; }
    public string? LastSeenUtc { get; set; }
    public string? CachedPrice { get; set; }
    public string? CachedBuyUrl { get; set; }
}

/// <summary>
/// Keeps the state as JSON in the user's application-data folder and, on Windows, a second copy in
/// the registry that is read when the file is missing or unreadable.
/// </summary>
internal static class LocalLicenseStore
{
    /// <summary>
    /// The plug-in's folder under the user's application-data folder, created when missing.
    /// </summary>
    internal static string GetStateDirectory()
    {
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            AppLicenseConfig.StateDirectoryName.Replace('\\', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static LocalLicenseState Load()
    {
        return Parse(() => File.ReadAllText(StateFilePath))
            ?? Parse(() => IsWindows
                ? Registry.CurrentUser.OpenSubKey(AppLicenseConfig.RegistryStateKey)?.GetValue(AppLicenseConfig.RegistryStateValue) as string
                : null)
            ?? new LocalLicenseState();
    }

    public static void Save(LocalLicenseState state)
    {
        string json = JsonSerializer.Serialize(state);
        File.WriteAllText(StateFilePath, json);
        if (IsWindows)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(AppLicenseConfig.RegistryStateKey);
            key.SetValue(AppLicenseConfig.RegistryStateValue, json);
        }
    }

    public static void ClearPaidLicense(LocalLicenseState state)
    {
        state.LicenseKey = null;
        state.InstanceId = null;
        state.LicenseToken = null;
        state.LastLicenseValidationUtc = null;
        Save(state);
    }

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static string StateFilePath => Path.Combine(GetStateDirectory(), AppLicenseConfig.StateFileName);

    private static LocalLicenseState? Parse(Func<string?> read)
    {
        try
        {
            string? json = read();
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<LocalLicenseState>(json);
        }
        catch
        {
            // An unreadable copy counts as missing.
            return null;
        }
    }
}
