/*
 * Carries the title the dialogs use as their message box caption.
 */
namespace ResellerMailLib
{
    public class Product
    {
        public string pd_title = "Reseller Mailer";
    }
}
