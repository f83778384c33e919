/*
 * Named tuning presets coded in steps of ten from 10 to 130; no member is 0, so default matches
 * none.
 */
namespace GALLANIX.Common.Types
{
	public enum NamedConfiguration : int
	{
		Default = 10,
		HighThroughput = 20,
		LowThroughput = 30,
		ExtremelyLowThroughput = 40,
		LowConcurrency = 50,
		HighConcurrency = 60,
		QuickScan = 70,
		BigChunk = 80,
		MediumThroughput = 90,
		Serial = 100,
		Debug = 110,
		BigScan = 120,
		Symmetric = 130,
	}
}
