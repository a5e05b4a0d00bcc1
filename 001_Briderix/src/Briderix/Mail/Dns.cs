/*
 * Resolves mail exchangers, host addresses and reverse names by sending one hand-built DNS query
 * per call over UDP and parsing the reply. DnsClient binds its own UDP socket and reads the
 * default server from the DnsServerLocator it was given. Each public lookup goes through Resolve,
 * which builds a DnsMessage, sends its ToBytes output and waits for the matching reply. The reply
 * is handed to a fresh DnsMessage whose ParseResponse uses DnsRecord to decode each answer.
 * ParseResponse then returns an MxHostEntry array or an IPHostEntry, depending on the question
 * type echoed in the reply.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;

using System.Collections.Generic;

using System.Net;
using System.Net.Sockets;
using System.Text;


namespace Briderix.Mail {

   /// <summary>
   /// One mail exchanger from an MX answer: the exchange host name and its preference, where lower
   /// values sort first.
   /// </summary>
   internal class MxHostEntry {

      public readonly int Preference;
      public readonly string HostName;

      public MxHostEntry(string hostName, int preference) {
         this.HostName = hostName;
         this.Preference = preference;
      }
   }

   
   //Sends queries to a DNS server and interprets its responses
   internal class DnsClient {

      /// <summary>
      /// Source of default servers; the overloads without an endpoint always query Servers[0].
      /// </summary>
      readonly DnsServerLocator _netConfig;

      /// <summary>
      /// UDP socket bound in the constructor and reused for every query; replies are read from it
      /// until the transaction ID matches.
      /// </summary>
      public readonly Socket Socket;

      /// <summary>
      /// The SocketPermission assertion is wrapped in a try/catch that ignores any failure, so
      /// construction goes on to create the socket. The 1000 ms receive timeout bounds each
      /// ReceiveFrom call and also sets the overall deadline used by Resolve.
      /// </summary>
      [SecuritySafeCritical]
      public DnsClient(DnsServerLocator parent, IPEndPoint localEndPoint) {

         try {
            new SocketPermission(PermissionState.Unrestricted).Assert();
         }
         catch {
         }

         _netConfig = parent;

         Socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
         Socket.Bind(localEndPoint);
         Socket.ReceiveTimeout = 1000;
      }

      public MxHostEntry[] GetMxHostEntries(string emailAddress) {
         // Goes through Resolve, which strips anything up to and including '@' before the MX
         // query, so a full mail address or a bare domain both work.
         return GetMxHostEntries(emailAddress, _netConfig.Servers[0]);
      }

      public MxHostEntry[] GetMxHostEntries(string emailAddress, IPEndPoint remoteEndPoint) {
         // The socket address family of the server is passed as Family, but for MX queries Family
         // only sets the IPv6 flag, which ToBytes uses only when sizing PTR queries.
         return Resolve(DnsRecordType.MX, remoteEndPoint, emailAddress, remoteEndPoint.AddressFamily) as MxHostEntry[];
      }

      public IPHostEntry GetHostEntry(string hostNameOrAddress) {
         return GetHostEntry(hostNameOrAddress, _netConfig.Servers[0]);
      }

      public IPHostEntry GetHostEntry(string hostNameOrAddress, IPEndPoint remoteEndPoint) {

         IPAddress address;
         // A literal IPv4 or IPv6 address becomes a reverse (PTR) lookup; its family decides
         // whether the query name is built under in-addr.arpa or ip6.arpa.
         if (IPAddress.TryParse(hostNameOrAddress, out address)) {
            return Resolve(DnsRecordType.PTR, remoteEndPoint, hostNameOrAddress, address.AddressFamily) as IPHostEntry;
         }

         IPHostEntry result = null;
         List<string> aliases = new List<string>();
         List<IPAddress> list = new List<IPAddress>();

         // The A query runs outside the try block, so a failure here propagates at once and the
         // AAAA query is never sent.
         IPHostEntry e4 = Resolve(DnsRecordType.A, remoteEndPoint, hostNameOrAddress, AddressFamily.InterNetwork) as IPHostEntry;

         // The loop body runs at most once: only when e4 is non-null, because the step expression
         // sets n to null.
         for (IPHostEntry n = e4; n != null; n = null) {

            aliases.AddRange(n.Aliases);
            list.AddRange(n.AddressList);
         }

         IPHostEntry e6 = null;

         try {
            e6 = Resolve(DnsRecordType.AAAA, remoteEndPoint, hostNameOrAddress, AddressFamily.InterNetworkV6) as IPHostEntry;

            if (e6 != null) {
               aliases.AddRange(e6.Aliases);
               list.AddRange(e6.AddressList);
            }
         }
         catch {
            // A failing AAAA lookup is ignored when the A lookup already produced addresses or
            // aliases. It is rethrown only when there is nothing to return.
            if (aliases.Count == 0 && list.Count == 0) {
               throw;
            }
         }

         result = new IPHostEntry();
         // The host name comes from the A result if there is one, otherwise from the AAAA result,
         // otherwise it is empty.
         result.HostName = (e4 != null) ? e4.HostName : (e6 != null) ? e6.HostName : string.Empty;
         result.AddressList = list.ToArray();
         result.Aliases = aliases.ToArray();

         return result;
      }

      //Sends a query to the server and parses the response
      [SecuritySafeCritical]
      private object Resolve(DnsRecordType Type, IPEndPoint RemoteEndPoint, string Request, AddressFamily Family) {
         
         // Permission failures are ignored, as in the constructor.
         try {
            new SocketPermission(PermissionState.Unrestricted).Assert();
         }
         catch {
         }

         if (Type == DnsRecordType.MX) {

            //Strip username@
            int index = Request.IndexOf('@');
            if (index != -1) {
               Request = Request.Substring(index + 1);
            }
         }

         DnsMessage Question = new DnsMessage();
         byte[] idBytes = new byte[2];
         // The transaction ID comes from two cryptographically random bytes combined big-endian
         // into a value in the range 0–65535. Replies are matched against it below.
         RandomNumberGenerator.Create().GetBytes(idBytes);
         Question.Id = (idBytes[0] << 8) | idBytes[1];
         Question.Request = Request;
         Question.RecursionDesired = true;
         Question.Type = Type;
         Question.IPv6 = (Family == AddressFamily.InterNetworkV6);

         // 512 bytes is the classic UDP DNS message size; every offset parsed later indexes into
         // this buffer.
         byte[] MessageRecieved = new byte[512];
         EndPoint endPoint = new IPEndPoint(new IPAddress(0), 0);

         Socket.SendTo(Question.ToBytes(), RemoteEndPoint);
         // Environment.TickCount wraps around, so the check below compares by subtraction
         // (TickCount - deadline >= 0), which stays correct across the wrap.
         int deadline = Environment.TickCount + Socket.ReceiveTimeout;
         try {
            while (true) {
               Socket.ReceiveFrom(MessageRecieved, ref endPoint);
               // Datagrams from other endpoints or with a different ID are discarded and the loop
               // keeps reading. Only the first two bytes are compared against the high and low
               // bytes of Question.Id.
               if (RemoteEndPoint.Equals(endPoint) && MessageRecieved[0] == (byte) (Question.Id >> 8) && MessageRecieved[1] == (byte) Question.Id) {
                  break;
               }
               if (Environment.TickCount - deadline >= 0) {
                  // The deadline is checked only after a non-matching datagram. A silent server
                  // instead makes ReceiveFrom throw once its own timeout expires.
                  throw new SocketException((int) SocketError.TimedOut);
               }
            }
         }
         catch (Exception e) {
            // Timeouts, socket errors and the explicit timeout above all reach the caller as
            // IOException with the original as inner exception.
            throw new IOException(strings.DnsException, e);
         }

         DnsMessage Response = new DnsMessage();

         // The stripped query name is passed along, so A and AAAA results use it as the default
         // HostName.
         return Response.ParseResponse(Request, MessageRecieved);
      }

      /// <summary>
      /// Values are the standard DNS TYPE codes (Canonical is CNAME). Each fits in one byte, and
      /// only the low byte of the two-byte TYPE field is written and read.
      /// </summary>
      private enum DnsRecordType {

         A = 1,
         Canonical = 5,
         PTR = 12,
         MX = 15,
         AAAA = 28
      }

      /// <summary>
      /// Used in two ways: Resolve fills Id, Request, Type and the flags, then calls ToBytes to
      /// produce a query. A fresh instance's ParseResponse instead fills the same fields from a
      /// reply and decodes its answers.
      /// </summary>
      private class DnsMessage {

         internal int Id;

         internal DnsRecordType Type;

         internal string Request;
         internal bool RecursionDesired;
         internal bool Truncated;
         internal bool AuthoritativeAnswer;
         internal bool IPv6;
         /// <summary>
         /// Kept unshifted in bit positions 0x78 of header byte 2, both when written by ToBytes and
         /// when read by ParseResponse.
         /// </summary>
         internal Byte OpCode;
         internal bool Response;
         internal Byte Result;
         internal bool RecursionAvailable;

         internal int NSCount;
         internal int AdditionalCount;

         /// <summary>
         /// Both suffixes start with a dot so they can be appended directly to a dotted name.
         /// </summary>
         const string InAddrArpa = ".in-addr.arpa";
         const string Ip6Arpa = ".ip6.arpa";

         internal byte[] ToBytes() {

            // Size is header (12) + encoded name + QTYPE/QCLASS (4). A dotted name of length n
            // encodes to n+2 bytes, hence n+18. For "example.com" (11 chars) that is 29 bytes. A
            // reverse IPv6 name is always 32 nibble labels (64 bytes) plus "ip6" and "arpa" labels
            // and the terminator: 81 + 9 = 90.
            byte[] Request = new byte[0];
            switch (Type) {

               case DnsRecordType.PTR:
                  if (IPv6) {
                     Request = new byte[81 + Ip6Arpa.Length];
                  }
                  else {
                     Request = new byte[this.Request.Length + 18 + InAddrArpa.Length];
                  }
                  break;
               default:
                  Request = new byte[this.Request.Length + 18];
                  break;
            }

            Request[0] = (byte) (Id >> 8);
            Request[1] = (byte) Id;

            if (RecursionDesired) {
               Request[2] |= 0x01;
            }
            else {
               Request[2] &= 254;
            }

            if (Truncated) {
               Request[2] |= 0x02;
            }
            else {
               Request[2] &= 253;
            }

            if (AuthoritativeAnswer) {
               Request[2] |= 0x04;
            }
            else {
               Request[2] &= 251;
            }

            // Clears the four opcode bits (0x78) before ORing in OpCode; the surrounding flag bits
            // are kept.
            Request[2] &= 0x87;
            Request[2] |= OpCode;

            if (Response) {
               Request[2] |= 0x80;
            }
            else {
               Request[2] &= 127;
            }

            Request[3] &= 0xF0;
            Request[3] |= Result;

            if (RecursionAvailable) {
               Request[3] |= 0x80;
            }
            else {
               Request[3] &= 127;
            }

            // Question count is fixed at one and answer count at zero, which ParseResponse relies
            // on when it skips exactly one question.
            Request[4] = 0x00;
            Request[5] = 0x01;

            Request[6] = 0x00;
            Request[7] = 0x00;

            Request[8] = (byte) (NSCount >> 8);
            Request[9] = (byte) NSCount;

            Request[10] = (byte) (AdditionalCount >> 8);
            Request[11] = (byte) AdditionalCount;

            // Only the low bytes of QTYPE and QCLASS are written; class 1 is IN. The byte before
            // the type stays zero and ends the encoded name because new arrays start zeroed.
            Request[Request.Length - 3] = (byte) Type;
            Request[Request.Length - 1] = 0x01;

            string[] parts = null;
            switch (Type) {

               case DnsRecordType.A:
               case DnsRecordType.MX:
               case DnsRecordType.AAAA:
                  parts = this.Request.Split(".".ToCharArray());
                  break;
               case DnsRecordType.PTR:

                  if (IPv6) {
                     string convert = GetReverseDNSNames();
                     convert += Ip6Arpa;
                     parts = convert.Split(".".ToCharArray());
                  }
                  else {
                     string[] Splits = this.Request.Split(".".ToCharArray(), StringSplitOptions.None);
                     string convert = Splits[3] + "." + Splits[2] + "." + Splits[1] + "." + Splits[0] + InAddrArpa;
                     parts = convert.Split(".".ToCharArray());
                  }

                  break;
            }

            // Each label is written as a length byte followed by its characters cast to bytes,
            // starting right after the 12-byte header. The zero terminator and QTYPE/QCLASS were
            // already placed at the end.
            int i = 12;
            for (int curPart = 0; curPart < parts.Length; curPart++) {

               Request[i++] = (byte) parts[curPart].Length;

               string lpart = parts[curPart];
               for (int j = 0; j < lpart.Length; j++) {
                  char c = lpart[j];
                  Request[i++] = (byte) c;
               }
            }

            return Request;
         }

         /// <summary>
         /// Expands an IPv6 literal into reversed, dot-separated nibbles. For example,
         /// "2001:db8::1" splits into "2001", "db8", "", "1". "1" gives "1.0.0.0.", the empty part
         /// gives 8 - 3 = 5 groups of "0.0.0.0.", "db8" gives "8.b.d.0." and "2001" gives
         /// "1.0.0.2.", for 32 nibbles in all.
         /// </summary>
         string GetReverseDNSNames() {

            string[] Splits = Request.Split(":".ToCharArray(), StringSplitOptions.None);
            bool ZerosAdded = false;

            StringBuilder MetaDNS = new StringBuilder();
            for (int i = Splits.Length - 1; i > -1; i--) {

               if (String.IsNullOrEmpty(Splits[i])) {

                  //Count how many groups are zero
                  int Count = 0;
                  // A leading or trailing "::" yields two empty parts. The flag makes only the
                  // first empty part met add the missing zero groups; later ones add nothing.
                  if (!ZerosAdded) {
                     Count = 8;
                     foreach (string s in Splits) {
                        if (!String.IsNullOrEmpty(s)) {
                           Count--;
                        }
                     }
                     ZerosAdded = true;
                  }

                  for (int c = 0; c < Count; c++) {
                     MetaDNS.Append("0.0.0.0.");
                  }
               }
               else {

                  // Walks the group's hex digits from last to first and pads with "0" up to four
                  // nibbles, so "db8" yields 8, b, d, 0.
                  for (int j = 1; j < 5; j++) {

                     int digit = Splits[i].Length - j;

                     if (digit < 0) {
                        MetaDNS.Append("0");
                     }
                     else {
                        MetaDNS.Append(Splits[i][digit]);
                     }

                     MetaDNS.Append(".");
                  }
               }
            }

            if (MetaDNS[MetaDNS.Length - 1] == '.') {
               MetaDNS.Remove(MetaDNS.Length - 1, 1);
            }

            return MetaDNS.ToString();
         }

         /// <summary>
         /// Rebuilds an IPv6 literal from the labels of a reverse name by dropping the trailing
         /// "ip6" and "arpa" labels. It then reads the nibbles backwards, inserting ':' after every
         /// fourth, which turns 32 nibbles into 8 full groups such as "2001:0db8:…:0001".
         /// </summary>
         string GetReverseDNSNames(string[] Splits) {

            var ArpaLength = Ip6Arpa.Split(new Char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Length;

            int count = 0;
            StringBuilder MetaDNS = new StringBuilder();
            for (int i = Splits.Length - 1 - ArpaLength; i >= 0; i--) {

               MetaDNS.Append(Splits[i]);

               if (++count % 4 == 0) {
                  MetaDNS.Append(":");
               }
            }

            if (MetaDNS[MetaDNS.Length - 1] == ':') {
               MetaDNS.Remove(MetaDNS.Length - 1, 1);
            }

            return MetaDNS.ToString();
         }

         internal object ParseResponse(string Server, byte[] packet) {

            // The header is decoded bit for bit as ToBytes writes it. Result holds the response
            // code from the low four bits of byte 3.
            Id = (ushort) (256 * packet[0] + packet[1]);
            RecursionDesired = ((packet[2] & 0x01) == 0x01);
            Truncated = ((packet[2] & 0x02) == 0x02);
            AuthoritativeAnswer = ((packet[2] & 0x04) == 0x04);
            OpCode = (Byte) (packet[2] & 0x78);
            Response = ((packet[2] & 0x80) == 0x80);
            Result = (Byte) (packet[3] & 0x0F);
            RecursionAvailable = ((packet[3] & 0x80) == 0x80);

            // Despite its name, this is read from bytes 6–7, the answer count, and is passed to
            // the answer parsers as answerRRs.
            int QuestionsCount = (ushort) (packet[6] * 256 + packet[7]);
            NSCount = (ushort) (packet[8] * 256 + packet[9]);
            AdditionalCount = (ushort) (packet[10] * 256 + packet[11]);

            // Reads the echoed question name at offset 12. The offsets below assume it was sent
            // uncompressed as n+2 bytes: for "example.com" the QTYPE low byte is at 15 + 11 = 26
            // and the answers begin at 18 + 11 = 29.
            Request = DnsRecord.GetName(packet, 12, "");
            Type = (DnsRecordType) packet[15 + Request.Length];

            switch (Result) {

               case 0:
                  switch (Type) {
                     case DnsRecordType.A:
                     case DnsRecordType.AAAA:
                        return QuestionIPsResponse(QuestionsCount, Server, packet, 18 + Request.Length);
                     case DnsRecordType.PTR:
                        return QuestionServerResponse(QuestionsCount, packet, 18 + Request.Length);
                  }
                  // Any question type other than A, AAAA or PTR is parsed as MX.
                  return QuestionMxResponse(QuestionsCount, packet, 18 + Request.Length);
               case 1:
                  // A non-zero response code is reported as a SocketException. Code 3 (name error)
                  // and code 2 (server failure) each get their own error number; every other value
                  // shares one.
                  throw new SocketException(11003);
               case 2:
                  throw new SocketException(11002);
               case 3:
                  throw new SocketException(11001);
               case 4:
                  throw new SocketException(11003);
               default:
                  throw new SocketException(11003);
            }
         }

         private MxHostEntry[] QuestionMxResponse(int answerRRs, byte[] packet, int start) {

            // Every answer must be MX or a SocketException is thrown. Answers are sorted by
            // preference through DnsRecord.CompareTo, and zero answers give an empty array.
            List<DnsRecord> list = new List<DnsRecord>(answerRRs);

            int question = start;
            for (int i = 0; i < answerRRs; i++) {

               DnsRecord qa = new DnsRecord(packet, question);
               switch (qa.Type) {

                  case DnsRecordType.MX:
                     list.Add(qa);
                     break;

                  default:
                     throw new SocketException(11001);
               }
               // Length from DnsRecord moves the cursor to the next answer record.
               question += qa.Length;
            }

            list.Sort();
            MxHostEntry[] mxServers = new MxHostEntry[answerRRs];

            for (int i = 0; i < answerRRs; i++) {
               mxServers[i] = new MxHostEntry(list[i].MxServer, list[i].MxPreference);
            }

            return mxServers;
         }

         private IPHostEntry QuestionIPsResponse(int answerRRs, string Server, byte[] packet, int start) {

            IPHostEntry result = new IPHostEntry();
            List<IPAddress> iplist = new List<IPAddress>();
            List<string> aliaslist = new List<string>();

            // Starts as the queried name and is replaced by the owner name of any CNAME answer.
            // The CNAME target is collected as an alias.
            result.HostName = Server;

            int question = start;
            for (int i = 0; i < answerRRs; i++) {

               DnsRecord qa = new DnsRecord(packet, question);

               switch (qa.Type) {

                  case DnsRecordType.A:
                  case DnsRecordType.AAAA:
                     iplist.Add(qa.Address);
                     break;

                  case DnsRecordType.Canonical:
                     result.HostName = qa.Name;
                     aliaslist.Add(qa.Canonical);
                     break;

                  default:
                     // Any answer type other than A, AAAA or CNAME aborts the whole lookup.
                     throw new SocketException(11001);
               }

               question += qa.Length;
            }

            result.AddressList = iplist.ToArray();
            result.Aliases = aliaslist.ToArray();

            return result;
         }

         private IPHostEntry QuestionServerResponse(int answerRRs, byte[] packet, int start) {

            IPHostEntry result = new IPHostEntry();

            int question = start;
            for (int i = 0; i < answerRRs; i++) {

               DnsRecord qa = new DnsRecord(packet, question);

               switch (qa.Type) {

                  case DnsRecordType.PTR:
                     result.HostName = qa.HostName;

                     //We only respond with 1 ip address
                     result.AddressList = new IPAddress[1];
                     string[] dnsSplit = qa.Name.Split(".".ToCharArray());
                     string ip;

                     if (dnsSplit.Length > 32) {
                        ip = GetReverseDNSNames(dnsSplit);
                     }
                     else {
                        ip = dnsSplit[3] + "." + dnsSplit[2] + "." + dnsSplit[1] + "." + dnsSplit[0];
                     }

                     result.AddressList[0] = IPAddress.Parse(ip);
                     break;
                  default:
                     throw new SocketException(11001);
               }

               question += qa.Length;
            }

            return result;
         }
      }

      /// <summary>
      /// One decoded answer record. Only the fields matching its Type are filled; Length is its
      /// total size in bytes so callers can step to the next record.
      /// </summary>
      private class DnsRecord : IComparable {

         public string Name;
         public DnsRecordType Type;
         public int Length;

         //MX
         public int MxPreference;
         public string MxServer;

         //A
         public IPAddress Address;

         //CNAME
         public string Canonical;

         //PTR
         public string HostName;

         /// <summary>
         /// Orders records by ascending MxPreference for List.Sort. Comparing against anything that
         /// is not a DnsRecord throws InvalidCastException.
         /// </summary>
         public int CompareTo(object x) {

            if (MxPreference < ((DnsRecord) x).MxPreference) {
               return -1;
            }
            else if (MxPreference == ((DnsRecord) x).MxPreference) {
               return 0;
            }
            return 1;
         }

         /// <summary>
         /// The loop finds the end of the owner name and leaves i on the low byte of TYPE. A
         /// two-byte compression pointer needs +3, a zero terminator +2, and a label its length
         /// plus one.
         /// </summary>
         internal DnsRecord(byte[] response, int start) {
            
            int i = start;
            Name = GetName(response, i, "");

            do {

               if ((response[i] & 0xc0) == 0xc0) {
                  i += 3;
                  break;
               }
               else if (response[i] == 0x00) {
                  i += 2;
                  break;
               }
               else {
                  i += response[i] + 1;
               }
            }
            while (true);

            Type = (DnsRecordType) (response[i]);
            // From the TYPE low byte: +2 lands on the CLASS low byte, +4 on the last TTL byte, and
            // +2 on the RDLENGTH low byte. The increment after Size then points at the data.
            i += 2;

            //not actually useful information
            i += (4);

            //size of resonse
            i += 2;
            int Size = 256 * response[i - 1] + response[i];
            i++;

            // For example, a record starting at 29 with a pointer name has TYPE low at 32,
            // RDLENGTH low at 40 and data at 41. An A record then has Length 41 + 4 - 29 = 16.
            Length = i + Size - start;

            switch (Type) {

               case DnsRecordType.AAAA:

                  StringBuilder addressIPv6 = new StringBuilder();
                  for (int j = 0; j < Size; j++) {

                     // Emits each byte as two uppercase hex digits with a colon after every second
                     // byte. A 16-byte address becomes eight four-digit groups that
                     // IPAddress.Parse accepts.
                     addressIPv6.Append(response[i + j].ToString("X2"));
                     if (j % 2 == 1) {
                        addressIPv6.Append(":");
                     }
                  }

                  if (addressIPv6[addressIPv6.Length - 1] == ':') {
                     addressIPv6.Remove(addressIPv6.Length - 1, 1);
                  }

                  Address = IPAddress.Parse(addressIPv6.ToString());
                  break;

               case DnsRecordType.A:

                  string addressIPv4 = response[i] + "." + response[i + 1] + "." + response[i + 2] + "." + response[i + 3];
                  Address = IPAddress.Parse(addressIPv4);
                  break;

               case DnsRecordType.MX:

                  // MX data is a big-endian 16-bit preference followed by the exchange name, which
                  // may use compression pointers.
                  MxPreference = 256 * response[i] + response[i + 1];
                  MxServer = GetName(response, i + 2, "");
                  break;

               case DnsRecordType.PTR:

                  HostName = GetName(response, i, "");
                  break;

               case DnsRecordType.Canonical:

                  Canonical = GetName(response, i, "");
                  break;
            }
         }

         /// <summary>
         /// Appends dot-separated ASCII labels to name until a zero byte. On a compression pointer
         /// it continues at the target offset carrying the accumulated name, so a name split
         /// between literal labels and a pointer comes out whole.
         /// </summary>
         public static string GetName(byte[] response, int start, string name) {

            for (int i = start; response[i] != 0; ) {

               int value1 = response[i] & 0xC0;
               const int offset = 0xC0;

               if (value1 == offset) {

                  byte b2 = response[i + 1];
                  // The offset is the second byte plus 256 when the lowest bit of the first byte
                  // is set, so bytes C0 0C give 12 and C1 05 give 261. This reaches every offset
                  // in the 512-byte buffer.
                  int index = (response[i] & 0x1) == 0x1? 256 + b2: b2;

                  //A compression pointer refers to a name that occurs earlier in the message
                  if (index >= start) {
                     // Each pointer must point before where the current call started. Every
                     // recursion therefore starts strictly earlier in the packet, and the
                     // recursion cannot loop.
                     throw new SocketException(11003);
                  }

                  return GetName(response, index, name);
               }
               else {

                  byte length = response[i++];

                  if (name.Length != 0) {
                     name += ".";
                  }

                  name += Encoding.ASCII.GetString(response, i, length);
                  i += length;
               }
            }

            return name;
         }
      }
   }
}
