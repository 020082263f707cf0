/*
 * Stand-in for LorrovikTools.dll, the maker's licence authority, which cannot be had here.
 * It keeps the licence and trial checks in force: it refuses every licence and grants no
 * evaluation period. Only the entry points that a run of LorrovikLicence.cs can reach.
 */

/* Refuses every licence, whatever its parts: no licence info is unpacked. */
int UnpackLicense(const char *customer, const char *location, const char *key, void **hLicenceInfo, int *licenceInfoLen)
{
	(void)customer;
	(void)location;
	(void)key;
	*hLicenceInfo = 0;
	*licenceInfoLen = 0;
	return 0;
}

/* Grants no evaluation period, and leaves the expiry date alone. */
int OLInEvaluationPeriod(const char *productRegistryRoot, int licProductID, int trialPeriodInDays, void *expiryDate)
{
	(void)productRegistryRoot;
	(void)licProductID;
	(void)trialPeriodInDays;
	(void)expiryDate;
	return 0;
}
