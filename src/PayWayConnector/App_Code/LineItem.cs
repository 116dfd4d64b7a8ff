/*
 * Describes one item by its description, whole-number quantity and decimal unit cost. No total is
 * computed, and any value is stored as set, including zero or negative ones.
 */
namespace PayWayConnector.App_Code
{
	public class LineItem
	{
		private string _Description;
		private int _Quantity;
		private decimal _UnitCost;

		public string Description
		{
			get { return _Description; }
			set { _Description = value; }
		}

		public int Quantity
		{
			get { return _Quantity; }
			set { _Quantity = value; }
		}

		public decimal UnitCost
		{
			get { return _UnitCost; }
			set { _UnitCost = value; }
		}
	}
}
