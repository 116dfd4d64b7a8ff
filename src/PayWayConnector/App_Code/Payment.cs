/*
 * Groups a request's payment options: promotion and partner codes, receipt address, surcharge
 * rates, the payment reference with its label, help text, length bounds and check-digit algorithm
 * name, the amount with its label, help text and bounds, an alert, and GST settings. Every
 * property is a bare field with no validation. Nothing here keeps a minimum at or below its
 * maximum, or keeps the amount or reference within them. Booleans start false, ints and decimals
 * zero, and strings null.
 */
namespace PayWayConnector.App_Code
{
	public class Payment
	{
		private string _PromotionCode;
		private string _PartnerCode;
		private string _ReceiptAddress;
		/// <summary>
		/// Surcharge rates are held as unparsed text.
		/// </summary>
		private string _SurchargeRates;
		private string _PaymentReference;
		private string _PaymentReferenceText;
		private string _PaymentReferenceTextHelp;
		/// <summary>
		/// These length bounds are never applied to PaymentReference in this class; a caller that
		/// wants them enforced must compare the reference's length itself.
		/// </summary>
		private int _PaymentReferenceMinimumLength;
		private int _PaymentReferenceMaximumLength;
		/// <summary>
		/// Only the algorithm's name is held here; no check digit is computed or verified in this
		/// class.
		/// </summary>
		private string _PaymentReferenceCheckDigitAlgorithm;
		private bool _PaymentReferenceChange;
		private bool _PaymentReferenceRequired;
		private decimal _PaymentAmount;
		private string _PaymentAmountText;
		private string _PaymentAmountTextHelp;
		/// <summary>
		/// The amount bounds are ints while PaymentAmount is a decimal, so each bound is a whole
		/// number. For example, a minimum of 5 can be stored, but a bound of 4.50 cannot be
		/// expressed.
		/// </summary>
		private int _PaymentAmountMinimum;
		private int _PaymentAmountMaximum;
		private bool _PaymentAmountChange;
		private string _PaymentAlert;
		/// <summary>
		/// GSTRate, GSTAdded and GSTExemptField are stored independently; nothing here applies the
		/// rate to PaymentAmount.
		/// </summary>
		private decimal _GSTRate;
		private bool _GSTAdded;
		private string _GSTExemptField;
		private bool _DisplayZeroQuantity;

		public string PromotionCode
		{
			get { return _PromotionCode; }
			set { _PromotionCode = value; }
		}

		public string PartnerCode
		{
			get { return _PartnerCode; }
			set { _PartnerCode = value; }
		}

		public string ReceiptAddress
		{
			get { return _ReceiptAddress; }
			set { _ReceiptAddress = value; }
		}

		public string SurchargeRates
		{
			get { return _SurchargeRates; }
			set { _SurchargeRates = value; }
		}

		public string PaymentReference
		{
			get { return _PaymentReference; }
			set { _PaymentReference = value; }
		}

		public string PaymentReferenceText
		{
			get { return _PaymentReferenceText; }
			set { _PaymentReferenceText = value; }
		}

		public string PaymentReferenceTextHelp
		{
			get { return _PaymentReferenceTextHelp; }
			set { _PaymentReferenceTextHelp = value; }
		}

		public int PaymentReferenceMinimumLength
		{
			get { return _PaymentReferenceMinimumLength; }
			set { _PaymentReferenceMinimumLength = value; }
		}

		public int PaymentReferenceMaximumLength
		{
			get { return _PaymentReferenceMaximumLength; }
			set { _PaymentReferenceMaximumLength = value; }
		}

		public string PaymentReferenceCheckDigitAlgorithm
		{
			get { return _PaymentReferenceCheckDigitAlgorithm; }
			set { _PaymentReferenceCheckDigitAlgorithm = value; }
		}

		public bool PaymentReferenceChange
		{
			get { return _PaymentReferenceChange; }
			set { _PaymentReferenceChange = value; }
		}

		public bool PaymentReferenceRequired
		{
			get { return _PaymentReferenceRequired; }
			set { _PaymentReferenceRequired = value; }
		}

		public decimal PaymentAmount
		{
			get { return _PaymentAmount; }
			set { _PaymentAmount = value; }
		}

		public string PaymentAmountText
		{
			get { return _PaymentAmountText; }
			set { _PaymentAmountText = value; }
		}

		public string PaymentAmountTextHelp
		{
			get { return _PaymentAmountTextHelp; }
			set { _PaymentAmountTextHelp = value; }
		}

		public int PaymentAmountMinimum
		{
			get { return _PaymentAmountMinimum; }
			set { _PaymentAmountMinimum = value; }
		}

		public int PaymentAmountMaximum
		{
			get { return _PaymentAmountMaximum; }
			set { _PaymentAmountMaximum = value; }
		}

		public bool PaymentAmountChange
		{
			get { return _PaymentAmountChange; }
			set { _PaymentAmountChange = value; }
		}

		public string PaymentAlert
		{
			get { return _PaymentAlert; }
			set { _PaymentAlert = value; }
		}

		public decimal GSTRate
		{
			get { return _GSTRate; }
			set { _GSTRate = value; }
		}

		public bool GSTAdded
		{
			get { return _GSTAdded; }
			set { _GSTAdded = value; }
		}

		public string GSTExemptField
		{
			get { return _GSTExemptField; }
			set { _GSTExemptField = value; }
		}

		public bool DisplayZeroQuantity
		{
			get { return _DisplayZeroQuantity; }
			set { _DisplayZeroQuantity = value; }
		}
	}
}
