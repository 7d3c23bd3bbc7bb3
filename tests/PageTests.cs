/*
 * Integration tests that drive a running web page over HTTP, then check its MariaDB tables through
 * ODBC and its outgoing mail as files in a maildir. Each test begins with SetUp, which drops both
 * tables and has the page rebuild them. Tests therefore share one database and must run one at a
 * time, which the assembly attribute enforces. Query flattens rows to pipe-joined strings so whole
 * rows can be compared at once. Notification builds a form payload that is posted either through a
 * simulator or straight to the page.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace midPay.Tests
{
	// Talks HTTP to the page that ./start leaves running, and reads its database and the SMTP server's maildir.
	public class PageTests
	{
		const string Page = "http://localhost:8080/main.aspx";
		const string Upgrade = "This service is not available in the free version. <a href=\"http://www.vendor.example/download.aspx\" target=_blank>Upgrade now!</a>";
		/// <summary>
		/// A single client is reused by every test.
		/// </summary>
		static readonly HttpClient http = new HttpClient();

		/// <summary>
		/// Opens a fresh connection per call and turns each row into its trimmed values joined by
		/// "|", so FirstName "Ann Marie" and LastName "Lee" read as "Ann Marie|Lee". Statements
		/// that return no rows, such as DROP, give an empty list.
		/// </summary>
		static List<string> Query(string sql)
			{
			using(OdbcConnection connection = new OdbcConnection("Driver={MariaDB Unicode};Server=localhost;Database=midpay;User=midpay;Password=midpay;"))
				{
				connection.Open();
				using(OdbcDataReader reader = new OdbcCommand(sql, connection).ExecuteReader())
					{
					List<string> rows = new List<string>();
					while(reader.Read())
						rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString().Trim())));
					return rows;
					}
				}
			}

		// An empty database, set up again through the page's own setup.
		static async Task<string> SetUp()
			{
			// IF EXISTS lets setup run after a test that already dropped the tables.
			Query("DROP TABLE IF EXISTS mpCustomers, mpTransactions");
			// The returned HTML lets callers assert on the status shown after setup.
			return await http.GetStringAsync(Page + "?setupdatabase=1");
			}

		/// <summary>
		/// Only txnID changes between calls, so repeated notifications carry the same payer.
		/// </summary>
		static Dictionary<string, string> Notification(string txnID)
			{
			return new Dictionary<string, string> {
				{"txn_type", "subscr_signup"}, {"first_name", "Ann Marie"}, {"last_name", "Lee"}, {"payer_email", "ann@example.com"}, {"address_state", "CA"},
				{"mc_gross", "12.50"}, {"mc_fee", "0.66"}, {"mc_currency", "USD"}, {"txn_id", txnID}, {"custom", "order-7"} };
			}

		/// <summary>
		/// Callers snapshot this list before acting, then diff it afterwards to find new mail.
		/// </summary>
		static string[] Mails()
			{
			return Directory.GetFiles("/var/tmp/midpay-mail/new");
			}

		[Fact]
		public async Task SetupCreatesEmptyTablesAndShowsDatabaseRunning()
			{
			Assert.Contains("<span id=\"dbLabel\" style=\"color:Green;\">Running</span>", await SetUp());
			Assert.Empty(Query("SELECT * FROM mpCustomers"));
			Assert.Empty(Query("SELECT * FROM mpTransactions"));
			}

		[Fact]
		public async Task StatusTestsDatabaseAndShowsPaidServicesDisabled()
			{
			await SetUp();
			string page = await http.GetStringAsync(Page);
			Assert.Contains("<span id=\"versionLabel\">Free Version for PayPal</span>", page);
			Assert.Contains("<span id=\"dbLabel\" style=\"color:Green;\">Running</span></td><td><span id=\"dbMessage\">This service has been tested and is working properly.</span>", page);
			Assert.Contains("<span id=\"webLabel\" style=\"color:DarkBlue;\">Disabled</span></td><td><span id=\"webMessage\">" + Upgrade, page);
			Assert.Contains("<span id=\"mailLabel\" style=\"color:DarkBlue;\">Disabled</span></td><td><span id=\"mailMessage\">" + Upgrade, page);
			Assert.Empty(Query("SELECT * FROM mpCustomers"));
			Assert.Empty(Query("SELECT * FROM mpTransactions"));

			// Removing the tables makes the next status check report the database's own error
			// text.
			Query("DROP TABLE mpCustomers, mpTransactions");
			page = await http.GetStringAsync(Page);
			Assert.Contains("<span id=\"dbLabel\" style=\"color:Red;\">Error</span>", page);
			Assert.Contains("Table 'midpay.mpCustomers' doesn't exist", page);
			}

		[Fact]
		public async Task VerifiedNotificationsRecordCustomerAndTransaction()
			{
			await SetUp();
			Dictionary<string, string> noGross = Notification("T-4");
			// This payload tests how a missing gross amount is stored.
			noGross.Remove("mc_gross");
			foreach(Dictionary<string, string> notification in new Dictionary<string, string>[] {Notification("T-1"), Notification("T-2"), noGross})
				{
				// The simulator forwards the form to the page given as notify_url and answers with
				// "200".
				HttpResponseMessage sent = await http.PostAsync("http://localhost:8081/simulate?notify_url=" + Page, new FormUrlEncodedContent(notification));
				Assert.Equal("200", await sent.Content.ReadAsStringAsync());
				}
			string customer = "Ann Marie|Lee|ann@example.com|CA|(midPay)|(midPay)|(midPay)|(midPay)";
			// The same payer sent three times yields three customer rows, not one.
			Assert.Equal(new string[] {customer, customer, customer}, Query("SELECT FirstName, LastName, Email, State, Username, Password, PayPalID, Custom FROM mpCustomers"));
			string transaction = "(midPay)|(midPay)|(midPay)|(midPay)|12.5|0|(midPay)";
			// The third row shows a Payment of 0 for the notification without mc_gross.
			Assert.Equal(new string[] {transaction, transaction, "(midPay)|(midPay)|(midPay)|(midPay)|0|0|(midPay)"}, Query("SELECT TransactionID, SubscriberID, SubscriberStatus, Custom, Payment, Fee, Currency FROM mpTransactions"));
			}

		[Fact]
		public async Task UnverifiedNotificationMailsWarningAndRecordsNothing()
			{
			await SetUp();
			// Taken after SetUp, so only mail produced by this post shows up in the diff.
			string[] before = Mails();
			(await http.PostAsync(Page, new FormUrlEncodedContent(Notification("T-3")))).EnsureSuccessStatusCode();
			Assert.Empty(Query("SELECT * FROM mpCustomers"));
			Assert.Empty(Query("SELECT * FROM mpTransactions"));
			// Single fails unless exactly one new mail file appeared.
			string mail = File.ReadAllText(Mails().Except(before).Single());
			Assert.Contains("To: <warnings@localhost>", mail);
			Assert.Contains("Subject: midPay Warning", mail);
			// Posting directly rather than through the simulator leads to an INVALID verification
			// result.
			Assert.Contains("PayPal sent a(n) INVALID response on ", mail);
			}
	}
}
