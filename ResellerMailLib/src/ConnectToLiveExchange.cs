/*
 * Shows a dialog that collects an Exchange server address, version, SMTP account and password,
 * then tests them by listing the folders under the mailbox's message root. A click on Connect
 * validates the fields and calls TEST_EXCHANGE_CONNECTION, which runs StartExchangeConnection on a
 * worker thread while the UI thread keeps pumping events. The worker calls TestCon, which builds
 * an ExchangeService into exservices and reports success through TaskFinish;
 * StartExchangeConnection turns a failure into MyError. On success the caller packs exservices and
 * the entered details into an officeExchangeAccount, sets CancelProcess to false and closes;
 * Cancel sets CancelProcess to true instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;

namespace ResellerMailLib
{
	public class ConnectToLiveExchange : Form
	{
		private IContainer components = null;

		private Label label5;

		private Label label8;

		private Label lblVersion;

		private Label label2;

		private ComboBox cmbVersion;

		private TextBox txtIPAddress;

		private Label lblIPAddress;

		private Label label3;

		private TextBox txtUserName;

		private Label label4;

		private TextBox txtPassword;

		private Button btnSubmit;

		private Button btnCancel;

		/// <summary>
		/// An empty value after a test means the connection succeeded; the click handler branches
		/// on this rather than on TaskFinish.
		/// </summary>
		private string MyError;

		private string Account;

		private string Password;

		private string Version;

		private string ip;

		/// <summary>
		/// Shared between the UI thread and the worker thread; TestCon sets it, and
		/// StartExchangeConnection copies TestCon's result back into it.
		/// </summary>
		private bool TaskFinish;

		private string username;

		public ExchangeService exservices;

		private Product _product;

		private bool _CancelProcess;

		private string _SERVER;

		private string _MailBoxName;

		private officeExchangeAccount _ExchangeServiceConnection;

		private ExchangeService ExchangeService;

		public Product pd
		{
			get
			{
				return _product;
			}
			set
			{
				_product = value;
			}
		}

		/// <summary>
		/// False after a successful connect and true after Cancel, so a caller can read it once the
		/// dialog has closed.
		/// </summary>
		public bool CancelProcess
		{
			get
			{
				return _CancelProcess;
			}
			set
			{
				_CancelProcess = value;
			}
		}

		public string SERVER
		{
			get
			{
				return _SERVER;
			}
			set
			{
				_SERVER = value;
			}
		}

		public string MailBoxName
		{
			get
			{
				return _MailBoxName;
			}
			set
			{
				_MailBoxName = value;
			}
		}

		public officeExchangeAccount ExchangeServiceConnection
		{
			get
			{
				return _ExchangeServiceConnection;
			}
			set
			{
				_ExchangeServiceConnection = value;
			}
		}

		/// <summary>
		/// Set to the same service as ExchangeServiceConnection.exservices only after a successful
		/// test.
		/// </summary>
		public ExchangeService Return_exservices
		{
			get
			{
				return ExchangeService;
			}
			set
			{
				ExchangeService = value;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(ConnectToLiveExchange));
			label5 = new Label();
			label8 = new Label();
			lblVersion = new Label();
			label2 = new Label();
			cmbVersion = new ComboBox();
			txtIPAddress = new TextBox();
			lblIPAddress = new Label();
			label3 = new Label();
			txtUserName = new TextBox();
			label4 = new Label();
			txtPassword = new TextBox();
			btnSubmit = new Button();
			btnCancel = new Button();
			SuspendLayout();
			label5.AutoSize = true;
			label5.BackColor = Color.Coral;
			label5.BorderStyle = BorderStyle.FixedSingle;
			label5.ForeColor = Color.White;
			label5.Location = new Point(162, 9);
			label5.Name = "label5";
			label5.Padding = new Padding(5);
			label5.Size = new Size(31, 25);
			label5.TabIndex = 27;
			label5.Text = "...";
			label8.AutoSize = true;
			label8.BackColor = SystemColors.GrayText;
			label8.BorderStyle = BorderStyle.FixedSingle;
			label8.ForeColor = SystemColors.ButtonHighlight;
			label8.Location = new Point(28, 9);
			label8.Name = "label8";
			label8.Padding = new Padding(5);
			label8.Size = new Size(130, 25);
			label8.TabIndex = 26;
			label8.Text = "Mailbox Name :";
			lblVersion.AutoSize = true;
			lblVersion.Location = new Point(20, 112);
			lblVersion.Name = "lblVersion";
			lblVersion.Size = new Size(93, 13);
			lblVersion.TabIndex = 25;
			lblVersion.Text = "Exchange Version";
			label2.AutoSize = true;
			label2.Location = new Point(324, 47);
			label2.Name = "label2";
			label2.Size = new Size(79, 13);
			label2.TabIndex = 21;
			label2.Text = "Failed";
			cmbVersion.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbVersion.FormattingEnabled = true;
			cmbVersion.Items.AddRange(new object[]
			{
				"Exchange 2007",
				"Exchange 2010",
				"Exchange 2010 SP1",
				"Exchange2010 SP2",
				"Exchange 2013",
				"Exchange 2013 SP1"
			});
			cmbVersion.Location = new Point(140, 109);
			cmbVersion.Name = "cmbVersion";
			cmbVersion.Size = new Size(254, 21);
			cmbVersion.TabIndex = 24;
			txtIPAddress.Location = new Point(140, 79);
			txtIPAddress.Name = "txtIPAddress";
			txtIPAddress.Size = new Size(254, 20);
			txtIPAddress.TabIndex = 23;
			lblIPAddress.AutoSize = true;
			lblIPAddress.Location = new Point(20, 82);
			lblIPAddress.Name = "lblIPAddress";
			lblIPAddress.Size = new Size(98, 13);
			lblIPAddress.TabIndex = 22;
			lblIPAddress.Text = "Server IP Address";
			label3.AutoSize = true;
			label3.Location = new Point(20, 138);
			label3.Name = "label3";
			label3.Size = new Size(116, 13);
			label3.TabIndex = 17;
			label3.Text = "Exchange SMTP Account";
			txtUserName.Location = new Point(140, 138);
			txtUserName.Name = "txtUserName";
			txtUserName.Size = new Size(254, 20);
			txtUserName.TabIndex = 19;
			label4.AutoSize = true;
			label4.Location = new Point(20, 164);
			label4.Name = "label4";
			label4.Size = new Size(62, 13);
			label4.TabIndex = 18;
			label4.Text = "Password";
			txtPassword.Location = new Point(140, 164);
			txtPassword.Name = "txtPassword";
			txtPassword.PasswordChar = '*';
			txtPassword.Size = new Size(254, 20);
			txtPassword.TabIndex = 20;
			btnSubmit.Image = (Image)resources.GetObject("btnSubmit.Image");
			btnSubmit.ImageAlign = ContentAlignment.MiddleLeft;
			btnSubmit.Location = new Point(144, 192);
			btnSubmit.Name = "btnSubmit";
			btnSubmit.Size = new Size(123, 38);
			btnSubmit.TabIndex = 15;
			btnSubmit.Text = "Connect";
			btnSubmit.TextAlign = ContentAlignment.MiddleLeft;
			btnSubmit.TextImageRelation = TextImageRelation.ImageBeforeText;
			btnSubmit.UseVisualStyleBackColor = true;
			btnSubmit.Click += btnSubmit_Click;
			btnCancel.Image = (Image)resources.GetObject("btnCancel.Image");
			btnCancel.ImageAlign = ContentAlignment.MiddleLeft;
			btnCancel.Location = new Point(273, 192);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(97, 38);
			btnCancel.TabIndex = 16;
			btnCancel.Text = "Cancel";
			btnCancel.TextAlign = ContentAlignment.MiddleLeft;
			btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
			btnCancel.UseVisualStyleBackColor = true;
			btnCancel.Click += btnCancel_Click;
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(426, 244);
			Controls.Add(label5);
			Controls.Add(label8);
			Controls.Add(lblVersion);
			Controls.Add(label2);
			Controls.Add(cmbVersion);
			Controls.Add(txtIPAddress);
			Controls.Add(lblIPAddress);
			Controls.Add(label3);
			Controls.Add(txtUserName);
			Controls.Add(label4);
			Controls.Add(txtPassword);
			Controls.Add(btnSubmit);
			Controls.Add(btnCancel);
			Icon = (Icon)resources.GetObject("$this.Icon");
			Name = "ConnectToLiveExchange";
			Text = "Exchange Account";
			Load += ConnectToLiveExchange_Load;
			ResumeLayout(false);
			PerformLayout();
		}

		public ConnectToLiveExchange()
		{
			InitializeComponent();
			MyError = "";
			Account = "";
			Password = "";
			Version = "";
			ip = "";
			username = "";
			exservices = new ExchangeService();
		}

		/// <summary>
		/// Blocks until the worker thread ends but keeps the form responsive by calling DoEvents
		/// every 100 ms; results come back through MyError and exservices.
		/// </summary>
		private void TEST_EXCHANGE_CONNECTION(string account, string password, string version, string ipAddress)
		{
			Account = account;
			Password = password;
			Version = version;
			ip = ipAddress;
			TaskFinish = false;
			MyError = "";
			// The inputs are copied into fields first because the thread start method takes no
			// parameters and reads Account, Password and ip.
			Thread thread = new Thread(StartExchangeConnection);
			// Disabled before DoEvents runs, so a second click cannot start another test while
			// this one is still running.
			btnSubmit.Enabled = false;
			thread.Start();
			while (thread.IsAlive)
			{
				Application.DoEvents();
				Thread.Sleep(100);
			}
			btnSubmit.Enabled = true;
		}

		/// <summary>
		/// Returns true only if FindFolders on MsgFolderRoot succeeds; any exception is shown and
		/// yields false. If SERVER matches neither branch, TaskFinish stays false and the result is
		/// false.
		/// </summary>
		private bool TestCon(string ConnectAccount, string ConnectPassword, string ConnectAddress)
		{
			TaskFinish = false;
			try
			{
				if (SERVER == "EXCHANGE_ONLINE")
				{
					exservices = new ExchangeService();
					exservices.Credentials = new WebCredentials(ConnectAccount, ConnectPassword);
					exservices.Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
					new Mailbox(ConnectAccount);
					try
					{
						// A page size of int.MaxValue asks for every folder in one call; only the
						// success of the call matters here.
						FolderView folderView = new FolderView(int.MaxValue);
						exservices.FindFolders(WellKnownFolderName.MsgFolderRoot, folderView);
						TaskFinish = true;
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
						TaskFinish = false;
					}
				}
				if (SERVER == "EXCHANGE_SERVER")
				{
					ExchangeVersion exchangeversion = VersionLookUp(Version);
					exservices = new ExchangeService(exchangeversion);
					exservices.UseDefaultCredentials = false;
					exservices.Credentials = new WebCredentials(ConnectAccount, ConnectPassword);
					exservices.Url = new Uri("https://" + ConnectAddress + "/EWS/Exchange.asmx");
					new Mailbox(ConnectAccount);
					try
					{
						FolderView folderView = new FolderView(int.MaxValue);
						exservices.FindFolders(WellKnownFolderName.MsgFolderRoot, folderView);
						TaskFinish = true;
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
						TaskFinish = false;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				TaskFinish = false;
			}
			return TaskFinish;
		}

		/// <summary>
		/// Matches the exact combo box texts, including "Exchange2010 SP2" written without a space,
		/// so the strings here and in InitializeComponent must stay identical.
		/// </summary>
		private static ExchangeVersion VersionLookUp(string VersionString)
		{
			ExchangeVersion result = ExchangeVersion.Exchange2007_SP1;
			if (VersionString == "Exchange 2007")
			{
				result = ExchangeVersion.Exchange2007_SP1;
			}
			else if (VersionString == "Exchange 2010")
			{
				result = ExchangeVersion.Exchange2010;
			}
			else if (VersionString == "Exchange 2010 SP1")
			{
				result = ExchangeVersion.Exchange2010_SP1;
			}
			else if (VersionString == "Exchange2010 SP2")
			{
				result = ExchangeVersion.Exchange2010_SP2;
			}
			else if (VersionString == "Exchange 2013")
			{
				result = ExchangeVersion.Exchange2013;
			}
			else if (VersionString == "Exchange 2013 SP1")
			{
				result = ExchangeVersion.Exchange2013_SP1;
			}
			else
			{
				// Any other text falls through to here; an empty string, for example, maps to
				// Exchange2010_SP1.
				result = ExchangeVersion.Exchange2010_SP1;
			}
			return result;
		}

		/// <summary>
		/// The thread body: it clears exservices first, so a failed attempt cannot leave the
		/// service from an earlier attempt behind.
		/// </summary>
		private void StartExchangeConnection()
		{
			try
			{
				exservices = null;
				TaskFinish = TestCon(Account, Password, ip);
				if (!TaskFinish)
				{
					MyError = "Unable to connect to the mail server.";
				}
			}
			catch
			{
				MyError = "Unable to connect to the mail server.";
			}
		}

		/// <summary>
		/// In both modes the fields are checked in order and focus goes to the first missing one;
		/// only when every check passes does the connection test run.
		/// </summary>
		private void btnSubmit_Click(object sender, EventArgs e)
		{
			if (SERVER == "EXCHANGE_ONLINE")
			{
				if (string.IsNullOrEmpty(txtUserName.Text))
				{
					MessageBox.Show("Please Enter Office 365 Account.", pd.pd_title);
					txtUserName.Focus();
				}
				else if (string.IsNullOrEmpty(txtPassword.Text))
				{
					MessageBox.Show("Please Enter Password.", pd.pd_title);
					txtPassword.Focus();
				}
				else if (txtUserName.Text.Length <= 4 || !txtUserName.Text.Contains(".") || !txtUserName.Text.Contains("@"))
				{
					MessageBox.Show("Please Enter Valid Office 365 Account.", pd.pd_title);
					txtUserName.Focus();
				}
				else
				{
					base.Cursor = Cursors.WaitCursor;
					label2.Visible = true;
					// The address is passed as empty because the online branch of TestCon uses the
					// fixed Office 365 endpoint and ignores it.
					TEST_EXCHANGE_CONNECTION(txtUserName.Text, txtPassword.Text, cmbVersion.Text, "");
					base.Cursor = Cursors.Default;
					if (string.IsNullOrEmpty(MyError))
					{
						label2.Text = "Done";
						try
						{
							officeExchangeAccount officeExchangeAccount = new officeExchangeAccount();
							officeExchangeAccount.exservices = exservices;
							officeExchangeAccount.accountType = "EXCHANGE_ONLINE";
							officeExchangeAccount.MailBoxName = MailBoxName;
							officeExchangeAccount.username = txtUserName.Text;
							officeExchangeAccount.password = txtPassword.Text;
							// The account object and Return_exservices are the dialog's results;
							// they are set before Close so the caller can read them afterwards.
							ExchangeServiceConnection = officeExchangeAccount;
							Return_exservices = exservices;
							CancelProcess = false;
							Close();
						}
						catch (Exception)
						{
						}
					}
					else
					{
						label2.Text = "Failed";
						MessageBox.Show("ERROR: " + MyError + " \n\nConnection Failed.\n\nPossible Conections Failures: \n1. Password Incorrect \n2. Backend Services Aren’t Running\n3. Firewall Blocking Port 443 \n4. Misspelled Server Name?", pd.pd_title);
					}
				}
			}
			else if (string.IsNullOrEmpty(txtIPAddress.Text))
			{
				MessageBox.Show(this, "Please Enter Exchange Server Address.", "Reseller Mailer", MessageBoxButtons.OK);
				txtIPAddress.Focus();
			}
			else if (string.IsNullOrEmpty(cmbVersion.Text))
			{
				MessageBox.Show("Please Select Exchange Server Version.", pd.pd_title);
				cmbVersion.Focus();
			}
			else if (string.IsNullOrEmpty(txtUserName.Text))
			{
				MessageBox.Show("Please Enter Exchage SMTP Account.", pd.pd_title);
				txtUserName.Focus();
			}
			else if (string.IsNullOrEmpty(txtPassword.Text))
			{
				MessageBox.Show("Please Enter Password.", pd.pd_title);
				txtPassword.Focus();
			}
			else
			{
				base.Cursor = Cursors.WaitCursor;
				TEST_EXCHANGE_CONNECTION(txtUserName.Text, txtPassword.Text, cmbVersion.Text, txtIPAddress.Text);
				base.Cursor = Cursors.Default;
				// MyError being empty is the success signal written by StartExchangeConnection.
				if (string.IsNullOrEmpty(MyError))
				{
					try
					{
						officeExchangeAccount officeExchangeAccount = new officeExchangeAccount();
						officeExchangeAccount.exservices = exservices;
						officeExchangeAccount.accountType = "EXCHANGE_SERVER";
						officeExchangeAccount.MailBoxName = MailBoxName;
						officeExchangeAccount.username = txtUserName.Text;
						officeExchangeAccount.password = txtPassword.Text;
						// Only the server mode stores an address, since online mode has no address
						// of its own.
						officeExchangeAccount.ipaddress = txtIPAddress.Text;
						ExchangeServiceConnection = officeExchangeAccount;
						Return_exservices = exservices;
						CancelProcess = false;
						Close();
					}
					catch (Exception)
					{
					}
				}
				else
				{
					MessageBox.Show("ERROR: " + MyError + " \n\nConnection Failed.\n\nPossible Conections Failures: \n1. Password Incorrect \n2. Backend Services Aren’t Running\n3. Firewall Blocking Port 443 \n4. Misspelled Server Name?", pd.pd_title);
				}
			}
		}

		/// <summary>
		/// Marks the dialog as cancelled so the caller ignores ExchangeServiceConnection.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			CancelProcess = true;
			Close();
		}

		/// <summary>
		/// Shows the mailbox name, which must be set through MailBoxName before the form loads.
		/// </summary>
		private void ConnectToLiveExchange_Load(object sender, EventArgs e)
		{
			label5.Text = MailBoxName;
			// SERVER is assigned here on every load, overwriting any value set before the form was
			// shown, so the server fields are shown and TestCon builds the endpoint from the
			// entered address.
			SERVER = "EXCHANGE_SERVER";
			if (SERVER == "EXCHANGE_SERVER")
			{
				txtIPAddress.Visible = true;
				lblIPAddress.Visible = true;
				lblVersion.Visible = true;
				cmbVersion.Visible = true;
				Text = "Exchange Account";
			}
			else
			{
				txtIPAddress.Visible = false;
				lblIPAddress.Visible = false;
				lblVersion.Visible = false;
				cmbVersion.Visible = false;
				Text = "Office 365 Account";
			}
		}
	}
}
