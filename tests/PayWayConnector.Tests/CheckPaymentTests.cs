using System;
using System.Linq;
using Intelledox.QAWizard.Design;
using Xunit;

namespace PayWayConnector.Tests
{
	public class CheckPaymentTests
	{
		[Fact]
		public void RunReturnsTheStoredPayment()
		{
			var createPayment = Host.Create("CreatePaymentUI");
			var businessUnit = Host.BusinessUnit(Host.MerchantSettings);
			var html = Host.Render(createPayment.CustomUI(Host.Properties(createPayment, businessUnit,
				"Product Line Item (name, quantity, price)=Widget,1,10.00", "Payment Reference=INV-2002")));
			var checkPayment = Host.Create("CheckPayment");
			var properties = Host.Properties(checkPayment, businessUnit, "Request Payment Id=" + Host.PayWayRequest(html)["RequestPaymentId"]);

			var result = checkPayment.Run(properties);

			Assert.Empty(properties.Messages);
			Assert.Equal(ActionResultType.Success, result.Result);
			Assert.Equal(new[] { "Payment Reference", "Payment Amount", "Settlement Date", "Response Code", "Response Text", "Summary Code", "Summary Text", "Processed Date", "Receipt Number", "Transaction Status" },
				result.Outputs.Select(o => o.Name));
			// Only the reference and the status "requested" have values; the eight outputs in
			// between, Payment Amount included, are expected as DBNull.
			Assert.Equal(new object[] { "INV-2002", DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, "requested" },
				result.Outputs.Select(o => o.Value));
		}

		[Theory]
		[InlineData("", "No Request Payment Id supplied in CheckPayment Action")]
		[InlineData("6F9619FF-8B86-D011-B42D-00CF4FC964FF", "Unable to find PayWay Payment Id")]
		public void RunWithoutAKnownPaymentIdStopsTheRules(string requestPaymentId, string message)
		{
			var checkPayment = Host.Create("CheckPayment");
			// A fresh business unit with no connector settings is enough here.
			var properties = Host.Properties(checkPayment, Guid.NewGuid(), "Request Payment Id=" + requestPaymentId);

			var result = checkPayment.Run(properties);

			Assert.Equal(ActionResultType.ErrorStopRules, result.Result);
			Assert.Equal("Check PayWay Payment Action Error", properties.Messages.Single().Key);
			// StartsWith, because the message may carry more text after this prefix.
			Assert.StartsWith(message, properties.Messages.Single().Value);
		}
	}
}
