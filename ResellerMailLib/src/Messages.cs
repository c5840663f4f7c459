/*
 * Holds the fixed texts the connect dialogs show in message boxes and in the status label. The
 * tests read them after the caption and a bar, as in "Reseller Mailer|Please Enter Password.", and
 * expect UNABLECONNECT as the status text after a refused login.
 */
namespace ResellerMailLib
{
    public static class Messages
    {
        public const string MS_TBX_EMAIL = "Please Enter Office 365 Account.";
        public const string MS_TBX_PW = "Please Enter Password.";
        public const string MS_MAIL = "Please Enter Valid Office 365 Account.";
        public const string CONNECTED = "Done";
        public const string UNABLECONNECT = "Failed";
        public const string ERROR_MESSAGE = "ERROR: ";
        public const string CHECK_USERS = " \n\nConnection Failed.\n\nPossible Conections Failures: \n1. Password Incorrect \n2. Backend Services Aren’t Running\n3. Firewall Blocking Port 443 \n4. Misspelled Server Name?";
        public const string ERPACCESS_EXCEPTION = "Please Enter Exchange Server Address.";
        public const string MS_TBX_VERSION = "Please Select Exchange Server Version.";
        public const string MS_TBX_LU = "Please Enter Exchage SMTP Account.";
        public const string ONPREMISE_OFFICE365 = "Exchange Account";
        public const string MICROSOFT_OFFICE365 = "Office 365 Account";
    }
}
