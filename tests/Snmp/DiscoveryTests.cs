using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Briderix.Snmp;
using Xunit;

namespace Briderix.Tests.Snmp
{
	/// <summary>
	/// Broadcast discovery, only inside two network namespaces the test makes (joined by a veth pair):
	/// snmpd answers in one, the project's SnmpSocket broadcasts from the other.
	/// </summary>
	[Collection("snmpd")]
	public class DiscoveryTests
	{
		static readonly string Manager = "brx-snmp-m" + Process.GetCurrentProcess().Id, Agents = "brx-snmp-a" + Process.GetCurrentProcess().Id;
		readonly NetSnmp host;

		public DiscoveryTests(NetSnmp host)
		{
			this.host = host;
		}

		internal static bool Ip(string arguments)
		{
			using (Process p = Process.Start(new ProcessStartInfo("/usr/sbin/ip", arguments) { UseShellExecute = false, RedirectStandardError = true }))
			{
				p.StandardError.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode == 0;
			}
		}

		/// <summary>
		/// Skips the test where network namespaces can't be made (no root, no iproute2).
		/// </summary>
		public sealed class NamespaceFactAttribute : FactAttribute
		{
			public NamespaceFactAttribute()
			{
				string probe = "brx-snmp-probe" + Process.GetCurrentProcess().Id;
				if (!File.Exists("/usr/sbin/ip") || !Ip("netns add " + probe))
					Skip = "network namespaces can't be made here";
				else
					Ip("netns del " + probe);
			}
		}

		[DllImport("libc", SetLastError = true)]
		static extern int setns(int fd, int nstype);

		[NamespaceFact]
		public void DiscoversAgentsByBroadcast()
		{
			Process snmpd = null;
			try
			{
				Assert.True(Ip("netns add " + Manager) && Ip("netns add " + Agents));
				Assert.True(Ip("link add brx0 netns " + Manager + " type veth peer name brx1 netns " + Agents));
				Assert.True(Ip("-n " + Manager + " addr add 10.213.7.1/24 broadcast + dev brx0") && Ip("-n " + Agents + " addr add 10.213.7.2/24 broadcast + dev brx1"));
				Assert.True(Ip("-n " + Manager + " link set brx0 up") && Ip("-n " + Agents + " link set brx1 up") && Ip("-n " + Agents + " link set lo up"));
				// 255.255.255.255 leaves through brx0 (snmpd answers that broadcast; it can't answer 10.213.7.255 from that address).
				Assert.True(Ip("-n " + Manager + " route add default dev brx0"));
				string conf = Path.Combine(host.Dir, "broadcast.conf");
				File.WriteAllText(conf, "[snmp] persistentDir " + Path.Combine(host.Dir, "broadcast") + "\nrocommunity public 10.213.7.0/24\n");
				snmpd = host.Start("/usr/sbin/ip", "netns exec " + Agents + " /usr/sbin/snmpd -f -Lo -C -c " + conf + " udp:0.0.0.0:161");

				ResponseMessage[] responses = null;
				Exception error = null;
				// The network namespace belongs to a thread: this one joins the manager's, and so does the socket it opens.
				Thread inside = new Thread(() =>
				{
					try
					{
						using (FileStream ns = File.OpenRead("/var/run/netns/" + Manager))
							Assert.Equal(0, setns(ns.SafeFileHandle.DangerousGetHandle().ToInt32(), 0x40000000));
						using (SnmpSocket socket = new SnmpSocket(new Briderix.Snmp.Manager()))
						{
							// A new request (and request id) each try, so a late answer to an earlier try isn't counted.
							for (int i = 0; i < 5 && (responses == null || responses.Length == 0); i++)
							{
								GetMessage get = new GetMessage() { Version = SnmpVersion.Two };
								get.Variables.Add(new Variable("1.3.6.1.2.1.1.5.0"));
								responses = socket.GetResponses(get);
							}
						}
					}
					catch (Exception e) { error = e; }
				});
				inside.Start();
				Assert.True(inside.Join(30000));
				Assert.Null(error);
				ResponseMessage response = Assert.Single(responses);
				Assert.Equal(IPAddress.Parse("10.213.7.2"), response.Origin.Address);
				Assert.Equal(Environment.MachineName, response.Variables[0].Value.ToString());
			}
			finally
			{
				if (snmpd != null) { try { snmpd.Kill(); snmpd.WaitForExit(5000); } catch (InvalidOperationException) { } }
				Ip("netns del " + Manager);
				Ip("netns del " + Agents);
			}
		}
	}
}
