using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Runtime.InteropServices;

namespace TalvaDor
{
	/// <summary>
	/// Base class for lorrovik product licences
	/// </summary>
	public abstract class LorrovikLicence : IDisposable
	{
		#region Members and constructors
		private bool disposed;

		/// <summary>
		/// True if this licence is an evaluation licence
		/// </summary>
		private bool isEvaluation = false;
		/// <summary>
		/// Expiry date of this licence if it is an evaluation licence
		/// </summary>
		private DateTime evaluationExpiry = new DateTime(1900, 1, 1);
		/// <summary>
		/// Handle to global memory storing unpacked licence info
		/// </summary>
		private IntPtr hLicenceInfo = IntPtr.Zero;
		/// <summary>
		/// Number of valid bits in global memory storing unpacked licence info
		/// </summary>
		private int licenceInfoLen;

		/// <summary>
		/// The Ethernet address corresponding to "Run anywhere"
		/// </summary>
		public static readonly PhysicalAddress RunAnywhere = PhysicalAddress.Parse("FFFFFFFFFFFF");


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="customer">The customer name part of the licence</param>
		/// <param name="location">The location name part of the licence</param>
		/// <param name="key">The license key part of the licence</param>
		protected LorrovikLicence(string customer, string location, string key)
		{
			this.SetParts(customer, location, key);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="licenceFilePath">The full path to the file containing the licence</param>
		protected LorrovikLicence(string licenceFilePath)
		{
			// This is checked first because GetPrivateProfileString on a missing file just returns
			// the default. That would surface as a misleading "No Customer value found" error.
			if (!File.Exists(licenceFilePath))
			{
				throw new FileNotFoundException("Failed to read licence from file", licenceFilePath);
			}

			String customer = GetLicenceFileString("Customer", licenceFilePath);
			String location = GetLicenceFileString("Location", licenceFilePath);
			// INI key lookup is case-insensitive, so "key" also matches "Key".
			String key = GetLicenceFileString("key", licenceFilePath);

			this.SetParts(customer, location, key);
		}

		/// <summary>
		/// Constructor for evaluation licences
		/// </summary>
		/// <param name="customer">The customer name part of the licence</param>
		/// <param name="location">The location name part of the licence</param>
		/// <param name="key">The license key part of the licence</param>
		/// <param name="expiresWhen">The time and date when this licence expires</param>
		protected LorrovikLicence(string customer, string location, string key, DateTime expiresWhen)
		{
			this.SetParts(customer, location, key);
			this.isEvaluation = true;
			// Only the date part is kept, so the stored expiry is midnight at the start of that
			// day.
			this.evaluationExpiry = expiresWhen.Date;
		}
		#endregion

		#region External DLL function calls
		/// <summary>
		/// Retrieves a direct pointer to the contents of the specified global memory object.
		/// </summary>
		/// <param name="handle">HGLOBAL global memory handle</param>
		/// <returns>Pointer</returns>
		[DllImport("kernel32.dll")]
		private static extern IntPtr GlobalLock(IntPtr handle);

		/// <summary>
		/// Decrements the lock count associated with a memory object that was allocated with GMEM_MOVEABLE.
		/// </summary>
		/// <param name="handle">HGLOBAL global memory handle</param>
		/// <returns>nonzero if lock count is still non-zero, NULL if lock count is 0 or error</returns>
		[DllImport("kernel32.dll")]
        private static extern UInt32 GlobalUnlock(IntPtr handle);

		/// <summary>
		/// Frees the specified global memory object and invalidates its handle.
		/// </summary>
		/// <param name="handle">HGLOBAL global memory handle</param>
		/// <returns>NULL on success, handle on error</returns>
		[DllImport("kernel32.dll")]
		private static extern IntPtr GlobalFree(IntPtr handle);

		/// <summary>
		/// Retrieves a string from the specified section in an initialization file.
		/// </summary>
		/// <param name="sectionName">The name of the section in which data is stored.</param>
		/// <param name="key">The name of the key whose value is to be retrieved.</param>
		/// <param name="defaultValue">A default value to be copied to the buffer if the value of key cannot be found.</param>
		/// <param name="buffer">A pointer to the buffer that receives the retrieved string.</param>
		/// <param name="bufferSize">The size of the buffer pointed to by the returnedString parameter, in characters.</param>
		/// <param name="filePath">The name of the initialization file.</param>
		/// <returns>The number of characters copied to the buffer, not including the terminating null character.</returns>
		[DllImport("kernel32.dll")]
		private static extern int GetPrivateProfileString(
			string sectionName, 
			string key, 
			string defaultValue, 
			StringBuilder buffer, 
			int bufferSize, 
			string filePath);
		
		/// <summary>
		/// Unpacks the program licence and copies the contents into global memory.
		/// </summary>
		/// <param name="customer">The customer name part of the licence</param>
		/// <param name="location">The location name part of the licence</param>
		/// <param name="key">The license key part of the licence</param>
		/// <param name="hLicenceInfo">HGLOBAL object handle for unpacked licence info</param>
		/// <param name="licenceInfoLen">Length of licence info in number of valid bits</param>
		/// <returns>TRUE if successful, otherwise FALSE</returns>
		[DllImport("LorrovikTools.dll")]
		private static extern bool UnpackLicense(string customer, string location, string key, out IntPtr hLicenceInfo, out int licenceInfoLen);

		/// <summary>
		/// Copies a run of consecutive bits from unpacked licence information in global memory
		/// </summary>
		/// <param name="pLicenceInfo">Pointer to unpacked licence info in HGLOBAL memory</param>
		/// <param name="licenceInfoLen">Length of licence info in number of valid bits</param>
		/// <param name="startBit">Position of the first bit to copy</param>
		/// <param name="bitCount">Number of bits to copy</param>
		/// <returns>The specified bits in the low order bits of a UINT, otherwise 0xFFFFFFFF</returns>
		[DllImport("LorrovikTools.dll")]
		private static extern uint GetBits(IntPtr pLicenceInfo, int licenceInfoLen, int startBit, int bitCount);

		/// <summary>
		/// Gets the expiry date for an evaluation licence from the evaluation licence section in the
		/// current user registry. If that section or entry does not exist, it is created using the
		/// current time as the evaluation start date.
		/// </summary>
		/// <param name="productRegistryRoot">Name of product root key in HKCU\\Software\\Lorrovik hive</param>
		/// <param name="licProductID">Licence type code that uniquely identifies this type of licence</param>
		/// <param name="trialPeriodInDays">Number of days this evaluation licence is valid</param>
		/// <param name="expiryDate">Date and time of evaluation expiry</param>
		/// <returns>True if the current date is in the evaluation period, otherwise false</returns>
		[DllImport("LorrovikTools.dll")]
		private static extern bool OLInEvaluationPeriod(string productRegistryRoot, int licProductID, int trialPeriodInDays, ref SystemTime expiryDate);


		/// <summary>
		/// This structure mirrors the SYSTEMTIME structure in the windows API.
		/// </summary>
		private struct SystemTime
		{
			/// <summary>
			/// These fields are filled by native code through a ref parameter. Their order and
			/// Int16 size must match the Win32 SYSTEMTIME layout, so reordering or widening them
			/// breaks the marshalling.
			/// </summary>
			public readonly Int16 Year;
			public readonly Int16 Month;
			public readonly Int16 DayOfWeek;
			public readonly Int16 Day;
			public readonly Int16 Hour;
			public readonly Int16 Minute;
			public readonly Int16 Second;
			public readonly Int16 Millisecond;

			public SystemTime(DateTime dateTime)
			{
				Year = (Int16) dateTime.Year;
				Month = (Int16) dateTime.Month;
				// The DayOfWeek enum numbers Sunday as 0, which matches the SYSTEMTIME wDayOfWeek
				// field.
				DayOfWeek = (Int16) dateTime.DayOfWeek;
				Day = (Int16) dateTime.Day;
				Hour = (Int16) dateTime.Hour;
				Minute = (Int16) dateTime.Minute;
				Second = (Int16) dateTime.Second;
				Millisecond = (Int16) dateTime.Millisecond;
			}

			public DateTime GetDateTime(DateTimeKind dateTimeKind)
			{
				// DayOfWeek is ignored here. A zeroed struct with Year 0 would make the DateTime
				// constructor throw, so call this only after native code has filled the fields.
				return new DateTime(Year, Month, Day, Hour, Minute, Second, Millisecond, dateTimeKind);
			}

		}
		#endregion

		#region Public methods and properties
		/// <summary>
		/// Check for a valid licence
		/// </summary>
		/// <param name="customer">The customer name part of the licence</param>
		/// <param name="location">The location name part of the licence</param>
		/// <param name="key">The license key part of the licence</param>
		/// <returns>True if the licence is valid, otherwise false</returns>
		public static bool IsValid(string customer, string location, string key)
		{
			IntPtr hLicenceInfo = IntPtr.Zero;

			try
			{
				// The bit length is discarded because only the success flag is wanted. The handle
				// is freed in finally on both success and failure.
				return UnpackLicense(customer, location, key, out hLicenceInfo, out _);
			}
			finally
			{
				// The handle is checked against zero because a failed unpack may not allocate
				// anything.
				if (hLicenceInfo != IntPtr.Zero)
				{
					GlobalFree(hLicenceInfo);
				}
			}
		}

		/// <summary>
		/// The customer part of the licence
		/// </summary>
		public string Customer { get; private set; }

		/// <summary>
		/// The location part of the licence
		/// </summary>
		public string Location { get; private set; }

		/// <summary>
		/// The licence key
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// The version number of this licence
		/// </summary>
		public abstract int Version { get; }

		/// <summary>
		/// True if this licence can expire.
		/// </summary>
		/// <remarks>
		/// <para>Returns TRUE for all Evaluation and Timed licences,
		/// and for all device licences with a version number greater than or equal to 2.</para>
		/// <para>Returns FALSE for all other licences.</para>
		/// </remarks>
		public abstract bool HasExpiry { get; }

		/// <summary>
		/// True if this licence has expired
		/// </summary>
		public abstract bool IsExpired { get; }

		/// <summary>
		/// Gets a boolean value stored in a single bit of a licence
		/// </summary>
		/// <param name="bitNum">Position of bit to retrieve</param>
		/// <returns>Value of the specified bit in the licence</returns>
		public bool GetBool(int bitNum)
		{
			// The native error value 0xFFFFFFFF is not 1, so a failed read reports false.
			return (this.GetBits(bitNum, 1) == 1);
		}
		
		/// <summary>
		/// Gets a boolean value stored in a single bit of a licence.
		/// This variant should be used for options added in a later, extended version of the licence,
		/// to check for backwards compatibility with older versions.
		/// </summary>
		/// <param name="bitNum">Position of bit to retrieve</param>
		/// <param name="firstLicenceVersion">The earliest licence version which this option was available in that could be passed</param>
		/// <param name="defaultValue">the value to assume if it can't be retrieved from an earlier version licence</param>
		/// <returns>Value of the specified bit in the licence</returns>
		public bool GetBool(int bitNum, int firstLicenceVersion, bool defaultValue)
		{
			// Licences older than firstLicenceVersion do not carry this bit, so the caller's
			// default is used instead.
			if (Version >= firstLicenceVersion)
			{
				return GetBool(bitNum);
			}
			else
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Returns the string used as the product key as 26 characters - used for TR5 DSPs
		/// </summary>
		/// <param name="startBit">Position of the first character in the licence string</param>
		/// <returns>The 26 character product key stored in the licence</returns>
		public string GetTrapezeLicense(int startBit)
		{
			StringBuilder keyStringBuilder = new StringBuilder();

			for (int i = 0; i < 26; ++i)
			{
				// Each character takes one byte of 8 bits, so 26 characters span 208 bits. For
				// example, startBit 100 covers bits 100 to 307. The byte cast keeps only the low 8
				// bits of each value.
				keyStringBuilder.Append((char)(byte)this.GetBits(startBit + i * 8, 8));
			}

			return keyStringBuilder.ToString();
		}

		/// <summary>
		/// Gets an Ethernet MAC address stored in the licence
		/// </summary>
		/// <param name="startBit">bit position of the first bit of the six bytes of the MAC address</param>
		/// <returns>The Ethernet MAC address stored in the licence</returns>
		public PhysicalAddress GetEthernetAddress(int startBit)
		{
			byte[] macBytes = new byte[6];

			for (int i = 0; i < 6; ++i)
			{
				// Six bytes span 48 bits. The lowest bit position gives the first octet of the
				// address.
				macBytes[i] = (byte)this.GetBits(startBit + i * 8, 8);
			}

			return new PhysicalAddress(macBytes);
		}

		/// <summary>
		/// Checks that the specified address is present on the system.
		/// </summary>
		/// <param name="macAddress">The address to validate</param>
		/// <returns>true if validation succeeded, false if it failed</returns>
		public bool IsValidForThisMachine(PhysicalAddress macAddress)
		{
			// The wildcard address matches before any interface is enumerated.
			// PhysicalAddress.Equals compares the address bytes.
			if (macAddress.Equals(RunAnywhere))
			{
				// No point in bothering if it's anywhere.
				return true;
			}
			else
			{
				// Look for the address in the network interfaces on the system.
				foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
				{
					// Interfaces without a hardware address return an empty address, which never
					// equals a six-byte one.
					PhysicalAddress interfaceAddress = networkInterface.GetPhysicalAddress();

					if (macAddress.Equals(interfaceAddress))
					{
						return true;
					}
				}

				// Hmmm, nothing matching that address was found.
				return false;
			}
		}

		/// <summary>
		/// Validates the Ethernet MAC license on this system
		/// </summary>
		/// <param name="startBit">The bit position in the stored license where the stored MAC address begins</param>
		[Obsolete("Use GetEthernetAddress() and IsValidForThisMachine() to retrieve and validate MAC address", false)]
		public void ValidateMacAddress(int startBit)
		{
			try
			{
				PhysicalAddress macAddress = this.GetEthernetAddress(startBit);

				if (!IsValidForThisMachine(macAddress))
				{
					throw new Exception("This license is not valid for use on this computer.");
				}
			}
			catch (Exception xcp)
			{
				// Both the "not valid" exception and any bit-read failure are wrapped, so callers
				// see one message with the cause as the inner exception.
				throw new Exception("Failed to validate MAC address.", xcp);
			}
		}

		/// <summary>
		/// Is this an evaluation licence?
		/// </summary>
		public bool IsEvaluation
		{
			get
			{
				return this.isEvaluation;
			}
		}

		/// <summary>
		/// Get expiry date of an evaluation licence
		/// </summary>
		/// <returns>Time and date of evaluation expiry</returns>
		/// <exception cref="InvalidOperationException">'This is not an evaluation license'</exception>
		public DateTime GetEvaluationExpiry()
		{
			if (this.isEvaluation)
			{
				return this.evaluationExpiry;
			}
			else
			{
				throw new InvalidOperationException("This is not an evaluation license.");
			}
		}


		/// <summary>
		/// Determine the number of days remaining on a licence given its expiry date
		/// </summary>
		/// <param name="expiresWhen">Time and date of expiry</param>
		/// <returns>Number of days remaining, days number zero or less means EXPIRED </returns>
		public static int GetDaysRemaining(DateTime expiresWhen)
		{
			// "Now" is local time, so expiresWhen should also be local.
			return GetDaysRemaining(expiresWhen, DateTime.Now);
		}

		/// <summary>
		/// Check whether the system is currently in the evaluation period for a device.
		/// </summary>
		/// <param name="productRegistryRoot">Root registry key for this product</param>
		/// <param name="licProductID">Product ID code for this licence type. Only used internally to distinguish different types of evaluation, so could be any value as long as its consistent.</param>
		/// <param name="evaluationsDays">duration of evaluation period in days</param>
		/// <param name="expiry">expiry date of evaluation period if returning true</param>
		/// <returns>true or false to indicate whether evaluation period has started and not yet expired</returns>
		protected static bool InEvaluationPeriod(String productRegistryRoot, int licProductID, int evaluationsDays, out DateTime expiry)
		{
			// An out parameter must be assigned on every path. Callers get this placeholder
			// whenever the result is false.
			expiry = new DateTime(1900, 1, 1);

			// The struct starts zeroed and is only read back when the native call reports an
			// active evaluation.
			SystemTime expiryDate = new SystemTime();

			bool inEvaluation = OLInEvaluationPeriod(productRegistryRoot, licProductID, evaluationsDays, ref expiryDate);

			if (inEvaluation)
			{
				// The date from the native call is treated as local time.
				expiry = expiryDate.GetDateTime(DateTimeKind.Local);
			}

			return inEvaluation;
		}
		#endregion

		/// <summary>
		/// Licence constructor helper function
		/// </summary>
		/// <param name="customer">The customer name part of the licence</param>
		/// <param name="location">The location name part of the licence</param>
		/// <param name="key">The license key part of the licence</param>
		private void SetParts(string customer, string location, string key)
		{
			// The out arguments write straight into the fields. If unpacking fails, the
			// constructor throws, but the finalizer still runs for this instance.
			if (!UnpackLicense(customer, location, key, out this.hLicenceInfo, out this.licenceInfoLen))
			{
				throw new ArgumentException("Failed to unpack licence");
			}

			// The public parts are set only after the key has unpacked.
			this.Customer = customer;
			this.Location = location;
			this.Key = key;
		}

		/// <summary>
		/// Gets a string key value from a licence file.
		/// </summary>
		/// <param name="keyName">Name of the required key</param>
		/// <param name="licenceFilePath">File containing the licence data</param>
		/// <returns>Value of the requested key, if found</returns>
		private static String GetLicenceFileString(String keyName, String licenceFilePath)
		{
			StringBuilder stringBuilder = new StringBuilder(256);
			// The default is empty, so a missing key and an empty value both return 0 and throw.
			// Values longer than the 256-character buffer are truncated by
			// GetPrivateProfileString.
			if (GetPrivateProfileString("License", keyName, "", stringBuilder, stringBuilder.Capacity, licenceFilePath) < 1)
			{
				throw new ArgumentException(String.Format("No {0} value found in licence file \"{1}\"", keyName, licenceFilePath));
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Copies a run of consecutive bits from this licence
		/// </summary>
		/// <param name="startBit">Position of the first bit to copy</param>
		/// <param name="bitCount">Number of bits to copy (maximum of 32)</param>
		/// <returns>The specified bits in the low order bits of a UINT, otherwise 0xFFFFFFFF</returns>
		protected uint GetBits(int startBit, int bitCount)
		{
			// Only counts above 32 are rejected, because the result comes back in a 32-bit uint.
			if (bitCount > 32)
			{
				throw new Exception(string.Format("Attempt to retrieve {0} bits from licence, 32 is maximum", bitCount));
			}

			// The handle is locked to get a pointer. The unlock in finally restores the lock count
			// even if the native read throws.
			IntPtr pLicenceInfo = GlobalLock(this.hLicenceInfo);
			try
			{
				// The IntPtr first argument selects the native GetBits overload, so this is not a
				// recursive call.
				return GetBits(pLicenceInfo, this.licenceInfoLen, startBit, bitCount);
			}
			finally
			{
				GlobalUnlock(this.hLicenceInfo);
			}
		}

		/// <summary>
		/// Determine the number of days remaining on a licence given its expiry date and the date now.
		/// </summary>
		/// <param name="expiresWhen">Time and date of expiry</param>
		/// <param name="now">time and date now</param>
		/// <returns>Number of days remaining</returns>
		internal static int GetDaysRemaining(DateTime expiresWhen, DateTime now)
		{
			// Adding one day makes the whole expiry day count as usable. Example: expiry 10 March
			// at 15:00 and now 9 March at 09:00 gives 11 March 00:00 minus now, which is 1 day 15
			// hours, so 1 is returned.
			DateTime expiryDate = expiresWhen.Date.AddDays(1);
			TimeSpan timeSpan = expiryDate - now;
			// TimeSpan.Days truncates toward zero, so any gap shorter than a day gives 0 on either
			// side of midnight. Now 10 March at 09:00 gives 15 hours, which returns 0. Now 11
			// March at 06:00 gives minus 6 hours, which also returns 0.
			return timeSpan.Days;
		}

		#region IDisposable implementation
		/// <summary>
		/// Public implementation of Dispose pattern callable by consumers.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// This stops the finalizer from freeing the handle a second time after an explicit
			// Dispose.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Implementation of Dispose pattern.
		/// </summary>
		/// <param name="disposing">True if called from Dispose, false if called from the finalizer</param>
		private void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}

			GlobalFree(this.hLicenceInfo);
			this.hLicenceInfo = IntPtr.Zero;
		}

		/// <summary>
		/// Finalizer
		/// </summary>
		~LorrovikLicence()
		{
			Dispose(false);
		}
		#endregion
	}
}
