namespace Briderix.Sockets
{
    #region Imported Types

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Permissions;
    using System.Text;

    #endregion

    /// <summary>
    /// Provides simple Domain Name Service (DNS) name resolution.
    /// </summary>
    public class DnsSlave
    {
        #region Protected-Internal Properties

        #region Socket

        /// <summary>
        /// Socket used for communicating to DNS server.
        /// </summary>
        public readonly Socket Socket;

        #endregion

        #endregion

        #region Private Fields

        /// <summary>
        /// Supplies the server list; the overloads without an endpoint always use Servers[0].
        /// </summary>
        private readonly Dns parent;

        #endregion

        #region Constructor(s)

        #region DnsSlave(Dns, IPEndPoint)

        /// <summary>
        /// Do not use unless overriding this class.
        /// </summary>
        [SecuritySafeCritical]
        public DnsSlave(Dns parent, IPEndPoint localEndPoint)
        {
            // This should fix MediumTrust and LowTrust asserts.
            try
            {
                // A failing assert is ignored so that construction continues where asserts are not
                // allowed.
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }

            this.parent = parent;

            // The socket takes the local endpoint's address family, so the DNS servers must be
            // reachable over that family.
            Socket = new Socket(
                localEndPoint.AddressFamily,
                SocketType.Dgram,
                ProtocolType.Udp);

            Socket.Bind(localEndPoint);
            // Each ReceiveFrom waits at most one second; SendMessage turns the resulting timeout
            // into an IOException.
            Socket.ReceiveTimeout = 1000;
        }

        #endregion

        #endregion

        #region Private Enums

        /// <summary>
        /// Values are DNS TYPE codes, and ToBytes writes only their low byte.
        /// </summary>
        private enum DnsRecordType
        {
            /// <summary>
            /// Host address.
            /// </summary>
            A = 1,

            /// <summary>
            /// Canonical name for an alias.
            /// </summary>
            CName = 5,

            /// <summary>
            /// Pointer record
            /// </summary>
            Ptr = 12,

            /// <summary>
            /// Mail exchanger.
            /// </summary>
            Mx = 15,

            /// <summary>
            /// Host address (IPv6).
            /// </summary>
            Aaaa = 28
        }

        #endregion

        #region Methods

        #region GetMxHostEntries(string)

        /// <summary>
        /// Gets Mail Exchange host entries using specified email address and the first available DNS server.
        /// </summary>
        /// <param name="emailAddress">Email address to extract domain and get Mail Exchange server of that domain.</param>
        /// <returns>MxHostEntry[]</returns>
        public MxHostEntry[] GetMxHostEntries(string emailAddress)
        {
            return GetMxHostEntries(emailAddress, parent.Servers[0]);
        }

        #endregion

        #region GetMxHostEntries(string, IPEndPoint)

        /// <summary>
        /// Gets Mail Exchange host entries using specified remote DNS endpoint and mail address.
        /// </summary>
        /// <param name="emailAddress">Email address to extract domain and get Mail Exchange server of that domain.</param>
        /// <param name="remoteEndPoint">EndPoint of the DNS server.</param>
        /// <returns>MxHostEntry[]</returns>
        public MxHostEntry[] GetMxHostEntries(string emailAddress, IPEndPoint remoteEndPoint)
        {
            // Yields null if the reply's question type sent it to a parser other than Mx.
            return SendMessage(DnsRecordType.Mx, remoteEndPoint, emailAddress, remoteEndPoint.AddressFamily)
                as MxHostEntry[];
        }

        #endregion

        #region GetHostAddresses(string)

        /// <summary>
        /// Gets the internet host information of specified address on the first
        /// available DNS server.
        /// </summary>
        /// <param name="hostNameOrAddress"></param>
        /// <returns>IPHostEntry</returns>
        /// <exception cref="IOException"></exception>
        public IPHostEntry GetHostEntry(string hostNameOrAddress)
        {
            return GetHostEntry(hostNameOrAddress, parent.Servers[0]);
        }

        #endregion

        #region GetHostAddresses(string, IPEndPoint)

        /// <summary>
        /// Gets the internet host information of specified address using given
        /// remote DNS endpoint.
        /// </summary>
        /// <param name="hostNameOrAddress">IP address or host/domain name.</param>
        /// <param name="remoteEndPoint">EndPoint of DNS server.</param>
        /// <returns>IPHostEntry</returns>
        /// <exception cref="IOException"></exception>
        public IPHostEntry GetHostEntry(string hostNameOrAddress, IPEndPoint remoteEndPoint)
        {
            IPAddress ipAddress;

            // A literal address gets a reverse (PTR) lookup. The address's own family selects
            // in-addr.arpa or ip6.arpa, not the server's family.
            if (IPAddress.TryParse(hostNameOrAddress, out ipAddress))
                return SendMessage(DnsRecordType.Ptr,
                                   remoteEndPoint,
                                   hostNameOrAddress,
                                   ipAddress.AddressFamily)
                    as IPHostEntry;
            else
            {
                IPHostEntry hostEntry = null;
                List<string> aliases = new List<string>();
                List<IPAddress> ipAddresses = new List<IPAddress>();

                // The A query runs first and its exceptions are not caught, so an A failure ends
                // the call even if AAAA would have succeeded.
                IPHostEntry result = SendMessage(DnsRecordType.A, remoteEndPoint, hostNameOrAddress, AddressFamily.InterNetwork) as IPHostEntry;

                if (result != null)
                {
                    aliases.AddRange(result.Aliases);
                    ipAddresses.AddRange(result.AddressList);
                }

                IPHostEntry value = null;

                try
                {
                    value = SendMessage(DnsRecordType.Aaaa, remoteEndPoint, hostNameOrAddress, AddressFamily.InterNetworkV6) as IPHostEntry;

                    if (value != null)
                    {
                        aliases.AddRange(value.Aliases);
                        ipAddresses.AddRange(value.AddressList);
                    }
                }
                catch
                {
                    // An AAAA failure is swallowed only when the A query already produced
                    // addresses or aliases; otherwise it is rethrown.
                    if (aliases.Count == 0 && ipAddresses.Count == 0)
                        throw;
                }

                // The A result's host name wins, then the AAAA result's, then an empty string.
                hostEntry = new IPHostEntry()
                {
                    HostName = result != null
                                   ? result.HostName
                                   : (value != null
                                          ? value.HostName
                                          : string.Empty)
                };

                hostEntry.AddressList = ipAddresses.ToArray();
                hostEntry.Aliases = aliases.ToArray();
                return hostEntry;
            }
        }

        #endregion

        #region SendMessage()

        /// <summary>
        /// Sends a query of the specified DNS type and parses the server response.
        /// </summary>
        /// <param name="dnsType">Type of the DNS record to search on the server.</param>
        /// <param name="remoteEndPoint">EndPoint of the DNS server.</param>
        /// <param name="data">Data of the packet that contains request details.</param>
        /// <param name="addressFamily">Type of the address which can be IPv4 or IPv6.</param>
        /// <returns>Parsed result of the response.</returns>
        [SecuritySafeCritical]
        private object SendMessage(DnsRecordType dnsType, IPEndPoint remoteEndPoint, string data, AddressFamily addressFamily)
        {
            // This should fix MediumTrust and LowTrust asserts.
            try
            {
                // A failing assert is ignored so that the query still runs where asserts are not
                // allowed.
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }

            // Split email address on @ character to extract domain.
            if (dnsType == DnsRecordType.Mx)
            {
                if (data.IndexOf('@') != -1)
                    data = data.Substring(data.IndexOf('@') + 1);
            }

            // A fresh random ID for each query lets the receive loop tell this reply apart from
            // stray ones.
            DnsMessage request = new DnsMessage()
            {
                Id = NextId(),
                Name = data,
                RecursionDesired = true,
                RecordType = dnsType,
                UseIPv6 = addressFamily == AddressFamily.InterNetworkV6
            };

            // Build response buffer.
            byte[] buffer = new byte[512];

            // ReceiveFrom fills this with the sender's address, which must equal remoteEndPoint
            // for a reply to count.
            EndPoint remote = new IPEndPoint(new IPAddress(0), 0);
            Socket.SendTo(request.ToBytes(), remoteEndPoint);

            try
            {
                while (true)
                {
                    int received = Socket.ReceiveFrom(buffer, ref remote);
                    // Datagrams from another endpoint, or with a different ID, are dropped and the
                    // wait starts again. Only a match, the one-second timeout or a socket error
                    // leaves the loop.
                    if (received >= 2 && remote.Equals(remoteEndPoint) && ((buffer[0] << 8) | buffer[1]) == request.Id)
                        break;
                }
            }
            catch (Exception exception)
            {
                // Timeouts and socket errors both surface as IOException, with the original as the
                // inner exception.
                throw new IOException(strings.DnsException, exception);
            }

            // The whole 512-byte buffer is parsed, not only the received count, so bytes past the
            // datagram are zeros or are left over from a dropped datagram. The query name is
            // passed along as the default host name for A and AAAA results.
            return new DnsMessage()
                .ParseResponse(data, buffer);
        }

        /// <summary>
        /// Two random bytes form a big-endian ID from 0 to 65535; 0x12 and 0x34 give 4660.
        /// </summary>
        private static int NextId()
        {
            byte[] bytes = new byte[2];
            new RNGCryptoServiceProvider().GetBytes(bytes);
            return (bytes[0] << 8) | bytes[1];
        }

        #endregion

        #region DnsPacket

        /// <summary>
        /// This class builds DNS query packets and parses the
        /// responses of a DNS server.
        /// </summary>
        private class DnsMessage
        {
            #region Private Const Fields

            /// <summary>
            /// Uses reverse address lookup.
            /// </summary>
            private const string InAddrArpa = ".in-addr.arpa";

            /// <summary>
            /// Name resolution for IPv6.
            /// </summary>
            private const string Ip6Arpa = ".ip6.arpa";

            #endregion

            #region Internal Fields

            /// <summary>
            /// Transaction ID.
            /// </summary>
            internal int Id;

            #endregion

            #region DnsType

            /// <summary>
            /// Type of the DNS record being queried.
            /// </summary>
            public DnsRecordType RecordType;

            /// <summary>
            /// Gets or sets a value which indicates that the answer
            /// is authoritative.
            /// </summary>
            public bool Authoritative;

            /// <summary>
            /// Gets or sets a value which indicates that the message is
            /// part of truncated message or not complete.
            /// </summary>
            public bool Truncated;

            /// <summary>
            /// Gets or sets a value which indicates that the message
            /// is a response.
            /// </summary>
            public bool IsResponse;

            /// <summary>
            /// Gets or sets the operation code bits of the header.
            /// </summary>
            public byte Opcode;

            /// <summary>
            /// Gets or sets a value which indicates that recursive
            /// resolution is requested.
            /// </summary>
            public bool RecursionDesired;

            /// <summary>
            /// Gets a status code which indicates that if any error
            /// occured on the server while packet was being resolved.
            /// </summary>
            public byte ResponseCode;

            /// <summary>
            /// Gets or sets a value which indicates that the server
            /// supports recursive resolution.
            /// </summary>
            public bool RecursionAvailable;

            /// <summary>
            /// Gets or sets a value that indicates if the query
            /// is made for an IPv6 address.
            /// </summary>
            public bool UseIPv6;
            #endregion

            #region Query

            /// <summary>
            /// Gets or sets the value of the address being searched.
            /// </summary>
            public string Name;

            /// <summary>
            /// Gets or sets the answer count of the header.
            /// </summary>
            public int AnswerCount;

            /// <summary>
            /// Gets or sets the additional record count of the header.
            /// </summary>
            public int AdditionalCount;

            #endregion

            #region Constructor(s)
#pragma warning disable 1591
            internal DnsMessage()
            {
            }
#pragma warning restore 1591
            #endregion

            #region Methods

            #region ToBytes()

            /// <summary>
            /// Contains a data packed to send using UDP.
            /// </summary>
            /// <returns>Byte array containing specified packet info of Domain Name Service request to process on DNS Host servers.</returns>
            internal byte[] ToBytes()
            {
                byte[] data = new byte[] { };

                switch (RecordType)
                {
                    case DnsRecordType.Ptr:
                        {
                            // For IPv6 this should only have 8 zeros (hex).
                            if (UseIPv6)
                            {
                                // A full reverse IPv6 name needs 90 bytes: 12 header, 64 for 32
                                // one-nibble labels, 4 for "ip6", 5 for "arpa", 1 root byte, and 4
                                // for type and class. HexPattern must therefore yield exactly 32
                                // nibbles.
                                data = new byte[81 + Ip6Arpa.Length];
                                break;
                            }

                            data = new byte[18 + Name.Length + InAddrArpa.Length];
                            break;
                        }

                    default:
                        {
                            // 12 header bytes, Name.Length + 1 for labels with their length bytes,
                            // 1 root byte, and 4 for type and class; "example.com" gives 29.
                            data = new byte[18 + Name.Length];
                            break;
                        }
                }

                // Id is written big-endian, and SendMessage compares a reply's first two bytes
                // against it in the same order.
                data[0] = (byte)(Id >> 8);
                data[1] = (byte)Id;

                // Byte 2 holds the header flags; ParseResponse reads them back with the same masks
                // used here.
                if (RecursionDesired)
                    data[2] |= 0x1;
                else
                    data[2] &= 0xFE;
                if (Authoritative)
                    data[2] |= 0x2;
                else
                    data[2] &= 0xFD;
                if (Truncated)
                    data[2] |= 0x4;
                else
                    data[2] &= 0xFB;

                // 0x87 clears bits 3–6 before Opcode is ORed in, so Opcode must already sit in
                // those bits.
                data[2] &= 0x87;
                data[2] |= Opcode;

                if (IsResponse)
                    data[2] |= 0x80;
                else
                    data[2] &= 0x7F;

                // ResponseCode shares byte 3 with the other flags, so values above 15 would spill
                // into them.
                data[3] &= 0xF0;
                data[3] |= ResponseCode;

                if (RecursionAvailable)
                    data[3] |= 0x80;
                else
                    data[3] &= 0x7F;

                // The query carries one question; bytes 6–7 stay zero.
                data[4] = 0;
                data[5] = 0x1;

                data[6] = 0;
                data[7] = 0;

                data[8] = (byte)(AnswerCount >> 8);
                data[9] = (byte)AnswerCount;

                data[10] = (byte)(AdditionalCount >> 8);
                data[11] = (byte)AdditionalCount;

                // Only the low byte of the type is written, so DnsRecordType values must stay
                // below 256. The last byte sets class 1 (IN).
                data[data.Length - 3] = (byte)RecordType;
                data[data.Length - 1] = 0x1;

                string[] split = null;

                // Check requested address type.
                switch (RecordType)
                {
                    case DnsRecordType.A:
                    case DnsRecordType.Mx:
                    case DnsRecordType.Aaaa:
                        {
                            split = Name.Split(".".ToCharArray());
                            break;
                        }

                    case DnsRecordType.Ptr:
                        {
                            // Check requested address family like IPv6.
                            if (UseIPv6)
                            {
                                string value = HexPattern();
                                // Ip6Arpa begins with a dot, which is why HexPattern drops its
                                // trailing dot; otherwise the split would produce an empty label.
                                value += Ip6Arpa;
                                split = value.Split(".".ToCharArray());
                                break;
                            }

                            string[] args = Name.Split(".".ToCharArray(), StringSplitOptions.None);
                            string query = string.Concat(new string[]
                                                           {
                                                               args[3],
                                                               ".",
                                                               args[2],
                                                               ".",
                                                               args[1],
                                                               ".",
                                                               args[0],
                                                               ".in-addr.arpa"
                                                           });
                            split = query.Split(".".ToCharArray());
                            break;
                        }
                }

                // Labels start after the 12-byte header. The root zero and the high bytes of type
                // and class are never written; they rely on the array starting out as zeros.
                int index = 12;
                for (int i = 0; i < split.Length; i++)
                {
                    data[index++] = (byte)split[i].Length;
                    string value = split[i];

                    for (int j = 0; j < value.Length; j++)
                    {
                        char caracter = value[j];
                        // Each char becomes one byte (its low eight bits), so only ASCII names are
                        // sent unchanged.
                        data[index++] = (byte)caracter;
                    }
                }

                return data;
            }

            #endregion

            #region HexPattern()

            /// <summary>
            /// Gets IPv6 address as hex string.
            /// </summary>
            /// <returns>System.String which represents IPv6 address as hexadecimal.</returns>
            private string HexPattern()
            {
                string[] split = Name.Split(
                    ":".ToCharArray(),
                    StringSplitOptions.None);

                StringBuilder builder = new StringBuilder();
                bool padded = false;
                // Groups are walked last to first, and each group's hex digits right to left,
                // which gives the nibble order ip6.arpa needs. "2001:db8::1" becomes "1.0.0.0.",
                // then five zero groups, then "8.b.d.0.1.0.0.2".
                for (int index = split.Length - 1; index > -1; index--)
                {
                    /*
					 * An empty part comes from a compressed address,
					 * so padding of '0' is added for the missing groups
					 * with '.' between every character.
					*/
                    if (string.IsNullOrEmpty(split[index]))
                    {
                        // A "::" at the start or end splits into two empty parts, so the zero
                        // groups are added only once.
                        if (padded)
                            continue;
                        padded = true;
                        // The missing groups are 8 minus the non-empty ones; "::1" has one, so
                        // seven zero groups are added.
                        int width = 8;
                        foreach (string part in split)
                            if (part.Length != 0)
                                width--;
                        for (int i = 0; i < width; i++)
                            builder.Append("0.0.0.0.");
                    }
                    else
                    {
                        for (int i = 1; i < 5; i++)
                        {
                            // A negative index means the group has fewer than four digits, so a
                            // leading zero is written in its place.
                            int value = split[index].Length - i;

                            /*
							 * If IPv6 portion (e.g. FF80) is shorter than 
							 * four charachters, then we will have to put '0'
							 * (zero) lefts of the IPv6 address.
							*/
                            if (value < 0)
                                builder.Append("0");
                            else
                                builder.Append(split[index][value]);

                            builder.Append(".");
                        }
                    }
                }

                // Check if the hex has any unneeded dot.
                if (builder[builder.Length - 1] == '.')
                    builder.Remove(builder.Length - 1, 1);

                return builder.ToString();
            }

            #endregion

            #region BuildIPv6()

            /// <summary>
            /// Builds an IPv6 address string from reverse lookup name parts.
            /// </summary>
            private string BuildIPv6(string[] split)
            {
                const string ip6Arpa = Ip6Arpa;
                // Counts the labels of ".ip6.arpa" (two) so that they are skipped at the end of
                // split.
                int ip6ArpaLength = ip6Arpa.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Length;
                StringBuilder builder = new StringBuilder();
                int count = 0;

                // Walking the nibbles back to front restores address order. A colon after every
                // fourth nibble gives the eight full groups IPAddress.Parse expects.
                for (int index = split.Length - 1 - ip6ArpaLength; index >= 0; index--)
                {
                    builder.Append(split[index]);
                    if (++count % 4 == 0)
                        builder.Append(":");
                }

                // Remove the trailing separator.
                if (builder[builder.Length - 1] == ':')
                    builder.Remove(builder.Length - 1, 1);

                return builder.ToString();
            }

            #endregion

            #region ParseResponse()

            /// <summary>
            /// Decodes the specified data into the object representation.
            /// </summary>
            /// <param name="query">Name that was queried.</param>
            /// <param name="data">Data that is sent from the DNS Host Server.</param>
            internal object ParseResponse(string query, byte[] data)
            {
                ushort identification = (ushort)(data[0] * 256 + data[1]);
                Id = identification;

                bool isRecursionDesired = (data[2] & 0x01) == 0x01;
                RecursionDesired = isRecursionDesired;

                bool isAuthoritative = ((data[2] & 0x02) == 0x02);
                Authoritative = isAuthoritative;

                bool isTruncated = (data[2] & 0x04) == 0x04;
                Truncated = isTruncated;

                // Opcode keeps its bits in place (mask 0x78, unshifted), which is the form ToBytes
                // ORs back in.
                Opcode = (byte)(data[2] & 0x78);

                bool isResponse = (data[2] & 0x80) == 0x80;
                IsResponse = isResponse;

                byte responseCode = (byte)(data[3] & 0x0F);
                ResponseCode = responseCode;

                bool isRecursionAvailable = (data[3] & 0x80) == 0x80;
                RecursionAvailable = isRecursionAvailable;

                // This count from bytes 6–7 drives the answer loops. AnswerCount keeps bytes 8–9,
                // the spot where ToBytes writes it.
                int answerCount = (ushort)(data[6] * 256 + data[7]);

                AnswerCount = (ushort)(data[8] * 256 + data[9]);

                int additionalCount = (ushort)(data[10] * 256 + data[11]);
                AdditionalCount = additionalCount;

                Name = DnsRecord.ReadName(data, 12, "");

                // The question name comes back uncompressed, so on the wire it takes Name.Length +
                // 2 bytes. The low byte of QTYPE then sits at 15 + Name.Length, and answers start
                // at 18 + Name.Length. For "example.com" these are 26 and 29.
                if (15 + Name.Length >= data.Length)
                    throw new SocketException((int)SocketError.NoRecovery);

                // The record type echoed in the question chooses the parser below.
                RecordType = (DnsRecordType)data[15 + Name.Length];

                // Response codes map to socket errors: 2 becomes TryAgain, 3 becomes HostNotFound,
                // and any other nonzero code becomes NoRecovery.
                switch (responseCode)
                {
                    // No error.
                    case 0:
                        {
                            if (RecordType == DnsRecordType.A || RecordType == DnsRecordType.Aaaa)
                                return PtrHost(answerCount, query, data, 18 + Name.Length);

                            if (RecordType == DnsRecordType.Ptr)
                                return PtrResolve(answerCount, data, 18 + Name.Length);

                            // Every other type, MX included, ends up here. Mx rejects any answer
                            // that is not MX with HostNotFound.
                            return Mx(answerCount, data, 18 + Name.Length);
                        }

                    // Server failure.
                    case 2:
                        throw new SocketException((int)SocketError.TryAgain);

                    // Non-existant domain.
                    case 3:
                        throw new SocketException((int)SocketError.HostNotFound);

                    default:
                        throw new SocketException((int)SocketError.NoRecovery);
                }
            }

            #region Mail

            /// <summary>
            /// Reads the Mail Exchange records of the answer section
            /// sorted by preference.
            /// </summary>
            private MxHostEntry[] Mx(int answerCount, byte[] data, int position)
            {
                // With zero answers the result is an empty array.
                List<DnsRecord> answers = new List<DnsRecord>(answerCount);

                int bytesIndex = position;
                for (int i = 0; i < answerCount; i++)
                {
                    DnsRecord answer = new DnsRecord(data, bytesIndex);
                    if (answer.RecordType != DnsRecordType.Mx)
                        throw new SocketException((int)SocketError.HostNotFound);

                    answers.Add(answer);
                    bytesIndex += answer.RecordLength;
                }

                // Sort uses CompareTo, so entries come out lowest preference first. List.Sort is
                // not stable, so equal preferences may come out in any order.
                answers.Sort();
                MxHostEntry[] list = new MxHostEntry[answerCount];

                for (int index = 0; index < answerCount; index++)
                    list[index] = new MxHostEntry(answers[index].MailExchange, answers[index].Preference);

                return list;
            }

            #endregion

            #region Host

            /// <summary>
            /// Host records includes host name and IP address, if present.
            /// </summary>
            private IPHostEntry PtrHost(int answerCount, string hostName, byte[] data, int offset)
            {
                IPHostEntry host = new IPHostEntry();
                List<IPAddress> addresses = new List<IPAddress>();
                List<string> aliases = new List<string>();

                int position = offset;
                // The queried name stays the host name unless a CNAME answer replaces it.
                host.HostName = hostName;

                for (int i = 0; i < answerCount; i++)
                {
                    DnsRecord answer = new DnsRecord(data, position);

                    switch (answer.RecordType)
                    {
                        case DnsRecordType.CName:
                            {
                                // A CNAME moves HostName to that record's owner name and adds its
                                // target to Aliases.
                                host.HostName = answer.Name;
                                aliases.Add(answer.CanonicalName);
                                break;
                            }

                        case DnsRecordType.A:
                            {
                                addresses.Add(answer.Address);
                                break;
                            }

                        case DnsRecordType.Aaaa:
                            {
                                addresses.Add(answer.Address);
                                break;
                            }

                        default:
                            {
                                // Any answer type other than CNAME, A or AAAA fails the whole
                                // lookup.
                                throw new SocketException((int)SocketError.HostNotFound);
                            }
                    }

                    position += answer.RecordLength;
                }

                host.Aliases = aliases.ToArray();
                host.AddressList = addresses.ToArray();

                return host;
            }

            #endregion

            #region Resolve()

            /// <summary>
            /// Host name records include only primary hosts.
            /// </summary>
            private IPHostEntry PtrResolve(int answerCount, byte[] data, int offset)
            {
                IPHostEntry host = new IPHostEntry();

                int position = offset;

                for (int i = 0; i < answerCount; i++)
                {
                    DnsRecord answer = new DnsRecord(data, position);

                    switch (answer.RecordType)
                    {
                        case DnsRecordType.Ptr:
                            {
                                // Each PTR answer overwrites HostName and AddressList, so with
                                // several answers the last one wins. With no answers the entry
                                // comes back with nothing set.
                                host.HostName = answer.PointerName;
                                host.AddressList = new IPAddress[1];
                                // A reverse IPv6 owner name has 34 labels and a reverse IPv4 name
                                // has 6, so more than 32 selects IPv6. For IPv4 the first four
                                // labels are reversed back: "1.2.0.192.in-addr.arpa" gives
                                // 192.0.2.1.
                                string[] args = answer.Name.Split(".".ToCharArray());

                                // If the address given is IPv6 address in host form.
                                if (args.Length > 32 /* 32 = (128 / 4) */)
                                    host.AddressList[0] = IPAddress.Parse(BuildIPv6(args));
                                else
                                    host.AddressList[0] = IPAddress.Parse(args[3] + "." + args[2] + "." + args[1] + "." + args[0]);
                                break;
                            }

                        default:
                            throw new SocketException((int)SocketError.HostNotFound);
                    }

                    position += answer.RecordLength;
                }

                return host;
            }

            #endregion

            #endregion

            #endregion
        }

        #endregion

        #region DnsRecord

        private class DnsRecord : IComparable
        {
            #region Public Fields

            /// <summary>
            /// Gets the owner name of the record.
            /// </summary>
            public string Name;

            /// <summary>
            /// Gets type of resource record.
            /// </summary>
            public DnsRecordType RecordType;

            /// <summary>
            /// Gets the count of bytes the record takes in the message.
            /// </summary>
            public int RecordLength;

            /// <summary>
            /// Gets priority of the Mail Exchanger.
            /// </summary>
            public int Preference = 0;

            /// <summary>
            /// Gets the host name of the Mail Exchanger.
            /// </summary> 
            public string MailExchange;

            /// <summary>
            /// Gets the IP address of the requested host.
            /// </summary>
            public IPAddress Address;

            /// <summary>
            /// Gets the canonical name of an alias record.
            /// </summary>
            public string CanonicalName;

            /// <summary>
            /// Gets the host name of a pointer record.
            /// </summary>
            public string PointerName;

            #endregion

            #region Constructor(s)

            /// <summary>
            /// Decodes incoming response data into resource records.
            /// </summary>
            /// <param name="bytes">Bytes to decode into resource record.</param>
            /// <param name="start">Position to start at while decodind.</param>
            internal DnsRecord(byte[] bytes, int start)
            {
                int offset = start;
                Name = ReadName(bytes, offset, "");

                while (true)
                {
                    if (offset >= bytes.Length)
                        throw new SocketException((int)SocketError.NoRecovery);

                    // The owner name is skipped on the wire, not through the decoded string. A
                    // compression pointer ends it in two bytes, and the third byte added leaves
                    // offset on the low byte of TYPE.
                    if ((bytes[offset] & 0xC0) == 0xC0)
                    {
                        offset += 3;
                        break;
                    }

                    // A zero byte ends an uncompressed name. Adding two leaves offset on the low
                    // byte of TYPE, the same spot the pointer branch reaches.
                    if (bytes[offset] == 0)
                    {
                        offset += 2;
                        break;
                    }

                    offset += bytes[offset] + 1;
                }

                // Covers the eight bytes from TYPE's low byte through RDLENGTH's low byte.
                if (offset + 8 >= bytes.Length)
                    throw new SocketException((int)SocketError.NoRecovery);

                RecordType = (DnsRecordType)bytes[offset];
                // Offset moves from TYPE's low byte to class low (+2), then to the last TTL byte
                // (+4), then to RDLENGTH's low byte (+2). That is why RDLENGTH is read from offset
                // - 1 and offset.
                offset += 2;

                offset += 4;

                offset += 2;

                // Parse data.
                int dataLength = 256 * bytes[offset - 1] + bytes[offset];
                // Offset now points at the first RDATA byte.
                ++offset;

                if (offset + dataLength > bytes.Length)
                    throw new SocketException((int)SocketError.NoRecovery);

                // A reads four bytes and MX reads a two-byte preference before its name, so
                // shorter RDATA is rejected before anything is read.
                if ((RecordType == DnsRecordType.A && dataLength < 4) ||
                    (RecordType == DnsRecordType.Mx && dataLength < 2))
                    throw new SocketException((int)SocketError.NoRecovery);

                // Spans from the record's first byte to the end of its RDATA, so callers add it to
                // reach the next record.
                RecordLength = (offset + dataLength) - start;

                switch (RecordType)
                {
                    case DnsRecordType.Aaaa:
                        {
                            // IPv6 has 128 bit address space.
                            StringBuilder temp = new StringBuilder();

                            // Each byte becomes two hex digits, with a colon after every second
                            // byte. Sixteen bytes give eight groups, as in
                            // 2001:0DB8:0000:...:0001.
                            for (int i = 0; i < dataLength; i++)
                            {
                                temp.Append(bytes[offset + i].ToString("X2"));

                                if (i % 2 == 1)
                                    temp.Append(":");
                            }

                            if (temp[temp.Length - 1] == ':')
                                temp.Remove(temp.Length - 1, 1);

                            Address = IPAddress.Parse(temp.ToString());
                            break;
                        }

                    case DnsRecordType.A:
                        {
                            string[] code = new string[7];
                            code[0] = bytes[offset].ToString();
                            code[1] = ".";
                            code[2] = bytes[offset + 1].ToString();
                            code[3] = ".";
                            code[4] = bytes[offset + 2].ToString();
                            code[5] = ".";
                            code[6] = bytes[offset + 3].ToString();
                            string ip = string.Concat(code);
                            Address = IPAddress.Parse(ip);
                            break;
                        }

                    case DnsRecordType.Mx:
                        {
                            // Preference is a big-endian 16-bit value. The exchange name follows
                            // it and may use compression pointers.
                            Preference = 256 * bytes[offset] + bytes[offset + 1];
                            MailExchange = ReadName(bytes, offset + 2, "");
                            break;
                        }

                    case DnsRecordType.Ptr:
                        {
                            PointerName = ReadName(bytes, offset, "");
                            break;
                        }

                    case DnsRecordType.CName:
                        {
                            CanonicalName = ReadName(bytes, offset, "");
                            break;
                        }
                }
            }

            #endregion

            #region ReadName()

            /// <summary>
            /// Reads a possibly compressed domain name starting at the given position.
            /// </summary>
            public static string ReadName(byte[] data, int position, string name)
            {
                int offset = position;
                int limit = position;

                while (true)
                {
                    if (offset < 0 || offset >= data.Length)
                        throw new SocketException((int)SocketError.NoRecovery);

                    if (data[offset] == 0)
                        break;

                    // The top two bits set to 11 mark a compression pointer rather than a label
                    // length.
                    int index = data[offset] & 0xC0;
                    const int PtrFlags = 0xC0;

                    if (index == PtrFlags)
                    {
                        if (offset + 1 >= data.Length)
                            throw new SocketException((int)SocketError.NoRecovery);

                        // Only bit 0 of the first pointer byte is added to the offset, which gives
                        // offsets 0–511 and covers the 512-byte receive buffer. For example, C1 0C
                        // points to 268.
                        int pointer = data[offset + 1];
                        int value = data[offset] & 0x1;
                        const int flag = 0x1;

                        if (value == flag)
                            pointer += 256;

                        // A compression pointer refers to an earlier part of the message.
                        if (pointer >= limit)
                            throw new SocketException((int)SocketError.NoRecovery);

                        // Each jump must land strictly before the previous jump target, or before
                        // the name's start. The offsets therefore shrink and a pointer chain
                        // always ends.
                        limit = pointer;
                        offset = pointer;
                        continue;
                    }

                    int length = data[offset++];

                    if (offset + length > data.Length)
                        throw new SocketException((int)SocketError.NoRecovery);

                    if (name.Length != 0)
                        name += ".";

                    // Label bytes are decoded as ASCII and joined with dots onto the given prefix;
                    // callers pass an empty prefix.
                    name += Encoding.ASCII.GetString(data, offset, length);
                    offset += length;
                }

                return name;
            }

            #endregion

            #region CompareTo()

            /// <summary>
            /// Compares the MX priority.
            /// </summary>
            /// <param name="obj">Entity to compare to.</param>
            /// <returns>0, -1, 1</returns>
            public int CompareTo(object obj)
            {
                // Orders by Preference ascending. obj must be a DnsRecord, or the cast throws
                // InvalidCastException.
                int thisValue = Preference;
                int thatValue = ((DnsRecord)obj).Preference;

                if (thisValue < thatValue)
                    return -1;

                if (Preference == ((DnsRecord)obj).Preference)
                    return 0;

                return 1;
            }

            #endregion
        }

        #endregion

        #endregion
    }
}
