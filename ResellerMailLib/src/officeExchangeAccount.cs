/*
 * A plain record the dialog fills on a successful connection: the service, mailbox, login and
 * server.
 */
using Microsoft.Exchange.WebServices.Data;

namespace ResellerMailLib
{
    public class officeExchangeAccount
    {
        public ExchangeService exservices;
        public string accountType;
        public string MailBoxName;
        public string username;
        public string password;
        public string ipaddress;
    }
}
