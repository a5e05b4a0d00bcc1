using System;
using Xunit;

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

	public class LicenceTests
	{
		[Fact]
		public void CheckNamesTheProductOfTheComponentItChecks()
		{
			// The licx line a refusal asks for, and the product its messages name, are the component's own assembly.
			Assert.Equal("Briderix.Snmp.Manager, Briderix.Snmp", Briderix.Common.LicenseManager.GetLicxEntry(typeof(Briderix.Snmp.Manager)));
			Assert.Equal("Briderix.Mail.Smtp, Briderix.Mail", Briderix.Common.LicenseManager.GetLicxEntry(typeof(Briderix.Mail.Smtp)));
			Briderix.Common.LicenseManager.CheckLicense(typeof(Briderix.Mail.Smtp));
			Assert.Equal("Briderix.Mail", Briderix.Common.LicenseManager.GetProductName());
		}
	}
}
