/*
 * Declares product and version choices, each holding a single value.
 */
namespace midPay
{
	public enum Products
	{
		PayPal
	}

	public enum Versions
	{
		Free
	}
}
