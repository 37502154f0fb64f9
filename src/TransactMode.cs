/*
 * Chooses whether PayPal payments are only authorized or authorized and captured.
 */
namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    public enum TransactMode
    {
        Authorize = 0,
        AuthorizeAndCapture = 2
    }
}
