using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Briderix.Tests
{
	/// <summary>
	/// Tests begin behind the licence checks (the shared LicenseManager and Briderix.Snmp's TrialLicense):
	/// each caches a passed check for 24 hours per process, and this sets those caches before any test
	/// creates a component or message.
	/// </summary>
	static class Licence
	{
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Open()
		{
			Briderix.Common.LicenseManager.LastCheckTicks = DateTime.Now.Ticks;
			TrialLicense.LastValidatedTicks = DateTime.Now.Ticks;
		}
	}
}
