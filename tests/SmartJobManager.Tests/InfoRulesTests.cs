/*
 * Tests the rules behind the user-info, settings and server-selection code, mostly without the
 * popovers: account and quota text, which login controls each authentication mode shows, the port
 * field's digit filter, and reading the server CSV and choosing a server from it. Calls that need
 * the app's main thread go through app.Get and app.Run. Tests that log in or change server
 * settings undo that in finally blocks.
 */
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.ServerConfiguration;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac;
using Xunit;

namespace SmartJobManager.Tests
{
	/// <summary>The rules the user-info, settings and server-selection jobs rest on.</summary>
	public class InfoRulesTests
	{
		/// <summary>
		/// Static properties over the shared instances, for use from static and instance tests
		/// alike.
		/// </summary>
		static TestServer server => TestServer.Instance;
		static TestApp app => TestApp.Instance;

		/// <summary>
		/// For example credit 20 gives "C EUR 20.00" and credit 0 gives "C (Credit spent)" with the
		/// limit reached. A quota of total 0 counts as reached only when DenyAccess is 1.
		/// </summary>
		[Theory]
		[InlineData("credit", 20.0, null, 0, "C EUR 20.00", false)]
		[InlineData("credit", 0.0, null, 0, "C (Credit spent)", true)]
		[InlineData("quota", null, 90, 1, "Q (90 Total)", false)]
		[InlineData("quota", null, 0, 1, "Q (Quota spent)", true)]
		[InlineData("quota", null, 0, 0, "Q ", false)]
		[InlineData("costCenter", 500.0, null, 1, "Q (500.00 EUR)", false)]
		[InlineData("costCenter", 0.0, null, 1, "Q (Quota spent)", true)]
		[InlineData("costCenter", null, null, 1, "Q ", false)]
		public void AccountConvertorFormatsEachAccountTypeAndLimit(string type, double? price, int? total, int deny, string text, bool limitReached)
		{
			// Logs in first and logs out in finally, so a failed assertion still ends the session.
			InfoTests.LogInRoot();
			try
			{
				var account = new Account { Name = type == "credit" ? "C" : "Q", Reference = "r", Type = type, Limits = new Limits { Price = price, Total = total, DenyAccess = deny } };
				var model = app.Get(() => new AccountConvertor().ConvertAccount(account));
				Assert.Equal(text, model.Text);
				Assert.Equal(limitReached, model.IsLimitReached);
			}
			finally { app.Run(() => SessionManager.UserSession?.Logout()); }
		}

		[Fact]
		public void AccountConvertorRefusesOtherTypes()
		{
			Assert.Throws<ArgumentException>(() => new AccountConvertor().ConvertAccount(new Account { Type = "other" }));
			Assert.Throws<ArgumentException>(() => new AccountConvertor().ConvertBalance(new AccountBalanceInfo("other", null, null)).ToList());
		}

		/// <summary>
		/// Each label is a short fixed text, so the expected strings in the rows can be read
		/// straight off the format arguments.
		/// </summary>
		static readonly AccountFormatter Formatter = new AccountFormatter("T", "M", "C", "S", "spent", "qspent", "Total pages", "Mono pages", "Color pages", "Cost", "Scan pages",
			"Credit", "External", "second", "seconds", "minute", "minutes", "hour", "hours", "day", "days", "month", "months",
			"cost {0} of {1}, {2}", "pages {0} of {1}, {2}", "cost {0} of {1} in {2} days", "pages {0} of {1} in {2} days");

		/// <summary>
		/// Row one: limit 100 plus boost 5 minus 10 used gives balance 95 and "of 105". ValidTill
		/// is now plus 2 days 3 hours 30 minutes, which prints as "2 days 3 hours". Period 5 moves
		/// ValidFrom to 30 days before ValidTill and uses the "in 30 days" form.
		/// </summary>
		[Theory]
		[InlineData(1, 3, 10, 100, 5, "Total pages", "95", "pages 10 of 105, 2 days 3 hours")]
		[InlineData(5, 5, 10, 100, 0, "Mono pages", "90", "pages 10 of 100 in 30 days")]
		[InlineData(2, 3, 100, 100, 0, "Color pages", "0", "pages 100 of 100, 2 days 3 hours")]
		[InlineData(3, 3, 0, 7, 0, "Scan pages", "7", "pages 0 of 7, 2 days 3 hours")]
		public void AccountFormatterNamesCountsAndTellsTheRemainingTimeOfAQuota(int counter, int period, double used, double limit, double boost, string name, string balance, string tooltip)
		{
			var now = DateTime.Now;
			var quota = new Quota { Counter = counter, Period = period, CounterValue = used, CounterLimit = limit, TotalBoost = boost,
				ValidFrom = now.AddDays(-30), ValidTill = now.AddDays(2).AddHours(3).AddMinutes(30) };
			if (period == 5)
				quota.ValidFrom = quota.ValidTill.AddDays(-30);
			Assert.Equal(name, Formatter.GetQuotaCounterName(quota));
			Assert.Equal(balance, Formatter.GetQuotaBalance(quota));
			Assert.Equal(tooltip, Formatter.GetQuotaTooltip(quota));
		}

		[Fact]
		public void AccountFormatterRefusesAnUnknownCounterAndNamesTheExternalCredit()
		{
			Assert.Throws<ArgumentException>(() => Formatter.GetQuotaCounterName(new Quota { Counter = 6 }));
			Assert.Equal("External", Formatter.GetCreditName(new Account { Reference = "externalAccount" }));
			Assert.Equal("Credit", Formatter.GetCreditName(new Account { Reference = "credit" }));
		}

		/// <summary>
		/// Per mode and session: the logged-in flag, then whether Login and then Logout are
		/// visible.
		/// </summary>
		[Theory]
		[InlineData(0, false, false, true, false)]
		[InlineData(0, true, true, false, true)]
		[InlineData(1, false, false, true, false)]
		[InlineData(1, true, true, false, true)]
		[InlineData(2, false, true, false, false)]
		[InlineData(2, true, true, false, false)]
		public void LoginAndLogoutShowForEachAuthenticationMode(int mode, bool session, bool loggedIn, bool loginVisible, bool logoutVisible)
		{
			server.UseSettings(mode);
			if (session)
				InfoTests.LogInRoot();
			try
			{
				// Built on the main thread with an empty User. Only the three flags are read.
				var flags = app.Get(() => { var c = new UserInfoViewController(new User()); return (c.IsLoggedIn, c.IsLoginVisible, c.IsLogoutVisible); });
				Assert.Equal((loggedIn, loginVisible, logoutVisible), flags);
			}
			finally
			{
				app.Run(() => SessionManager.UserSession?.Logout());
				server.UseSettings();
			}
		}

		/// <summary>
		/// "1a2" is refused, but the formatter still hands back "12" with the letter dropped.
		/// </summary>
		[Theory]
		[InlineData("123", true, "123")]
		[InlineData("", true, "")]
		[InlineData("1a2", false, "12")]
		public void PortFieldTakesOnlyDigits(string typed, bool valid, string kept)
		{
			Assert.Equal(valid, new NumberOnlyFormatter().IsPartialStringValid(typed, out var result, out _));
			Assert.Equal(kept, result);
		}

		static string CsvFile(string text, bool encrypted)
		{
			var file = Path.GetTempFileName();
			// When asked, the text is encrypted with the same AES helper and entropy the settings
			// use.
			File.WriteAllText(file, encrypted ? text.EncryptAes(UniversalSettings.Entropy) : text);
			return file;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ServerCsvSkipsTheHeaderAndReadsPlainOrEncryptedRecords(bool encrypted)
		{
			var service = new ServerSelectionService();
			// The header line and the empty line are skipped, and the "\r\n" ending is read like
			// "\n", both in plain and in encrypted form.
			service.Initialize(CsvFile("subnet,server,port\n10.0.0.0/8,10.1.1.1,8443\r\n\n192.168.0.0/16,print.local,443\n", encrypted));
			Assert.Equal(new[] { "10.0.0.0/8 10.1.1.1 8443", "192.168.0.0/16 print.local 443" }, service.Servers.Select(s => $"{s.Subnet} {s.ServerAddress} {s.ServerPort}"));
		}

		/// <summary>
		/// A port that is not a number throws FormatException. A record without a port column
		/// throws IndexOutOfRangeException.
		/// </summary>
		[Theory]
		[InlineData("h\n10.0.0.0/8,a,x\n", typeof(FormatException))]
		[InlineData("h\n10.0.0.0/8,a\n", typeof(IndexOutOfRangeException))]
		public void ServerCsvWithABadRecordIsRefused(string text, Type error)
		{
			Assert.Throws(error, () => new ServerSelectionService().Initialize(CsvFile(text, false)));
		}

		[Theory]
		[InlineData("10.1.2.3", "first")]
		[InlineData("10.9.2.3", "second")]
		[InlineData("192.168.1.1,10.9.0.1", "second")]
		[InlineData("10.1.2.3,10.9.0.1", "first")]
		[InlineData("bad,172.16.0.1", "third")]
		[InlineData("8.8.8.8", null)]
		public void ServerIsTheFirstEntryHoldingTheFirstMatchingAddress(string addresses, string server)
		{
			var service = new ServerSelectionService();
			service.Initialize(CsvFile("h\n10.1.0.0/16,first,1\n10.0.0.0/8,second,2\n172.16.0.0/12,third,3\n10.1.2.0/24,fourth,4\n", false));
			Assert.Equal(server, service.SelectServer(addresses.Split(','))?.ServerAddress);
		}
	}
}
