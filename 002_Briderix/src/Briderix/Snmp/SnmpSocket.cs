using System;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Snmp
{
	public class SnmpSocket : Socket
	{
		#region "Fields"

		public readonly SnmpBase Entity;
        private Timer _TimeoutTimer = null;
        private object _TimeoutTimerLock = new object();
		private bool _DualMode = false;
		#endregion

		#region "Constructors"

		[SecuritySafeCritical]
		public SnmpSocket(SnmpBase entity, System.Net.IPEndPoint localEP, bool dualMode)
            : base(localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
		{

			if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major < 6)
				if (dualMode)
					throw new PlatformNotSupportedException("Dual mode sockets are not supported by this version of Windows.");

			if (localEP.AddressFamily == AddressFamily.InterNetwork)
				if (dualMode)
					throw new ArgumentException("Dual mode requires an IPv6 local endpoint.", "dualMode");

            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }

			this.Entity = entity;
			this.ReceiveTimeout = 1000;

			if (dualMode)
			{
				this.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
				this._DualMode = true;
				try
				{
					this.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
				}
				catch { } 
            }

			if (localEP is IPEndPoint)
                ((IPEndPoint)localEP).BindToPortRange(this);
			else
                this.Bind(new IPEndPoint(localEP.Address, localEP.Port));
			{
                try
                {
                    System.Security.CodeAccessPermission.RevertAssert();
                }
                catch { }
                
                try
                {
                    new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
                }
                catch { }

				this.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);
			}

		}

		[SecuritySafeCritical]
		public SnmpSocket(SnmpBase entity, System.Net.IPEndPoint localEP) : this(entity, localEP, false)
		{

		}

		public SnmpSocket(SnmpBase entity) : this(entity, new IPEndPoint(IPAddress.Any, 0))
		{

		}
		#endregion

		#region "Public Methods"

		#region "Synchronous GetResponse Methods"


		public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress)
		{
			return GetResponse(request, hostNameOrAddress, 161);
		}

		public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress, int port)
		{
			return GetResponse(request, new IPEndPoint(hostNameOrAddress, AddressFamily, port));

		}

		public ResponseMessage GetResponse(RequestMessage request, System.Net.IPEndPoint target)
		{
			return GetResponse(request, target, 0);
		}

        [SecuritySafeCritical]
		public ResponseMessage GetResponse(RequestMessage request, System.Net.IPEndPoint target, int retries)
		{
			return SendAndReceive(request, target, retries, false);
		}

        [SecuritySafeCritical]
		internal ResponseMessage SendAndReceive(RequestMessage request, System.Net.IPEndPoint target, int retries, bool isV3DiscoveryResponse)
		{
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }
			int r = retries + 1;
			while (r > 0)
			{
				r -= 1;
				Send(request, target);
				try
				{
					return ReceiveResponse(request, target, isV3DiscoveryResponse);
				}
				catch (SocketException ex)
				{
					if (ex.SocketErrorCode != SocketError.TimedOut || r == 0)
						throw;
				}
			}

			return null;
		}

		#endregion

		#region "Receive Multiple Responses"

		public ResponseMessage[] GetResponses(RequestMessage request)
		{
            return GetResponses(request, new System.Net.IPEndPoint(this.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.Parse("ff02::1") : IPAddress.Broadcast, request is InformMessage ? 162 : 161));
		}

		public ResponseMessage[] GetResponses(RequestMessage request, System.Net.IPEndPoint broadcastEP)
		{
			List<ResponseMessage> temp = new List<ResponseMessage>();
			try
			{
				this.Send(request, broadcastEP);
				while (true)
				{
					try
					{
						temp.Add(this.Receive(request, null));
					}
					catch (DecodingException ex)
					{
						this.Entity.Marshal(ex);
					}
				}
			}
			catch (SocketException ex)
			{
				if (ex.ErrorCode != 0x274C)
					throw;
			}
			return temp.ToArray();
		}

		#endregion

		#region "Asynchronous GetResponse"
		/// <summary>
		/// Initiates asynchronous processing of an outgoing request message.
		/// </summary>
		/// <param name="request">The request message to send.</param>
		/// <param name="target">The <see cref="System.Net.IPEndPoint" /> of the target node.</param>
		/// <param name="timeout">Timeout, in milliseconds, to wait for a response. If no response is received within the specified timeout, the request is retransmitted or the operation fails.</param>
		/// <param name="retries">Number of retransmissions to make when no response is received within the timeout.</param>
		/// <param name="callback">An optional callback delegate to call upon completion, timeout, or failure.</param>
		/// <param name="state">An optional user-defined state object to pass to the callback delegate.</param>
        /// <remarks>A timer waits for the specified timeout period. If it expires without a response being received, the request is
        /// re-sent until the retries are used up, after which the callback is invoked with a timeout error.</remarks>
        /// <exception cref="System.InvalidOperationException">A GetResponseAsync operation is already in progress on the SnmpSocket.</exception>
        /// <seealso cref="ResponseReceived" />
        [SecuritySafeCritical]
        public void GetResponseAsync(RequestMessage request, System.Net.IPEndPoint target, int timeout, int retries, ResponseReceived callback, object state)
		{
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }
            if (this._TimeoutTimer != null)
                throw new System.InvalidOperationException("GetResponseAsync() has already been invoked on this SnmpSocket. Create a new SnmpSocket if parallel tasks are desired.");

			this.Send(request, target);

			SocketAsyncEventArgs e = new SocketAsyncEventArgs();
			e.SetBuffer(new byte[65536], 0, 65536);
			e.UserToken = new object[]{request,target,timeout,retries,callback,state};
            e.RemoteEndPoint = new System.Net.IPEndPoint(((System.Net.IPEndPoint)this.LocalEndPoint).Address, 0);
			e.Completed += this.ReceiveFromCompleted;

			this._TimeoutTimer = new System.Threading.Timer(this.TimeoutWait, e, timeout, -1);

            if (!ReceiveFromAsync(e))
                ReceiveFromCompleted(this, e);
		}

        [SecuritySafeCritical]
        private void TimeoutWait(Object state)
		{
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }
            lock(this._TimeoutTimerLock)
            {
                //Check to make sure that the timer has not been disposed of. A
                //timer is disposed of in the ReceiveFromCompleted callback. 
                if(this._TimeoutTimer == null)
                    return;

                var e = state as SocketAsyncEventArgs;
 				var token = e.UserToken as object[];

		        var request = token[0] as RequestMessage;
			    var target = token[1] as System.Net.IPEndPoint;
			    var timeout = (int)token[2];
			    int retriesRemaining = (int)token[3];
                token[3] = retriesRemaining - 1;
                Exception sendError = null;
                ResponseReceived callback = null;

                if (retriesRemaining > 0)
                {
                    try
                    {
                        Send(request, target);
                        this._TimeoutTimer.Change(timeout, -1);
                    }
                    catch (Exception ex)
                    {
                        // A failed retransmission ends the request: the pending receive is ended
                        // below with no callback, and the callback then gets this error.
                        sendError = ex;
                        callback = token[4] as ResponseReceived;
                        token[4] = null;
                        retriesRemaining = 0;
                    }
                }
                if (retriesRemaining <= 0)
                {
                    EndPoint dummyEP;
                    if (((System.Net.IPEndPoint)this.LocalEndPoint).Address.GetHashCode() == IPAddress.Any.GetHashCode())
                        dummyEP = new System.Net.IPEndPoint(IPAddress.Loopback, ((System.Net.IPEndPoint)this.LocalEndPoint).Port);
                    else if (((System.Net.IPEndPoint)this.LocalEndPoint).Address.GetHashCode() == IPAddress.IPv6Any.GetHashCode())
                        dummyEP = new System.Net.IPEndPoint(IPAddress.IPv6Loopback, ((System.Net.IPEndPoint)this.LocalEndPoint).Port);
                    else
                        dummyEP = this.LocalEndPoint;
                    this.SendTo(new byte[0], dummyEP); //Completes the pending receive by sending an empty datagram to ourselves
                    if (callback != null) callback(request, null, sendError, token[5]);
                }
            }           
        }

        private void DisposeTimeoutTimer(){

            Timer timeoutTimerCopy = this._TimeoutTimer;

            if(timeoutTimerCopy != null){
                this._TimeoutTimer.Dispose();
                this._TimeoutTimer = null;
            }
        }

        [SecuritySafeCritical]
        private void ReceiveFromCompleted(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }
            object[] token = null;
            RequestMessage request = null;
            System.Net.IPEndPoint target = null;
            ResponseReceived callback = null;
            object callbackState = null;
            bool lockTaken = false;

            try
            {
                //Use a monitor to ensure that the response is not processed while the
                //timer timeout thread is in the middle of a retransmission.
                System.Threading.Monitor.Enter(_TimeoutTimerLock, ref lockTaken);

                token = e.UserToken as object[];

                request = token[0] as RequestMessage;
                target = token[1] as System.Net.IPEndPoint;
                callback = token[4] as ResponseReceived;
                callbackState = token[5];

                try
                {
                    if (e.SocketError != SocketError.Success || e.BytesTransferred == 0)
                    {
                        this.DisposeTimeoutTimer();
                        if (callback != null) callback(request, null, (e.SocketError == SocketError.Success ? new SocketException((int)SocketError.TimedOut) : new SocketException((int)e.SocketError)), callbackState);
                        e.Dispose();
                    }
                    else
                    {
                        var response = MessageBase.Create(new Segment(e.Buffer, 0, e.BytesTransferred), e.RemoteEndPoint as System.Net.IPEndPoint, request.Security, this.Entity) as ResponseMessage;
                        response.Destination = this.LocalEndPoint as System.Net.IPEndPoint;
                        response.DeliveryStatus = DeliveryStatus.Received;

                        this.Entity.NotifyLog(response);

                        var origin = (System.Net.IPEndPoint)e.RemoteEndPoint;
                        if (this._DualMode == true && target.AddressFamily == AddressFamily.InterNetwork && origin.Address.IsIPv4MappedToIPv6)
                            origin = new System.Net.IPEndPoint(origin.Address.MapToIPv4(), origin.Port);
                         if (target.GetHashCode() != origin.GetHashCode() || (request.Version == SnmpVersion.Three && request.Security.Id != response.Security.Id) || (request.Version != SnmpVersion.Three && request.Id != response.Id))
                        {
                            if (!ReceiveFromAsync(e))
                                ReceiveFromCompleted(this, e);
                        }
                        else
                        {
                            if (response is ReportMessage && this.HandleReport(response as ReportMessage, request, e.RemoteEndPoint as System.Net.IPEndPoint))
                            {
                                if (!ReceiveFromAsync(e))
                                    ReceiveFromCompleted(this, e);
                            }
                            else
                            {
                                this.DisposeTimeoutTimer();
                                e.Dispose();
                                if (callback != null) callback(request, response, null, callbackState);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.DisposeTimeoutTimer();
                    e.Dispose();
                    if (callback != null) callback(request, null, ex, callbackState);
                }
            }
            finally
            {
               if(lockTaken) System.Threading.Monitor.Exit(_TimeoutTimerLock); 
            }
        }

		/// <summary>
		/// Asynchronously processes an outgoing request message.
		/// </summary>
		/// <param name="request">The request message to send.</param>
		/// <param name="target">The <see cref="System.Net.IPEndPoint" /> of the target node.</param>
        /// <param name="timeout">Timeout, in milliseconds, to wait for a response. If the operation times out before a response can be processed, a <see cref="SocketException" />
		/// with a SocketErrorCode value of <see cref="SocketError.TimedOut"/> will be returned.</param>
		public Task<ResponseMessage> GetResponseTaskAsync(RequestMessage request, System.Net.IPEndPoint target, int timeout, int retries)
		{
			TaskCompletionSource<ResponseMessage> tcs = new TaskCompletionSource<ResponseMessage>();
			GetResponseAsync(request, target, timeout, retries, GetResponseTaskAsyncCallback, tcs);
			return tcs.Task;
		}

		private void GetResponseTaskAsyncCallback(RequestMessage request, ResponseMessage response, Exception exception, object taskCompletionSource)
		{
			TaskCompletionSource<ResponseMessage> tcs = taskCompletionSource as TaskCompletionSource<ResponseMessage>;
			if (response == null)
				tcs.TrySetException(exception);
			else
				tcs.TrySetResult(response);
		}
		#endregion

		#region "Receive"
        [SecuritySafeCritical]
		public ResponseMessage Receive(RequestMessage request, System.Net.IPEndPoint remoteEP)
		{
			return this.ReceiveResponse(request, remoteEP, false);
		}

        [SecuritySafeCritical]
        internal ResponseMessage ReceiveResponse(RequestMessage request, System.Net.IPEndPoint remoteEP, bool isV3DiscoveryResponse)
		{
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }

			if (request == null)
				throw new ArgumentNullException("request");

			Byte[] data = new Byte[65536];
			ResponseMessage response;
			while (true)
			{
				EndPoint remote = new System.Net.IPEndPoint(((System.Net.IPEndPoint)this.LocalEndPoint).Address, 0);
				int count = this.ReceiveFrom(data, ref remote);

				var origin = remote as System.Net.IPEndPoint;

				response = MessageBase.Create(new Segment(data, 0, count), origin, request.Security, this.Entity) as ResponseMessage;

				response.Origin = origin;
				response.Destination = this.LocalEndPoint as System.Net.IPEndPoint;
				response.DeliveryStatus = DeliveryStatus.Received;

				this.Entity.NotifyLog(response);

				if (remoteEP != null)
				{
					var originAddress = origin.Address;
					if (this._DualMode == true && remoteEP.AddressFamily == AddressFamily.InterNetwork && originAddress.IsIPv4MappedToIPv6)
						originAddress = originAddress.MapToIPv4();

					if (origin.Port != remoteEP.Port || !originAddress.Equals(remoteEP.Address)) continue;
				}
				

				if (request.Version == SnmpVersion.Three && request.Security.Id != response.Security.Id || request.Version != SnmpVersion.Three && request.Id != response.Id)
					continue;

				if (isV3DiscoveryResponse)
					break;

				if (response is ReportMessage)
					if (this.HandleReport(response as ReportMessage, request, origin))
						return this.Receive(request, remoteEP);

				break;
			}

			return response;
		}

		private bool CheckCredentials(User securityMessageUser, Security securityModuleUser)
		{
			if (securityMessageUser == null)
				return true;

			if (securityMessageUser.AuthenticationPassword != securityModuleUser.User.AuthenticationPassword || securityMessageUser.PrivacyPassword != securityModuleUser.User.PrivacyPassword || securityMessageUser.AuthenticationProtocol != securityModuleUser.User.AuthenticationProtocol || securityMessageUser.PrivacyProtocol != securityModuleUser.User.PrivacyProtocol)
				return true;

			return false;
		}
		#endregion
		#region "Send"

        [SecuritySafeCritical]
		public void Send(RequestMessage request, System.Net.IPEndPoint remoteEP)
		{
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch { }
			if (this.LocalEndPoint.AddressFamily != remoteEP.AddressFamily)
			{
				if (!this._DualMode)
					throw new ArgumentException("Address family of destination does not match address family of socket.", "remoteEP", new SocketException((int)SocketError.Fault));
			}

			request.Origin = this.LocalEndPoint as System.Net.IPEndPoint;
			request.Destination = remoteEP;
			request.DeliveryStatus = DeliveryStatus.Sent;

			Engine engine;
			if (request.Version == SnmpVersion.Three)
			{
				request.Security.EngineTime = request.Security.EngineBoots = 0;
				if (this.Entity.Security.EngineCache.TryGetValue(remoteEP, out engine))
				{
					if (request.Security.EngineId.Length == 0 || ByteArrayEqualityComparer.ContentEquals(engine.Id, request.Security.EngineId))
					{
						request.Security.EngineId = engine.Id;
						request.Security.EngineTime = engine.Time;
						request.Security.EngineBoots = engine.Boots;
					}
				}
			}

			var e = new SocketAsyncEventArgs();
			var data = request.Encode();
			e.SetBuffer(data, 0, data.Length);
			e.RemoteEndPoint = remoteEP;

			e.Completed += this.SendToCompleted;

            if (this.SendToAsync(e) == false)
            {
                var error = e.SocketError;
                e.Dispose();

                if ((int)error != (int)SocketError.Success)
                    throw new SocketException((int)error);
            }
            
			this.Entity.NotifyLog(request);
		}

		private void SendToCompleted(object sender, SocketAsyncEventArgs e)
		{
			e.Dispose();
		}

		#endregion

		#region "Walk"
		public VariableList Walk(string rootOid, string agentNameOrAddress)
		{
			return Walk(rootOid, SnmpVersion.One, "public", null, new IPEndPoint(agentNameOrAddress, AddressFamily, 161), 0);
		}

		public VariableList Walk(string rootOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries)
		{
			VariableList list = new VariableList();
			GetNextMessage request = new GetNextMessage();
			switch (version)
			{
				case SnmpVersion.One:
				case SnmpVersion.Two:
					if (string.IsNullOrEmpty(community))
						community = "public";
					request.Community = community;
					break;
				case SnmpVersion.Three:
					if (security == null)
						throw new ArgumentException("Security must be set for version 3 requests.", "security");
					break;
			}
			request.Security = security;
			request.Version = version;
			request.Variables.Add(new Variable(rootOid));

			var response = this.GetResponse(request, agentEP, retries);

			if (response.ErrorStatus != ErrorStatus.NoError)
				throw new Exception("Initial GetNext operation failed with an ErrorStatus of " + response.ErrorStatus.ToString());

			if (response is ReportMessage)
				throw new Exception("Initial GetNext operation failed with an ReportType of " + ((ReportMessage)response).Type.ToString());

			while ((response.Variables[0].Id + ".").StartsWith(rootOid + "."))
			{
				if (response.Variables[0].Value is SimpleType.EndOfMibView)
					break;

				list.Add(response.Variables[0].Id, response.Variables[0]);

				request = new GetNextMessage();
				request.Community = response.Community;
				request.Version = response.Version;
				request.Security = response.Security;
				request.Variables.Add(new Variable(response.Variables[0].Id));

				response = this.GetResponse(request, agentEP, retries);
				if (response.ErrorStatus != ErrorStatus.NoError)
					break;
			}

			return list;
		}

		public VariableList Walk(string rootOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries, int maxRepetitions)
		{
			VariableList list = new VariableList();
			switch (version)
			{
				case SnmpVersion.One:
					throw new ArgumentException("This method uses GetBulk requests which require version 2 or higher.", "version");
				case SnmpVersion.Three:
					if (security == null)
						throw new ArgumentException("Security must be set for version 3 requests.", "security");
					break;
			}

			bool endWalk = false;
			string lastId = rootOid;
			ResponseMessage response = new ResponseMessage();

			while (true)
			{
				var remainingRetries = retries + 1;
				while (remainingRetries > 0)
				{
					try
					{
						response = this.GetBulk(agentEP, lastId, community, maxRepetitions, version, security);
						if (response.ErrorStatus != ErrorStatus.NoError)
							throw new Exception("Initial GetBulk operation failed with an ErrorStatus of " + response.ErrorStatus.ToString());

						if (response is ReportMessage)
							throw new Exception("Initial GetBulk operation failed with an ReportType of " + ((ReportMessage)response).Type.ToString());

						remainingRetries = 0;
					}
					catch (SocketException ex)
					{
						remainingRetries -= 1;
						if (ex.ErrorCode != 0x274C || remainingRetries == 0)
							throw;
					}
				}

				Variable v = null;
				for (int i = 0; i < response.Variables.Count; i++)
				{
					v = response.Variables[i];

					if (response.ErrorStatus != ErrorStatus.NoError || !(v.Id + ".").StartsWith(rootOid + ".") || v.Value is SimpleType.EndOfMibView)
					{
						endWalk = true;
						continue;
					}

					list.Add(v.Id, v);
				}

				lastId = v.Id;
				if (endWalk)
					break;
			}

			return list;
		}
		#endregion

		#region "GetTable"
		/// <summary>
		/// Issues repeated GetNext requests to retrieve a table of information.
		/// </summary>
		/// <param name="tableOid">Oid of the table to be returned.</param>
		/// <param name="agentNameOrAddress">Hostname or address of the agent to query.</param>
		/// <returns>A 2-dimensional array of variables, dimensioned according to the number of rows and columns in the table.</returns>
		/// <remarks>The first index of the returned array is the row, and the second index is the column.</remarks>
		public Variable[,] GetTable(string tableOid, string agentNameOrAddress)
		{
			return GetTable(tableOid, SnmpVersion.One, "public", null, new IPEndPoint(agentNameOrAddress, AddressFamily, 161), 0);
		}

		/// <summary>
		/// Issues repeated GetNext requests to retrieve a table of information.
		/// </summary>
		/// <param name="tableOid">Oid of the table to be returned.</param>
		/// <param name="agentEP">Network endpoint of the table agent.</param>
		/// <param name="community">Community string to use for the request. (Default = "public")</param>
		/// <param name="version">Version of the request.</param>
		/// <param name="security">User credentials and other security settings required for the request.</param>
		/// <param name="retries">Number of retransmissions that should be made if a response is not received before the operation times out. 
		/// The default value is 0, which means no retransmission will be made.</param>
		/// <returns>A 2-dimensional array of variables, dimensioned according to the number of rows and columns in the table.</returns>
		/// <remarks>The first index of the returned array is the row, and the second index is the column.</remarks>
		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries)
		{
			return BuildTable(Walk(tableOid, version, community, security, agentEP, retries), tableOid);
		}

		/// <summary>
		/// Issues repeated GetBulk requests to retrieve a table of information.
		/// </summary>
		/// <param name="tableOid">Oid of the table to be returned.</param>
		/// <param name="agentEP">Network endpoint of the table agent.</param>
		/// <param name="version">Version of the request.</param>
		/// <param name="community">Community string to use for the request. (Default = "public")</param>
		/// <param name="security">User credentials and other security settings required for the request.</param>
		/// <param name="retries">Number of retransmissions that should be made if a response is not received before the operation times out. 
		/// The default value is 0, which means no retransmission will be made.</param>
		/// <param name="maxRepetitions">Maximum number of entries that the agent can return in each response.</param>
		/// <returns>A 2-dimensional array of variables, dimensioned according to the number of rows and columns in the table.</returns>
		/// <remarks>The first index of the returned array is the row, and the second index is the column.</remarks>
		/// <exception cref="ArgumentException"><param name="version" /> is SnmpVersion.One, which cannot be used for GetBulk requests.</exception>
		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries, int maxRepetitions)
		{
			return BuildTable(Walk(tableOid, version, community, security, agentEP, retries, maxRepetitions), tableOid);
		}
		#endregion

		#region "GetBulk"

		/// <summary>
		/// Retrieves a single batch of data from an SNMP agent.
		/// </summary>
		/// <param name="agentEP">IP address and port of the agent to query.</param>
		/// <param name="oid">Oid of the first variable to be returned.</param>
		/// <param name="community">Community string to use for the request. (Default = "public")</param>
		/// <param name="maxRepetitions">Maximum number of variables to be returned in the response.</param>
		/// <param name="version">Version of the request.</param>
		/// <param name="security">User credentials and other security settings required for the request.</param>
		private ResponseMessage GetBulk(System.Net.IPEndPoint agentEP, string oid, string community, int maxRepetitions, SnmpVersion version, Security security)
		{
			GetBulkMessage request = new GetBulkMessage() { NonRepeaters = 0, Repetitions = maxRepetitions, Community = community, Version = version, Security = security };
			request.Variables.Add(new Variable(oid));
			return GetResponse(request, agentEP);
		}
		#endregion
		#endregion

		#region "Table Helper"

		private Variable[,] BuildTable(VariableList list, string tableOid)
		{

			ArrayList columns = new ArrayList();
			ArrayList rows = new ArrayList();

			string prefix = tableOid + ".1.";

			string subId, instance, column;
			foreach (Variable variable in list.Values)
			{
				//parse the instance and column portions of the variable's id
				subId = variable.Id.Substring(prefix.Length);
				subId = subId.Substring(subId.IndexOf(".") + 1);
				if (!columns.Contains(subId))
					columns.Add(subId);

				subId = variable.Id.Substring(prefix.Length);
				instance = subId.Substring(0, subId.IndexOf('.'));
				if (!rows.Contains(instance))
					rows.Add(instance);
			}

			Variable[,] variables = new Variable[columns.Count, rows.Count];
			int columnIndex, rowIndex;
			foreach (Variable var in list.Values)
			{
				//parse the instance and column portions of the variable's id
				subId = var.Id.Substring(prefix.Length);
				subId = subId.Substring(subId.IndexOf(".") + 1);
				columnIndex = columns.IndexOf(subId);
				subId = var.Id.Substring(prefix.Length);
				column = subId.Substring(0, subId.IndexOf('.'));
				rowIndex = rows.IndexOf(column);

				variables[columnIndex, rowIndex] = var;
			}

			return variables;
		}
		#endregion

		internal bool HandleReport(ReportMessage response, RequestMessage request, System.Net.IPEndPoint destination)
		{
			switch (response.Type)
			{
				case ReportType.EngineId:

					if (ByteArrayEqualityComparer.ContentEquals(response.Security.EngineId, request.Security.EngineId))
						return false;

					request.Security.EngineId = response.Security.EngineId;
					request.Security.EngineTime = response.Security.EngineTime;
					request.Security.EngineBoots = response.Security.EngineBoots;

					Send(request, destination); 
					return true;

				case ReportType.NotInTimeWindow:
					request.Security.EngineTime = response.Security.EngineTime;
					request.Security.EngineBoots = response.Security.EngineBoots; 
					Send(request, destination); 
					return true;
			}

			return false;
		}
	}
}
