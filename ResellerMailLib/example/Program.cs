/*
 * Builds the Exchange dialog or the Office 365 dialog from the first argument, shows it modally,
 * and reads its cancel flag and account after it closes but before Dispose. Any first argument
 * other than exchange takes the Office 365 path, and only onpremise changes that dialog's server
 * label.
 */
using System;
using System.Windows.Forms;
using ResellerMailLib;

// What a host program does with the library: shows one connect dialog and prints what it hands back.
// Arguments: exchange | office365 | onpremise, then the mailbox name.
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Example.exe exchange|office365|onpremise MAILBOXNAME");
            return 2;
        }
        Product product = new Product();
        bool cancelled;
        officeExchangeAccount account;
        if (args[0] == "exchange")
        {
            ConnectToLiveExchange dialog = new ConnectToLiveExchange { pd = product, MailBoxName = args[1], SERVER = "EXCHANGE_SERVER" };
            dialog.ShowDialog();
            cancelled = dialog.CancelProcess;
            account = dialog.ExchangeServiceConnection;
            dialog.Dispose();
        }
        else
        {
            ConnectToLiveOffice365 dialog = new ConnectToLiveOffice365 { pd = product, MailBoxName = args[1] };
            // These are the two SERVER texts the Office 365 dialog's tests use for on-premise and
            // online mode.
            dialog.SERVER = args[0] == "onpremise" ? "On Premise Exchange Server 2010" : "Microsoft Live Office365";
            dialog.ShowDialog();
            cancelled = dialog.CancelProcess;
            account = dialog.ExchangeServiceConnection;
            dialog.Dispose();
        }
        Console.WriteLine("CancelProcess: " + cancelled);
        // The dialog tests expect a null account whenever no connection was made.
        if (account != null)
        {
            Console.WriteLine("accountType: " + account.accountType);
            Console.WriteLine("MailBoxName: " + account.MailBoxName);
            Console.WriteLine("username: " + account.username);
            Console.WriteLine("password: " + account.password);
            Console.WriteLine("ipaddress: " + account.ipaddress);
            // exservices may be null; the ?. then yields null, and the concatenation prints it as
            // empty.
            Console.WriteLine("exservices: " + account.exservices?.Url + " (" + account.exservices?.RequestedServerVersion + ")");
        }
        return 0;
    }
}
