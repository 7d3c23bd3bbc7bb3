/*
 * Holds one subscriber's details, set once by the constructor and exposed through read-only
 * properties, except Enabled, which can also be set. Under the Free version, unless ovrd is true,
 * the username, password, subscription id, status and custom fields are replaced by the literal
 * "(midPay)". Names, state, email and item always keep the given values.
 */
namespace midPay
{
	public class Customer
	{
		private string fname;
		private string lname;
		private string state;
		private string uname;
		private string pass;
		private string subid;
		private string email;
		private bool enabled;
		private string status;
		private string cstm;
		private string item;

		/// <summary>
		/// main passes ovrd true only for its test records, so their values survive even under
		/// Free.
		/// </summary>
		public Customer(string sFirstName, string sLastName, string sState, string sUsername, string sPassword, string sUid, string sEmail, string sStatus, string sItem, string sCustm, Versions v, bool ovrd)
		{
			lname = sLastName; fname = sFirstName; state = sState; email = sEmail; item = sItem;

			if(v == Versions.Free && !ovrd)
				{
				uname = "(midPay)"; pass = "(midPay)"; subid = "(midPay)"; status = "(midPay)"; cstm="(midPay)";
				}
			else
				{
				uname = sUsername; pass = sPassword; subid = sUid; status=sStatus; cstm = sCustm;
				}

			enabled = true;
		}
		public string FirstName
			{
			get
				{
				return this.fname;
				}
			}
		public string LastName
			{
			get
				{
				return this.lname;
				}
			}
		public string State
			{
			get
				{
				return this.state;
				}
			}
		public string Username
			{
			get
				{
				return this.uname;
				}
			}
		public string Password
			{
			get
				{
				return this.pass;
				}
			}
		/// <summary>
		/// Utilities uses this value as the key that UpdateUser and CancelUser match rows by.
		/// </summary>
		public string PayPalID
			{
			get
				{
				return this.subid;
				}
			}
		public string Email
			{
			get
				{
				return this.email;
				}
			}
		public bool Enabled
			{
			get
				{
				return this.enabled;
				}
			set
				{
				this.enabled = value;
				}
			}
		public string Status
			{
			get
				{
				return this.status;
				}
			}

		public string Custom
			{
			get
				{
				return this.cstm;
				}
			}

		public string Item
			{
			get
				{
				return this.item;
				}
			}
	}
}
