using System.Windows;

using Plant3DOpenEndMarker.Licensing;

namespace Plant3DOpenEndMarker.Windows;

/// <summary>
/// Shows why access was refused and the price, and lets the user buy or activate a licence key.
/// </summary>
public partial class LicenseWindow : Window
{
    internal LicenseWindow(LicenseAccessDecision decision)
    {
        InitializeComponent();
        MessageText.Text = decision.Message;
        LicenseManager.RefreshPricingFromServer();
        PriceText.Text = "Lifetime license: " + LicenseManager.GetCurrentPrice();
    }

    /// <summary>
    /// True once a key was activated here.
    /// </summary>
    public bool AccessGranted { get; private set; }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        ActivationResult result = LicenseManager.ActivateLicense(LicenseKeyBox.Text);
        if (!result.Success)
        {
            ErrorText.Text = result.Error;
            return;
        }

        AccessGranted = true;
        Close();
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        LicenseManager.OpenBuyPage();
    }
}
