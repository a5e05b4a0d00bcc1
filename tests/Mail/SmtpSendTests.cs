/*
 * Sends mail with the Smtp client to local test servers that the shared SmtpHosts fixture runs,
 * and checks what each server got through hosts.Take(port), which yields one received message's
 * envelope and content. Client sets up every client the same way: loopback address, TLS 1.2 only,
 * and a validation callback that accepts any server certificate, because the servers use
 * certificates made for the tests. The tests cover the send overloads and progress, STARTTLS and
 * implicit TLS, each login mechanism, failures that carry the server's reply, and background sends
 * through Start with events marshalled to a synchronizing object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Briderix.Mail;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// The "smtp" collection gives every test here the same SmtpHosts instance through the
	/// constructor, and xUnit does not run tests of one collection in parallel, so each Take
	/// returns the message the running test just sent.
	/// </summary>
	[Collection("smtp")]
	public class SmtpSendTests
	{
		readonly SmtpHosts hosts;

		public SmtpSendTests(SmtpHosts hosts)
		{
			this.hosts = hosts;
		}

		/// <summary>
		/// encrypt stays None for the plain server; the STARTTLS and implicit ports need
		/// Encrypt.Explicit and Encrypt.Implicit.
		/// </summary>
		internal static Smtp Client(int port, Encrypt encrypt = Encrypt.None)
		{
			var smtp = new Smtp();
			smtp.Session.RemoteEndPoint = new IPEndPoint("127.0.0.1", port);
			smtp.Session.Security.Encrypt = encrypt;
			smtp.Session.Security.Protocols = SslProtocols.Tls12;
			smtp.Session.Security.ValidationCallback = (sender, certificate, chain, errors) => true;
			return smtp;
		}

		[Fact]
		public void SendsEachFormReportsProgressAndEachRecipientsReply()
		{
			using (Smtp smtp = Client(SmtpHosts.Plain))
			{
				var progress = new List<SmtpProgressEventArgs>();
				smtp.Progress += (sender, e) => progress.Add(e);
				smtp.Connect();
				Assert.Contains("8BITMIME", smtp.Capabilities);

				var message = new MailMessage { From = "alice@example.com", To = "bob@example.com, nobody@example.com", Bcc = "hidden@example.com", Subject = "Hello", Text = "Line one" };
				SmtpResult result = smtp.Send(message);
				// The refused recipient is reported with the server's reply; the message goes to the others,
				// the Bcc recipient among them without a Bcc header.
				Assert.Equal(new[] { 250, 550, 250 }, result.Recipients.Select(r => r.Response.Code));
				// Recipients come back in To order and then Bcc, so index 1 is the second To
				// address, the one refused with 550.
				Assert.Equal("nobody@example.com", result.Recipients[1].Address.Address);
				Received got = hosts.Take(SmtpHosts.Plain);
				Assert.Equal("alice@example.com", got.Envelope["from"]);
				// The envelope lists the accepted recipients separated by spaces; the refused
				// address is left out.
				Assert.Equal("bob@example.com hidden@example.com", got.Envelope["to"]);
				Assert.DoesNotContain("hidden", got.Content);
				Assert.Contains("Subject: Hello\r\n", got.Content);
				Assert.Contains("\r\n\r\nLine one", got.Content);
				Assert.Same(message, progress.Last().Message);
				Assert.True(progress.Last().Final);
				// Position on the final event reaches SentLength, so progress counts the same
				// bytes the result reports.
				Assert.Equal(result.SentLength, progress.Last().Position);

				// The envelope given to the call wins over the message's headers.
				smtp.Send(message, "carol@example.com", "dave@example.com");
				got = hosts.Take(SmtpHosts.Plain);
				Assert.Equal("carol@example.com", got.Envelope["from"]);
				Assert.Equal("dave@example.com", got.Envelope["to"]);

				smtp.Send("erin@example.com", "alice@example.com", "Short", "Body text");
				got = hosts.Take(SmtpHosts.Plain);
				Assert.Equal("erin@example.com", got.Envelope["to"]);
				Assert.Contains("Subject: Short\r\n", got.Content);

				byte[] encoded = Encoding.ASCII.GetBytes("Subject: Encoded\r\n\r\nAs it is\r\n");
				// A stream is sent as content that is already encoded: no headers are added, and
				// SentLength equals the stream's length.
				result = smtp.Send(new MemoryStream(encoded), "alice@example.com", "frank@example.com");
				got = hosts.Take(SmtpHosts.Plain);
				Assert.Equal("frank@example.com", got.Envelope["to"]);
				Assert.StartsWith("Subject: Encoded\r\n\r\nAs it is\r\n", got.Content);
				// A send from a stream has no MailMessage, so progress reports a null Message.
				Assert.Null(progress.Last().Message);
				Assert.Equal(encoded.Length, result.SentLength);
				// Binary data needs the server's BINARYMIME, which aiosmtpd lacks; a value that names no bit width is refused.
				Assert.Throws<InvalidOperationException>(() => smtp.Send(new MemoryStream(encoded), "alice@example.com", "frank@example.com", TransferEncoding.Binary));
				Assert.Throws<ArgumentException>(() => smtp.Send(new MemoryStream(encoded), "alice@example.com", "frank@example.com", TransferEncoding.Base64));

				smtp.Close();
				Assert.Equal(ConnectionState.Closed, smtp.Connection.State);
			}
		}

		[Fact]
		public void SendsOverStartTlsAndImplicitTls()
		{
			// Each tuple pairs a server port with the Encrypt mode it needs: STARTTLS upgrades a
			// plain connection, and the implicit port uses TLS from the start.
			foreach (var (port, encrypt) in new[] { (SmtpHosts.StartTls, Encrypt.Explicit), (SmtpHosts.Implicit, Encrypt.Implicit) })
				using (Smtp smtp = Client(port, encrypt))
				{
					smtp.Connect();
					// With no username set, Authenticate still performs the STARTTLS upgrade in
					// explicit mode, so the secure state is checked after this call and not after
					// Connect.
					smtp.Authenticate();
					Assert.Equal(ConnectionState.ConnectedAndSecure, smtp.Connection.State);
					smtp.Send("bob@example.com", "alice@example.com", "Secret", "Over TLS");
					// The server records whether the session used TLS, as the string True.
					Assert.Equal("True", hosts.Take(port).Envelope["tls"]);
					smtp.Close();
				}
		}

		[Fact]
		public void LogsInWithEachMechanismAndAutoPicksFromTheOffer()
		{
			// Each entry holds the server port, the mechanism requested, and the mechanism the
			// server saw; Auto on the STARTTLS server ends up with CRAM-MD5.
			var logins = new[]
			{
				(SmtpHosts.StartTls, Authentication.Login, "LOGIN"), (SmtpHosts.StartTls, Authentication.Plain, "PLAIN"),
				(SmtpHosts.StartTls, Authentication.CramMD5, "CRAM-MD5"), (SmtpHosts.StartTls, Authentication.Auto, "CRAM-MD5"),
				// This server offers LOGIN and PLAIN only.
				(SmtpHosts.Implicit, Authentication.Auto, "LOGIN"),
			};
			foreach (var (port, authentication, used) in logins)
				using (Smtp smtp = Client(port, port == SmtpHosts.Implicit ? Encrypt.Implicit : Encrypt.Explicit))
				{
					smtp.Session.Username = SmtpHosts.User;
					smtp.Session.Password = SmtpHosts.Password;
					smtp.Session.Authentication = authentication;
					smtp.Connect();
					smtp.Authenticate();
					smtp.Send("bob@example.com", "alice@example.com", "Logged in", "Text");
					// The server records the mechanism followed by the login name.
					Assert.Equal(used + " alice", hosts.Take(port).Envelope["auth"]);
					smtp.Close();
				}
		}

		[Fact]
		public void RefusedStartTlsAndWrongPasswordFailWithTheServersReply()
		{
			using (Smtp smtp = Client(SmtpHosts.Plain, Encrypt.Explicit))
			{
				smtp.Connect();
				// The plain server refuses STARTTLS with 454; Authenticate throws with that reply
				// in its message, and the client then closes the connection.
				var e = Assert.Throws<ProtocolException>(() => smtp.Authenticate());
				Assert.StartsWith("Unexpected response to the request STARTTLS: 454 TLS not available", e.Message);
				Assert.Equal(ConnectionState.Closed, smtp.Connection.State);
			}
			using (Smtp smtp = Client(SmtpHosts.StartTls, Encrypt.Explicit))
			{
				smtp.Session.Username = SmtpHosts.User;
				smtp.Session.Password = "wrong";
				smtp.Session.Authentication = Authentication.Plain;
				smtp.Connect();
				var e = Assert.Throws<ProtocolException>(() => smtp.Authenticate());
				Assert.StartsWith("Authentication failed: 535", e.Message);
				smtp.Close();
			}
		}

		[Fact]
		public void StartSendsOnAWorkerAndMarshalsProgressAndErrorsToTheSynchronizingObject()
		{
			// SyncTarget counts the calls marshalled to it and says whether code is running on its
			// own thread; each handler records that flag so every event can be checked.
			var target = new SyncTarget();
			using (Smtp smtp = Client(SmtpHosts.Plain))
			using (var done = new SemaphoreSlim(0))
			{
				smtp.SynchronizingObject = target;
				var onTarget = new List<bool>();
				Exception error = null;
				// The semaphore is released once for each send: by the Final progress event on
				// success, or by the Error event on failure.
				smtp.Progress += (sender, e) =>
				{
					onTarget.Add(target.OnTargetThread);
					if (e.Final)
						done.Release();
				};
				smtp.Error += (sender, e) =>
				{
					onTarget.Add(target.OnTargetThread);
					error = e.GetException();
					done.Release();
				};

				// Start runs the delegate on a worker with the message as its state, and returns
				// before the send finishes.
				smtp.Start(state => smtp.Send((MailMessage)state), new MailMessage { From = "alice@example.com", To = "bob@example.com", Subject = "Worker", Text = "Sent in the background" });
				Assert.True(done.Wait(20000));
				Assert.Equal("bob@example.com", hosts.Take(SmtpHosts.Plain).Envelope["to"]);

				// The only recipient is refused, so DATA fails on the worker: the Error event reports it.
				smtp.Start(state => smtp.Send("nobody@example.com", "alice@example.com", "Refused", "Text"), null);
				Assert.True(done.Wait(20000));
				Assert.IsType<ProtocolException>(error);
				// With no accepted recipient the server answers DATA with 503, and the worker's
				// ProtocolException carries that reply.
				Assert.Contains("503", error.Message);
				Assert.All(onTarget, Assert.True);
				// Equal counts show that every event reached the handlers through the target and
				// that none was raised directly on the worker.
				Assert.Equal(onTarget.Count, target.Calls);
				smtp.Close();
			}
		}
	}
}
