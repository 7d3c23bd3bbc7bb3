using System.Collections.Generic;
using System.Data.Odbc;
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
		static readonly HttpClient http = new HttpClient();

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
			Query("DROP TABLE IF EXISTS mpCustomers, mpTransactions");
			return await http.GetStringAsync(Page + "?setupdatabase=1");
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

			Query("DROP TABLE mpCustomers, mpTransactions");
			page = await http.GetStringAsync(Page);
			Assert.Contains("<span id=\"dbLabel\" style=\"color:Red;\">Error</span>", page);
			Assert.Contains("Table 'midpay.mpCustomers' doesn't exist", page);
			}
	}
}
