/*
 * Covers both modes of the Office 365 dialog, chosen by its SERVER text. Online mode takes only a
 * user and password and connects to a fixed endpoint. On-premise mode also takes an address and
 * version, as the Exchange dialog does. Every successful run hands back an account whose
 * accountType is the SERVER text.
 */
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace ResellerMailLib.Tests
{
    // Needs the stand-in server (stubs/EwsServer/start) with user@contoso.com:Secret1, reached on line
    // through the dialog's fixed host name.
    public class ConnectToLiveOffice365Tests
    {
        /// <summary>
        /// These two texts pick the dialog's online and on-premise modes.
        /// </summary>
        private const string Online = "Microsoft Live Office365";
        private const string OnPremise = "On Premise Exchange Server 2010";

        private static ConnectToLiveOffice365 Dialog(string server)
        {
            return new ConnectToLiveOffice365 { pd = new Product(), MailBoxName = "John Smith", SERVER = server };
        }

        [Fact]
        public void OnlineGoodInputConnectsToTheFixedEndpoint()
        {
            ConnectToLiveOffice365 dialog = Dialog(Online);
            Assert.Equal('*', ((TextBox)dialog.Controls["txtPassword"]).PasswordChar);
            // Online mode fills only user and password; no address or version field is involved.
            DialogRun run = DialogDriver.Click(dialog, "btnConnect", "txtUserName", "user@contoso.com", "txtPassword", "Secret1");
            Assert.Empty(run.Messages);
            Assert.False(run.StayedOpen);
            Assert.False(dialog.CancelProcess);
            officeExchangeAccount account = dialog.ExchangeServiceConnection;
            Assert.Equal(Online, account.accountType);
            Assert.Equal("user@contoso.com", account.username);
            Assert.Equal("Secret1", account.password);
            Assert.Equal("John Smith", account.MailBoxName);
            Assert.Same(account.exservices, dialog.Return_exservices);
            // The online URL is fixed and does not come from any field.
            Assert.Equal("https://pod51044.outlook.com/ews/exchange.asmx", account.exservices.Url.ToString());
        }

        /// <summary>
        /// Rows cover an empty user, an empty password, and a user without an @, which gets the
        /// validity message instead.
        /// </summary>
        [Theory]
        [InlineData("", "Secret1", "Reseller Mailer|Please Enter Office 365 Account.")]
        [InlineData("user@contoso.com", "", "Reseller Mailer|Please Enter Password.")]
        [InlineData("user.contoso.com", "Secret1", "Reseller Mailer|Please Enter Valid Office 365 Account.")]
        public void OnlineBadInputGivesItsMessage(string user, string password, string message)
        {
            ConnectToLiveOffice365 dialog = Dialog(Online);
            DialogRun run = DialogDriver.Click(dialog, "btnConnect", "txtUserName", user, "txtPassword", password);
            Assert.Equal(new[] { message }, run.Messages);
            Assert.True(run.StayedOpen);
        }

        [Fact]
        public void OnlineRefusedLoginShowsTheStatusAndError()
        {
            ConnectToLiveOffice365 dialog = Dialog(Online);
            // The label is looked up before Click, because Click disposes the dialog; its Text is
            // read afterwards through this reference.
            Control status = dialog.Controls["lblStatus"];
            DialogRun run = DialogDriver.Click(dialog, "btnConnect", "txtUserName", "user@contoso.com", "txtPassword", "wrong");
            Assert.Equal(2, run.Messages.Count);
            // Unlike the Exchange dialog, this dialog puts the 401 in the second box, the ERROR
            // one.
            Assert.Contains("401", run.Messages[1]);
            Assert.StartsWith("Reseller Mailer|ERROR: ", run.Messages[1]);
            // After a refused login the status label shows the UNABLECONNECT text.
            Assert.Equal("Failed", status.Text);
            Assert.True(run.StayedOpen);
            Assert.Null(dialog.ExchangeServiceConnection);
        }

        [Fact]
        public void OnPremiseGoodInputUsesTheAddressAndVersion()
        {
            ConnectToLiveOffice365 dialog = Dialog(OnPremise);
            // This combo takes "Exchange2013" with no space, unlike the Exchange dialog's
            // "Exchange 2013".
            DialogRun run = DialogDriver.Click(dialog, "btnConnect", "txtIPAddress", DialogDriver.Server, "cmbExchangeVersion", "Exchange2013",
                "txtUserName", "user@contoso.com", "txtPassword", "Secret1");
            Assert.Empty(run.Messages);
            Assert.False(run.StayedOpen);
            officeExchangeAccount account = dialog.ExchangeServiceConnection;
            Assert.Equal(OnPremise, account.accountType);
            Assert.Equal(DialogDriver.Server, account.ipaddress);
            Assert.Equal("https://localhost:8443/ews/exchange.asmx", account.exservices.Url.ToString());
            Assert.Equal(ExchangeVersion.Exchange2013, account.exservices.RequestedServerVersion);
        }

        /// <summary>
        /// The last row has every field filled but a wrong password, so the login itself is
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("", "Exchange2013", "user@contoso.com", "Secret1", "Reseller Mailer|Please Enter Exchange Server Address.")]
        [InlineData(DialogDriver.Server, "", "user@contoso.com", "Secret1", "Reseller Mailer|Please Select Exchange Server Version.")]
        [InlineData(DialogDriver.Server, "Exchange2013", "", "Secret1", "Reseller Mailer|Please Enter Exchage SMTP Account.")]
        [InlineData(DialogDriver.Server, "Exchange2013", "user@contoso.com", "", "Reseller Mailer|Please Enter Password.")]
        [InlineData(DialogDriver.Server, "Exchange2013", "user@contoso.com", "wrong", "Reseller Mailer|ERROR: ")]
        public void OnPremiseBadInputKeepsTheDialogOpen(string server, string version, string user, string password, string message)
        {
            ConnectToLiveOffice365 dialog = Dialog(OnPremise);
            DialogRun run = DialogDriver.Click(dialog, "btnConnect", "txtIPAddress", server, "cmbExchangeVersion", version,
                "txtUserName", user, "txtPassword", password);
            // Only the last message is checked, because a refused login may show more than one
            // box.
            Assert.StartsWith(message, run.Messages[run.Messages.Count - 1]);
            Assert.True(run.StayedOpen);
            Assert.Null(dialog.ExchangeServiceConnection);
        }

        [Fact]
        public void CancelClosesTheDialog()
        {
            // Cancel works with every field left empty.
            ConnectToLiveOffice365 dialog = Dialog(Online);
            DialogRun run = DialogDriver.Click(dialog, "btnCancel");
            Assert.False(run.StayedOpen);
            Assert.True(dialog.CancelProcess);
        }
    }
}
