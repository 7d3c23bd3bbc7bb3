/*
 * Static helpers that send mail through System.Web.Mail and write subscriber and transaction rows
 * through ODBC, reading their server, credentials, connection string and table names from
 * appSettings on each call. Each database method opens its own connection, runs its command and
 * closes the connection in a finally block, so a failing command still releases it while the
 * exception reaches the caller. ODBC placeholders bind by position, not by the names given to
 * OdbcParameter, so every Parameters.Add sequence must follow the order of the ? marks in its SQL.
 */
namespace midPay
{
	using System;
	using System.Web.Mail;
	using System.Configuration;

	using System.Data.Odbc;

	public class Utilities
	{
		
		public static void SendEmail(string subject, string body, string address)
			{
			string server = ConfigurationSettings.AppSettings["mpSmtpServer"];
			// Boolean.Parse throws unless the setting reads "true" or "false" in any letter case,
			// so a missing mpSmtpLogin stops every mail.
			bool slogin = Boolean.Parse(ConfigurationSettings.AppSettings["mpSmtpLogin"]);
			string domain = ConfigurationSettings.AppSettings["mpSmtpDomain"];
			string suser = ConfigurationSettings.AppSettings["mpSmtpUser"];
			string spass = ConfigurationSettings.AppSettings["mpSmtpPass"];

			MailMessage message = new MailMessage();
			message.From = "midPay@" + domain;
			message.To = address;
			message.Subject = subject;
			message.Body = body;
			message.BodyFormat = MailFormat.Text;

			if(slogin)
				{
				// These CDO fields make the mail component log in to the SMTP server with the
				// configured user and password; when mpSmtpLogin is false they are never set.
				message.Fields["http://schemas.microsoft.com/cdo/configuration/smtpauthenticate"] = 1;
				message.Fields["http://schemas.microsoft.com/cdo/configuration/sendusername"] = suser;
				message.Fields["http://schemas.microsoft.com/cdo/configuration/sendpassword"] = spass;
				}

			// SmtpServer is a static setting shared by the whole process, so it is assigned on
			// every call just before Send.
			SmtpMail.SmtpServer=server;

			//Send
			SmtpMail.Send(message);
			}

		public static void RecordTransaction(Transaction t, Customer c)
			{
			

			//Insert into Transactions
			string connectionString = ConfigurationSettings.AppSettings["mpConnectionString"];
			string tableT = ConfigurationSettings.AppSettings["mpTransactionTableName"];
			OdbcConnection connection = new OdbcConnection(connectionString);
			string sqlT = "INSERT INTO " + tableT + " (Created, TransactionID, SubscriberID, SubscriberStatus, Custom, Payment, Fee, Currency )";
			sqlT = sqlT + " VALUES (?, ?, ?, ?, ?, ?, ?, ?)";

			OdbcCommand command = new OdbcCommand(sqlT, connection);
			// Created is sent as a local-time string in yyyy-MM-dd HH:mm:ss form rather than as a
			// DateTime.
			command.Parameters.Add(new OdbcParameter("Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
			command.Parameters.Add(new OdbcParameter("TransactionID", t.ID));
			command.Parameters.Add(new OdbcParameter("SubscriberID", c.PayPalID));
			command.Parameters.Add(new OdbcParameter("SubscriberStatus", c.Status));
			command.Parameters.Add(new OdbcParameter("Custom", t.Custom));
			// ToString uses the current culture, so on a server with comma decimals a payment of
			// 12.5 is stored as "12,5" in the char(50) column.
			command.Parameters.Add(new OdbcParameter("Payment", t.Payment.ToString()));
			command.Parameters.Add(new OdbcParameter("Fee", t.Fee.ToString()));
			command.Parameters.Add(new OdbcParameter("Currency", t.Currency));
			// Open sits outside the try: if it throws there is nothing to close, and once it is
			// open, finally closes it whatever ExecuteNonQuery does.
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}
			}

		public static void SignupUser(Customer c)
			{
			//Insert
			string connectionString = ConfigurationSettings.AppSettings["mpConnectionString"];
			string tableC = ConfigurationSettings.AppSettings["mpCustomerTableName"];
			OdbcConnection connection = new OdbcConnection(connectionString);
			// Ten columns but nine placeholders: Enabled takes the literal 1, so the nine
			// parameters below skip it and follow the other columns in order.
			string sqlC = "INSERT INTO " + tableC + " (Username, Password, Email, Enabled, Created, FirstName, LastName, PayPalID, State, Custom)";
			sqlC += " VALUES (";
			sqlC += "?,";
			sqlC += "?,";
			sqlC += "?,";
			sqlC += "1,";
			sqlC += "?,";
			sqlC += "?,";
			sqlC += "?,";
			sqlC += "?,";
			sqlC += "?,";
			sqlC += "?)";

			OdbcCommand command = new OdbcCommand(sqlC, connection);
			command.Parameters.Add(new OdbcParameter("Username", c.Username));
			command.Parameters.Add(new OdbcParameter("Password", c.Password));
			command.Parameters.Add(new OdbcParameter("Email", c.Email));
			command.Parameters.Add(new OdbcParameter("Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
			command.Parameters.Add(new OdbcParameter("FirstName", c.FirstName));
			command.Parameters.Add(new OdbcParameter("LastName", c.LastName));
			command.Parameters.Add(new OdbcParameter("PayPalID", c.PayPalID));
			command.Parameters.Add(new OdbcParameter("State", c.State));
			command.Parameters.Add(new OdbcParameter("Custom", c.Custom));
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}
			}

		public static void CancelUser(Customer c)
			{
			
			//update to disable
			string connectionString = ConfigurationSettings.AppSettings["mpConnectionString"];
			string tableC = ConfigurationSettings.AppSettings["mpCustomerTableName"];
			OdbcConnection connection = new OdbcConnection(connectionString);
			// Every row sharing the PayPalID is disabled; when none matches, ExecuteNonQuery
			// returns 0, which is ignored.
			string sqlC = "UPDATE " + tableC + " SET Enabled = 0 WHERE PayPalID = ?";
            
			OdbcCommand command = new OdbcCommand(sqlC, connection);
			command.Parameters.Add(new OdbcParameter("PayPalID", c.PayPalID));
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}
			}

		public static void UpdateUser(Customer c)
			{
			//Update
			string connectionString = ConfigurationSettings.AppSettings["mpConnectionString"];
			string tableC = ConfigurationSettings.AppSettings["mpCustomerTableName"];
			OdbcConnection connection = new OdbcConnection(connectionString);
			// State and Custom are not touched, so they keep the values written at sign-up;
			// PayPalID must be the last parameter because it fills the WHERE marker.
			string sqlC = "Update " + tableC + " SET ";
			sqlC += "Username = ?,";
			sqlC += "Password = ?,";
			sqlC += "Email = ?,";
			sqlC += "FirstName = ?,";
			sqlC += "LastName = ? WHERE PayPalID = ?";

			OdbcCommand command = new OdbcCommand(sqlC, connection);
			command.Parameters.Add(new OdbcParameter("Username", c.Username));
			command.Parameters.Add(new OdbcParameter("Password", c.Password));
			command.Parameters.Add(new OdbcParameter("Email", c.Email));
			command.Parameters.Add(new OdbcParameter("FirstName", c.FirstName));
			command.Parameters.Add(new OdbcParameter("LastName", c.LastName));
			command.Parameters.Add(new OdbcParameter("PayPalID", c.PayPalID));
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}
			}

		/// <summary>
		/// The two tables are created one after the other; if the first already exists its command
		/// throws and the second is never attempted. The method returns true or throws, never
		/// false.
		/// </summary>
		public static bool CreateTables()
			{
			string connectionString = ConfigurationSettings.AppSettings["mpConnectionString"];
			string tableC = ConfigurationSettings.AppSettings["mpCustomerTableName"];
			string tableT = ConfigurationSettings.AppSettings["mpTransactionTableName"];
			OdbcConnection connection = new OdbcConnection(connectionString);
			string sqlC = "CREATE TABLE " + tableC + " (Username char(50), Password char(50), Email char(100), Enabled bit, Created date, FirstName char(50), LastName char(50), PayPalID char(100), State char(50), Custom char(255))";
			string sqlT = " CREATE TABLE " + tableT + " (Created date, TransactionID char(100), SubscriberID char(100), SubscriberStatus char(50), Custom char(255), Payment char(50), Fee char(50), Currency char(50));";

			OdbcCommand command = new OdbcCommand(sqlC, connection);
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}

			// The same connection object is reopened for the second command after being closed
			// above.
			command = new OdbcCommand(sqlT, connection);
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}

			return true;
			}

		/// <summary>
		/// key is matched against Username in the customer table and TransactionID in the
		/// transaction table, so main's test passes "0" or "1" to remove the rows its test records
		/// produced. Returns true or throws.
		/// </summary>
		public static bool ClearTables(string key)
			{
			string connectionString = ConfigurationSettings.AppSettings["mpConnectionString"];
			string tableC = ConfigurationSettings.AppSettings["mpCustomerTableName"];
			string tableT = ConfigurationSettings.AppSettings["mpTransactionTableName"];
			OdbcConnection connection = new OdbcConnection(connectionString);
			string sqlC = "DELETE FROM " + tableC + " WHERE Username = ?";

			OdbcCommand command = new OdbcCommand(sqlC, connection);
			command.Parameters.Add(new OdbcParameter("Username", key));
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}

			connection = new OdbcConnection(connectionString);
			string sqlT = "DELETE FROM " + tableT + " WHERE TransactionID = ?";
			command = new OdbcCommand(sqlT, connection);
			command.Parameters.Add(new OdbcParameter("TransactionID", key));
			connection.Open();
			try
				{command.ExecuteNonQuery();}
			finally
				{connection.Close();}

			return true;
			}
		}
	}
