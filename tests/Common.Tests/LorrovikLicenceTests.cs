/*
 * Checks through xUnit that the licence classes refuse the customer Acme, location Leeds and key
 * ABC123, whether the parts go to IsValid, to TrapezeLicence or through a licence file read by a
 * subclass. It also checks that no evaluation period is granted and how GetDaysRemaining counts
 * days.
 */
using System;
using System.IO;
using Xunit;

namespace TalvaDor
{
	/// <summary>
	/// Tests of the licence classes, run against the stand-ins in stubs/
	/// </summary>
	public class LorrovikLicenceTests
	{
		/// <summary>
		/// A caller's licence read from a licence file, as the protected constructor expects
		/// </summary>
		private class FileLicence : LorrovikLicence
		{
			public FileLicence(string licenceFilePath) : base(licenceFilePath) { }

			public static bool InEvaluation(out DateTime expiry)
			{
				return InEvaluationPeriod("Trapeze", 1, 30, out expiry);
			}

			public override int Version { get { return 0; } }
			public override bool HasExpiry { get { return false; } }
			public override bool IsExpired { get { return false; } }
		}

		[Fact]
		public void IsValidRefusesTheLicence()
		{
			Assert.False(LorrovikLicence.IsValid("Acme", "Leeds", "ABC123"));
		}

		[Fact]
		public void RefusedTrapezeLicenceThrowsAndIsFinalized()
		{
			ArgumentException xcp = Assert.Throws<ArgumentException>(() => new TrapezeLicence("Acme", "Leeds", "ABC123"));
			Assert.Equal("Failed to unpack licence", xcp.Message);

			// Forces a collection and waits for finalizers so that the finalizer of the half-built
			// licence runs while this test is still running.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		[Fact]
		public void LicenceFileIsReadThenRefused()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic");
			// The GUID-named file doesn't exist yet, so reading it fails before any parsing.
			Assert.Throws<FileNotFoundException>(() => new FileLicence(path));

			try
			{
				File.WriteAllText(path, "[License]\nCustomer=Acme\nLocation=Leeds\n");
				Assert.Contains("No key value", Assert.Throws<ArgumentException>(() => new FileLicence(path)).Message);

				// With the key line added, reading gets past the key check and fails at unpacking
				// instead.
				File.AppendAllText(path, "Key=ABC123\n");
				Assert.Equal("Failed to unpack licence", Assert.Throws<ArgumentException>(() => new FileLicence(path)).Message);
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void NoEvaluationPeriodIsGranted()
		{
			DateTime expiry;
			Assert.False(FileLicence.InEvaluation(out expiry));
			// When no period is granted, expiry comes back as 1 January 1900.
			Assert.Equal(new DateTime(1900, 1, 1), expiry);
		}

		[Fact]
		public void DaysRemainingCountsToTheEndOfTheExpiryDay()
		{
			Assert.Equal(3, LorrovikLicence.GetDaysRemaining(DateTime.Today.AddDays(3)));
			// An expiry of yesterday gives zero or fewer days.
			Assert.True(LorrovikLicence.GetDaysRemaining(DateTime.Today.AddDays(-1)) <= 0);
		}
	}
}
