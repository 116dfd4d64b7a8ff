using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace PayWayConnector.Tests
{
	public class CreatePaymentTests
	{
		/// <summary>
		/// Items are separated by "|" and each one is "name,quantity,price"; PayWay receives each
		/// as its own field, for example Widget = "2,10.00".
		/// </summary>
		private const string LineItems = "Product Line Item (name, quantity, price)=Widget,2,10.00|Gadget,1,5.50";

		[Fact]
		public void CustomUIRedirectsToPayWayWithTheTokenIssuedForTheLineItems()
		{
			var createPayment = Host.Create("CreatePaymentUI");
			var properties = Host.Properties(createPayment, Host.BusinessUnit(Host.MerchantSettings), LineItems, "Payment Reference=INV-1001",
				"Customer Name=Smith & Sons", "Customer Address=Unit 5+6, 100% Main St");

			var html = Host.Render(createPayment.CustomUI(properties));

			Assert.Empty(properties.Messages);
			// The whole output must be a style that hides the body plus a script that sets
			// window.location to the base URL's MakePayment page with the biller code and a token;
			// "\\?" escapes the query mark in the regex.
			Assert.Matches("^<style type=\"text/css\">body{display:none;}</style><script>window.location=\"" + Host.PayWayBaseUrl + "MakePayment\\?biller_code=123456&token=\\w+\"</script>$", html);
			var payWayRequest = Host.PayWayRequest(html);
			Assert.Equal("2,10.00", payWayRequest["Widget"]);
			Assert.Equal("1,5.50", payWayRequest["Gadget"]);
			Assert.Equal("INV-1001", payWayRequest["payment_reference"]);
			// The Customer Name and Customer Address attributes arrive as the Name and Address
			// fields.
			Assert.Equal("Smith & Sons", payWayRequest["Name"]);
			Assert.Equal("Unit 5+6, 100% Main St", payWayRequest["Address"]);
		}

		[Fact]
		public void AmountsReachPayWayWithAPointOnAServerWhoseCultureUsesACommaForDecimals()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			// de-DE writes decimals with a comma, so the inputs "25,50" and "12,5" are given in
			// that culture's form and must be sent to PayWay as "25.50" and "12.5".
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var createPayment = Host.Create("CreatePaymentUI");
				var properties = Host.Properties(createPayment, Host.BusinessUnit(Host.MerchantSettings), LineItems, "Payment Amount=25,50", "GST Rate=12,5");

				var payWayRequest = Host.PayWayRequest(Host.Render(createPayment.CustomUI(properties)));

				Assert.Equal("2,10.00", payWayRequest["Widget"]);
				Assert.Equal("1,5.50", payWayRequest["Gadget"]);
				Assert.Equal("25.50", payWayRequest["payment_amount"]);
				Assert.Equal("12.5", payWayRequest["gst_rate"]);
			}
			finally
			{
				// Restores the thread's culture so later tests on this thread are unaffected.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void ConnectorSettingsOverrideTheCredentialAttributes()
		{
			var createPayment = Host.Create("CreatePaymentUI");
			var properties = Host.Properties(createPayment, Host.BusinessUnit(Host.MerchantSettings), LineItems,
				"Username=someone", "Password=guess", "Biller Code=999", "PayWay Base Url=http://127.0.0.1:1/");

			var html = Host.Render(createPayment.CustomUI(properties));

			Assert.Empty(properties.Messages);
			Assert.Equal("merchant", Host.PayWayRequest(html)["username"]);
		}

		[Theory]
		[InlineData("Merchant Id=", LineItems, "No PayWay Merchant Id provided")]
		[InlineData("Merchant Id=TEST", "Product Line Item (name, quantity, price)=Widget,2", "Parameter malformed for Product Line Item")]
		[InlineData("Merchant Id=TEST", "Portal [True/False]=maybe", "Invalid value for Portal")]
		public void CustomUIRefusesBeforeRequestingAToken(string setting, string input, string message)
		{
			var createPayment = Host.Create("CreatePaymentUI");
			// The appended setting is applied after MerchantSettings, and SetElementValue
			// overwrites the same key, so "Merchant Id=" replaces TEST with an empty value.
			var properties = Host.Properties(createPayment, Host.BusinessUnit(Host.MerchantSettings.Concat(new[] { setting }).ToArray()), input);
			int tokens = Host.PayWay.Tokens.Count;

			var html = Host.Render(createPayment.CustomUI(properties));

			Assert.Contains("window.location=\"\"", html);
			Assert.Equal(tokens, Host.PayWay.Tokens.Count);
			Assert.Equal("PayWay Process Payment Error", properties.Messages.Single().Key);
			Assert.StartsWith(message, properties.Messages.Single().Value);
		}

		[Fact]
		public void CustomUIDoesNotRedirectWhenThePaymentCannotBeStored()
		{
			var createPayment = Host.Create("CreatePaymentUI");
			var properties = Host.Properties(createPayment, Host.BusinessUnit(Host.MerchantSettings), LineItems);
			var database = ConfigurationManager.ConnectionStrings["ConnectionString"];
			string connectionString = database.ConnectionString;
			// Port 1 with a one-second timeout makes the database connection fail quickly; the
			// finally block restores the shared connection string.
			database.ConnectionString = "Data Source=127.0.0.1,1;Connect Timeout=1";
			try
			{
				var html = Host.Render(createPayment.CustomUI(properties));

				Assert.Contains("window.location=\"\"", html);
				Assert.Equal("PayWay Process Payment Error", properties.Messages.Single().Key);
			}
			finally
			{
				database.ConnectionString = connectionString;
			}
		}

		[Fact]
		public void TailoredSolutionRedirectsToTheFormsOwnCardPage()
		{
			var createPayment = Host.Create("CreatePaymentUI");
			var properties = Host.Properties(createPayment, Host.BusinessUnit(Host.MerchantSettings), LineItems, "Tailored Solution [True/False]=True");

			var html = Host.Render(createPayment.CustomUI(properties));

			Assert.Empty(properties.Messages);
			Assert.Contains("window.location=\"./EnterCCDetails.aspx?biller_code=123456&token=", html);
			Assert.Equal("1,5.50", Host.PayWayRequest(html)["Gadget"]);
		}

		[Fact]
		public void PayWaysErrorReachesTheHostsMessages()
		{
			var createPayment = Host.Create("CreatePaymentUI");
			var properties = Host.Properties(createPayment, Host.BusinessUnit(Host.MerchantSettings.Concat(new[] { "Password=wrong" }).ToArray()), LineItems);

			Host.Render(createPayment.CustomUI(properties));

			Assert.Equal("PayWay Process Payment Error", properties.Messages.Single().Key);
			Assert.Equal("Invalid username or password", properties.Messages.Single().Value);
		}
	}
}
