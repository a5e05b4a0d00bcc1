using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Briderix.Tests.Sockets;
using Xunit;

namespace Briderix.Tests.Snmp
{
	/// <summary>
	/// Debian's net-snmp: an snmpd on 127.0.0.1:22161 with a test config in a temp dir (v1/v2c communities
	/// public/private, v3 users with MD5/SHA and DES/AES), and the snmp command-line tools run with the same
	/// private config and persistent dir.
	/// </summary>
	public sealed class NetSnmp : IDisposable
	{
		public const int AgentPort = 22161;
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "briderix-snmp-" + Guid.NewGuid().ToString("N"));
		readonly Process snmpd;

		public NetSnmp()
		{
			Directory.CreateDirectory(Dir);
			string conf = Path.Combine(Dir, "snmpd.conf");
			File.WriteAllText(conf, "[snmp] persistentDir " + Dir + "\n" +
				"rocommunity public 127.0.0.1\nrwcommunity private 127.0.0.1\n" +
				"createUser md5auth MD5 authpass1\ncreateUser md5des MD5 authpass2 DES privpass2\n" +
				"createUser shaauth SHA authpass3\ncreateUser shaaes SHA authpass4 AES privpass4\n" +
				"rwuser md5auth auth\nrwuser md5des priv\nrwuser shaauth auth\nrwuser shaaes priv\n");
			snmpd = Start("/usr/sbin/snmpd", "-f -Lo -C -c " + conf + " udp:127.0.0.1:" + AgentPort);
			for (int i = 0; i < 50; i++)
			{
				if (Tool("snmpget", "-v2c -c public 127.0.0.1:" + AgentPort + " 1.3.6.1.2.1.1.3.0").Contains("1.3.6.1.2.1.1.3.0"))
					return;
				Thread.Sleep(100);
			}
			throw new InvalidOperationException("snmpd did not answer on port " + AgentPort);
		}

		/// <summary>
		/// Starts a net-snmp program with this private config and persistent dir; its output is collected.
		/// </summary>
		public Process Start(string program, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables["SNMPCONFPATH"] = Dir;
			info.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = Dir;
			info.EnvironmentVariables["MIBS"] = "";
			info.EnvironmentVariables["MIBDIRS"] = Dir;
			Process p = Process.Start(info);
			p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
			p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			return p;
		}

		/// <summary>
		/// Everything the started programs printed.
		/// </summary>
		public readonly List<string> Output = new List<string>();

		/// <summary>
		/// Runs an snmp tool (numeric OIDs, 1 s timeout, one retry) and returns what it printed.
		/// </summary>
		public string Tool(string tool, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("/usr/bin/" + tool, "-On -t 1 -r 1 " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables["SNMPCONFPATH"] = Dir;
			info.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = Dir;
			info.EnvironmentVariables["MIBS"] = "";
			info.EnvironmentVariables["MIBDIRS"] = Dir;
			using (Process p = Process.Start(info))
			{
				var error = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output + error.Result;
			}
		}

		public void Dispose()
		{
			Host.Stop(snmpd);
			snmpd.Dispose();
			try { Directory.Delete(Dir, true); } catch (IOException) { }
		}
	}

	[CollectionDefinition("snmpd")]
	public class NetSnmpCollection : ICollectionFixture<NetSnmp> { }
}
