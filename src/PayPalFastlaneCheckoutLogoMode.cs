namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// What the checkout page shows as the logo (PayPalFastlaneCheckoutSettings.LogoMode)
    /// </summary>
    public static class PayPalFastlaneCheckoutLogoMode
    {
        public const int Picture = 0;
        public const int Text = 1;
    }
}
