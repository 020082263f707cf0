using System;

namespace TalvaDor
{
	/// <summary>
	/// Example of the library's use: checks the licence given on the command line
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Entry point
		/// </summary>
		/// <param name="args">The customer, location and key parts of the licence</param>
		/// <returns>0 if the licence was opened, otherwise 1</returns>
		public static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.WriteLine("Usage: example <customer> <location> <key>");
				return 1;
			}

			// IsValid reports a refused licence as false rather than throwing.
			Console.WriteLine("IsValid: {0}", LorrovikLicence.IsValid(args[0], args[1], args[2]));

			// The constructor throws ArgumentException on refusal; its message is printed and the
			// exit code is 1.
			try
			{
				using (TrapezeLicence licence = new TrapezeLicence(args[0], args[1], args[2]))
				{
					Console.WriteLine("Customer: {0}, ProductName: {1}", licence.Customer, licence.ProductName);
				}
			}
			catch (ArgumentException xcp)
			{
				Console.WriteLine(xcp.Message);
				return 1;
			}

			return 0;
		}
	}
}
