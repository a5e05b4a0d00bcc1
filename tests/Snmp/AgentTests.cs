/*
 * Tests the Agent by querying it over loopback UDP, both with net-snmp's command-line tools
 * through the NetSnmp fixture's Tool method and with the project's own SnmpSocket. StartAgent
 * fills Variables with two system strings and five integers under 1.3.6.1.4.1.99999.1, then starts
 * a handler that answers every request with CreateResponse, sent back to the request's origin. The
 * tests cover get, walk, bulk walk and set results, resending after an unanswered request, the
 * bounds of a subtree walk, errors that follow from MIB definitions, and SNMPv3 users. Each test
 * listens on its own port.
 */
using System.Net;
using Briderix.Snmp;
using Briderix.Snmp.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
	/// <summary>
	/// The project's Agent, asked by net-snmp's command-line tools.
	/// </summary>
	[Collection("snmpd")]
	public class AgentTests
	{
		readonly NetSnmp host;

		public AgentTests(NetSnmp host)
		{
			this.host = host;
		}

		static Agent StartAgent(int port)
		{
			Agent agent = new Agent();
			agent.Variables.Add(new Variable("1.3.6.1.2.1.1.1.0", new OctetString("Briderix test agent")));
			agent.Variables.Add(new Variable("1.3.6.1.2.1.1.4.0", new OctetString("nobody")));
			for (int i = 1; i <= 5; i++)
				agent.Variables.Add(new Variable("1.3.6.1.4.1.99999.1." + i, new Integer(i * 10)));
			// The handler receives the agent and the request, and addressing the reply to
			// request.Origin returns it to whoever asked.
			agent.Start((a, request, state) => a.Send(a.CreateResponse(request), request.Origin), new IPEndPoint(IPAddress.Loopback, port), false, null);
			return agent;
		}

		[Fact]
		public void AnswersGetWalkBulkWalkAndSet()
		{
			using (Agent agent = StartAgent(22171))
			{
				const string at = "-v2c -c public 127.0.0.1:22171 ";
				Assert.Contains("\"Briderix test agent\"", host.Tool("snmpget", at + "1.3.6.1.2.1.1.1.0"));
				// sysUpTime is not among the variables StartAgent adds, but the agent still
				// answers it with a Timeticks value, here over SNMPv1.
				Assert.Contains("Timeticks", host.Tool("snmpget", "-v1 -c public 127.0.0.1:22171 1.3.6.1.2.1.1.3.0"));
				string walk = host.Tool("snmpwalk", at + "1.3.6.1.4.1.99999");
				// Splitting on "INTEGER" produces one more piece than there are matches, so five
				// integer rows give six pieces and the count comes out as 5.
				Assert.Equal(5, walk.Split(new[] { "INTEGER" }, System.StringSplitOptions.None).Length - 1);
				Assert.Contains(".1.3.6.1.4.1.99999.1.5 = INTEGER: 50", walk);
				// -Cr2 asks for two repetitions per GetBulk, so the five rows take several round
				// trips, and the output must still match the plain walk exactly.
				Assert.Equal(walk, host.Tool("snmpbulkwalk", "-Cr2 " + at + "1.3.6.1.4.1.99999"));

				Assert.Contains("STRING: \"admin\"", host.Tool("snmpset", at + "1.3.6.1.2.1.1.4.0 s admin"));
				// A successful set changes the value stored in the agent's own Variables.
				Assert.Equal("admin", agent.Variables["1.3.6.1.2.1.1.4.0"].Value.ToString());
				// Writing an integer to a variable that holds a string is refused with wrongType.
				Assert.Contains("wrongType", host.Tool("snmpset", at + "1.3.6.1.2.1.1.4.0 i 3"));
			}
		}

		[Fact]
		public void BulkWalkRetriesARequestThatTimedOut()
		{
			using (Agent agent = new Agent())
			{
				for (int i = 1; i <= 5; i++)
					agent.Variables.Add(new Variable("1.3.6.1.4.1.99999.1." + i, new Integer(i)));
				int requests = 0;
				// The first request is left unanswered, so the walk only completes if SnmpSocket
				// sends again after timing out. A final count of exactly 2 shows that one retry
				// plus one answered request returned all five rows.
				agent.Start((a, request, state) => { if (++requests > 1) a.Send(a.CreateResponse(request), request.Origin); }, new IPEndPoint(IPAddress.Loopback, 22174), false, null);
				using (SnmpSocket socket = new SnmpSocket(agent))
				{
					Assert.Equal(5, socket.Walk("1.3.6.1.4.1.99999", SnmpVersion.Two, "public", null, new IPEndPoint(IPAddress.Loopback, 22174), 1, 10).Count);
					Assert.Equal(2, requests);
				}
			}
		}

		[Fact]
		public void WalksStayInsideTheirSubtree()
		{
			using (Agent agent = StartAgent(22175))
			{
				// As a string, 1.3.6.1.4.1.99999.10.1 starts with 1.3.6.1.4.1.99999.1, yet it lies
				// outside that subtree and comes right after .1.5. Both walks must still stop at
				// five rows.
				agent.Variables.Add(new Variable("1.3.6.1.4.1.99999.10.1", new Integer(100)));
				using (SnmpSocket socket = new SnmpSocket(agent))
				{
					IPEndPoint at = new IPEndPoint(IPAddress.Loopback, 22175);
					Assert.Equal(5, socket.Walk("1.3.6.1.4.1.99999.1", SnmpVersion.Two, "public", null, at, 1).Count);
					Assert.Equal(5, socket.Walk("1.3.6.1.4.1.99999.1", SnmpVersion.Two, "public", null, at, 1, 10).Count);
				}
			}
		}

		/// <summary>
		/// The enum names are looked up as node names: sysDescr matches the node put into the Mib
		/// below, and sysName matches none.
		/// </summary>
		enum Node { sysDescr, sysName }

		[Fact]
		public void AnswersByItsMibDefinitions()
		{
			using (Agent agent = StartAgent(22173))
			{
				// Registers a read-only sysDescr definition directly in keyToMib, keyed by the
				// object's OID without an instance suffix.
				agent.Mib.keyToMib["1.3.6.1.2.1.1.1"] = new MibNode(Usage.Object, "1.3.6.1.2.1.1.1", "DisplayString", Access.ReadOnly, Status.Current, "", "sysDescr", typeof(OctetString), "", "", "", "", "", "", "SNMPv2-MIB", "DisplayString", "");
				const string at = "-v2c -c public 127.0.0.1:22173 ";
				// Because the node is read-only, a set is answered with notWritable.
				Assert.Contains("notWritable", host.Tool("snmpset", at + "1.3.6.1.2.1.1.1.0 s other"));
				// An unknown instance under a known object gives No Such Instance, while an object
				// with no variable gives No Such Object.
				Assert.Contains("No Such Instance", host.Tool("snmpget", at + "1.3.6.1.2.1.1.1.7"));
				Assert.Contains("No Such Object", host.Tool("snmpget", at + "1.3.6.1.2.1.1.9.0"));

				// GetByIid finds the node from an instance id ending in .0, and throws
				// KeyNotFoundException when no node matches.
				Assert.Equal("sysDescr", agent.Mib.GetByIid("1.3.6.1.2.1.1.1.0").Name);
				Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => agent.Mib.GetByIid("1.3.6.1.2.1.1.9.0"));
				// CreateVariable turns the enum name into the object's instance id by appending
				// .0.
				Assert.Equal("1.3.6.1.2.1.1.1.0", agent.Mib.CreateVariable(Node.sysDescr).Id);
				Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => agent.Mib.CreateVariable(Node.sysName));
			}
		}

		[Theory]
		[InlineData("md5des", "-a MD5 -A authpass4 -x DES -X privpass4 -l authPriv", AuthenticationProtocol.Md5, PrivacyProtocol.Des)]
		[InlineData("shaaes", "-a SHA -A authpass4 -x AES -X privpass4 -l authPriv", AuthenticationProtocol.Sha, PrivacyProtocol.Aes128)]
		[InlineData("md5auth", "-a MD5 -A authpass4 -l authNoPriv", AuthenticationProtocol.Md5, PrivacyProtocol.None)]
		public void AnswersSnmpV3User(string name, string options, AuthenticationProtocol auth, PrivacyProtocol priv)
		{
			using (Agent agent = StartAgent(22172))
			{
				// Users are keyed by name on the authoritative engine, and the authNoPriv user
				// gets an empty privacy password.
				agent.Security.AuthoritativeEngine.Users.Add(name, new User(name, "authpass4", auth, priv == PrivacyProtocol.None ? "" : "privpass4", priv));
				Assert.Contains("\"Briderix test agent\"", host.Tool("snmpget", "-v3 -u " + name + " " + options + " 127.0.0.1:22172 1.3.6.1.2.1.1.1.0"));
				// Swapping only the authentication password must make the agent reject the
				// request.
				Assert.Contains("Authentication failure", host.Tool("snmpget", "-v3 -u " + name + " " + options.Replace("authpass4", "wrongpass1") + " 127.0.0.1:22172 1.3.6.1.2.1.1.1.0"));
			}
		}
	}
}
