/*
 * Holds a single compile-time switch, set to off, for other code to test.
 */
namespace AlmeBex
{
	public static class FeatureFlags
	{
		public const bool ExternalLinkAccountEntitlementGranted = false;
	}
}
