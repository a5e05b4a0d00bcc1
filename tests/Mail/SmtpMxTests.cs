using System.Linq;
using System.Net;
using Briderix.Mail;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Mail
{
	[Collection("smtp")]
	public class SmtpMxTests
	{
		readonly SmtpHosts hosts;

		public SmtpMxTests(SmtpHosts hosts)
		{
			this.hosts = hosts;
		}

		[Fact]
		public void SendsDirectToEachDomainsMxFoundThroughTheListedDnsServer()
		{
			// The MX lookup asks the first listed DNS server: dnsmasq, where example.test has its MX at
			// localhost and example.org at 127.0.0.2. The host given to the session is never used.
			var dns = new IPEndPoint(IPAddress.Loopback, SmtpHosts.Dns);
			new DnsServerLocator().Servers.Insert(0, dns);
			try
			{
				using (Smtp smtp = SmtpSendTests.Client(SmtpHosts.Plain))
				{
					smtp.Session.RemoteEndPoint = new IPEndPoint(IPAddress.Parse("192.0.2.1"), SmtpHosts.Plain);
					smtp.SendDirectToMx = true;
					SmtpResult result = smtp.Send("bob@example.test, carol@example.org", "alice@example.com", "Direct", "To the MX");
					Assert.Equal(new[] { "bob@example.test", "carol@example.org" }, result.Recipients.Select(r => r.Address.Address));
					Assert.All(result.Recipients, r => Assert.Equal(250, r.Response.Code));
					// One transaction for each domain, each at its own MX.
					Received first = hosts.Take(SmtpHosts.Plain), second = hosts.Take("mx2");
					Assert.Equal("bob@example.test", first.Envelope["to"]);
					Assert.Equal("carol@example.org", second.Envelope["to"]);
					Assert.Contains("To the MX", first.Content);
					Assert.Contains("To the MX", second.Content);
					smtp.Close();
				}
			}
			finally
			{
				new DnsServerLocator().Servers.Remove(dns);
			}
		}
	}
}
