using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Briderix.Snmp;
using Briderix.Tests.Sockets;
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

		/// <summary>
		/// Makes the manager's and the agents' network namespaces, joined by a veth pair on 10.213.net.0/24 (the manager
		/// .1, the agents .2). 255.255.255.255 leaves the manager's through the pair (snmpd answers that broadcast; it
		/// can't answer 10.213.net.255 from that address).
		/// </summary>
		internal static void MakeNamespaces(string manager, string agents, int net)
		{
			string prefix = "10.213." + net + ".", link = "brx" + net;
			Assert.True(Ip("netns add " + manager) && Ip("netns add " + agents));
			Assert.True(Ip("link add " + link + "m netns " + manager + " type veth peer name " + link + "a netns " + agents));
			Assert.True(Ip("-n " + manager + " addr add " + prefix + "1/24 broadcast + dev " + link + "m") && Ip("-n " + agents + " addr add " + prefix + "2/24 broadcast + dev " + link + "a"));
			Assert.True(Ip("-n " + manager + " link set " + link + "m up") && Ip("-n " + agents + " link set " + link + "a up"));
			Assert.True(Ip("-n " + manager + " link set lo up") && Ip("-n " + agents + " link set lo up"));
			Assert.True(Ip("-n " + manager + " route add default dev " + link + "m"));
		}

		[DllImport("libc", SetLastError = true)]
		static extern int setns(int fd, int nstype);

		/// <summary>
		/// Moves the calling thread, and the sockets it opens from then on, into a network namespace.
		/// </summary>
		internal static void Enter(string name)
		{
			using (FileStream ns = File.OpenRead("/var/run/netns/" + name))
				Assert.Equal(0, setns(ns.SafeFileHandle.DangerousGetHandle().ToInt32(), 0x40000000));
		}

		[NamespaceFact]
		public void DiscoversAgentsByBroadcast()
		{
			Process snmpd = null;
			try
			{
				MakeNamespaces(Manager, Agents, 7);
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
						Enter(Manager);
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
				Assert.Equal(Dns.GetHostName(), response.Variables[0].Value.ToString());
			}
			finally
			{
				Host.Stop(snmpd);
				Ip("netns del " + Manager);
				Ip("netns del " + Agents);
			}
		}
	}
}
