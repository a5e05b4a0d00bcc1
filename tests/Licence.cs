using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Briderix.Tests
{
	/// <summary>
	/// Tests begin behind the licence check: a passed check is cached for 24 hours per process,
	/// and this sets that cache before any test creates a component.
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
