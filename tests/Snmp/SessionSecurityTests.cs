/*
 * Checks that a SessionSecurity saved and loaded with BinaryFormatter keeps its own engine's
 * users, its cached remote engines and its trap users. It also checks that the local engine time
 * keeps counting from the saved value across the round trip.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Briderix.Snmp;
using Xunit;

namespace Briderix.Tests.Snmp
{
	public class SessionSecurityTests
	{
		/// <summary>
		/// The program saves an entity's SessionSecurity with BinaryFormatter and loads it at the next start.
		/// </summary>
		[Fact]
		public void SurvivesBinaryFormatterRoundTripWithEngineTimeRunningOn()
		{
			SessionSecurity saved = new SessionSecurity(Encoding.ASCII.GetBytes("saved-engine"));
			saved.AuthoritativeEngine.Users.Add("ops", new User("ops", "authpass1", AuthenticationProtocol.Sha, "privpass1", PrivacyProtocol.Aes128));
			saved.AuthoritativeEngine.Time = 1000;
			saved.EngineCache[new IPEndPoint(IPAddress.Parse("127.0.0.1"), 161)] = new Engine(new byte[] { 1, 2 }, 7, 50);
			saved.TrapUsers.Add(new User("trapper", "authpass2", AuthenticationProtocol.Md5));
			// Adding a second user under an existing name throws, just as adding a duplicate key
			// to a dictionary does.
			Assert.Throws<ArgumentException>(() => saved.AuthoritativeEngine.Users.Add("ops", new User("ops")));

			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, saved);
			stream.Position = 0;
			SessionSecurity loaded = (SessionSecurity)new BinaryFormatter().Deserialize(stream);

			Assert.Equal(PrivacyProtocol.Aes128, loaded.AuthoritativeEngine.Users["ops"].PrivacyProtocol);
			// The loaded time is the saved 1000 plus the seconds that have passed, so the range
			// allows up to two.
			Assert.InRange(loaded.AuthoritativeEngine.Time, 1000, 1002);
			Engine remote;
			Assert.True(loaded.EngineCache.TryGetValue(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 161), out remote));
			Assert.Equal(7, remote.Boots);
			// The trap user is found by name when an empty engine id is given.
			Assert.Equal("trapper", loaded.TrapUsers.FindUser(new byte[0], "trapper").Name);
		}
	}
}
