/*
 * Holds a payment response as plain get/set properties over private fields, with no checks or
 * conversions. The two amounts are decimals that start at zero. Every other value, including the
 * date, time and success flag, is kept as a string that starts null, so callers must parse these
 * themselves. The constructor creates a Customer, so Customer is non-null until a caller assigns
 * null to it.
 */
namespace PayWayConnector.App_Code
{
	public class CreatePaymentResponse
	{
		/// <summary>
		/// Am_Payment and Am_Surcharge are kept separately and nothing in this class adds them
		/// together.
		/// </summary>
		private decimal _Am_Payment;
		private decimal _Am_Surcharge;
		private string _Cd_Response;
		private string _Cd_Summary;
		private string _Tx_Summary;
		private string _Dt_Payment;
		private string _Fl_Success;
		private string _Nm_CardHolder;
		private string _Nm_CardScheme;
		private string _No_Receipt;
		/// <summary>
		/// Username and Password are stored and returned exactly as given, with no transformation.
		/// </summary>
		private string _Password;
		private string _PaymentReference;
		private string _Ti_Payment;
		private string _TruncatedCardNumber;
		private string _Tx_Response;
		private string _Username;
		private Customer _Customer;

		public CreatePaymentResponse()
		{
			this._Customer = new Customer();
		}

		public Customer Customer
		{
			get { return _Customer; }
			set { _Customer = value; }
		}

		public decimal Am_Payment
		{
			get { return _Am_Payment; }
			set { _Am_Payment = value; }
		}

		public decimal Am_Surcharge
		{
			get { return _Am_Surcharge; }
			set { _Am_Surcharge = value; }
		}

		public string Cd_Response
		{
			get { return _Cd_Response; }
			set { _Cd_Response = value; }
		}

		public string Cd_Summary
		{
			get { return _Cd_Summary; }
			set { _Cd_Summary = value; }
		}

		public string Tx_Summary
		{
			get { return _Tx_Summary; }
			set { _Tx_Summary = value; }
		}

		public string Dt_Payment
		{
			get { return _Dt_Payment; }
			set { _Dt_Payment = value; }
		}

		public string Fl_Success
		{
			get { return _Fl_Success; }
			set { _Fl_Success = value; }
		}

		public string Nm_CardHolder
		{
			get { return _Nm_CardHolder; }
			set { _Nm_CardHolder = value; }
		}

		public string Nm_CardScheme
		{
			get { return _Nm_CardScheme; }
			set { _Nm_CardScheme = value; }
		}

		public string No_Receipt
		{
			get { return _No_Receipt; }
			set { _No_Receipt = value; }
		}

		public string Password
		{
			get { return _Password; }
			set { _Password = value; }
		}

		public string PaymentReference
		{
			get { return _PaymentReference; }
			set { _PaymentReference = value; }
		}

		public string Ti_Payment
		{
			get { return _Ti_Payment; }
			set { _Ti_Payment = value; }
		}

		public string TruncatedCardNumber
		{
			get { return _TruncatedCardNumber; }
			set { _TruncatedCardNumber = value; }
		}

		public string Tx_Response
		{
			get { return _Tx_Response; }
			set { _Tx_Response = value; }
		}

		public string Username
		{
			get { return _Username; }
			set { _Username = value; }
		}
	}
}
