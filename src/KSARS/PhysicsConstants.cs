namespace KSARS;

/// <summary>
/// Shared physical constants, in SI units.
/// </summary>
internal static class PhysicsConstants
{
	// CODATA 2019 / SI definition: c = 299792458 m/s exactly.
	internal const double SpeedOfLight = 299_792_458.0;
}
