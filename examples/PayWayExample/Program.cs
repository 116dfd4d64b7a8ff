// The start: does the host's part for the PayWay connector and no more. It starts the database and
// PayWay stand-ins, loads the action providers from PayWayConnector.dll, sets one business unit's
// connector settings, runs "PayWay Create Payment UI" with the "Attribute Name=value" arguments
// (a sample set when none are given), then runs "Check PayWay Payment" on the payment it made.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.UI;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using StandIns;

namespace PayWayExample
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			string payWayBaseUrl = ConfigurationManager.AppSettings["PayWayBaseUrl"];
			new TdsServer(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
			var payWay = new PayWayServer(payWayBaseUrl, "merchant", "secret", "123456");

			// Load the plug-in as the host does
			var connector = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PayWayConnector.dll"));
			var providers = connector.GetTypes().Where(t => typeof(ActionProvider).IsAssignableFrom(t) && !t.IsAbstract)
				.Select(t => (ActionProvider)Activator.CreateInstance(t)).ToList();
			foreach (var actionType in ActionProvider.ActionTypes.Values)
			{
				Console.WriteLine("Action \"{0}\" (licence module {1})", actionType.Name, actionType.LicenseModuleKey);
				actionType.Attributes.ForEach(a => Console.WriteLine("  attribute: {0}{1}", a.Name, a.Required ? " (required)" : ""));
				actionType.Outputs.ForEach(o => Console.WriteLine("  output: {0}", o.Name));
			}

			// Manage: the administrator sets the business unit's connector settings
			var businessUnit = Guid.NewGuid();
			var manage = new Dictionary<string, string> { { "Username", "merchant" }, { "Password", "secret" }, { "Biller Code", "123456" },
				{ "Merchant Id", "TEST" }, { "PayWay Base Url", payWayBaseUrl }, { "PayWay Payment Url", "http://127.0.0.1/Produce/PaymentComplete.aspx" } };
			foreach (var settingsType in ConnectorSettingsTypeController.ConnectorSettingsTypes.Values)
			{
				Console.WriteLine("Connector settings \"{0}\" (licence module {1})", settingsType.Name, settingsType.LicenseModuleKey);
				foreach (var element in ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnit, settingsType.Id))
				{
					string value;
					if (manage.TryGetValue(element.Name, out value)) ConnectorSettingsElementTypeController.SetElementValue(businessUnit, element.Id, value);
					Console.WriteLine("  setting: {0} = {1}", element.Name, value ?? element.DefaultValue);
				}
			}

			// Q&A: the form reaches the payment action
			if (args.Length == 0) args = new[] { "Product Line Item (name, quantity, price)=Widget,2,10.00|Gadget,1,5.50", "Payment Reference=INV-1001", "Customer Name=Jane Citizen" };
			var createPayment = providers.First(p => ActionProvider.ActionTypes[p.ActionTypeID()].Name == "PayWay Create Payment UI");
			var properties = Properties(createPayment, businessUnit, args);
			var writer = new StringWriter();
			createPayment.CustomUI(properties).RenderControl(new HtmlTextWriter(writer));
			Console.WriteLine("Rendered: {0}", writer);
			properties.Messages.ForEach(m => Console.WriteLine("Message \"{0}\": {1}", m.Key, m.Value));

			// Back from PayWay: check the payment that PayWay was given with the token
			var token = Regex.Match(writer.ToString(), "token=(\\w+)");
			if (!token.Success) return 1;
			var checkPayment = providers.First(p => ActionProvider.ActionTypes[p.ActionTypeID()].Name == "Check PayWay Payment");
			properties = Properties(checkPayment, businessUnit, new[] { "Request Payment Id=" + payWay.Tokens[token.Groups[1].Value]["RequestPaymentId"] });
			var result = checkPayment.Run(properties);
			Console.WriteLine("Result: {0}", result.Result);
			result.Outputs.ForEach(o => Console.WriteLine("  {0} = {1}", o.Name, o.Value is DBNull ? "NULL" : o.Value));
			properties.Messages.ForEach(m => Console.WriteLine("Message \"{0}\": {1}", m.Key, m.Value));
			return properties.Messages.Count;
		}

		// Design: each "Attribute Name=value" becomes the action input of the attribute with that name
		private static ActionProperties Properties(ActionProvider provider, Guid businessUnit, string[] args)
		{
			var properties = new ActionProperties { BusinessUnitGuid = businessUnit };
			var attributes = ActionProvider.ActionTypes[provider.ActionTypeID()].Attributes;
			foreach (var arg in args.Select(a => a.Split(new[] { '=' }, 2)))
				properties.ActionInputs.Add(new RoutingOption { ElementTypeId = attributes.Single(a => a.Name == arg[0]).Id, OutputValue = arg[1] });
			return properties;
		}
	}
}
