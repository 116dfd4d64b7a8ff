/*
 * Checks what the connector registers with the host once its providers are created, and how
 * PayWayConnectorSettings.GetConnectorSettings reads one business unit's values, with defaults for
 * a unit that has none set and an exception for a Tailored Solution value that is not a boolean.
 */
using System;
using System.Linq;
using Intelledox.Action;
using Intelledox.Controller;
using Xunit;

namespace PayWayConnector.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void ActionProvidersRegisterTheirActionsAndThePayWaySettingsThatEachBusinessUnitReads()
		{
			// The test relies on creating both providers to fill the action and settings
			// registries that it then reads.
			var checkPayment = Host.Create("CheckPayment");
			var createPayment = Host.Create("CreatePaymentUI");

			Assert.Equal(10, ActionProvider.ActionTypes[checkPayment.ActionTypeID()].Outputs.Count);
			Assert.Equal(43, ActionProvider.ActionTypes[createPayment.ActionTypeID()].Attributes.Count);
			var settingsType = ConnectorSettingsTypeController.ConnectorSettingsTypes[PayWayConnectorSettings._settingsType];
			Assert.Equal("PayWay", settingsType.Name);
			Assert.Equal("9008", settingsType.LicenseModuleKey);
			// Names come back ordered by SortOrder; Guid.Empty is used only because the names do
			// not depend on the unit.
			Assert.Equal(new[] { "Username", "Password", "Biller Code", "Proxy Host", "Proxy Port", "Merchant Id", "Paypal Email", "PayWay Base Url", "PayWay Payment Url", "Tailored Solution" },
				ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(Guid.Empty, settingsType.Id).Select(e => e.Name));

			var settings = PayWayConnectorSettings.GetConnectorSettings(Host.BusinessUnit("Username=merchant", "Proxy Port=8080", "Tailored Solution=True"));
			Assert.Equal("merchant", settings.Username);
			Assert.Equal("8080", settings.ProxyPort);
			Assert.True(settings.TailoredSolution);
			// A unit with nothing set is expected to give a null Username and a false
			// TailoredSolution.
			var otherUnit = PayWayConnectorSettings.GetConnectorSettings(Guid.NewGuid());
			Assert.Null(otherUnit.Username);
			Assert.False(otherUnit.TailoredSolution);
		}

		[Fact]
		public void TailoredSolutionThatIsNotTrueOrFalseThrows()
		{
			// The provider is created only so that the settings are registered; Host.BusinessUnit
			// finds each element with Single, which throws if the element is missing.
			Host.Create("CheckPayment");
			var businessUnit = Host.BusinessUnit("Tailored Solution=yes");

			var error = Assert.Throws<ApplicationException>(() => PayWayConnectorSettings.GetConnectorSettings(businessUnit));
			Assert.StartsWith("Unable to parse Tailored Solution", error.Message);
		}
	}
}
