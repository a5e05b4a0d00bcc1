/*
 * Adds helpers to the SNMP library's types: lookup of a variable by node name, deep copies of trap
 * user lists and users, and tests that classify MIB nodes by OID shape and access level.
 */
using System;
using System.Linq;
using System.Threading;

namespace Briderix.Snmp.Samples
{
    internal static class PowerSNMPExtensions
    {
        #region MibNode extensions
        private const string EnterprisesOidRoot = "1.3.6.1.4.1.";
        #endregion

        /// <summary>
        /// Scans the collection linearly, comparing each definition name with the enum value's
        /// text. It returns the first match, or null when none matches.
        /// </summary>
        public static Variable GetByNodeName(this VariableCollection collection, NodeName key)
        {
            string name = key.ToString();
            foreach (Variable v in collection)
            {
                if (v.Definition.Name == name) return v;
            }
            return null;
        }

        /// <summary>
        /// The users are copied to an array while SyncRoot is held, so concurrent changes to the
        /// list cannot disturb the loop. The per-user copies are then made outside the lock.
        /// </summary>
        public static TrapUserList Clone(this TrapUserList tul)
        {
            TrapUserList returnList = new TrapUserList();
            User[] users;
            // Thread-safe clone
            lock (tul.SyncRoot)
            {
                users = tul.ToArray();
            }
            foreach (User u in users)
            {
                returnList.Add(u.Clone());
            }
            return returnList;
        }

        /// <summary>
        /// EngineId is cloned so the copy does not share the byte array with the original. The
        /// string and protocol values are assigned as they are.
        /// </summary>
        public static User Clone(this User u)
        {
            return new User()
            {
                EngineId = u.EngineId.Clone() as byte[],
                AuthenticationPassword = u.AuthenticationPassword,
                AuthenticationProtocol = u.AuthenticationProtocol,
                PrivacyPassword = u.PrivacyPassword,
                PrivacyProtocol = u.PrivacyProtocol,
                Name = u.Name,
            };
        }

        /// <summary>
        /// For example, 1.3.6.1.4.1.9 is true because nothing after the enterprises prefix contains
        /// a period, while 1.3.6.1.4.1.9.1 is false.
        /// </summary>
        public static bool GetIsEnterprisesNode(this MibNode node)
        {
            return node.Oid.Contains(EnterprisesOidRoot) && !node.Oid.Replace(EnterprisesOidRoot, string.Empty).Contains(".");
        }

        public static bool GetIsWatchable(this MibNode node)
        {
            // A node counts as watchable when it is readable, or when it sits directly under
            // enterprises whatever its access.
            return (node.Access == Access.ReadOnly || node.Access == Access.ReadWrite || node.Access == Access.ReadCreate || node.GetIsEnterprisesNode());
        }
    }
}
