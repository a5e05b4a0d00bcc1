/*
 * Checks SNMP notifications in both directions: a Manager receives v1, v2c and v3 traps and
 * informs sent by net-snmp's command-line tools through the shared snmpd fixture, and an Agent
 * sends traps and an inform to a Manager. Each test starts its own Manager on a loopback port, and
 * its callback answers each request and queues every message. Next takes one queued message within
 * five seconds and checks its type. SNMPv3 users must be registered on the receiving Manager
 * before anything is sent, because the receiver needs the user to check and decrypt the message.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Briderix.Snmp;
using Briderix.Snmp.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
	/// <summary>
	/// The project's Manager receiving traps and informs from net-snmp's snmptrap and snmpinform, and sending
	/// traps and informs to a Manager.
	/// </summary>
	[Collection("snmpd")]
	public class NotificationTests
	{
		/// <summary>
		/// LinkDown is the standard linkDown notification OID. Enterprise is the OID of the test
		/// MIB module.
		/// </summary>
		const string Enterprise = "1.3.6.1.4.1.99999", LinkDown = "1.3.6.1.6.3.1.1.5.3";
		readonly NetSnmp host;

		public NotificationTests(NetSnmp host)
		{
			this.host = host;
		}

		/// <summary>
		/// A Manager on 127.0.0.1:port that answers requests and hands every message to the queue.
		/// </summary>
		static Manager StartManager(int port, BlockingCollection<MessageBase> received)
		{
			Manager manager = new Manager();
			// The response is sent before the message is queued, so the sender's wait for an
			// answer can end even when the test never reads that message.
			manager.Start((m, message, state) =>
			{
				// An inform is answered; so is the SNMPv3 discovery request before it (with a report).
				if (message is RequestMessage)
					m.Send(m.CreateResponse((RequestMessage)message), message.Origin);
				received.Add(message);
			}, new IPEndPoint(IPAddress.Loopback, port), false, null);
			return manager;
		}

		static T Next<T>(BlockingCollection<MessageBase> received) where T : MessageBase
		{
			MessageBase message;
			// TryTake waits up to 5000 ms, and a timeout fails with "nothing received".
			Assert.True(received.TryTake(out message, 5000), "nothing received");
			return Assert.IsAssignableFrom<T>(message);
		}

		[Fact]
		public void ReceivesTrapsAndAnswersInformsFromNetSnmp()
		{
			var received = new BlockingCollection<MessageBase>();
			using (Manager manager = StartManager(22181, received))
			{
				// A v3 trap comes from an authoritative sender, so its user goes in TrapUsers. For
				// a v3 inform the receiver is authoritative, so "informer" is added to the
				// receiver's own engine users.
				manager.Security.TrapUsers.Add(new User("trapper", "authpass5", AuthenticationProtocol.Sha, "privpass5", PrivacyProtocol.Aes128));
				manager.Security.AuthoritativeEngine.Users.Add("informer", new User("informer", "authpass6", AuthenticationProtocol.Md5, "privpass6", PrivacyProtocol.Des));
				// Destination, then an empty uptime argument, which lets the tool supply the
				// uptime itself.
				const string at = " 127.0.0.1:22181 \"\" ";

				// The SNMPv1 arguments give the enterprise, the agent address, generic trap 6,
				// specific trap 17 and an empty uptime, then one string varbind.
				host.Tool("snmptrap", "-v1 -c public 127.0.0.1:22181 " + Enterprise + " 127.0.0.1 6 17 \"\" " + Enterprise + ".2 s one");
				Trap1Message trap1 = Next<Trap1Message>(received);
				Assert.Equal(new object[] { 6, 17, Enterprise, "one" }, new object[] { trap1.GenericTrap, trap1.SpecificTrap, trap1.Enterprise, trap1.Variables[0].Value.ToString() });

				host.Tool("snmptrap", "-v2c -c public" + at + LinkDown + " " + Enterprise + ".2 s two");
				Trap2Message trap2 = Next<Trap2Message>(received);
				Assert.Equal(LinkDown, trap2.Oid);
				Assert.Equal("two", trap2.Variables[0].Value.ToString());

				// -e sets the sender's engine id, the authoritative one for a trap; the SHA and
				// AES credentials match the TrapUsers entry added above.
				host.Tool("snmptrap", "-v3 -e 0x8000ffff01 -u trapper -a SHA -A authpass5 -x AES -X privpass5 -l authPriv" + at + LinkDown + " " + Enterprise + ".2 s three");
				trap2 = Next<Trap2Message>(received);
				Assert.Equal(new object[] { SnmpVersion.Three, SecurityLevel.AuthPriv, "three" }, new object[] { trap2.Version, trap2.Security.Level, trap2.Variables[0].Value.ToString() });

				// snmpinform prints nothing when the inform is acknowledged, so empty output means
				// the Manager's response arrived.
				Assert.Equal("", host.Tool("snmpinform", "-v2c -c public" + at + LinkDown + " " + Enterprise + ".2 s four").Trim());
				// An inform carries sysUpTime and snmpTrapOID as its first two varbinds, so the
				// test's string is at index 2.
				Assert.Equal("four", Next<InformMessage>(received).Variables[2].Value.ToString());

				Assert.Equal("", host.Tool("snmpinform", "-v3 -u informer -a MD5 -A authpass6 -x DES -X privpass6 -l authPriv" + at + LinkDown + " " + Enterprise + ".2 s five").Trim());
				MessageBase inform;
				// The v3 inform is preceded by a discovery exchange, so messages are skipped until
				// an InformMessage with no report flag arrives.
				do inform = Next<MessageBase>(received); while (!(inform is InformMessage) || ((InformMessage)inform).Security.ReportFlag != ReportType.None);
				Assert.Equal("five", inform.Variables[2].Value.ToString());
			}
		}

		[Fact]
		public void SendsTrapsAndInformToManager()
		{
			var received = new BlockingCollection<MessageBase>();
			IPEndPoint to = new IPEndPoint(IPAddress.Loopback, 22182);
			using (Manager receiver = StartManager(22182, received))
			using (Agent sender = new Agent())
			{
				// Port 0 takes an ephemeral local port.
				sender.Open(new IPEndPoint(IPAddress.Loopback, 0), false);
				// Both entities would otherwise have the default engine id, and the receiver would take itself to be the trap's authoritative engine.
				sender.Security = new SessionSecurity(Encoding.ASCII.GetBytes("sender-engine"));
				Trap1Message trap1 = new Trap1Message(6, 9, Enterprise, 1234);
				trap1.Variables.Add(new Variable(Enterprise + ".2", new OctetString("one")));
				sender.Send(trap1, to);
				Trap1Message got1 = Next<Trap1Message>(received);
				// The received agent address and uptime are asserted; the message's constructor
				// was given 1234, read back as a long.
				Assert.Equal(new object[] { 9, "127.0.0.1", 1234L, "one" }, new object[] { got1.SpecificTrap, got1.AgentAddress, got1.SysUpTime, got1.Variables[0].Value.ToString() });

				receiver.Security.TrapUsers.Add(new User("trapper", "authpass5", AuthenticationProtocol.Md5, "privpass5", PrivacyProtocol.Des));
				// The same trap goes out as v2c and then as v3 with the same user, and each must
				// arrive with its version kept.
				foreach (SnmpVersion version in new[] { SnmpVersion.Two, SnmpVersion.Three })
				{
					Trap2Message trap2 = new Trap2Message(LinkDown, "", 4321) { Version = version };
					trap2.Security.User = new User("trapper", "authpass5", AuthenticationProtocol.Md5, "privpass5", PrivacyProtocol.Des);
					trap2.Variables.Add(new Variable(Enterprise + ".2", new OctetString("two")));
					sender.Send(trap2, to);
					Trap2Message got2 = Next<Trap2Message>(received);
					Assert.Equal(new object[] { version, LinkDown, 4321L, "two" }, new object[] { got2.Version, got2.Oid, got2.SysUpTime, got2.Variables[0].Value.ToString() });
				}

				using (SnmpSocket socket = new SnmpSocket(sender))
				{
					InformMessage inform = new InformMessage();
					inform.Variables.Add(new Variable(StandardMessage.sysUpTimeOid + ".0", new TimeTicks(55)));
					inform.Variables.Add(new Variable("1.3.6.1.6.3.1.1.4.1.0", new Id(LinkDown)));
					inform.Variables.Add(new Variable(Enterprise + ".2", new OctetString("three")));
					// GetResponse blocks until the receiving Manager answers. The answer carries
					// the inform's request id and its varbinds.
					ResponseMessage response = socket.GetResponse(inform, to);
					Assert.Equal("three", Next<InformMessage>(received).Variables[2].Value.ToString());
					Assert.Equal(inform.Id, response.Id);
					Assert.Equal("three", response.Variables[2].Value.ToString());
				}
			}
		}
	}
}
