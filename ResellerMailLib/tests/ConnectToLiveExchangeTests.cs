/*
 * Drives the Exchange connect dialog through DialogDriver against the local EWS server and checks
 * each outcome. Good input closes the dialog and hands back a filled account, each empty field
 * shows its one message and keeps the dialog open, a refused login shows two messages, and Cancel
 * closes it with CancelProcess set.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResellerMailLib.Tests
{
    // Needs the stand-in server (stubs/EwsServer/start) with user@contoso.com:Secret1.
    public class ConnectToLiveExchangeTests
    {
        private static ConnectToLiveExchange Dialog()
        {
            // The SERVER value set here comes back as the account's accountType.
            return new ConnectToLiveExchange { pd = new Product(), MailBoxName = "John Smith", SERVER = "EXCHANGE_SERVER" };
        }

        [Fact]
        public void GoodInputConnectsAndHandsBackTheAccount()
        {
            ConnectToLiveExchange dialog = Dialog();
            // The password box masks its input.
            Assert.Equal('*', ((System.Windows.Forms.TextBox)dialog.Controls["txtPassword"]).PasswordChar);
            DialogRun run = DialogDriver.Click(dialog, "btnSubmit", "txtIPAddress", DialogDriver.Server, "cmbVersion", "Exchange 2010",
                "txtUserName", "user@contoso.com", "txtPassword", "Secret1");
            Assert.Empty(run.Messages);
            Assert.False(run.StayedOpen);
            Assert.False(dialog.CancelProcess);
            officeExchangeAccount account = dialog.ExchangeServiceConnection;
            // accountType takes the dialog's SERVER text, not anything the user typed.
            Assert.Equal("EXCHANGE_SERVER", account.accountType);
            Assert.Equal("user@contoso.com", account.username);
            Assert.Equal("Secret1", account.password);
            Assert.Equal(DialogDriver.Server, account.ipaddress);
            Assert.Equal("John Smith", account.MailBoxName);
            // The account holds the same service object the dialog exposes, not a copy.
            Assert.Same(account.exservices, dialog.Return_exservices);
            // The URL is built from the address field: https, then host and port, then
            // /EWS/Exchange.asmx.
            Assert.Equal("https://localhost:8443/EWS/Exchange.asmx", account.exservices.Url.ToString());
            // The combo text "Exchange 2010" becomes ExchangeVersion.Exchange2010.
            Assert.Equal(Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010, account.exservices.RequestedServerVersion);
        }

        /// <summary>
        /// Each row leaves exactly one field empty, and the expected message names that field.
        /// </summary>
        [Theory]
        [InlineData("", "Exchange 2010", "user@contoso.com", "Secret1", "Reseller Mailer|Please Enter Exchange Server Address.")]
        [InlineData(DialogDriver.Server, "", "user@contoso.com", "Secret1", "Reseller Mailer|Please Select Exchange Server Version.")]
        [InlineData(DialogDriver.Server, "Exchange 2010", "", "Secret1", "Reseller Mailer|Please Enter Exchage SMTP Account.")]
        [InlineData(DialogDriver.Server, "Exchange 2010", "user@contoso.com", "", "Reseller Mailer|Please Enter Password.")]
        public void EachEmptyFieldGivesItsMessageAndKeepsTheDialogOpen(string server, string version, string user, string password, string message)
        {
            ConnectToLiveExchange dialog = Dialog();
            DialogRun run = DialogDriver.Click(dialog, "btnSubmit", "txtIPAddress", server, "cmbVersion", version, "txtUserName", user, "txtPassword", password);
            // Exactly one message box appears, and no account is set.
            Assert.Equal(new[] { message }, run.Messages);
            Assert.True(run.StayedOpen);
            Assert.Null(dialog.ExchangeServiceConnection);
        }

        [Fact]
        public void RefusedLoginShowsTheErrorAndStaysOpen()
        {
            ConnectToLiveExchange dialog = Dialog();
            DialogRun run = DialogDriver.Click(dialog, "btnSubmit", "txtIPAddress", DialogDriver.Server, "cmbVersion", "Exchange 2013",
                "txtUserName", "user@contoso.com", "txtPassword", "wrong");
            // The server's 401 reaches the user twice: first in a box whose text contains the
            // status code, then in the ERROR box that carries the dialog's own failure text.
            Assert.Equal(2, run.Messages.Count);
            Assert.Contains("401", run.Messages[0]);
            Assert.StartsWith("Reseller Mailer|ERROR: Unable to connect to the mail server.", run.Messages[1]);
            Assert.True(run.StayedOpen);
            Assert.Null(dialog.ExchangeServiceConnection);
        }

        [Fact]
        public void CancelClosesTheDialog()
        {
            ConnectToLiveExchange dialog = Dialog();
            // Cancel works with every field left empty.
            DialogRun run = DialogDriver.Click(dialog, "btnCancel");
            Assert.False(run.StayedOpen);
            Assert.True(dialog.CancelProcess);
        }
    }
}
