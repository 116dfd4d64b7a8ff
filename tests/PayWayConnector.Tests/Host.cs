using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using StandIns;
using Xunit;

// The tests share the host's registrations and the stand-ins
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayWayConnector.Tests
{
	// The host's part in the tests: the stand-ins, started once, and what Design and Manage do.
	internal static class Host
	{
		public static readonly string PayWayBaseUrl = ConfigurationManager.AppSettings["PayWayBaseUrl"];
		/// <summary>
		/// The '+', '&amp;' and '%' in the password check that the credentials are form-encoded.
		/// </summary>
		public static readonly string[] MerchantSettings = { "Username=merchant", "Password=p+ss&w%rd", "Biller Code=123456",
			"Merchant Id=TEST", "PayWay Base Url=" + PayWayBaseUrl, "PayWay Payment Url=http://127.0.0.1/PaymentComplete.aspx" };
		public static readonly PayWayServer PayWay;

		static Host()
		{
			new TdsServer(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
			PayWay = new PayWayServer(PayWayBaseUrl, "merchant", "p+ss&w%rd", "123456");
		}

		// Creates an action provider of the connector assembly, as the host loads a plug-in
		public static ActionProvider Create(string typeName)
		{
			// throwOnError is true, so a misspelt type name throws here instead of giving null.
			return (ActionProvider)Activator.CreateInstance(typeof(PayWayConnectorSettings).Assembly.GetType("PayWayConnector." + typeName, true));
		}

		// Design: each "Attribute Name=value" becomes the action input of that attribute
		public static ActionProperties Properties(ActionProvider provider, Guid businessUnit, params string[] inputs)
		{
			var properties = new ActionProperties { BusinessUnitGuid = businessUnit };
			var attributes = ActionProvider.ActionTypes[provider.ActionTypeID()].Attributes;
			// Split with a count of 2 cuts at the first '=' only, so values may contain '='.
			// Single throws unless the name matches exactly one attribute.
			foreach (var input in inputs.Select(i => i.Split(new[] { '=' }, 2)))
				properties.ActionInputs.Add(new RoutingOption { ElementTypeId = attributes.Single(a => a.Name == input[0]).Id, OutputValue = input[1] });
			return properties;
		}

		// Manage: a new business unit with these "Setting Name=value" connector settings
		public static Guid BusinessUnit(params string[] settings)
		{
			var businessUnit = Guid.NewGuid();
			var elements = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnit, PayWayConnectorSettings._settingsType);
			// Each setting name must match exactly one element of the PayWay settings type, or
			// Single throws.
			foreach (var setting in settings.Select(s => s.Split(new[] { '=' }, 2)))
				ConnectorSettingsElementTypeController.SetElementValue(businessUnit, elements.Single(e => e.Name == setting[0]).Id, setting[1]);
			return businessUnit;
		}

		public static string Render(WebControl control)
		{
			var html = new StringWriter();
			control.RenderControl(new HtmlTextWriter(html));
			return html.ToString();
		}

		// What PayWay was given with the token that a rendered redirect carries
		public static NameValueCollection PayWayRequest(string html)
		{
			// The first "token=" in the HTML is used. HTML without one gives an empty key, and the
			// lookup throws KeyNotFoundException.
			return PayWay.Tokens[Regex.Match(html, "token=(\\w+)").Groups[1].Value];
		}
	}
}
