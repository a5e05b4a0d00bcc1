/*
 * Checks the client side against the shared snmpd fixture: get, getnext, set and getbulk requests
 * answered synchronously, through a callback and through a task, v3 gets for each user in the
 * fixture config, subtree walks and table reads, and worker events raised on a chosen thread.
 * Expected values come from the same agent through net-snmp's tools, so the tests do not depend on
 * what the host reports. Request builds every message, with one unset Variable for each id.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Briderix.Snmp;
using Briderix.Snmp.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
	/// <summary>
	/// The project as a manager, asking Debian's snmpd.
	/// </summary>
	[Collection("snmpd")]
	public class RequestTests
	{
		const string SysDescr = "1.3.6.1.2.1.1.1.0", SysContact = "1.3.6.1.2.1.1.4.0", IfTable = "1.3.6.1.2.1.2.2";
		static readonly IPEndPoint Agent = new IPEndPoint(IPAddress.Loopback, NetSnmp.AgentPort);
		readonly NetSnmp host;

		public RequestTests(NetSnmp host)
		{
			this.host = host;
		}

		/// <summary>
		/// Any request type with a parameterless constructor works; the type parameter picks get,
		/// getnext, set or getbulk.
		/// </summary>
		static T Request<T>(SnmpVersion version, string community, params string[] ids) where T : RequestMessage, new()
		{
			T request = new T() { Version = version, Community = community };
			foreach (string id in ids)
				request.Variables.Add(new Variable(id));
			return request;
		}

		[Fact]
		public async Task GetsGetNextsSetsAndGetBulksSynchronouslyAndAsynchronously()
		{
			using (SnmpSocket socket = new SnmpSocket(new Manager()))
			{
				ResponseMessage get = socket.GetResponse(Request<GetMessage>(SnmpVersion.One, "public", SysDescr), Agent);
				// -Oqv makes snmpget print only the value; the surrounding quotes are trimmed
				// before comparing.
				Assert.Equal(host.Tool("snmpget", "-Oqv -v2c -c public 127.0.0.1:" + NetSnmp.AgentPort + " " + SysDescr).Trim().Trim('"'), get.Variables[0].Value.ToString());

				ResponseMessage next = socket.GetResponse(Request<GetNextMessage>(SnmpVersion.Two, "public", SysDescr), Agent, 1);
				// GetNext on sysDescr.0 returns the next object, sysObjectID.0.
				Assert.Equal("1.3.6.1.2.1.1.2.0", next.Variables[0].Id);

				// A fresh random contact shows that the set took effect rather than an old value
				// being read.
				string contact = "ops-" + Guid.NewGuid().ToString("N").Substring(0, 8);
				SetMessage set = Request<SetMessage>(SnmpVersion.Two, "private");
				set.Variables.Add(new Variable(SysContact, new OctetString(contact)));
				Assert.Equal(ErrorStatus.NoError, socket.GetResponse(set, Agent).ErrorStatus);
				Assert.Contains(contact, host.Tool("snmpget", "-v2c -c public 127.0.0.1:" + NetSnmp.AgentPort + " " + SysContact));

				GetBulkMessage bulk = Request<GetBulkMessage>(SnmpVersion.Two, "public", "1.3.6.1.2.1.1");
				bulk.NonRepeaters = 0;
				bulk.Repetitions = 3;
				// With no non-repeaters and three repetitions from the system subtree, the answer
				// is its first three objects: sysDescr, sysObjectID and sysUpTime.
				Assert.Equal(new[] { "1.3.6.1.2.1.1.1.0", "1.3.6.1.2.1.1.2.0", "1.3.6.1.2.1.1.3.0" }, socket.GetResponse(bulk, Agent).Variables.Cast<Variable>().Select(v => v.Id));
			}

			using (SnmpSocket socket = new SnmpSocket(new Manager()))
			{
				var done = new TaskCompletionSource<ResponseMessage>();
				// The callback receives either an error or a response, and the
				// TaskCompletionSource turns either into the awaited task's result.
				socket.GetResponseAsync(Request<GetMessage>(SnmpVersion.Two, "private", SysContact), Agent, 2000, 1, (request, response, error, state) =>
				{
					if (error != null) done.SetException(error); else done.SetResult(response);
				}, null);
				// This reads back the contact set in the first block, so it depends on that block
				// running first.
				Assert.StartsWith("ops-", (await done.Task).Variables[0].Value.ToString());
			}
			using (SnmpSocket socket = new SnmpSocket(new Manager()))
			{
				ResponseMessage response = await socket.GetResponseTaskAsync(Request<GetNextMessage>(SnmpVersion.Two, "public", SysContact), Agent, 2000, 1);
				// The next object after sysContact.0 is sysName.0.
				Assert.Equal("1.3.6.1.2.1.1.5.0", response.Variables[0].Id);
			}
		}

		[Theory]
		[InlineData("md5auth", "authpass1", AuthenticationProtocol.Md5, "", PrivacyProtocol.None)]
		[InlineData("md5des", "authpass2", AuthenticationProtocol.Md5, "privpass2", PrivacyProtocol.Des)]
		[InlineData("shaauth", "authpass3", AuthenticationProtocol.Sha, "", PrivacyProtocol.None)]
		[InlineData("shaaes", "authpass4", AuthenticationProtocol.Sha, "privpass4", PrivacyProtocol.Aes128)]
		public void GetsWithSnmpV3User(string name, string authPassword, AuthenticationProtocol auth, string privPassword, PrivacyProtocol priv)
		{
			using (SnmpSocket socket = new SnmpSocket(new Manager()))
			{
				// Version 3 carries no community; the user set next supplies the security.
				GetMessage get = Request<GetMessage>(SnmpVersion.Three, null, SysDescr, "1.3.6.1.2.1.1.5.0");
				get.Security.User = new User(name, authPassword, auth, privPassword, priv);
				ResponseMessage response = socket.GetResponse(get, Agent);
				Assert.IsNotType<ReportMessage>(response);
				// The response's security level follows the user: AuthOnly without a privacy
				// protocol and AuthPriv with one.
				Assert.Equal(priv == PrivacyProtocol.None ? SecurityLevel.AuthOnly : SecurityLevel.AuthPriv, response.Security.Level);
				// The second varbind, sysName, is compared with what the v2c tool reads.
				Assert.Equal(host.Tool("snmpget", "-Oqv -v2c -c public 127.0.0.1:" + NetSnmp.AgentPort + " 1.3.6.1.2.1.1.5.0").Trim().Trim('"'), response.Variables[1].Value.ToString());
			}
		}

		[Fact]
		public void WalksSubtreeWithGetNextAndGetBulkAndReadsTable()
		{
			using (SnmpSocket socket = new SnmpSocket(new Manager()))
			{
				// The walk from next and the one from bulk must return the same keys.
				VariableList next = socket.Walk(IfTable, SnmpVersion.Two, "public", null, Agent, 1);
				VariableList bulk = socket.Walk(IfTable, SnmpVersion.Two, "public", null, Agent, 1, 7);
				// -Ox: net-snmp shows each octet string in hex on one line, whatever bytes a MAC address holds (0x0a among printable ones would break a text one).
				Assert.Equal(host.Tool("snmpwalk", "-Ox -v2c -c public 127.0.0.1:" + NetSnmp.AgentPort + " " + IfTable).Trim().Split('\n').Length, next.Count);
				Assert.Equal(next.Keys, bulk.Keys);
				// Index 1 of ifDescr (column 2 of the ifEntry) is the loopback interface, "lo".
				Assert.Equal("lo", bulk[IfTable + ".1.2.1"].Value.ToString());

				Variable[,] table = socket.GetTable(IfTable, SnmpVersion.One, "public", null, Agent, 0);
				// The row count equals the number of ifIndex entries (column 1) in the walk.
				Assert.Equal(next.Keys.Count(k => k.StartsWith(IfTable + ".1.1.")), table.GetLength(0));
				// Row 0, column 1 is ifDescr for the first interface, so column 0 holds ifIndex.
				Assert.Equal(IfTable + ".1.2.1", table[0, 1].Id);
			}
		}

		[Fact]
		public void RunsWorkerAndMarshalsLogMessageAndErrorEvents()
		{
			Manager manager = new Manager();
			SyncTarget target = new SyncTarget();
			// Events are raised through SynchronizingObject; each handler checks that it runs on
			// the target's thread.
			manager.SynchronizingObject = target;
			int logs = 0, foreign = 0;
			MessageEventArgs message = null;
			Exception error = null;
			var failed = new ManualResetEventSlim();
			// foreign counts events raised on any other thread and must stay zero.
			manager.Log += (s, e) => { if (target.OnTargetThread) logs++; else foreign++; };
			manager.Message += (s, e) => { if (target.OnTargetThread) message = e; else foreign++; };
			manager.Error += (s, e) => { if (!target.OnTargetThread) foreign++; error = e.GetException(); failed.Set(); };

			// The worker gets the socket and the state "job 1". It marshals the response as a
			// Message event and then throws, which should raise Error.
			manager.Start((socket, state) =>
			{
				ResponseMessage response = socket.GetResponse(Request<GetMessage>(SnmpVersion.Two, "public", SysDescr), Agent);
				manager.Marshal(new MessageBase[] { response }, "answered", state);
				throw new InvalidOperationException("worker done");
			}, "job 1");

			// Error is the last event, so waiting for it means the other events have been raised.
			Assert.True(failed.Wait(5000));
			Assert.Equal("worker done", error.Message);
			Assert.Equal(new object[] { "answered", "job 1", 2, 0 }, new object[] { message.Message, message.UserState, logs, foreign });
			Assert.IsType<ResponseMessage>(message.Messages[0]);
		}
	}
}
