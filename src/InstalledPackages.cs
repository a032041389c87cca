/*
 * Flags enum, so both packages present combine to CEB | CWA, which is 3.
 */
using System;

namespace UtilityDotNet
{
	[Flags]
	public enum InstalledPackages
	{
		None = 0,
		CEB = 1,
		CWA = 2
	}
}
