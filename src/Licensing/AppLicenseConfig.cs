/*
 * Holds fixed licensing settings: product identity, trial limits, offline grace and refresh
 * intervals, service and store links, the license server's public key, and where license state is
 * kept on disk and in the registry.
 */
namespace Plant3DOpenEndMarker.Licensing;

internal static class AppLicenseConfig
{
    public const string ProductName = "CD Open Ends";
    public const string AppId = "YOUR_APP_ID";
    /// <summary>
    /// Trial limits are plain counts of uses and of days; how they combine is decided by the
    /// licensing code.
    /// </summary>
    public const int TrialMaxUses = 3;
    public const int TrialDays = 3650;
    /// <summary>
    /// Grace is measured in days, while the refresh interval is measured in hours.
    /// </summary>
    public const int OfflineLicenseGraceDays = 14;
    public const int LicenseRefreshHours = 24;
    public const string LicenseApiBaseUrl = "https://vendor.example/api/open-end-license/";
    public const string PricesJsonUrl = "https://vendor.example/prices.json";
    public const string ProductPageUrl = "https://vendor.example/open-end-marker";
    public const string DefaultPrice = "$31.99";
    public const string BuyUrl = "https://store.example/checkout/buy/YOUR_PRODUCT_ID";
    public const string PrivacyPolicyUrl = "https://vendor.example/privacy.html";
    /// <summary>
    /// RSA public key in the XML key format accepted by .NET's RSA classes, holding a modulus and
    /// an exponent.
    /// </summary>
    public const string LicenseServerPublicKeyXml = "<RSAKeyValue><Modulus>5TSaN2hQy0M3ntDk3tF4Ea9vzStUYtl+yYk3bdNj+pZzxmw0f3MvH6Zu4jkHTWy8BcY5puuAcCTFW7Oqmgait/ui9WtD+aBMNWWS1wwAEhu2/26E0PXLI53gHZ+cCpOYZzzeC2xeEi+JIJslDKXgxuQGXdp8/z8vKjwu13xsSshXH23HQXoN2vwcXrFD6OmpgdcCS/TMEf2nD3xVmn3VBzV419CvAky3EbZ+1jW7ymJSQw2D/NEm7vUYaVnL/xrMRyh4rW+W9sbFsZhxVFTwf/fD4LHvPnKoO1MmALv9iH+BAHt5eXRvZADlg6sWw/cWOz02f4+7WeSTciQmFm8rw5K3s43R1QfONV3jIkg4T6tP29cMw52s5VAJnJFH9RbIr4+AwvcA+HCezamNkrGKk90RfHU+PuXeYd+eDOgmXXTgh4gU57Ssqp/lB4XBMHm99q9HqmAqPw7kQ0RTQMKvxLx2LJqb7kICXNKyQsJGI/Nt+U37SRpuhqCZe8m+eovz</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// The doubled backslash gives a relative path of two folder levels.
    /// </summary>
    public const string StateDirectoryName = "AlreNex\\OpenEndMarker";
    public const string StateFileName = "license.dat";
    /// <summary>
    /// Registry key path relative to a hive, with the state held in one named value.
    /// </summary>
    public const string RegistryStateKey = "Software\\AlreNex\\OpenEndMarkerLicense";
    public const string RegistryStateValue = "State";
}
