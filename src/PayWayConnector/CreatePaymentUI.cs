/*
 * Builds a PayWay payment request from the action's design-time inputs and the business unit's
 * connector settings, then hands the shopper a redirect to the payment page PayWay returns. The
 * constructor registers the action type and its attributes. CustomUI then maps each input onto a
 * CreatePaymentRequest and lets non-empty connector settings override the credential and URL
 * inputs. It checks the required values, builds the request string and sends it through Utility,
 * and records the request in SQL with status "requested". Only after all of that succeeds does the
 * redirect get a URL; any exception along the way becomes a wizard message and an empty redirect.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using PayWayConnector.App_Code;

namespace PayWayConnector
{
	/// <summary>
	/// Action provider that works only through a custom UI: SupportsUI returns true, SupportsRun
	/// returns false and Run always throws, so all of the work happens in CustomUI.
	/// </summary>
	internal class CreatePaymentUI : ActionProvider
	{
		// Settings
		private readonly Guid _actionTypeId = new Guid("428EC2FB-F72C-4661-A1B9-863E58B76667");
		/// <summary>
		/// Display name passed to RegisterActionType. The type itself is identified by
		/// _actionTypeId, which ActionTypeID returns and every registration call in the constructor
		/// uses.
		/// </summary>
		private readonly string _actionName = "PayWay Create Payment UI";

		// Attributes
		private readonly Guid _attribute_CustomerName = new Guid("9FEF4CA5-076A-48C1-91BB-BBBA72CAFEC2");
		/// <summary>
		/// Each attribute id here is used twice, once in the constructor's registration and once in
		/// CustomUI's ElementTypeId comparison. A value changed here changes both, and an input
		/// whose ElementTypeId matches none of them is silently ignored by the loop.
		/// </summary>
		private readonly Guid _attribute_CustomerAddress = new Guid("94DF6377-24DD-4807-8C34-F1CA59AFE201");
		private readonly Guid _attribute_CustomerAddress2 = new Guid("56FFDB03-DC83-4FEF-BF50-978FF511FBD7");
		private readonly Guid _attribute_SuppressFields = new Guid("096BD27D-36E2-4F76-BA95-D928ACCF8AD0");
		private readonly Guid _attribute_InformationFields = new Guid("55893FB4-C83D-4DC5-B78A-19F75ADFB1FF");
		private readonly Guid _attribute_HiddenFields = new Guid("6CFD7F2C-3FCF-4B35-B70B-B35CCDC69547");
		private readonly Guid _attribute_PromotionCode = new Guid("998CE5FF-DC94-4880-BD96-F96A86D4C0BF");
		private readonly Guid _attribute_PartnerCode = new Guid("6D7D37E7-5FF9-4824-985E-46B4D1BF4B9E");
		private readonly Guid _attribute_ReceiptAddress = new Guid("2538787C-CC88-4E4B-8D5B-0824773D9219");
		private readonly Guid _attribute_SurchargeRates = new Guid("4ED3CDD5-D520-4B62-9BB9-4EDA5C920520");
		private readonly Guid _attribute_PaymentReference = new Guid("CDAC5B93-C0CD-4535-805E-F386927CB2DA");
		private readonly Guid _attribute_PaymentReferenceText = new Guid("6D3DA868-1BAE-4446-8544-166EBC4F5AA6");
		private readonly Guid _attribute_PaymentReferenceTextHelp = new Guid("0AA9260E-5AC8-485A-8C5C-A52E5AE6906C");
		private readonly Guid _attribute_PaymentReferenceMinimumLength = new Guid("03865D0A-B60A-498C-9029-38ED9CFC244C");
		private readonly Guid _attribute_PaymentReferenceMaximumLength = new Guid("0383943E-F340-473E-8158-5EE69ED63EDA");
		private readonly Guid _attribute_PaymentReferenceCheckDigitAlgorithm = new Guid("20AF6DC1-7A3C-41B9-8302-C6C08A0122F0");
		private readonly Guid _attribute_PaymentReferenceChange = new Guid("D84B4485-A648-40F5-9C8D-BAB838E96E5A");
		private readonly Guid _attribute_PaymentReferenceRequired = new Guid("9C420D78-AB42-42DE-B96E-A4CC83F8B14E");
		private readonly Guid _attribute_PaymentAmount = new Guid("82E4CA2B-87B6-4928-9E8A-ED060753BC42");
		private readonly Guid _attribute_PaymentAmountText = new Guid("50F3AE57-C51A-4310-A9DE-2453EBAE9607");
		private readonly Guid _attribute_PaymentAmountTextHelp = new Guid("0DB050D3-316B-4F6A-AB18-E25942480D3F");
		private readonly Guid _attribute_PaymentAmountMinimum = new Guid("AED593A5-F8C6-4C56-98C0-782C47586074");
		private readonly Guid _attribute_PaymentAmountMaximum = new Guid("65736F91-714D-4C9E-90AF-96CEC9E0D593");
		private readonly Guid _attribute_PaymentAmountChange = new Guid("94A54E54-5F57-4790-896D-93E014B223C1");
		private readonly Guid _attribute_GSTRate = new Guid("AEF45750-92D3-430D-AEC3-0C6DF245859B");
		private readonly Guid _attribute_GSTAdded = new Guid("535A190F-E51C-4C5C-B3CD-F830862DE287");
		private readonly Guid _attribute_GSTExemptField = new Guid("37CF8F79-302E-4EBA-8952-60E975FC10FB");
		private readonly Guid _attribute_DisplayZeroQuantity = new Guid("06B87FA9-16CB-439F-877C-28A08FD89F68");
		private readonly Guid _attribute_ReturnLinkUrlPrePayment = new Guid("8A9208DD-A517-4559-8BAD-109906A50C67");
		private readonly Guid _attribute_ReturnLinkTextPrePayment = new Guid("84DFF2A9-C176-44A3-9CC6-262456AE9E44");
		private readonly Guid _attribute_LineItem = new Guid("5098D4B2-0CB6-4ED3-A386-49EFE9EE6F61");
		private readonly Guid _attribute_Portal = new Guid("4CD67FCF-215B-4EE2-A7D6-68FD7FAFC769");
		private readonly Guid _attribute_PortalSave = new Guid("6653AB34-0656-47EB-91F6-3BC3B00F77E5");
		private readonly Guid _attribute_Username = new Guid("AC3927C8-C449-4456-92C3-F5E146C0DCBE");
		private readonly Guid _attribute_Password = new Guid("B6FB4A7F-3416-4254-BD11-FDBD099560AA");
		private readonly Guid _attribute_BillerCode = new Guid("B2FE39B2-5043-4196-9D91-3E7F291758FD");
		private readonly Guid _attribute_ProxyHost = new Guid("BB0E5431-E30D-4365-A745-2AD4CE3D264B");
		private readonly Guid _attribute_ProxyPort = new Guid("76786D2C-6F30-4896-A1CE-FCCA73483870");
		private readonly Guid _attribute_MerchantId = new Guid("3E81F7CD-BF9F-427E-8178-A4BF45F38274");
		private readonly Guid _attribute_PaypalEmail = new Guid("054DDAC9-FBEC-45BF-9366-2225B24BED75");
		private readonly Guid _attribute_PayWayBaseUrl = new Guid("8BCBBAEC-9F2C-4FD1-A395-9A45C9BAE656");
		private readonly Guid _attribute_PayWayPaymentUrl = new Guid("D3D62B8F-903B-4E6B-A204-1CFEC3F33DE7");
		private readonly Guid _attribute_TailoredSolution = new Guid("6371995A-08E6-44B7-B0AB-357052CA3F89");

		/// <summary>
		/// Registration runs in a fixed order: connector settings first, then the action type, then
		/// its attributes. Field initializers have already assigned the GUIDs before this body
		/// runs, so ActionTypeID() returns a real id on the first call.
		/// </summary>
		public CreatePaymentUI()
		{
			// Settings
			PayWayConnectorSettings.RegisterConnectorSettings();

			// Registers the action under the same license module key as the connector settings;
			// the third argument is passed as false.
			RegisterActionType(ActionTypeID(), _actionName, false, PayWayConnectorSettings.GetLicenseModuleKey());

			// Action Attributes
			RegisterActionAttribute(ActionTypeID(), _attribute_CustomerName, "Customer Name", 1, false);
			// All attributes share the pattern (type id, attribute id, label, 1, false) except the
			// product line item, which passes true as the last argument. Labels marked
			// [True/False] correspond to inputs that CustomUI parses with bool.TryParse and
			// rejects if they are not "true" or "false" (case-insensitive).
			RegisterActionAttribute(ActionTypeID(), _attribute_CustomerAddress, "Customer Address", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_CustomerAddress2, "Customer Address 2", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_SuppressFields, "Suppress Fields", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_InformationFields, "Information Fields", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_HiddenFields, "Hidden Fields", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PromotionCode, "Promotion Code", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PartnerCode, "Partner Code", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_ReceiptAddress, "Receipt Address", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_SurchargeRates, "Surcharge Rates", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReference, "Payment Reference", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReferenceText, "Payment Reference Text", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReferenceTextHelp, "Payment Reference Text Help", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReferenceMinimumLength, "Payment Reference Minimum Length", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReferenceMaximumLength, "Payment Reference Maximum Length", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReferenceCheckDigitAlgorithm, "Payment Reference Check Digit Algorithm", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReferenceChange, "Payment Reference Change [True/False]", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentReferenceRequired, "Payment Reference Required [True/False]", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentAmount, "Payment Amount", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentAmountText, "Payment Amount Text", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentAmountTextHelp, "Payment Amount Text Help", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentAmountMinimum, "Payment Amount Minimum", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentAmountMaximum, "Payment Amount Maximum", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaymentAmountChange, "Payment Amount Change [True/False]", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_GSTRate, "GST Rate", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_GSTAdded, "GST Added [True/False]", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_GSTExemptField, "GST Exempt Field", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_DisplayZeroQuantity, "Print Zero Quantity [True/False]", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_ReturnLinkUrlPrePayment, "Return Link Url Pre-Payment", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_ReturnLinkTextPrePayment, "Return Link Text Pre-Payment", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_LineItem, "Product Line Item (name, quantity, price)", 1, true);
			RegisterActionAttribute(ActionTypeID(), _attribute_Portal, "Portal [True/False]", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PortalSave, "Portal Save [True/False]", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_Username, "Username", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_Password, "Password", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_BillerCode, "Biller Code", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_ProxyHost, "Proxy Host", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_ProxyPort, "Proxy Port", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_MerchantId, "Merchant Id", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PaypalEmail, "Paypal Email", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PayWayBaseUrl, "PayWay Base Url", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_PayWayPaymentUrl, "PayWay Payment Url", 1, false);
			RegisterActionAttribute(ActionTypeID(), _attribute_TailoredSolution, "Tailored Solution [True/False]", 1, false);
		}

		// Create custom form during Q&A process
		public override WebControl CustomUI(ActionProperties properties)
		{
			// Assign general values
			var username = string.Empty;
			// These locals collect values that do not belong on CreatePaymentRequest. Most start
			// empty so the fallback to connector settings and the required-value checks can test
			// them with IsNullOrEmpty; url stays empty unless every step succeeds.
			var password = string.Empty;
			var lineItem = string.Empty;
			var billerCode = string.Empty;
			var proxyHost = string.Empty;
			var proxyPort = string.Empty;
			var merchantId = string.Empty;
			var paypalEmail = string.Empty;
			var payWayBaseUrl = string.Empty;
			var payWayPaymentUrl = string.Empty;
			var url = string.Empty;
			var tailoredSolution = false;
			var token = string.Empty;

			// Pull in the default connector settings
			var defaultSettings = PayWayConnectorSettings.GetConnectorSettings(properties.BusinessUnitGuid);

			// Everything that can fail sits inside this try: parsing, validation, the remote
			// request and the database insert. A failure at any step skips the rest and reaches
			// the catch, so no partial redirect is ever issued.
			try
			{
				// Generate a New Request GUID
				var requestPaymentId = Guid.NewGuid();

				// Generate a new PayWay Create Payment Request object
				var createPaymentRequest = new CreatePaymentRequest();

				// Loop through the action attributes
				foreach (var attribute in properties.ActionInputs)
				{
					// Map the action attribute values to the create payment request
					if (attribute.ElementTypeId == _attribute_CustomerName)
					{
						// The branches are checked in order, and each input matches at most one
						// branch. If the same attribute id appears more than once, the later value
						// overwrites the earlier one, and inputs with an unknown id fall through
						// without effect.
						createPaymentRequest.Customer.Name = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_CustomerAddress)
					{
						createPaymentRequest.Customer.Address = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_CustomerAddress2)
					{
						createPaymentRequest.Customer.Address2 = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_SuppressFields)
					{
						createPaymentRequest.SuppressFields = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_InformationFields)
					{
						createPaymentRequest.InformationFields = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_HiddenFields)
					{
						createPaymentRequest.HiddenFields = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PromotionCode)
					{
						createPaymentRequest.Payment.PromotionCode = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PartnerCode)
					{
						createPaymentRequest.Payment.PartnerCode = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_ReceiptAddress)
					{
						createPaymentRequest.Payment.ReceiptAddress = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_SurchargeRates)
					{
						createPaymentRequest.Payment.SurchargeRates = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReference)
					{
						createPaymentRequest.Payment.PaymentReference = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReferenceText)
					{
						createPaymentRequest.Payment.PaymentReferenceText = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReferenceTextHelp)
					{
						createPaymentRequest.Payment.PaymentReferenceTextHelp = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReferenceMinimumLength)
					{
						// Numeric and boolean inputs are parsed strictly. A blank or non-numeric
						// value throws, which aborts the whole payment instead of leaving the
						// property at its default. int.TryParse here uses the current culture.
						int paymentReferenceMinimumLength;
						if (!int.TryParse(attribute.OutputValue, out paymentReferenceMinimumLength)) throw new Exception("Invalid value for Reference Minimum Length");
						createPaymentRequest.Payment.PaymentReferenceMinimumLength = paymentReferenceMinimumLength;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReferenceMaximumLength)
					{
						int paymentReferenceMaximumLength;
						if (!int.TryParse(attribute.OutputValue, out paymentReferenceMaximumLength)) throw new Exception("Invalid value for Reference Maximum Length");
						createPaymentRequest.Payment.PaymentReferenceMaximumLength = paymentReferenceMaximumLength;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReferenceCheckDigitAlgorithm)
					{
						createPaymentRequest.Payment.PaymentReferenceCheckDigitAlgorithm = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReferenceChange)
					{
						bool paymentReferenceChange;
						if (!bool.TryParse(attribute.OutputValue, out paymentReferenceChange)) throw new Exception("Invalid value for Payment Reference Change");
						createPaymentRequest.Payment.PaymentReferenceChange = paymentReferenceChange;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentReferenceRequired)
					{
						bool paymentReferenceRequired;
						if (!bool.TryParse(attribute.OutputValue, out paymentReferenceRequired)) throw new Exception("Invalid value for Payment Reference Required");
						createPaymentRequest.Payment.PaymentReferenceRequired = paymentReferenceRequired;
					}
					else if (attribute.ElementTypeId == _attribute_GSTRate)
					{
						// The GST rate is parsed with the current culture, unlike line item
						// prices, which use the invariant culture. "0.1" parses as 0.1 under a
						// culture with a dot decimal separator, but it may parse differently or
						// fail under a culture that uses a comma.
						decimal gstRate;
						if (!decimal.TryParse(attribute.OutputValue, out gstRate)) throw new Exception("Invalid value for GST Rate");
						createPaymentRequest.Payment.GSTRate = gstRate;
					}
					else if (attribute.ElementTypeId == _attribute_GSTAdded)
					{
						bool gstAdded;
						if (!bool.TryParse(attribute.OutputValue, out gstAdded)) throw new Exception("Invalid value for GST Added");
						createPaymentRequest.Payment.GSTAdded = gstAdded;
					}
					else if (attribute.ElementTypeId == _attribute_GSTExemptField)
					{
						createPaymentRequest.Payment.GSTExemptField = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_DisplayZeroQuantity)
					{
						bool displayZeroQuantity;
						if (!bool.TryParse(attribute.OutputValue, out displayZeroQuantity)) throw new Exception("Invalid value for Display Zero Quantity");
						createPaymentRequest.Payment.DisplayZeroQuantity = displayZeroQuantity;
					}
					else if (attribute.ElementTypeId == _attribute_ReturnLinkUrlPrePayment)
					{
						createPaymentRequest.ReturnLinkUrlPrePayment = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_ReturnLinkTextPrePayment)
					{
						createPaymentRequest.ReturnLinkTextPrePayment = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_LineItem)
					{
						// The raw line item text is kept as it is in lineItem, and later stored
						// whole as @Description. An empty value leaves Items untouched, so an
						// earlier non-empty line item input still stands.
						lineItem = attribute.OutputValue;

						if (!string.IsNullOrEmpty(lineItem))
						{
							// Products are separated by "|", and empty segments are dropped. For
							// example, "Widget, 2, 9.95||Gadget,1,5" yields two segments, "Widget,
							// 2, 9.95" and "Gadget,1,5".
							var lines = attribute.OutputValue.Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries);

							// A fresh list is created each time a non-empty line item input is
							// seen, so if the attribute occurs twice only the last one's products
							// remain.
							createPaymentRequest.Items = new System.Collections.Generic.List<LineItem>();
							foreach (var line in lines)
							{
								if (string.IsNullOrEmpty(line))
								{
									throw new ApplicationException("No parameters provided. Check action properties in Design.");
								}

								// A segment must contain exactly two commas, which gives exactly
								// three fields. "Widget,2,9.95" passes, while "Widget,2" (one
								// comma) and "Big, red widget,2,9.95" (three commas) both throw. A
								// product name therefore cannot contain a comma.
								if (!line.Contains(",") || line.Split(',').Length - 1 != 2)
								{
									throw new ApplicationException("Parameter malformed for Product Line Item (name, quantity, price). Check action properties in Design.");
								}

								// Fields are positional: index 0 is the name, 1 the quantity and 2
								// the unit cost. The emptiness checks that follow test the
								// untrimmed text, so a field made only of spaces passes them.
								var lineItemValues = line.Split(',');

								if (string.IsNullOrEmpty(lineItemValues[0]))
								{
									throw new ApplicationException("Product Name cannot be empty.");
								}

								if (string.IsNullOrEmpty(lineItemValues[1]))
								{
									throw new ApplicationException("Product Quantity cannot be empty.");
								}

								if (string.IsNullOrEmpty(lineItemValues[2]))
								{
									throw new ApplicationException("Product Unit Cost cannot be empty.");
								}

								int quantity;
								decimal price;

								// Validates before parsing. The quantity must be an int and the
								// price a decimal in invariant format, for example "9.95" and
								// never "9,95". Both TryParse calls accept surrounding spaces, so
								// " 2" and " 9.95" pass.
								if (!int.TryParse(lineItemValues[1], out quantity)
								    || !decimal.TryParse(lineItemValues[2], NumberStyles.Number, CultureInfo.InvariantCulture, out price))
								{
									throw new ApplicationException("Parameter malformed for Product Line Item (name, quantity, price). Check action properties in Design.");
								}

								// Builds the item from trimmed values. For "Widget, 2, 9.95" the
								// item has Description "Widget", Quantity 2 and UnitCost 9.95m;
								// the checks above have already confirmed that both Parse calls
								// will succeed.
								createPaymentRequest.Items.Add(new LineItem()
								{
									Description = lineItemValues[0].Trim(),
									Quantity = int.Parse(lineItemValues[1].Trim()),
									UnitCost = decimal.Parse(lineItemValues[2].Trim(), CultureInfo.InvariantCulture)
								});
							}
						}
					}
					else if (attribute.ElementTypeId == _attribute_PaymentAmount)
					{
						// The payment amount is a decimal, but the minimum and maximum inputs
						// below are parsed as int, so "10.50" is rejected for those two.
						decimal paymentAmount;
						if (!decimal.TryParse(attribute.OutputValue, out paymentAmount)) throw new Exception("Invalid value for Payment Amount");
						createPaymentRequest.Payment.PaymentAmount = paymentAmount;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentAmountText)
					{
						createPaymentRequest.Payment.PaymentAmountText = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentAmountTextHelp)
					{
						createPaymentRequest.Payment.PaymentAmountTextHelp = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentAmountMinimum)
					{
						int paymentAmountMinimum;
						if (!int.TryParse(attribute.OutputValue, out paymentAmountMinimum)) throw new Exception("Invalid value for Payment Amount Minimum");
						createPaymentRequest.Payment.PaymentAmountMinimum = paymentAmountMinimum;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentAmountMaximum)
					{
						int paymentAmountMaximum;
						if (!int.TryParse(attribute.OutputValue, out paymentAmountMaximum)) throw new Exception("Invalid value for Payment Amount Maximum");
						createPaymentRequest.Payment.PaymentAmountMaximum = paymentAmountMaximum;
					}
					else if (attribute.ElementTypeId == _attribute_PaymentAmountChange)
					{
						bool paymentAmountChange;
						if (!bool.TryParse(attribute.OutputValue, out paymentAmountChange)) throw new Exception("Invalid value for Payment Amount Change");
						createPaymentRequest.Payment.PaymentAmountChange = paymentAmountChange;
					}
					else if (attribute.ElementTypeId == _attribute_Portal)
					{
						bool portal;
						if (!bool.TryParse(attribute.OutputValue, out portal)) throw new Exception("Invalid value for Portal");
						createPaymentRequest.Portal = portal;
					}
					else if (attribute.ElementTypeId == _attribute_PortalSave)
					{
						bool portalSave;
						if (!bool.TryParse(attribute.OutputValue, out portalSave)) throw new Exception("Invalid value for Portal Save");
						createPaymentRequest.PortalSave = portalSave;
					}
					else if (attribute.ElementTypeId == _attribute_Username)
					{
						// The credential, endpoint and proxy inputs only fill locals. Non-empty
						// connector settings replace them after the loop, and they reach PayWay
						// only as arguments to the Utility calls.
						username = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_Password)
					{
						password = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_BillerCode)
					{
						billerCode = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_ProxyHost)
					{
						proxyHost = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_ProxyPort)
					{
						proxyPort = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_MerchantId)
					{
						merchantId = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PaypalEmail)
					{
						paypalEmail = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PayWayBaseUrl)
					{
						payWayBaseUrl = attribute.OutputValue;
					}
					else if (attribute.ElementTypeId == _attribute_PayWayPaymentUrl)
					{
						// Assign the local field value
						payWayPaymentUrl = attribute.OutputValue;

						// Set the return url for redirect
						createPaymentRequest.ReturnLinkUrl = payWayPaymentUrl + "?RequestPaymentId";
					}
					else if (attribute.ElementTypeId == _attribute_TailoredSolution)
					{
						// Set the tailored solution bool toggle
						if (!bool.TryParse(attribute.OutputValue, out tailoredSolution)) throw new Exception("Invalid value for Tailored Solution");
					}
				}

				// Determine whether to use the default settings or custom control
				if (!string.IsNullOrEmpty(defaultSettings.Username))
				{
					// Connector settings take precedence here: any non-empty default replaces the
					// value from the action inputs. Design-time values therefore apply only when
					// the business unit leaves that setting blank.
					username = defaultSettings.Username;
				}

				if (!string.IsNullOrEmpty(defaultSettings.Password))
				{
					password = defaultSettings.Password;
				}

				if (!string.IsNullOrEmpty(defaultSettings.BillerCode))
				{
					billerCode = defaultSettings.BillerCode;
				}

				if (!string.IsNullOrEmpty(defaultSettings.ProxyHost))
				{
					proxyHost = defaultSettings.ProxyHost;
				}

				if (!string.IsNullOrEmpty(defaultSettings.ProxyPort))
				{
					proxyPort = defaultSettings.ProxyPort;
				}

				if (!string.IsNullOrEmpty(defaultSettings.MerchantId))
				{
					merchantId = defaultSettings.MerchantId;
				}

				if (!string.IsNullOrEmpty(defaultSettings.PaypalEmail))
				{
					paypalEmail = defaultSettings.PaypalEmail;
				}

				if (!string.IsNullOrEmpty(defaultSettings.PayWayBaseUrl))
				{
					payWayBaseUrl = defaultSettings.PayWayBaseUrl;
				}

				// Unlike the string settings, the default can only switch tailoredSolution on.
				// When the setting is false, whatever the Tailored Solution input parsed to is
				// kept.
				if (defaultSettings.TailoredSolution)
				{
					// Assigning the flag here is the same as assigning true, because the branch
					// runs only when the setting is true.
					tailoredSolution = defaultSettings.TailoredSolution;
				}

				// A default payment URL also rebuilds ReturnLinkUrl, so the return link always
				// matches the final payWayPaymentUrl rather than the one from the action input.
				if (!string.IsNullOrEmpty(defaultSettings.PayWayPaymentUrl))
				{
					payWayPaymentUrl = defaultSettings.PayWayPaymentUrl;

					// Set the return url for redirect
					createPaymentRequest.ReturnLinkUrl = payWayPaymentUrl + "?RequestPaymentId";
				}

				// Check to ensure we have valid settings
				if (string.IsNullOrEmpty(username))
				{
					// Six values are required: username, password, biller code, base URL, payment
					// URL and merchant id. They are checked in this order, and the first missing
					// one is reported. Proxy host, proxy port and PayPal email may stay empty.
					throw new ApplicationException("No PayWay Username provided, check Connector Settings in Manage or Action Settings in Design.");
				}

				if (string.IsNullOrEmpty(password))
				{
					throw new ApplicationException("No PayWay Password provided, check Connector Settings in Manage or Action Settings in Design.");
				}

				if (string.IsNullOrEmpty(billerCode))
				{
					throw new ApplicationException("No PayWay Biller Coder provided, check Connector Settings in Manage or Action Settings in Design.");
				}

				if (string.IsNullOrEmpty(payWayBaseUrl))
				{
					throw new ApplicationException("No PayWay Base Url provided, check Connector Settings in Manage or Action Settings in Design.");
				}

				if (string.IsNullOrEmpty(payWayPaymentUrl))
				{
					throw new ApplicationException("No PayWay Payment Url provided, check Connector Settings in Manage or Action Settings in Design.");
				}

				if (string.IsNullOrEmpty(merchantId))
				{
					throw new ApplicationException("No PayWay Merchant Id provided, check Connector Settings in Manage or Action Settings in Design.");
				}

				// Set the return values
				createPaymentRequest.ReturnLinkRedirect = true;
				// These are set after the loop, so no action input can change the redirect
				// behaviour or the payment status value sent with the request.
				createPaymentRequest.ReturnLinkPaymentStatus = "all";

				// Build the parameters request
				var request = Utility.BuildParametersRequest(
					createPaymentRequest, username, password,
					billerCode, merchantId, paypalEmail,
					requestPaymentId.ToString(), payWayPaymentUrl).ToString();

				// Ensure we have a valid request
				if (string.IsNullOrEmpty(request))
				{
					// Stops before any network call when the built parameter string is empty.
					throw new ApplicationException("No PayWay Single Use Token returned, please contact system administrator.");
				}

				// Send the request to PayWay and get the payment url and single use token
				var paymentUrl = Utility.MakePaymentRequest(payWayBaseUrl, billerCode, request, proxyHost, proxyPort, tailoredSolution, out token);

				// Add the request to the database
				using (var conn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Replace("Provider=SQLOLEDB.1;", "")))
				{
					// Reads the "ConnectionString" entry from configuration and removes the OLE DB
					// provider fragment first, because SqlConnection rejects a Provider keyword.
					// The connection lives inside the using block, so it is disposed even when the
					// insert throws.
					var cmd = new SqlCommand();
					conn.Open();

					cmd.Connection = conn;
					cmd.CommandText = "spPayWay_CreatePayment";
					cmd.CommandType = System.Data.CommandType.StoredProcedure;

					// Set the stored procedure parameters
					cmd.Parameters.AddWithValue("@RequestPaymentId", requestPaymentId.ToString());
					// The token comes from the out parameter of MakePaymentRequest, so the row is
					// written only after PayWay has answered. requestPaymentId is the GUID created
					// at the start and also passed to BuildParametersRequest, which ties the
					// stored row to that request.
					cmd.Parameters.AddWithValue("@PayWaySingleUseToken", token);
					// The description is the untouched pipe-separated line item text, or empty if
					// no line item input was supplied.
					cmd.Parameters.AddWithValue("@Description", lineItem);
					// These five optional parameters are sent only when they have text. When they
					// are left out, the stored procedure must accept their absence, otherwise
					// ExecuteNonQuery fails and the catch reports the error.
					if (!string.IsNullOrEmpty(createPaymentRequest.Payment.PaymentReference)) { cmd.Parameters.AddWithValue("@PaymentReference", createPaymentRequest.Payment.PaymentReference); }
					if (!string.IsNullOrEmpty(createPaymentRequest.Customer.Address)) { cmd.Parameters.AddWithValue("@CustomerAddress", createPaymentRequest.Customer.Address); }
					if (!string.IsNullOrEmpty(createPaymentRequest.Customer.Address2)) { cmd.Parameters.AddWithValue("@CustomerAddress2", createPaymentRequest.Customer.Address2); }
					if (!string.IsNullOrEmpty(createPaymentRequest.Payment.ReceiptAddress)) { cmd.Parameters.AddWithValue("@CustomerReceiptAddress", createPaymentRequest.Payment.ReceiptAddress); }
					if (!string.IsNullOrEmpty(createPaymentRequest.Payment.SurchargeRates)) { cmd.Parameters.AddWithValue("@SurchargeRates", createPaymentRequest.Payment.SurchargeRates); }
					// Links the payment row to the current wizard's project log and to the
					// business unit whose settings were used.
					cmd.Parameters.AddWithValue("@Log_Guid", properties.Wizard.ProjectLog.ToString());
					cmd.Parameters.AddWithValue("@TransactionStatus", "requested");
					cmd.Parameters.AddWithValue("@BusinessUnitGuid", properties.BusinessUnitGuid.ToString());
					cmd.Parameters.AddWithValue("@Portal", createPaymentRequest.Portal);
					cmd.Parameters.AddWithValue("@PortalSave", createPaymentRequest.PortalSave);

					// If the insert fails, url is never assigned, so the shopper gets no payment
					// link even though PayWay has already issued a token.
					cmd.ExecuteNonQuery();
				}

				// Redirect to the payment only once the request is stored
				url = paymentUrl;
			}
			catch (Exception ex)
			{
				// Every failure, including validation ApplicationExceptions, parse failures and
				// network or SQL errors, surfaces only as this message. Execution then continues
				// to the return with url still empty.
				properties.AddMessage(ex.Message, "PayWay Process Payment Error");
			}

			// Always returns a redirect control. It carries PayWay's payment URL on success and an
			// empty string after any exception.
			return new CreatePaymentRedirectUI(url);
		}

		// Create screenless execution result object during Q&A process
		public override ActionResult Run(ActionProperties properties)
		{
			// Unused as we support UI creation for the action only
			throw new ApplicationException("Not implemented");
		}

		// Does this action create a UI
		public override bool SupportsUI()
		{
			// Tells the host that CustomUI is the entry point for this action.
			return true;
		}

		// Does this action create screenless execution result objects
		public override bool SupportsRun()
		{
			// Matches Run, which throws unconditionally.
			return false;
		}

		// Get the ActionTypeId
		public override Guid ActionTypeID()
		{
			// Returns the same GUID used in every registration call, so the type id and its
			// attributes stay linked.
			return _actionTypeId;
		}
	}
}
