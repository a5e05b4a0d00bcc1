/*
 * Holds the local authoritative engine together with a per-endpoint engine cache and trap users.
 * The parameterless constructor makes the engine ID from a fixed ASCII string, and the other uses
 * the caller's ID.
 */
using System;
using System.Net;

namespace Briderix.Snmp
{
    [Serializable]
    public class SessionSecurity
    {
        public AuthoritativeEngine AuthoritativeEngine;
        public SafeDictionary<IPEndPoint, Engine> EngineCache = new SafeDictionary<IPEndPoint, Engine>();
        public TrapUserList TrapUsers = new TrapUserList();

        public SessionSecurity()
        {
            AuthoritativeEngine = new AuthoritativeEngine(System.Text.Encoding.ASCII.GetBytes("Briderix.PowerSNMP"));
        }

        public SessionSecurity(byte[] id)
        {
            AuthoritativeEngine = new AuthoritativeEngine(id);
        }
    }
}
