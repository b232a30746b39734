/*
 * Adds the monitor's own saved values to the shared settings: the spreadsheet URLs, the sender and
 * recipient addresses, and the sender's password, which is encrypted when written and decrypted on
 * every read.
 */
namespace GroupsMonitorXCore
{
    public class Configuration : CoreConfiguration
    {
        protected override string AppName => "GroupsMonitor";

        public string GoogleSheetUrl
        {
            get { return ReadString("GoogleSheetUrl", "https://docs.google.com/spreadsheets/d/SPREADSHEET_ID/edit#gid=0"); }
            set { WriteString("GoogleSheetUrl", value); }
        }

        public string SearchConditionsGoogleSheetUrl
        {
            // Several stored key names differ from their property names, so changing a key string
            // would stop values already saved from being found.
            get { return ReadString("SearchConditionsGoogleSheet", string.Empty); }
            set { WriteString("SearchConditionsGoogleSheet", value); }
        }

        public string SenderGmail
        {
            get { return ReadString("Gmail", ""); }
            set { WriteString("Gmail", value); }
        }

        public string SendEmailToGmail
        {
            get { return ReadString("SendEmailTo", ""); }
            set { WriteString("SendEmailTo", value); }
        }

        public string SenderGmailPassword
        {
            // Decrypts on every read, and the setter writes only the encrypted form to the store.
            get { return passwordEncryptor.Decrypt(ReadString("GmailPassword", "")); }
            set { WriteString("GmailPassword", passwordEncryptor.Encrypt(value)); }
        }

        PasswordEncryptor passwordEncryptor = new PasswordEncryptor();
    }
}
