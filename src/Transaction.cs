/*
 * Carries the values of one payment notification, read through get-only properties. The payment
 * and fee strings are parsed as doubles, and an empty string leaves them at 0. Under the Free
 * version without ovrd, every field except email and payment becomes "(midPay)" and the fee stays
 * 0.
 */
namespace midPay
{
	using System;
	using System.Globalization;

	public class Transaction
	{

		private string txID;
		private string txEmail;
		private string txStatus;
		private string txInvoice;
		private string txSigned;
		private string cstm;
		private double paymnt = 0;
		private double fee = 0;
		private string curn;

		public Transaction(string id, string email, string status, string invoice, string signature, string custom, string pmnt, string fe, string crncy, Versions v, bool ovrd)
			{
			// Invariant culture makes "12.50" parse as 12.5 on any server locale; a non-numeric
			// value throws FormatException.
			txEmail = email; if(pmnt != "") paymnt = Double.Parse(pmnt, CultureInfo.InvariantCulture);

			if(v == Versions.Free && !ovrd)
				{
				txID = "(midPay)"; txStatus = "(midPay)"; txInvoice = "(midPay)"; txSigned = "(midPay)"; cstm="(midPay)"; fee = 0; curn="(midPay)";
				}
			else
				{
				txID = id; txStatus = status; txInvoice = invoice; txSigned = signature; cstm = custom; if(fe != "") fee = Double.Parse(fe, CultureInfo.InvariantCulture); curn = crncy;
				}
			}

		public string ID
			{
			get
				{
				return this.txID;
				}
			}
		public string Email
			{
			get
				{
				return this.txEmail;
				}
			}
		/// <summary>
		/// ProcessTransaction switches on this value; main's test records set it to "0" or "1".
		/// </summary>
		public string Status
			{
			get
				{
				return this.txStatus;
				}
			}
		public string Invoice
			{
			get
				{
				return this.txInvoice;
				}
			}
		public string DigitalSign
			{
			get
				{
				return this.txSigned;
				}
			}
		public string Custom
			{
			get
				{
				return this.cstm;
				}
			}
		public double Payment
			{
			get
				{
				return this.paymnt;
				}
			}
		public double Fee
			{
			get
				{
				return this.fee;
				}
			}
		public string Currency
			{
			get
				{
				return this.curn;
				}
			}
		}
	
	}
