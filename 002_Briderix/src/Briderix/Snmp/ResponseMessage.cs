using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;

namespace Briderix.Snmp
{
    /// <summary>
    /// Represents an SNMP message that is the response to an SNMP request.
    /// </summary>
    [Serializable]
    public class ResponseMessage : StandardMessage
    {
        /// <summary>
        /// Constructs an SNMP response with default settings.
        /// </summary>
        public ResponseMessage()
        {
        }

        /// <summary>
        /// Constructs an SNMP message in response to the given SNMP request using the given entity.
        /// </summary>
        /// <param name="request">The request to which to respond.</param>
        /// <param name="entity">The entity to use when responding.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="request"/> or <paramref name="entity"/> are null references.</exception>
        public ResponseMessage(RequestMessage request, SnmpBase entity)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // Inform requests may be answered by any entity; every other request type needs an
            // Agent because its answer is built from the agent's variable store.
            if (request is InformMessage == false && (entity is Agent) == false)
            {
                throw new ArgumentException("The entity parameter must be of type Agent when request is a SetMessage, GetMessage, GetNextMessage or GetBulkMessage.");
            }

            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            // The header has to be copied before the version check below, since Version is only
            // known once it has been taken from the request.
            CopyRequestHeader(request);

            if (Version == SnmpVersion.Three)
            {
                // An SNMPv3 response carries the responding engine's current time, so the manager
                // can keep its time window in step.
                this.Security.EngineTime = entity.Security.AuthoritativeEngine.Time;
            }

            if (request is SetMessage)
            {
                PerformSet(request as SetMessage, entity as Agent);
            }
            else if (request is GetMessage)
            {
                PerformGet(request as GetMessage, entity as Agent);
            }
            else if (request is GetNextMessage)
            {
                PerformGetNext(request as GetNextMessage, entity as Agent);
            }
            else if (request is GetBulkMessage)
            {
                PerformGetBulk(request as GetBulkMessage, entity as Agent);
            }
            else if (request is InformMessage)
            {
                // inform response is simply a VarBindList.
                Variables = request.Variables.DeepCopy() as VariableCollection;
            }

            // if the response is too long...
            if (Encode().Length > 65536)
            {
                // Only a bulk response can be shortened and still be useful; any other request is
                // answered with a tooBig error and no variables.
                bool done = false;
                // if it's a get bulk request i could not reduce the size of the return set, so take off variables until I get a shorter result.
                if (request is GetBulkMessage)
                {
                    // keep taking off variables until I find a message short enough.
                    while (done == false)
                    {
                        // Trailing bindings are removed one at a time and the message is
                        // re-encoded after each removal, so the response keeps as many bindings as
                        // fit in 65536 bytes.
                        Variables.Values.RemoveAt(Variables.Values.Count - 1);
                        if (Encode().Length <= 65536)
                        {
                            done = true;
                        }
                        else if (Variables.Values.Count == 0)
                        {
                            // no more variables to take off.
                            done = true;
                        }
                    }
                }
                else
                {
                    // just say "too big" and return.
                    SetTooBig(request);
                }
            }// if too long
        }

        /// <summary>
        /// Constructs a response message to the given request message.
        /// </summary>
        /// <param name="request">The request message.</param>
        internal ResponseMessage(RequestMessage request)
            : base()
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            CopyRequestHeader(request);
        }

        /// <summary>
        /// Gets or sets the <see cref="ErrorStatus"/> returned in this message.
        /// <para>The default value is ErrorStatus.NoError.</para>
        /// </summary>
        /// <remarks>
        /// A value of ErrorStatus.NoError means that no error occurred.
        /// <para>A value of ErrorStatus.TooBig means that the response message generated by an SNMP entity is too large for a variety of implementation specific reasons.</para>
        /// <para>A value of ErrorStatus.NoSuchName means that the value of a management variable in an SNMPv1 variable binding of a request is one for which there is no variable with the same object identifer in the MIB view of the SNMP context and no variable which is its lexicographic successor.</para>
        /// <para>A value of ErrorStatus.BadValue means that a SetMessage contained an unsupported syntax, length, or value.</para>
        /// <para>A value of ErrorStatus.ReadOnly means that an attempt was made to set a variable with an access of ReadOnly.</para>
        /// <para>A value of ErrorStatus.GenereralError means that a non-compliant error occurred.</para>
        /// <para>A value of ErrorStatus.ReadOnly means that an attempt was made to set a variable with an access of ReadOnly.</para>
        /// <para>A value of ErrorStatus.NoAccess means that an attempt was made to read or set a variable with an access of NotAccessible or Notify.</para>
        /// <para>A value of ErrorStatus.WrongType means that a SetMessage contained an unsupported variable type.</para>
        /// <para>A value of ErrorStatus.WrongLength means that a SetMessage contained an unsupported length.</para>
        /// <para>A value of ErrorStatus.WrongEncoding means that a SetMessage contained an unsupported encoding.</para>
        /// <para>A value of ErrorStatus.WrongValue means that a SetMessage contained an unsupported value.</para>
        /// <para>A value of ErrorStatus.NoCreation means that a variable does not exist and the agent does not have the ability to create it.</para>
        /// <para>A value of ErrorStatus.InconsistentType means that an attempt was made to set a variable that did not exist with the wrong created type or that an attempt was made to set a variable with the wrong type.</para>
        /// <para>A value of ErrorStatus.ResourceUnavailable means that an attempt was made to activate an SNMP table row while the values of one or more columns in the same row were missing.</para>
        /// <para>A value of ErrorStatus.CommitFailed means that the associated varibale was sucessfully checked, but that the attempt to alter the contents of the managed object itself failed.</para>
        /// <para>A value of ErrorStatus.UndoFailed means that an undo operation failed.</para>
        /// <para>A value of ErrorStatus.NotWritable means that an attempt was made to set a variable with a Read-Only access.</para>
        /// <para>A value of ErrorStatus.NoObjectAvailable means that the underlying data values for a set of variable bindings could not be found. This error applies to SNMPv3 get requests.</para>
        /// <para>A value of ErrorStatus.NoInstanceAvailable means that the underlying instance for a get, set, or get-next could not be found. This error applies to SNMPv3 requests.</para>
        /// </remarks>
        public ErrorStatus ErrorStatus
        {
            get
            {
                // Pdu slot 1 holds the error status and slot 2 the error index, after the request
                // id in slot 0.
                return (ErrorStatus)(this.Pdu[1] as Briderix.Snmp.SimpleType.Integer).Value;
            }

            set
            {
                this.Pdu[1] = new Briderix.Snmp.SimpleType.Integer((int)value);
            }
        }

        /// <summary>
        /// Gets or sets the index of the variable that caused the error.
        /// </summary>
        /// <remarks>If no error occurred, this property will returns zero.</remarks>
        public int ErrorIndex
        {
            get
            {
                // On the wire the error index is 1-based, with 0 meaning no error, so this
                // property is 0-based and returns -1 when no error is set.
                return (this.Pdu[2] as Briderix.Snmp.SimpleType.Integer).Value - 1;
            }

            set
            {
                // The stored value is one higher than the property value; for example, ErrorIndex
                // = 0 writes 1, which points at the first binding.
                this.Pdu[2] = new Briderix.Snmp.SimpleType.Integer(value + 1);
            }
        }

        /// <summary>
        /// Gets a string that repersents the current object.
        /// </summary>
        /// <returns>A string that contains each field on a new line.</returns>
        public override string ToString()
        {
            StringBuilder o = new StringBuilder(base.ToString());

            if (this.ErrorStatus != ErrorStatus.NoError)
            {
                o.AppendLine("Error Index: " + ErrorIndex.ToString());
                o.AppendLine("Error Status: " + this.ErrorStatus.ToString());
            }

            return o.ToString();
        }

        internal override PduTag PduType
        {
            get
            {
                return PduTag.Response;
            }
        }

        /// <summary>
        /// Copies the request id, security, version and community of the given request.
        /// </summary>
        /// <param name="request">The request to copy from.</param>
        internal void CopyRequestHeader(RequestMessage request)
        {
            this.Id = request.Id;

            // The security parameters come from the request but are recreated for a response
            // rather than shared with it.
            this.Security = request.Security.Copy();

            // copy version info.
            this.Version = request.Version;

            // copy the communities.
            this.Community = request.Community;
        }

        /// <summary>
        /// Determines whether the given variable can be read in a response.
        /// </summary>
        /// <param name="variable">The variable to verify.</param>
        /// <returns>True if the variable is valid.</returns>
        internal bool HasReadableValue(Variable variable)
        {
            bool result = false;

            MibNode n = variable.Definition;

            if (n != null)
            {
                // A variable with a MIB definition is readable unless that definition forbids
                // reading; a variable without one counts as readable only if it holds a value.
                if (n.Access != Access.NotAccessible && n.Access != Access.WriteOnly)
                {
                    result = true;
                }
            }
            else if (variable.Value != null)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Updates the sysUpTime instance in a response to a get.
        /// </summary>
        /// <param name="response">The original response variable (id only).</param>
        /// <param name="variable">The temporal variable.</param>
        /// <param name="upTime">The new sysUpTime value.</param>
        /// <returns>The updated variable.</returns>
        internal Variable ResolveNextVariable(Variable response, Variable variable, long upTime)
        {
            IdComparer comparer = new IdComparer();

            // This loop runs at most once, because every branch breaks; it acts as a guarded if. A
            // variable with a null value is returned unchanged.
            while (variable.Value != null)
            {
                // If the requested id sorts before sysUpTime but the next variable found sorts
                // after it, sysUpTime is the real successor, so it is answered with the live
                // uptime.
                if (comparer.Compare(response.Id, sysUpTimeOid) < 0)
                {
                    if (comparer.Compare(variable.Id, sysUpTimeOid) > 0)
                    {
                        variable = new Variable(sysUpTime, upTime.ToString());
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            return variable;
        }


        #region Response Routines

        /// <summary>
        /// Sets a too big error and clears the variables.
        /// </summary>
        /// <param name="request">The request being responded to.</param>
        private void SetTooBig(RequestMessage request)
        {
            ErrorStatus = ErrorStatus.TooBig;
            ErrorIndex = 0;
            // A tooBig response returns no bindings at all.
            Variables.Clear();
        }

        /// <summary>
        /// Gets the result of the given set operation and applies it to the agent's variables.
        /// </summary>
        /// <param name="request">The request to base the response on.</param>
        /// <param name="agent">The agent handling the set.</param>
        private void PerformSet(SetMessage request, Agent agent)
        {
            bool exitLockLoop = false;
            try
            {
                // The lock is held for both validation and the write, so the whole set is applied
                // atomically or not at all against other requests using the same store.
                Monitor.Enter(agent.Variables.SyncRoot, ref exitLockLoop);
                Variables = request.Variables.DeepCopy() as VariableCollection;
                // Every binding is checked before anything is written; one bad binding leaves the
                // agent's variables untouched.
                ValidateVariables(agent.Variables);

                if (this.ErrorStatus == ErrorStatus.NoError)
                {
                    foreach (Variable variable in Variables)
                    {
                        if (agent.Variables.ContainsKey(variable.Id))
                        {
                            agent.Variables[variable.Id].Value = variable.Value;
                        }
                        else
                        {
                            // Ids the agent does not have yet are added, which validation has
                            // already limited to creatable nodes.
                            agent.Variables.Add(variable);
                        }
                    }
                }
            }// try
            finally
            {
                if (exitLockLoop)
                {
                    Monitor.Exit(agent.Variables.SyncRoot);
                }
            }// finally
        }

        /// <summary>
        /// Checks the variables of a set against the given variables and sets the error status and index.
        /// </summary>
        /// <param name="variables">The variables in which the results will be placed.</param>
        internal void ValidateVariables(VariableList variables)
        {
            int index = 0;
            MibNode node;
            foreach (Variable variable in Variables)
            {
                node = variable.Definition;
                // A variable with no MIB definition can be set only if the agent already holds it;
                // the new value must have the same encoded tag as the old one.
                if (node == null && variables.ContainsKey(variable.Id))
                {
                    // not in the mib, but it exists externally.
                    if (variables[variable.Id].Value == null || variables[variable.Id].Value.Tag == variable.Value.Tag)
                    {
                        index++;
                        continue;
                    }

                    // Version 1 has only a small set of error codes, so each failure is mapped to
                    // its v1 code or its v2/v3 code.
                    this.ErrorStatus = Version == SnmpVersion.One ? ErrorStatus.BadValue : ErrorStatus.WrongType;
                    ErrorIndex = index;
                    break;
                }

                if (node == null)
                {
                    this.ErrorStatus = Version == SnmpVersion.One ? ErrorStatus.NoSuchName : ErrorStatus.NoAccess;
                }
                else if (node.Access == Access.NotAccessible)
                {
                    this.ErrorStatus = Briderix.Snmp.ErrorStatus.NoAccess;
                }
                else if (node.Access == Access.ReadOnly)
                {
                    // In v2 and v3, an existing read-only variable gives notWritable, while a
                    // missing one gives noCreation because it cannot be created.
                    if (Version != SnmpVersion.One && variables.ContainsKey(variable.Id))
                    {
                        this.ErrorStatus = Briderix.Snmp.ErrorStatus.NotWritable;
                    }
                    else
                    {
                        this.ErrorStatus = Version == SnmpVersion.One ? ErrorStatus.ReadOnly : ErrorStatus.NoCreation;
                    }
                }
                else if (node.ValueType != variable.Value.GetType())
                {
                    // for a v2c or v3 message the the wrong type, otherwise bad value.
                    this.ErrorStatus = Version == SnmpVersion.One ? ErrorStatus.BadValue : ErrorStatus.WrongType;
                }
                else if (Version != SnmpVersion.One && variables.ContainsKey(variable.Id) == false && node.Access != Access.ReadCreate)
                {
                    // SNMPv2 - not existing, can't create it.
                    this.ErrorStatus = Briderix.Snmp.ErrorStatus.NoCreation;
                }

                if (this.ErrorStatus != Briderix.Snmp.ErrorStatus.NoError)
                {
                    // Only the first failing binding is reported, using the 0-based position given
                    // by ErrorIndex.
                    ErrorIndex = index;
                    break;
                }
                index++;
            }// foreach (Variable variable in Variables)
        }// ValidateVariables(...)

        /// <summary>
        /// Gets the result of the given get next operation.
        /// </summary>
        /// <param name="request">The request to base the response on.</param>
        /// <param name="agent">The entity in a position to handle the request.</param>
        private void PerformGetNext(GetNextMessage request, Agent agent)
        {
            bool exitLockLoop = false;
            try
            {
                Monitor.Enter(agent.Variables.SyncRoot, ref exitLockLoop);
                // Loop through each variable in the request
                int index = 0;
                foreach (Variable variable in request.Variables)
                {
                    Variable found = agent.Variables.GetNext(variable.Id);

                    // skip variables that are unreadable or have no value.
                    while (found != null && (found.Value == null || HasReadableValue(found) == false))
                    {
                        found = agent.Variables.GetNext(found.Id);
                    }

                    // After the loop, if found is not null fix up the sysUpTime instance:
                    if (found != null)
                    {
                        // The lookup uses the originally requested id, which goes with the binding
                        // at the same position in the request.
                        found = ResolveNextVariable(request.Variables[index], found, agent.SysUpTime);
                    }

                    // add the variable.
                    if (found != null)
                    {
                        Variables.Add(found.DeepCopy() as Variable);
                    }
                    else
                    {
                        // .. or end of MIB View if snmpv2 / snmpv3.
                        if (request.Version == SnmpVersion.One)
                        {
                            // In v1, one missing successor fails the whole request; the response
                            // then echoes the request bindings unchanged.
                            ErrorStatus = ErrorStatus.NoSuchName;
                            ErrorIndex = index;
                            Variables = request.Variables.DeepCopy() as VariableCollection;
                            break;
                        }
                        else
                        {
                            // In v2 and v3 each binding fails on its own, and the walk ends with
                            // endOfMibView under the requested id.
                            Variables.Add(new Variable(variable.Id, new Briderix.Snmp.SimpleType.EndOfMibView()));
                        }
                    }// if found
                    index++;
                }// foreach variable
            }// try
            finally
            {
                if (exitLockLoop)
                {
                    Monitor.Exit(agent.Variables.SyncRoot);
                }
            }// finally 
        }// PerformGetNext

        /// <summary>
        /// Gets the result of the given get operation.
        /// </summary>
        /// <param name="request">The request to base the response on.</param>
        /// <param name="agent">The agent handling the get.</param>
        private void PerformGet(GetMessage request, Agent agent)
        {
            bool exitLockLoop = false;
            try
            {
                Monitor.Enter(agent.Variables.SyncRoot, ref exitLockLoop);
                Variables = request.Variables.DeepCopy() as VariableCollection;

                // Loop through each variable in the request
                int index = 0;
                foreach (Variable variable in Variables)
                {
                    // update the sysUptime for a get.
                    if (variable.Id.StartsWith(sysUpTimeOid))
                    {
                        variable.Value = new Briderix.Snmp.SimpleType.TimeTicks(agent.SysUpTime);
                    }
                    else
                    {
                        Variable temporal;
                        agent.Variables.TryGetValue(variable.Id, out temporal);

                        if (temporal == null || HasReadableValue(temporal) == false || temporal.Value == null)
                        {
                            // if the variable was not found, respond with the right error for the version.
                            if (request.Version == SnmpVersion.One)
                            {
                                ErrorStatus = ErrorStatus.NoSuchName;
                                ErrorIndex = index;
                                break;
                            }
                            else
                            {
                                // .. for v2 send no such object or no such instance.
                                if (temporal == null)
                                {
                                    variable.Value = new Briderix.Snmp.SimpleType.NoSuchObject();

                                    // determine if the instance portion of requested oid exists.
                                    int last = variable.Id.LastIndexOf('.');
                                    // The id with its last arc removed is looked up among the MIB
                                    // keys; if it is found, the object is known and only this
                                    // instance is missing, so noSuchInstance is used.
                                    if (last != -1)
                                    {
                                        string value = variable.Id.Substring(0, last);
                                        if (agent.Mib.keyToMib.ContainsKey(value))
                                        {
                                            variable.Value = new Briderix.Snmp.SimpleType.NoSuchInstance();
                                        }
                                    }
                                }
                                else if (temporal.Value == null)
                                {
                                    variable.Value = new Briderix.Snmp.SimpleType.NoSuchObject();
                                }
                            }
                        }
                        else
                        {
                            variable.Value = temporal.Value;
                        }// if get variable is found...
                    }// if sysUpTime instance...
                    index++;
                }// foreach variable in requested variables...
            }// try
            finally
            {
                if (exitLockLoop)
                {
                    Monitor.Exit(agent.Variables.SyncRoot);
                }
            }// finally
        }// PerformGet

        /// <summary>
        /// Gets the result of the given get bulk operation.
        /// </summary>
        /// <param name="collection">The collection of variables in the operation.</param>
        /// <param name="agent">The agent with acdess to the variables.</param>
        /// <returns>False if no variables were retrieved.</returns>
        private bool GetGetBulkVariables(VariableCollection collection, Agent agent)
        {
            bool result = false;

            foreach (Variable variable in collection)
            {
                Variable found = agent.Variables.GetNext(variable.Id);
                // Unlike get-next, this skips only unreadable entries; readable entries without a
                // value are still returned.
                while (found != null && HasReadableValue(found) == false)
                {
                    found = agent.Variables.GetNext(found.Id);
                }

                if (found == null)
                {
                    variable.Value = new Briderix.Snmp.SimpleType.EndOfMibView();
                    Variables.Add(variable);
                }
                else
                {
                    found = ResolveNextVariable(variable, found, agent.SysUpTime);
                    // The binding's id in the caller's collection is moved forward to the id
                    // found, so the next call continues the walk from there.
                    variable[0] = found[0];
                    Variables.Add(found);
                    // This returns true if at least one binding advanced; it returns false only
                    // when every binding reached the end of the MIB view.
                    result = true;
                }
            }

            // more variables...
            return result;
        }

        /// <summary>
        /// Gets the result of the given get bulk operation.
        /// </summary>
        /// <param name="request">The request to base the response on.</param>
        /// <param name="agent">The entity in a position to handle the request.</param>
        private void PerformGetBulk(GetBulkMessage request, Agent agent)
        {
            bool exitLockLoop = false;
            try
            {
                Monitor.Enter(agent.Variables.SyncRoot, ref exitLockLoop);
                // Initialize the N and M variables.
                int n = Math.Max(Math.Min(request.NonRepeaters, request.Variables.Count), 0);
                int m = Math.Max(request.Repetitions, 0);

                // Create a local copy of the variables collection. This will be all the requested, non-repeated variables.
                VariableCollection collection = new VariableCollection();
                int index = 0;
                for (index = 0; index < n; index++)
                {
                    collection.Add(request.Variables[index]);
                }

                // get the first batch of variables...
                GetGetBulkVariables(collection, agent);

                // Create another new local VariableCollection and begin a For loop to iterate "M" time. This is the variables to be repeated.
                VariableCollection repeat = new VariableCollection();
                for (index = n; index < request.Variables.Count; index++)
                {
                    repeat.Add(request.Variables[index]);
                }

                bool temporaryResult = true;

                // loop until no more repeaters can be added to the response.
                for (int repeats = 0; repeats < m && temporaryResult != false; repeats++)
                {
                    // Call GetGetBulkVariables to get the "Repeat" variable
                    temporaryResult = GetGetBulkVariables(repeat, agent);

                    // stop repeating once the response exceeds the largest message that can be returned.
                    if (temporaryResult && Encode().Length > 65536)
                    {
                        // Size is only checked here; the constructor later trims the response down
                        // to 65536 bytes.
                        break;
                    }
                } // for (M)
            }// try
            finally
            {
                if (exitLockLoop)
                {
                    Monitor.Exit(agent.Variables.SyncRoot);
                }
            }// finally 
        }// PerformGetBulk

        #endregion Response Routines
    }
}
