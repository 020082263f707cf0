using System;

namespace TalvaDor
{
	/// <summary>
	/// Licences for Trapeze installations
	/// </summary>
	public class TrapezeLicence : LorrovikLicence
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="customer">The customer name part of the licence</param>
		/// <param name="location">The location name part of the licence</param>
		/// <param name="key">The license key part of the licence</param>
		public TrapezeLicence(string customer, string location, string key)
			: base(customer, location, key)
		{
		}

		/// <summary>
		/// The version number of this licence
		/// </summary>
		public override int Version
		{
			get
			{
				// With version 0, GetBool calls with firstLicenceVersion above 0 always return
				// their default.
				return 0;
			}
		}

		/// <summary>
		/// True if this licence can expire.
		/// </summary>
		/// <remarks>
		/// <para>Returns TRUE for all Evaluation and Timed licences,
		/// and for all device licences with a version number greater than or equal to 2.</para>
		/// <para>Returns FALSE for all other licences.</para>
		/// </remarks>
		public override bool HasExpiry
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// True if this licence has expired
		/// </summary>
		public override bool IsExpired
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The product name value stored in this licence.
		/// Defined in \\Software\TestSuite\Core\Licence\LorrovikLicence.h.
		/// </summary>
		public int ProductName
		{
			get
			{
				// Three bits at positions 43 to 45 give values 0 to 7.
				return (int)(GetBits(43, 3));
			}
		}

		/// <summary>
		/// The expiry date of the licence.
		/// The bits in a tychotxt.lic express the date as follows:
		/// - day: 5 bits
		/// - month: 4 bits
		/// - year: 11 bits, minus 1900
		/// </summary>
		public DateTime ExpiryDate
		{
			get
			{
				// The date occupies bits 2 to 21: the day is at 2 to 6, the month at 7 to 10, and
				// the year at 11 to 21.
				int day 	= (int)(GetBits(2,  5));
				int month 	= (int)(GetBits(7,  4));	// starts from 0
				int year	= (int)(GetBits(11,11)) + 1900;

				// The stored month is zero-based, so 0 becomes January. Values that make no valid
				// date, such as day 0, throw from the DateTime constructor.
				return new DateTime(year, month + 1, day);
			}
		}
	}
}
