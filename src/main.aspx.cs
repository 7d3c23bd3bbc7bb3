/*
 * Serves as the notification endpoint and status page. A posted form is sent back with
 * cmd=_notify-validate appended to the configured PayPal URL. Only a "VERIFIED" reply builds a
 * Transaction and Customer from the fields and passes them to the database, a URL or an email
 * according to appSettings switches; any other reply triggers a warning mail. A request without
 * form fields runs a self-test with test records whose status "1" drives ProcessTransaction's test
 * path, and reports each channel in the labels; a setupdatabase query string first creates the
 * tables through status "0". Web and email output run only outside the Free version.
 */
namespace midPay
{
	using System;
	using System.Drawing;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Collections;
	using System.Text;
	using System.Net;
	using System.IO;
	using System.Web.Mail;
	using System.Configuration;

	using System.Data.Odbc;

	public class main : System.Web.UI.Page
	{
		
		protected Products Product = Products.PayPal;
		/// <summary>
		/// Read for the masking done in Customer and Transaction and to gate web and email output;
		/// it is set only here.
		/// </summary>
		protected Versions Version = Versions.Free;

		protected System.Web.UI.WebControls.Label dbLabel;
		protected System.Web.UI.WebControls.Label dbMessage;
		protected System.Web.UI.WebControls.Label webLabel;
		protected System.Web.UI.WebControls.Label webMessage;
		protected System.Web.UI.WebControls.Label mailLabel;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected System.Web.UI.WebControls.Label mailMessage;
		protected System.Web.UI.WebControls.Label versionLabel;

		private void Page_Load(object sender, System.EventArgs e)
			{
			

			// Each switch goes through Boolean.Parse, so a missing or non-boolean setting throws
			// before the request is handled.
			bool sendDB = Boolean.Parse(ConfigurationSettings.AppSettings["mpSendToDatabase"]),
				sendEmail = Boolean.Parse(ConfigurationSettings.AppSettings["mpSendToEmail"]),
				sendWww = Boolean.Parse(ConfigurationSettings.AppSettings["mpSendToURL"]);


			//create new tables from admin section
			if(Request.QueryString["setupdatabase"] != null)
				{
				// With "0" as every value, Transaction.Status is "0", which ProcessTransaction
				// treats as create tables, then test. ovrd true keeps these values under Free,
				// where Status would otherwise be "(midPay)" and fall to the default branch. This
				// call has no catch, so a failure surfaces as a page error.
				string dummy = "0";
				Transaction iniTransaction = new Transaction(dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, Version, true);
				Customer iniCustomer = new Customer(dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, Version, true);
				this.ProcessTransaction(iniTransaction, iniCustomer);
				}

			//send email warnings
			string warningEmail = ConfigurationSettings.AppSettings["mpEmailNotifyOnWarning"];
			

			// Any posted form is treated as a notification; a plain GET reaches the status branch.
			if(this.Request.Form.Count > 0)
				{
				// Form.ToString returns the posted fields as a URL-encoded string, which PostBack
				// sends back to PayPal unchanged.
				string formvalues = this.Request.Form.ToString();
				string strResponse = this.PostBack(formvalues);

				// The comparison is exact and case-sensitive; INVALID or an exception message from
				// PostBack goes to the warning branch.
				if(strResponse == "VERIFIED")
					{
					//transactions
					string txID = "";
					if(Request.Form["txn_id"] != null) txID = Request.Form["txn_id"];

					string txEmail = "";
					if(Request.Form["receiver_email"] != null) txEmail = Request.Form["receiver_email"];

					string txStatus = "";
					if(Request.Form["txn_type"] != null)txStatus = Request.Form["txn_type"];

					string txInvoice = "";
					if(Request.Form["invoice"] != null) txInvoice = Request.Form["invoice"];

					string txSigned = "";
					if(Request.Form["verify_sign"] != null)txSigned = Request.Form["verify_sign"];

					string cstm = "";
					if(Request.Form["custom"] != null) cstm = Request.Form["custom"];

					string paymnt = "";
					if(Request.Form["mc_gross"] != null) paymnt = Request.Form["mc_gross"];

					string fee = "";
					if(Request.Form["mc_fee"] != null) fee = Request.Form["mc_fee"];

					string crncy = "";
					if(Request.Form["mc_currency"] != null) crncy = Request.Form["mc_currency"];

					Transaction t = new Transaction(txID, txEmail, txStatus, txInvoice, txSigned, cstm, paymnt, fee, crncy, this.Version, false);

					//customers
					string fname = "";
					if(Request.Form["first_name"] != null) fname = Request.Form["first_name"];

					string lname = "";
					if(Request.Form["last_name"] != null) lname =  Request.Form["last_name"];

					string state = "";
					if(Request.Form["address_state"] != null)state =  Request.Form["address_state"];

					string uname = "";
					if(Request.Form["username"] != null) uname =  Request.Form["username"];

					string password = "";
					if(Request.Form["password"] != null) password =  Request.Form["password"];

					string subid = "";
					if(Request.Form["subscr_id"] != null) subid =  Request.Form["subscr_id"];

					string email = "";
					if(Request.Form["payer_email"] != null) email =  Request.Form["payer_email"];

					string item = "";
					if(Request.Form["item_name"] != null) item =  Request.Form["item_name"];

					// txn_type and custom are passed to both records, so the customer's Status and
					// Custom match the transaction's.
					Customer c = new Customer(fname, lname, state, uname, password, subid, email, txStatus, item, cstm, this.Version, false);




					//process
					if(sendDB)
						{ProcessTransaction(t, c);}

					// The database write depends only on sendDB; web and email also need a
					// non-Free version.
					if(this.Version != Versions.Free)
						{
						if(sendWww)
							{this.PostWeb(VariableTable(t, c));}


						if(sendEmail)
							{this.PostEmail(VariableTable(t, c));}
						}
					}
				else
					{
					string warning = "PayPal sent a(n) " + strResponse + " response on " + DateTime.Now.ToString() + ". This may be caused by a search engine hitting the midPay page, or by having non-alpha numeric symbols in your product name.\n\nmidPay engine v2";
					Utilities.SendEmail("midPay Warning", warning, warningEmail);
					}
				}
			else
				{
				//show status
				string dummy = "1";
				// Status "1" runs sign-up, update, cancel and ClearTables("1") on the test
				// customer, then returns before RecordTransaction, so the test removes the
				// customer row it inserted and writes no transaction row.
				Transaction iniTransaction = new Transaction(dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, Version, true);
				Customer iniCustomer = new Customer(dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, dummy, Version, true);

				this.versionLabel.Text = Version + " Version for " + Product;

				// Each channel has its own try, so an error in one is shown in its label without
				// stopping the checks that follow.
				try
					{
					if(sendDB)
						{
						this.ProcessTransaction(iniTransaction, iniCustomer);
						this.dbLabel.ForeColor = Color.Green;
						this.dbLabel.Text = "Running";
						this.dbMessage.Text = "This service has been tested and is working properly.";
						}
					else
						{
						this.dbLabel.ForeColor = Color.Blue;
						this.dbLabel.Text = "Off";
						this.dbMessage.Text = "This service is available but has not been enabled. To enable, please edit your web.config file.";
						}
					}
				catch(Exception ex)
					{
					this.dbLabel.ForeColor = Color.Red;
					this.dbLabel.Text = "Error";
					this.dbMessage.Text = ex.Message;
					}


				//version specific
				if(this.Version != Versions.Free)
					{
					try
						{
						if(sendWww)
							{
							// The check sends a real request, with "1" in each listed variable and
							// 1 as payment and fee.
							this.PostWeb(this.VariableTable(iniTransaction, iniCustomer));
							this.webLabel.ForeColor = Color.Green;
							this.webLabel.Text = "Running";
							this.webMessage.Text = "This service has been tested and is working properly.";
							}
						else
							{
							this.webLabel.ForeColor = Color.Blue;
							this.webLabel.Text = "Off";
							this.webMessage.Text = "This service is available but has not been enabled. To enable, please edit your web.config file.";
							}
						}
					catch(Exception ex)
						{
						this.webLabel.ForeColor = Color.Red;
						this.webLabel.Text = "Error";
						this.webMessage.Text = ex.Message;
						}


					try
						{
						if(sendEmail)
							{
							this.PostEmail(this.VariableTable(iniTransaction, iniCustomer));
							this.mailLabel.ForeColor = Color.Green;
							this.mailLabel.Text = "Running";
							this.mailMessage.Text = "This service has been tested and is working properly.";
							}
						else
							{
							this.mailLabel.ForeColor = Color.Blue;
							this.mailLabel.Text = "Off";
							this.mailMessage.Text = "This service is available but has not been enabled. To enable, please edit your web.config file.";
							}
						}
					catch(Exception ex)
						{
						this.mailLabel.ForeColor = Color.Red;
						this.mailLabel.Text = "Error";
						this.mailMessage.Text = ex.Message;
						}

					}
					else
					{
						this.webLabel.ForeColor = Color.DarkBlue;
						this.webLabel.Text = "Disabled";
						this.webMessage.Text = "This service is not available in the free version. <a href=\"http://www.vendor.example/download.aspx\" target=_blank>Upgrade now!</a>";

						this.mailLabel.ForeColor = Color.DarkBlue;
						this.mailLabel.Text = "Disabled";
						this.mailMessage.Text = "This service is not available in the free version. <a href=\"http://www.vendor.example/download.aspx\" target=_blank>Upgrade now!</a>";
					}
				}
			}

		/// <summary>
		/// Keys are lowercase because PostWeb and PostEmail lowercase the configured names before
		/// looking them up in this case-sensitive Hashtable. The password is stored under two keys
		/// with the same value; Payment and Fee stay doubles until ToString formats them in the
		/// current culture.
		/// </summary>
		private Hashtable VariableTable(Transaction t, Customer c)
			{
			Hashtable vl = new Hashtable();
			vl.Add("mpcfirst", c.FirstName);
			vl.Add("mpclast", c.LastName);
			vl.Add("mpcstate", c.State);
			vl.Add("mpcemail", c.Email);
			vl.Add("mpsuser", c.Username);
			vl.Add("mpspassenc", c.Password);
			vl.Add("mpspassdec", c.Password);
			vl.Add("mptnumber", t.ID);
			vl.Add("mptitem", c.Item);
			vl.Add("mptcurrency", t.Currency);
			vl.Add("mptpayment", t.Payment);
			vl.Add("mptfee", t.Fee);
			vl.Add("mpcustom", t.Custom);

			return vl;
			}

		private string PostWeb(Hashtable vl)
			{
			string url = ConfigurationSettings.AppSettings["mpPostNotifyOnTransaction"];
			string vars = ConfigurationSettings.AppSettings["mpPostVariables"];
			// For example " mpcFirst, mptPayment" becomes "mpcfirst,mptpayment", which splits into
			// two keys.
			string lvars = vars.ToLower().Trim().Replace(" ", "");

			string[] mvars = lvars.Split(new char[] {','});

			// Adds a trailing slash before the query; for an empty setting LastIndexOf gives -1
			// and Length - 1 is also -1, so nothing is added to it.
			if(url.LastIndexOf("/") != url.Length -1)
				url += "/";
			url += "?";


			foreach(string s in mvars)
				{
				// Names not in the table are dropped without notice, unlike in PostEmail.
				if(vl[s] != null)
					{
					url += s + "=" + HttpUtility.UrlEncode(vl[s].ToString()) + "&";
					}
				}

			// Removes the last &; if no name matched, the URL ends with a bare ?.
			url = url.TrimEnd(new char[] {'&'});
			// A GET whose body is ignored; the response is closed at once, and an HTTP error
			// status throws WebException, which only the status page catches.
			WebRequest.Create(url).GetResponse().Close();

			return url;
			}

		private string PostEmail(Hashtable vl)
			{
			string mail = ConfigurationSettings.AppSettings["mpEmailNotifyOnTransaction"];
			string vars = ConfigurationSettings.AppSettings["mpEmailVariables"];
			string lvars = vars.ToLower().Trim().Replace(" ", "");

			string[] mvars = lvars.Split(new char[] {','});

			string subject = "midPay Notification on " + DateTime.Now.ToString();
			string body = "The following transaction has just been received through midPay. \n\n";

			// Unknown names still get a line, so a misspelt entry in mpEmailVariables shows up in
			// the mail.
			foreach(string s in mvars)
				{
				if(vl[s] != null)
					{
					body += s + ": " + vl[s].ToString() + "\n";
					}
				else
					{body += s + ": Variable not found\n";}
				}
              
			Utilities.SendEmail(subject, body, mail);

			return body;
			}

		/// <summary>
		/// Returns the exception message instead of throwing, so a network failure reaches
		/// Page_Load as a non-VERIFIED reply and causes a warning mail.
		/// </summary>
		private String PostBack(String strFormValues)
			{
			try
				{
			/* Combine the paypal form values posted to this ASP.NET
			   page with a paypal bounce back variable */
			String strNewValue = strFormValues + "&cmd=_notify-validate";

			/* Create the request back to PayPal */
			HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(ConfigurationSettings.AppSettings["mpPayPalURL"]);


			/* Set values for the request back */
			objRequest.Method = "POST";
			objRequest.ContentType = "application/x-www-form-urlencoded";
			// ASCII encoding writes one byte per character, so the string length equals the body's
			// byte count.
			objRequest.ContentLength = strNewValue.Length;


			/* Write the request back IPN strings */
			StreamWriter stOut = new StreamWriter(objRequest.GetRequestStream(), Encoding.ASCII);
			stOut.Write(strNewValue);
			// Closing the writer ends the request body; it must happen before GetResponse.
			stOut.Close();

			HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
			StreamReader stIn = new StreamReader(objResponse.GetResponseStream());
			String strResponse = stIn.ReadToEnd();
			stIn.Close();

			return strResponse;
				}
			catch(Exception ex)
				{
				return ex.Message;
				}
			}

		/// <summary>
		/// Status "1" and "0" are the test paths and return without recording a transaction.
		/// Subscription types map to sign-up, update or cancel, and any other value, including
		/// "(midPay)" from a masked Free record, signs up a customer. Every non-test path ends with
		/// RecordTransaction.
		/// </summary>
		private void ProcessTransaction(Transaction t, Customer c)
			{
			switch(t.Status)
				{
				case("1"):
					//Create, update, cancel and delete the test record
					Utilities.SignupUser(c);
					Utilities.UpdateUser(c);
					Utilities.CancelUser(c);
					Utilities.ClearTables("1");
					return;
                
				case("0"):
					//Create tables, then test them
					Utilities.CreateTables();
					Utilities.SignupUser(c);
					Utilities.UpdateUser(c);
					Utilities.CancelUser(c);
					Utilities.ClearTables("0");
					return;

				case("subscr_signup"):
					//Create
					Utilities.SignupUser(c);     
					break;

				case("subscr_cancel"):
					//Update
					Utilities.UpdateUser(c);     
					break;
                
				case("subscr_modify"):
					//Update
					Utilities.UpdateUser(c);     
					break;

				case("subscr_failed"):
					//Cancel
					Utilities.CancelUser(c);     
					break;

				case("subscr_eot"):
					//Cancel
					Utilities.CancelUser(c);     
					break;

				case("subscr_payment"):
					//Update
					Utilities.UpdateUser(c);     
					break;

				default:
					Utilities.SignupUser(c);
					break;
				}
			// Reached only through break, after the customer step succeeded; any exception above
			// skips it.
			Utilities.RecordTransaction(t, c);
			}
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
			{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs first, so Page_Load is attached to Load before the base
			// class initialises.
			base.OnInit(e);
			}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
			{    

			this.Load += new System.EventHandler(this.Page_Load);

			}
  
		#endregion
		}
	}
