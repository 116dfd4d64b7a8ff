/*
 * Plain holder for a customer's name, two address lines and a PayPal email. All four are strings
 * that start null and are kept exactly as set.
 */
namespace PayWayConnector.App_Code
{
	public class Customer
	{
		private string _Name;
		private string _Address;
		private string _Address2;
		private string _PaypalEmail;

		public string Name
		{
			get { return _Name; }
			set { _Name = value; }
		}

		public string Address
		{
			get { return _Address; }
			set { _Address = value; }
		}

		public string Address2
		{
			get { return _Address2; }
			set { _Address2 = value; }
		}

		public string PaypalEmail
		{
			get { return _PaypalEmail; }
			set { _PaypalEmail = value; }
		}
	}
}
