/*
 * A Windows Forms dialog collects mailbox credentials and, for the on-premise case, a host and
 * Exchange version, then proves the login works by listing folders under the message root over
 * EWS. The caller sets SERVER and MailBoxName before showing it; Load and the click handler both
 * branch on that same SERVER string. ConnectToExchange runs Service_test on a worker thread that
 * calls DiscoverEndpoints, while the UI thread pumps messages until it ends; results come back
 * through the shared fields exservices and strErrorMessage. On success the form fills
 * ExchangeServiceConnection and Return_exservices, sets CancelProcess to false and closes.
 */
namespace ResellerMailLib
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Net.Mail;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Exchange.WebServices.Data;

    /// <summary>
    /// Only the Connect and Cancel buttons set CancelProcess, so closing the window another way
    /// leaves it at whatever value it already held.
    /// </summary>
    public class ConnectToLiveOffice365 : Form
    {
        /// <summary>
        /// These strings hand the inputs from ConnectToExchange to Service_test, because a
        /// ThreadStart entry point takes no arguments; strErrorMessage carries failure text back
        /// and stays empty on success.
        /// </summary>
        private string strVersion;
        private string strErrorMessage;
        private string strPassword;
        private string strUsername;
        private string strWebServicesLocation;
        /// <summary>
        /// Written by DiscoverEndpoints and Service_test, but the click handler decides success
        /// from strErrorMessage, not from this flag.
        /// </summary>
        private bool testConnectionResult;
        /// <summary>
        /// Replaced on every attempt and set to null at the start of each test, so after a failed
        /// attempt it holds null or a service whose folder query failed.
        /// </summary>
        public ExchangeService exservices;
        private IContainer components;
        private Label lblPassword;
        private Label lblMailBoxName;
        private Label lblMailBoxCaption;
        private Label lblStatus;
        private ComboBox cmbExchangeVersion;
        private TextBox txtUserName;
        private Label lblUserName;
        private Label lblIPAddress;
        private TextBox txtIPAddress;
        private Label lblExchangeVersion;
        private TextBox txtPassword;
        private Button btnConnect;
        private Button btnCancel;
        private Product product;
        private bool cancelProcess;
        private string strSERVER;
        private string strMailBoxName;
        private officeExchangeAccount _officeExchangeAccount;
        /// <summary>
        /// Separate from exservices; it changes only when a successful connect copies exservices
        /// into it through Return_exservices.
        /// </summary>
        private ExchangeService _exservices;

        public Product pd
        {
            get { return this.product; }
            set { this.product = value; }
        }

        public bool CancelProcess
        {
            get { return this.cancelProcess; }
            set { this.cancelProcess = value; }
        }

        public string SERVER
        {
            get { return this.strSERVER; }
            set { this.strSERVER = value; }
        }

        public string MailBoxName
        {
            get { return this.strMailBoxName; }
            set { this.strMailBoxName = value; }
        }
        
        public officeExchangeAccount ExchangeServiceConnection
        {
            get { return this._officeExchangeAccount; }
            set { this._officeExchangeAccount = value; }
        }

        public ExchangeService Return_exservices
        {
            get { return this._exservices; }
            set { this._exservices = value; }
        }

        /// <summary>
        /// Each attempt replaces the initial unconfigured service held in exservices.
        /// </summary>
        public ConnectToLiveOffice365()
        {
            this.InitializeComponent();
            this.strErrorMessage = "";
            this.strUsername = "";
            this.strPassword = "";
            this.strVersion = "";
            this.strWebServicesLocation = "";
            this.exservices = new ExchangeService();
        }

        private void ConnectToExchange(string username, string password, string version, string ip)
        {
            this.strUsername = username;
            this.strPassword = password;
            this.strVersion = version;
            this.strWebServicesLocation = ip;
            // Resetting the result and error text first keeps a previous attempt's failure from
            // being read as this attempt's outcome.
            this.testConnectionResult = false;
            this.strErrorMessage = "";
            Thread thread = new Thread(new ThreadStart(this.Service_test));
            // Connect stays disabled while DoEvents runs, so a second click cannot start an
            // overlapping attempt that would overwrite the shared fields.
            this.btnConnect.Enabled = false;
            thread.Start();
            // Polling every 100 ms with DoEvents keeps the window painting, and the method returns
            // only after the worker finishes, so callers read the results right after it.
            while (thread.IsAlive)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(100);
            }
            this.btnConnect.Enabled = true;
        }

        /// <summary>
        /// Returns true only when a FindFolders call succeeds; any exception turns into false plus
        /// a message box and the text in strErrorMessage. A SERVER value matching neither string
        /// skips both branches.
        /// </summary>
        private bool DiscoverEndpoints(string strEmailAddress, string strPassword, string strIP)
        {
            this.testConnectionResult = false;
            try
            {
                if (this.SERVER == "Microsoft Live Office365")
                {
                    // The Office365 branch gets no version argument and uses a fixed EWS address,
                    // so the version combo and the host field play no part here.
                    this.exservices = new ExchangeService();
                    this.exservices.Credentials = new WebCredentials(strEmailAddress, strPassword);
                    this.exservices.Url = new Uri("https://pod51044.outlook.com/ews/exchange.asmx");
                    new Mailbox(strEmailAddress);
                    try
                    {
                        // A page size of int.MaxValue asks for every folder under the message root
                        // in one call; the call itself is the login test.
                        FolderView view = new FolderView(int.MaxValue);
                        this.exservices.FindFolders(WellKnownFolderName.MsgFolderRoot, view);
                        this.testConnectionResult = true;
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(exception.Message);
                        this.strErrorMessage = exception.Message;
                        this.testConnectionResult = false;
                    }
                }

                if (this.SERVER == "On Premise Exchange Server 2010")
                {
                    ExchangeVersion versionex = getVersion(this.strVersion);
                    this.exservices = new ExchangeService(versionex);
                    // With default credentials switched off, only the typed user name and password
                    // are sent.
                    this.exservices.UseDefaultCredentials = false;
                    this.exservices.Credentials = new WebCredentials(strEmailAddress, strPassword);
                    // The host text is placed between the scheme and the EWS path with no checks;
                    // text that is not a valid URI makes Uri throw, which the outer catch reports.
                    this.exservices.Url = new Uri("https://" + strIP + "/ews/exchange.asmx");
                    new Mailbox(strEmailAddress);
                    try
                    {
                        FolderView view = new FolderView(int.MaxValue);
                        this.exservices.FindFolders(WellKnownFolderName.MsgFolderRoot, view);
                        this.testConnectionResult = true;
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(exception.Message);
                        this.strErrorMessage = exception.Message;
                        this.testConnectionResult = false;
                    }
                }

            }
            catch (Exception exception2)
            {
                MessageBox.Show(exception2.Message);
                this.strErrorMessage = exception2.Message;
                this.testConnectionResult = false;
            }
            return this.testConnectionResult;
        }

        /// <summary>
        /// Maps the combo text to an EWS version. For example "Exchange2013" returns Exchange2013
        /// and "Exchange2015" returns Exchange2013_SP1, while any other text, including empty,
        /// falls through to Exchange2010_SP1; the Exchange2007_SP1 start value is never returned.
        /// </summary>
        private static ExchangeVersion getVersion(string strversion)
        {
            ExchangeVersion version = ExchangeVersion.Exchange2007_SP1;
            if (strversion == "Exchange2010")
            {
                version = ExchangeVersion.Exchange2010;
                return version;
            }
            if (strversion == "Exchange2010_SP1")
            {
                version = ExchangeVersion.Exchange2010_SP1;
                return version;
            }
            if (strversion == "Exchange2010_SP2")
            {
                version = ExchangeVersion.Exchange2010_SP2;
                return version;
            }
            if (strversion == "Exchange2013")
            {
                version = ExchangeVersion.Exchange2013;
                return version;
            }
            if (strversion == "Exchange2013_SP1")
            {
                version = ExchangeVersion.Exchange2013_SP1;
                return version;
            }
            if (strversion == "Exchange2015")
            {
                version = ExchangeVersion.Exchange2013_SP1;
                return version;
            }
            version = ExchangeVersion.Exchange2010_SP1;
            return version;
        }

        /// <summary>
        /// Worker thread entry point. Clearing exservices first means a service from an earlier
        /// attempt is never reused, and the empty catch keeps an escaping exception from ending the
        /// process.
        /// </summary>
        private void Service_test()
        {
            try
            {
                this.exservices = null;
                this.testConnectionResult = this.DiscoverEndpoints(this.strUsername, this.strPassword, this.strWebServicesLocation);
            }
            catch
            {
            }
        }

        private bool ValidateEmail(string email)
        {
            try
            {
                MailAddress address = new MailAddress(email);
                return address.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in order and the first one that fails shows a message, focuses the field and
        /// stops. Success is judged only by an empty strErrorMessage after the synchronous
        /// ConnectToExchange call.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (this.SERVER == "Microsoft Live Office365")
            {
                if (string.IsNullOrEmpty(this.txtUserName.Text))
                {
                    MessageBox.Show(Messages.MS_TBX_EMAIL, this.pd.pd_title);
                    this.txtUserName.Focus();
                    return;
                }
                if (string.IsNullOrEmpty(this.txtPassword.Text))
                {
                    MessageBox.Show(Messages.MS_TBX_PW, this.pd.pd_title);
                    this.txtPassword.Focus();
                    return;
                }
                if (!this.ValidateEmail(this.txtUserName.Text))
                {
                    MessageBox.Show(Messages.MS_MAIL, this.pd.pd_title);
                    this.txtUserName.Focus();
                    return;
                }
                // Only this branch makes the status label visible; the on-premise branch leaves it
                // untouched.
                this.Cursor = Cursors.WaitCursor;
                this.lblStatus.Visible = true;
                // The version text is passed but the Office365 branch of DiscoverEndpoints never
                // reads it, and the host is empty.
                this.ConnectToExchange(this.txtUserName.Text, this.txtPassword.Text, this.cmbExchangeVersion.Text, "");
                this.Cursor = Cursors.Default;
                if (string.IsNullOrEmpty(this.strErrorMessage))
                {
                    this.lblStatus.Text = Messages.CONNECTED;
                    // If building the account throws, the empty catch leaves the dialog open with
                    // no account set.
                    try
                    {
                        officeExchangeAccount account = new officeExchangeAccount();
                        account.exservices = this.exservices;
                        account.accountType = "Microsoft Live Office365";
                        account.MailBoxName = this.MailBoxName;
                        account.username = this.txtUserName.Text;
                        account.password = this.txtPassword.Text;
                        this.ExchangeServiceConnection = account;
                        this.Return_exservices = this.exservices;
                        this.CancelProcess = false;
                        this.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    this.lblStatus.Text = Messages.UNABLECONNECT;
                    MessageBox.Show(Messages.ERROR_MESSAGE + this.strErrorMessage + Messages.CHECK_USERS, this.pd.pd_title);
                }
            }
            else
            {
                // This branch handles any SERVER value other than the Office365 string.
                if (string.IsNullOrEmpty(this.txtIPAddress.Text))
                {
                    MessageBox.Show(this, Messages.ERPACCESS_EXCEPTION, this.pd.pd_title, MessageBoxButtons.OK);
                    this.txtIPAddress.Focus();
                    return;
                }
                if (string.IsNullOrEmpty(this.cmbExchangeVersion.Text))
                {
                    MessageBox.Show(Messages.MS_TBX_VERSION, this.pd.pd_title);
                    this.cmbExchangeVersion.Focus();
                    return;
                }
                if (string.IsNullOrEmpty(this.txtUserName.Text))
                {
                    MessageBox.Show(Messages.MS_TBX_LU, this.pd.pd_title);
                    this.txtUserName.Focus();
                    return;
                }
                if (string.IsNullOrEmpty(this.txtPassword.Text))
                {
                    MessageBox.Show(Messages.MS_TBX_PW, this.pd.pd_title);
                    this.txtPassword.Focus();
                    return;
                }
                this.Cursor = Cursors.WaitCursor;
                this.ConnectToExchange(this.txtUserName.Text, this.txtPassword.Text, this.cmbExchangeVersion.Text, this.txtIPAddress.Text);
                this.Cursor = Cursors.Default;
                if (string.IsNullOrEmpty(this.strErrorMessage))
                {
                    // Same hand-off as the Office365 branch, with the host also stored on the
                    // account.
                    try
                    {
                        officeExchangeAccount account = new officeExchangeAccount();
                        account.exservices = this.exservices;
                        account.accountType = "On Premise Exchange Server 2010";
                        account.MailBoxName = this.MailBoxName;
                        account.username = this.txtUserName.Text;
                        account.password = this.txtPassword.Text;
                        account.ipaddress = this.txtIPAddress.Text;
                        this.ExchangeServiceConnection = account;
                        this.Return_exservices = this.exservices;
                        this.CancelProcess = false;
                        this.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    MessageBox.Show(Messages.ERROR_MESSAGE + this.strErrorMessage + Messages.CHECK_USERS, this.pd.pd_title);
                }
            }
        }

        /// <summary>
        /// Sets the flag the caller reads to tell a cancel from a completed connection.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.CancelProcess = true;
            this.Close();
        }

        /// <summary>
        /// Only the exact on-premise string shows the host and version controls; any other value,
        /// including null, gets the Office365 layout.
        /// </summary>
        private void ConnectToLiveOffice365_Load(object sender, EventArgs e)
        {
            this.lblMailBoxName.Text = this.MailBoxName;
            if (this.SERVER == "On Premise Exchange Server 2010")
            {
                this.txtIPAddress.Visible = true;
                this.lblIPAddress.Visible = true;
                this.lblExchangeVersion.Visible = true;
                this.cmbExchangeVersion.Visible = true;
                this.Text = Messages.ONPREMISE_OFFICE365;
            }
            else
            {
                this.txtIPAddress.Visible = false;
                this.lblIPAddress.Visible = false;
                this.lblExchangeVersion.Visible = false;
                this.cmbExchangeVersion.Visible = false;
                this.Text = Messages.MICROSOFT_OFFICE365;
            }
        }

        /// <summary>
        /// Disposes designer components only when called from Dispose(), not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The combo is a DropDownList, so its Text is either empty or one of these six items,
        /// which match the strings getVersion compares.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectToLiveOffice365));
            this.lblMailBoxName = new System.Windows.Forms.Label();
            this.lblMailBoxCaption = new System.Windows.Forms.Label();
            this.lblExchangeVersion = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.cmbExchangeVersion = new System.Windows.Forms.ComboBox();
            this.txtIPAddress = new System.Windows.Forms.TextBox();
            this.lblIPAddress = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblMailBoxName
            // 
            this.lblMailBoxName.AutoSize = true;
            this.lblMailBoxName.BackColor = System.Drawing.Color.Coral;
            this.lblMailBoxName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblMailBoxName.ForeColor = System.Drawing.Color.White;
            this.lblMailBoxName.Location = new System.Drawing.Point(162, 9);
            this.lblMailBoxName.Name = "lblMailBoxName";
            this.lblMailBoxName.Padding = new System.Windows.Forms.Padding(5);
            this.lblMailBoxName.Size = new System.Drawing.Size(31, 25);
            this.lblMailBoxName.TabIndex = 27;
            this.lblMailBoxName.Text = "T1MyC";
            // 
            // lblMailBoxCaption
            // 
            this.lblMailBoxCaption.AutoSize = true;
            this.lblMailBoxCaption.BackColor = System.Drawing.SystemColors.GrayText;
            this.lblMailBoxCaption.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblMailBoxCaption.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.lblMailBoxCaption.Location = new System.Drawing.Point(28, 9);
            this.lblMailBoxCaption.Name = "lblMailBoxCaption";
            this.lblMailBoxCaption.Padding = new System.Windows.Forms.Padding(5);
            this.lblMailBoxCaption.Size = new System.Drawing.Size(130, 25);
            this.lblMailBoxCaption.TabIndex = 26;
            this.lblMailBoxCaption.Text = "qVuN3P4NaNDy";
            // 
            // lblExchangeVersion
            // 
            this.lblExchangeVersion.AutoSize = true;
            this.lblExchangeVersion.Location = new System.Drawing.Point(127, 186);
            this.lblExchangeVersion.Name = "lblExchangeVersion";
            this.lblExchangeVersion.Size = new System.Drawing.Size(93, 13);
            this.lblExchangeVersion.TabIndex = 25;
            this.lblExchangeVersion.Text = "Exchange Version:";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(324, 47);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(79, 13);
            this.lblStatus.TabIndex = 21;
            this.lblStatus.Text = "connecting......";
            // 
            // cmbExchangeVersion
            // 
            this.cmbExchangeVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbExchangeVersion.FormattingEnabled = true;
            this.cmbExchangeVersion.Items.AddRange(new object[] {
            "Exchange2010",
            "Exchange2010_SP1",
            "Exchange2010_SP2",
            "Exchange2013",
            "Exchange2013_SP1",
            "Exchange2015"});
            this.cmbExchangeVersion.Location = new System.Drawing.Point(217, 183);
            this.cmbExchangeVersion.Name = "cmbExchangeVersion";
            this.cmbExchangeVersion.Size = new System.Drawing.Size(135, 21);
            this.cmbExchangeVersion.TabIndex = 24;
            // 
            // txtIPAddress
            // 
            this.txtIPAddress.Location = new System.Drawing.Point(57, 186);
            this.txtIPAddress.Name = "txtIPAddress";
            this.txtIPAddress.Size = new System.Drawing.Size(33, 20);
            this.txtIPAddress.TabIndex = 23;
            // 
            // lblIPAddress
            // 
            this.lblIPAddress.AutoSize = true;
            this.lblIPAddress.Location = new System.Drawing.Point(23, 189);
            this.lblIPAddress.Name = "lblIPAddress";
            this.lblIPAddress.Size = new System.Drawing.Size(98, 13);
            this.lblIPAddress.TabIndex = 22;
            this.lblIPAddress.Text = "IP Address:  https:";
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(29, 80);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(116, 13);
            this.lblUserName.TabIndex = 17;
            this.lblUserName.Text = "Office365 UserName:";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new System.Drawing.Point(149, 80);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(254, 20);
            this.txtUserName.TabIndex = 19;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(29, 106);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(62, 13);
            this.lblPassword.TabIndex = 18;
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(149, 106);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(254, 20);
            this.txtPassword.TabIndex = 20;
            // 
            // btnConnect
            // 
            this.btnConnect.Image = ((System.Drawing.Image)(resources.GetObject("btnConnect.Image")));
            this.btnConnect.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnConnect.Location = new System.Drawing.Point(153, 134);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(123, 38);
            this.btnConnect.TabIndex = 15;
            this.btnConnect.Text = "     connect";
            this.btnConnect.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnConnect.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Image = ((System.Drawing.Image)(resources.GetObject("btnCancel.Image")));
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.Location = new System.Drawing.Point(282, 134);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(97, 38);
            this.btnCancel.TabIndex = 16;
            this.btnCancel.Text = "    Cancel";
            this.btnCancel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // ConnectToLiveOffice365
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(426, 215);
            this.Controls.Add(this.lblMailBoxName);
            this.Controls.Add(this.lblMailBoxCaption);
            this.Controls.Add(this.lblExchangeVersion);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.cmbExchangeVersion);
            this.Controls.Add(this.txtIPAddress);
            this.Controls.Add(this.lblIPAddress);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.txtUserName);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnCancel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ConnectToLiveOffice365";
            this.Text = "WUNL2DIkpI6aF";
            this.Load += new System.EventHandler(this.ConnectToLiveOffice365_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
