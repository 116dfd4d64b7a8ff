/*
 * Registers a "PayWay" connector settings type with ten elements under fixed GUIDs, and reads the
 * stored values back for one business unit into a Settings object. RegisterConnectorSettings and
 * the Settings constructor share the same static GUIDs, so an element read by one must be
 * registered under the identical GUID by the other. CreatePaymentRequest gathers a Customer, a
 * list of LineItem objects, a Payment and return, reply and portal options into one object.
 * CreatePaymentRedirectUI is a web control that, when rendered, hides the page and sends the
 * browser to the URL it was built with.
 */
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Microsoft.Security.Application;
using PayWayConnector.App_Code;
using System;
using System.Collections.Generic;
using System.Web.UI;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace PayWayConnector
{
	/// <summary>
	/// The nested Settings class reads every value once at construction, so later changes to the
	/// stored settings are not seen by an existing instance.
	/// </summary>
	public class PayWayConnectorSettings
	{
		public class Settings
		{
			/// <summary>
			/// Each field starts empty but is overwritten in the constructor, because field
			/// initializers run before the constructor body.
			/// </summary>
			public string Username = string.Empty;
			public string Password = string.Empty;
			public string BillerCode = string.Empty;
			public string ProxyHost = string.Empty;
			public string ProxyPort = string.Empty;
			public string MerchantId = string.Empty;
			public string PaypalEmail = string.Empty;
			public string PayWayBaseUrl = string.Empty;
			public string PayWayPaymentUrl = string.Empty;
			public bool TailoredSolution = false;
			/// <summary>
			/// Fetches all elements of the PayWay settings type for the given business unit in one
			/// call, then reads each value through the collection's indexer by element GUID.
			/// </summary>
			public Settings(Guid businessUnitGuid)
			{
				ConnectorSettingsElementTypeCollection elementTypes = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnitGuid, _settingsType);
				// Lookups go by GUID, not by display name, so the names passed in
				// RegisterConnectorSettings play no part in reading values.
				this.Username = elementTypes[_settingsElement_Username].ElementValue;
				this.Password = elementTypes[_settingsElement_Password].ElementValue;
				this.BillerCode = elementTypes[_settingsElement_BillerCode].ElementValue;
				this.ProxyHost = elementTypes[_settingsElement_ProxyHost].ElementValue;
				this.ProxyPort = elementTypes[_settingsElement_ProxyPort].ElementValue;
				this.MerchantId = elementTypes[_settingsElement_MerchantId].ElementValue;
				this.PaypalEmail = elementTypes[_settingsElement_PaypalEmail].ElementValue;
				this.PayWayBaseUrl = elementTypes[_settingsElement_PayWayBaseUrl].ElementValue;
				this.PayWayPaymentUrl = elementTypes[_settingsElement_PayWayPaymentUrl].ElementValue;
				// bool.TryParse accepts "True" or "False" in any letter case and ignores
				// surrounding white space. Null, empty text or anything else, such as "yes" or
				// "1", makes it return false, and the constructor then throws, so no Settings
				// object is produced.
				if (!bool.TryParse(elementTypes[_settingsElement_TailoredSolution].ElementValue, out TailoredSolution))
					throw new ApplicationException("Unable to parse Tailored Solution conector setting, value should be \"True\" or \"False\"");
			}
		}
		/// <summary>
		/// Passed as the module key when the settings type is registered, and returned unchanged by
		/// GetLicenseModuleKey.
		/// </summary>
		private static string _licenseModuleKey = "9008";
		public static string GetLicenseModuleKey()
		{
			return _licenseModuleKey;
		}

		/// <summary>
		/// Identifies the PayWay settings type: RegisterConnectorSettings registers each element
		/// under it, and the Settings constructor reads values by it.
		/// </summary>
		public static Guid _settingsType = new Guid("63660CE6-9D37-4FB4-913F-00C9B238B092");
		/// <summary>
		/// Each element GUID below is registered in RegisterConnectorSettings and looked up in the
		/// Settings constructor, so both places must keep using the same value.
		/// </summary>
		private static Guid _settingsElement_Username = new Guid("BF80387F-FD15-4787-95C7-968A603FA01E");
		private static Guid _settingsElement_Password = new Guid("6DB941DE-D518-47AD-B6CE-4805114FF7CB");
		private static Guid _settingsElement_BillerCode = new Guid("069FC63D-7B0D-4D70-9FF4-D5CDDBDF247A");
		private static Guid _settingsElement_ProxyHost = new Guid("D92DFB9F-24BC-4F50-B1B5-F75ADB8104BC");
		private static Guid _settingsElement_ProxyPort = new Guid("C1327376-2C06-4B86-8B57-5694FA200A05");
		private static Guid _settingsElement_MerchantId = new Guid("D19CA614-401A-473F-96A9-FA7C0754C944");
		private static Guid _settingsElement_PaypalEmail = new Guid("09B5F2E4-B57F-48CA-8DFE-1032901059C4");
		private static Guid _settingsElement_PayWayBaseUrl = new Guid("C9E69AF2-264E-47DB-B03A-D3EB384AA727");
		private static Guid _settingsElement_PayWayPaymentUrl = new Guid("64F8F464-0394-4FDA-A23B-8FB76EC74BB8");
		private static Guid _settingsElement_TailoredSolution = new Guid("69D6AB35-A068-48B8-AE93-456FBEF57932");
		/// <summary>
		/// Registers the type under the name "PayWay" with the license module key, then registers
		/// the ten elements, each passing _settingsType as the type it belongs to.
		/// </summary>
		public static void RegisterConnectorSettings()
		{
			ConnectorSettingsTypeController.RegisterConnectorSettingsType(_settingsType, "PayWay", _licenseModuleKey);

			// The integers 1 to 10 give each element's position in order. Only Password passes
			// true as the fourth argument. Only Tailored Solution passes a non-null last argument,
			// the text "false", which the Settings constructor's TryParse accepts.
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_Username, _settingsType, "Username", false, 1, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_Password, _settingsType, "Password", true, 2, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_BillerCode, _settingsType, "Biller Code", false, 3, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_ProxyHost, _settingsType, "Proxy Host", false, 4, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_ProxyPort, _settingsType, "Proxy Port", false, 5, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_MerchantId, _settingsType, "Merchant Id", false, 6, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_PaypalEmail, _settingsType, "Paypal Email", false, 7, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_PayWayBaseUrl, _settingsType, "PayWay Base Url", false, 8, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_PayWayPaymentUrl, _settingsType, "PayWay Payment Url", false, 9, null);
			ConnectorSettingsElementTypeController.RegisterConnectorSettingsElementType(_settingsElement_TailoredSolution, _settingsType, "Tailored Solution", false, 10, "false");
		}

		/// <summary>
		/// Builds a new Settings on every call, so each call re-reads the stored values and can
		/// throw when Tailored Solution does not parse.
		/// </summary>
		public static Settings GetConnectorSettings(Guid businessUnitGuid)
		{
			return new Settings(businessUnitGuid);
		}
	}
}

namespace PayWayConnector.App_Code
{
	/// <summary>
	/// Web control whose entire output is a client-side redirect to the URL given at construction.
	/// </summary>
	internal class CreatePaymentRedirectUI : System.Web.UI.WebControls.CompositeControl
	{
		private string m_HandOffUrl;
		
		public CreatePaymentRedirectUI(string handOffUrl)
		{
			this.m_HandOffUrl = handOffUrl;
		}

		/// <summary>
		/// Overrides Render without calling the base method, so only these four writes reach the
		/// response and no child controls are rendered. The style hides the page body while the
		/// script assigns window.location.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<style type=\"text/css\">body{display:none;}</style>");
			writer.Write("<script>window.location=");
			// JavaScriptEncode escapes the URL into a JavaScript string literal, which is the form
			// the assignment to window.location needs.
			writer.Write(Encoder.JavaScriptEncode(m_HandOffUrl));
			writer.Write("</script>");
		}
	}

	/// <summary>
	/// The constructor creates an empty Customer, an empty Items list and a Payment, so these start
	/// non-null and items can be added to Items straight away.
	/// </summary>
	public class CreatePaymentRequest
	{
		private Customer _Customer;
		private List<LineItem> _Items;
		private Payment _Payment;
		private string _RequiredFields;
		private string _SuppressFields;
		private string _InformationFields;
		private string _HiddenFields;
		private string _ReturnLinkUrl;
		private string _ReturnLinkText;
		/// <summary>
		/// ReturnLinkRedirect is the only option here that starts true; every other bool starts
		/// false and every string null.
		/// </summary>
		private bool _ReturnLinkRedirect = true;
		private string _ReturnLinkPaymentStatus;
		private string _ReturnLinkUrlPrePayment;
		private string _ReturnLinkTextPrePayment;
		private string _ReplyLinkUrl;
		private string _ReplyLinkPostType;
		private string _ReplyLinkEmail;
		private string _ReplyLinkPaymentStatus;
		private bool _Portal;
		private bool _PortalSave;

		public CreatePaymentRequest()
		{
			this._Customer = new Customer();
			this._Items = new List<LineItem>();
			this._Payment = new Payment();
		}

		public Customer Customer
		{
			get { return _Customer; }
			set { _Customer = value; }
		}

		/// <summary>
		/// The setter replaces the list reference itself, so assigning null discards the list the
		/// constructor created.
		/// </summary>
		public List<LineItem> Items
		{
			get { return _Items; }
			set { _Items = value; }
		}

		public Payment Payment
		{
			get { return _Payment; }
			set { _Payment = value; }
		}

		public string RequiredFields
		{
			get { return _RequiredFields; }
			set { _RequiredFields = value; }
		}

		public string SuppressFields
		{
			get { return _SuppressFields; }
			set { _SuppressFields = value; }
		}

		public string InformationFields
		{
			get { return _InformationFields;}
			set { _InformationFields = value; }
		}

		public string HiddenFields
		{
			get { return _HiddenFields; }
			set { _HiddenFields = value; }
		}

		public string ReturnLinkUrl
		{
			get { return _ReturnLinkUrl; }
			set { _ReturnLinkUrl = value; }
		}

		public string ReturnLinkText
		{
			get { return _ReturnLinkText; }
			set { _ReturnLinkText = value; }
		}

		public bool ReturnLinkRedirect
		{
			get { return _ReturnLinkRedirect; }
			set { _ReturnLinkRedirect = value; }
		}

		public string ReturnLinkPaymentStatus
		{
			get { return _ReturnLinkPaymentStatus; }
			set { _ReturnLinkPaymentStatus = value; }
		}

		public string ReturnLinkUrlPrePayment
		{
			get { return _ReturnLinkUrlPrePayment; }
			set { _ReturnLinkUrlPrePayment = value; }
		}

		public string ReturnLinkTextPrePayment
		{
			get { return _ReturnLinkTextPrePayment; }
			set { _ReturnLinkTextPrePayment = value; }
		}

		public string ReplyLinkUrl
		{
			get { return _ReplyLinkUrl; }
			set { _ReplyLinkUrl = value; }
		}

		public string ReplyLinkPostType
		{
			get { return _ReplyLinkPostType; }
			set { _ReplyLinkPostType = value; }
		}

		public string ReplyLinkEmail
		{
			get { return _ReplyLinkEmail; }
			set { _ReplyLinkEmail = value; }
		}

		public string ReplyLinkPaymentStatus
		{
			get { return _ReplyLinkPaymentStatus; }
			set { _ReplyLinkPaymentStatus = value; }
		}

		public bool Portal
		{
			get { return _Portal; }
			set { _Portal = value; }
		}

		public bool PortalSave
		{
			get { return _PortalSave; }
			set { _PortalSave = value; }
		}
	}
}
