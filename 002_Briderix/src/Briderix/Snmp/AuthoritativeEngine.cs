/*
 * Keeps the local authoritative SNMP engine's user table and its six error counters, and turns a
 * flagged request into a report message. BuildReport picks a counter from the request's report
 * flag, IncrementReport bumps that counter in the shared UsmStats list and adds it to a new
 * report, and BuildReport then adjusts the report's security fields. Clone builds a separate
 * engine with the same identity, boots, start time, users and counters.
 */
using System;
using S=Briderix.Snmp.SimpleType;

namespace Briderix.Snmp
{
    [Serializable]
    public class AuthoritativeEngine : Engine
    {
        /// <summary>
        /// Clone copies these entries into the new engine one key at a time.
        /// </summary>
        public SafeDictionary<string, User> Users = new SafeDictionary<string, User>();
        public VariableList UsmStats = new VariableList();

        /// <summary>
        /// IncrementReport looks counters up by the constants below, so each one it uses needs an
        /// entry added here. Every counter starts at zero.
        /// </summary>
        public AuthoritativeEngine(byte[] id)
            : base(id, 1, 0)
        {
            //Set the UsmStats
            UsmStats.Add(new Variable(UnsupportedSecLevelId, new S.Integer(0)));
            UsmStats.Add(new Variable(NotInTimeWindowId, new S.Integer(0)));
            UsmStats.Add(new Variable(UnknownUserNameId, new S.Integer(0)));
            UsmStats.Add(new Variable(UnknownEngineIdId, new S.Integer(0)));
            UsmStats.Add(new Variable(AuthenticationFailedId, new S.Integer(0)));
            UsmStats.Add(new Variable(DecryptionErrorsId, new S.Integer(0)));
        }

        public const string UnsupportedSecLevelId = "1.3.6.1.6.3.15.1.1.1.0";
        public const string NotInTimeWindowId = "1.3.6.1.6.3.15.1.1.2.0";
        public const string UnknownUserNameId = "1.3.6.1.6.3.15.1.1.3.0";
        public const string UnknownEngineIdId = "1.3.6.1.6.3.15.1.1.4.0";
        public const string AuthenticationFailedId = "1.3.6.1.6.3.15.1.1.5.0";
        public const string DecryptionErrorsId = "1.3.6.1.6.3.15.1.1.6.0";


        //Step 10 of Authoritative Snmp engine
        private ReportMessage IncrementReport(RequestMessage request, string id)
        {
            ReportMessage report = new ReportMessage(request);
            Variable v = UsmStats[id];

            // Stores a new Integer one higher, e.g. 0 becomes 1. The cast relies on the value
            // being an S.Integer, as the constructor sets it.
            v.Value = new S.Integer((v.Value as S.Integer).Value + 1);
            report.Variables.Add(v);
            return report;
        }

        //Steps 4-10 of a v3 Snmp Authoritative Engine as defined in RFC 3414
        internal ReportMessage BuildReport(RequestMessage request)
        {
            // Stays null when the flag matches no case, so the caller gets null and no counter
            // changes.
            ReportMessage report = null;
            switch (request.Security.ReportFlag)
            {
                case ReportType.UnknownEngineId:
                    report = IncrementReport(request, UnknownEngineIdId);
                    // For an unknown engine ID the report carries this engine's Id, and
                    // authentication and privacy are both reset to None.
                    report.Security.EngineId = Id;
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.NotInTimeWindow:
                    report = IncrementReport(request, NotInTimeWindowId);
                    // For a request outside the time window the report carries Id, Time and Boots.
                    // Only privacy is reset, and authentication is left as the report had it.
                    report.Security.EngineId = Id;
                    report.Security.EngineTime = Time;
                    report.Security.EngineBoots = Boots;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.UnsupportedSecurityLevel:
                    report = IncrementReport(request, UnsupportedSecLevelId);
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.AuthenticationFailed:
                    report = IncrementReport(request, AuthenticationFailedId);
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.UnknownUsername:
                    report = IncrementReport(request, UnknownUserNameId);
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.DecryptionFailed:
                    // As with the time window case, only privacy is reset here.
                    report = IncrementReport(request, DecryptionErrorsId);
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
            }

            return report;
        }

        public AuthoritativeEngine Clone()
        {
            // Id is cloned so the copy gets its own byte array rather than sharing this one.
            AuthoritativeEngine ae = new AuthoritativeEngine((byte[])Id.Clone());
            ae.Boots = Boots;
            ae.StartTime = StartTime;
            foreach (string k in Users.Keys)
            {
                ae.Users.Add(k, Users[k]);
            }

            // The constructor already added six zeroed counters, so they are cleared before the
            // deep copies are added. This avoids duplicate entries and lets the two engines'
            // counts change independently.
            ae.UsmStats.Clear();
            foreach (Variable v in UsmStats.Values)
            {
                ae.UsmStats.Add(v.DeepCopy() as Variable);
            }

            return ae;
        }
    }
}
