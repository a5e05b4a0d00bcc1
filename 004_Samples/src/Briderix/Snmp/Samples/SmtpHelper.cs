/*
 * Turns pending watch alerts into one email and guards the email settings the UI depends on.
 * SendWatchEmail joins variable-limit warnings, failed pings and buffered traps into a single
 * body, draining the trap queue as it goes. It then picks a subject from the total alert count,
 * sends through the given Smtp and closes the connection. ValidateEmailConfig keeps prompting with
 * the options dialog until the quick check of the saved addresses and server passes, or until the
 * user turns the send-email checkbox off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Briderix.Mail;
using Briderix.Snmp.Samples;
using Briderix.Snmp.Samples.Properties;
using Briderix.Sockets;

namespace Briderix.Snmp.Samples
{
    internal class SmtpHelper
    {
        /// <summary>
        /// WatchAlertSubjectFormat wraps each single-alert subject, and for a lone trap its
        /// argument is itself one of the trap formats below. WatchAlertMultipleSubjectFormat
        /// receives only a count.
        /// </summary>
        private const string WatchAlertSubjectFormat = "PowerSNMP Free Manager Watch Alert for {0}";
        private const string WatchAlertMultipleSubjectFormat = "PowerSNMP Free Manager Watch Alert for {0} Watches";
        private const string TrapGenericWatchAlertSubjectFormat = "Watched Trap: Enterprise {0} and Generic Trap {1}";
        private const string TrapSpecificWatchAlertSubjectFormat = "Watched Trap: Enterprise {0}, Generic Trap {1}, and Specific Trap {2}";
        private const string TrapWatchAlertSubjectFormat = "Watched Trap: Trap OID {0}";

        /// <summary>
        /// The arguments are agent, variable IID, the value reported, the comparison wording from
        /// EnumHelper, and the configured limit as text.
        /// </summary>
        private const string SnmpAlertBodyFormat = "A Variable Watch has exceeded its configured limit:\r\nAgent: {0}\r\nVariable: {1}\r\n"
            + "The Agent's response contained a value of {2}, which is {3} the configured limit of {4}.";
        private const string PingBadStatusBodyFormat = "Ping attempt failed: Target {0} ping attempt failed with a status of {1}.";
        private const string PingTimeoutBodyFormat = "Ping attempt failed: Target {0} did not reply within the configured timeout period of {1}ms.";
        private const string TrapWatchBodyFormat = "A Watched Trap has been received:\r\n{0}";


        /// <summary>
        /// Each warning becomes one formatted paragraph. The dictionary values supply the offending
        /// value or the ping status, and the trap queue is emptied into the body.
        /// </summary>
        public static void SendWatchEmail(Smtp localSmtp, Dictionary<VariableWatchItem, string> variableLimitWarnings,
            Dictionary<PingWatchItem, Ping.Status> pingFailedWarnings, ConcurrentQueue<MessageBase> trapEmailBuffer)
        {
            StringBuilder bodyBuilder = new StringBuilder();
            // The first flag puts separators only between entries. The two AppendLine calls end
            // the previous entry's line and then add one blank line.
            bool first = true;
            foreach (VariableWatchItem variableWatchItem in variableLimitWarnings.Keys)
            {
                if (!first)
                {
                    bodyBuilder.AppendLine();
                    bodyBuilder.AppendLine();
                }
                bodyBuilder.AppendFormat(SnmpAlertBodyFormat, variableWatchItem.AgentEntity.ToString(), variableWatchItem.Iid,
                    variableLimitWarnings[variableWatchItem], EnumHelper.ConvertCompareTypeToString(variableWatchItem.LimitCompareType), 
                    variableWatchItem.LimitCompareValueAsString);
                first = false;
            }
            foreach (PingWatchItem pingWatchItem in pingFailedWarnings.Keys)
            {
                if (!first)
                {
                    bodyBuilder.AppendLine();
                    bodyBuilder.AppendLine();
                }
                // Only a timeout reports the configured timeout in milliseconds. Any other status
                // is printed by name.
                if (pingFailedWarnings[pingWatchItem] == Ping.Status.TimedOut)
                {
                    bodyBuilder.AppendFormat(PingTimeoutBodyFormat, pingWatchItem.TargetAddress.ToString(), pingWatchItem.Timeout.ToString());
                }
                else
                {
                    bodyBuilder.AppendFormat(PingBadStatusBodyFormat, pingWatchItem.TargetAddress.ToString(), 
                        pingFailedWarnings[pingWatchItem].ToString());
                }
                first = false;
            }
            // The count is taken before draining, because the loop empties the queue and the
            // subject still needs how many traps were included.
            int trapCount = trapEmailBuffer.Count;
            MessageBase trapMessage = null;
            // After the loop, trapMessage holds the last trap dequeued. When exactly one trap was
            // buffered, that is the trap the subject describes.
            while (trapEmailBuffer.Count > 0 && trapEmailBuffer.TryDequeue(out trapMessage))
            {
                if (!first)
                {
                    bodyBuilder.AppendLine();
                    bodyBuilder.AppendLine();
                }
                bodyBuilder.AppendFormat(TrapWatchBodyFormat, trapMessage.ToString().Trim());
                first = false;
            }
            MailMessage message = new MailMessage();
            message.From = Settings.Default.FromAddress;
            message.To = Settings.Default.ToAddress;
            // Need to decide the text of the subject - there are many different scenarios here...
            int alertCount = variableLimitWarnings.Count + pingFailedWarnings.Count + trapCount;

            // If more than one alert (regardless of type), just make the subject this...
            if (alertCount > 1)
            {
                message.Subject = string.Format(WatchAlertMultipleSubjectFormat, alertCount.ToString());
            }
            else
            {
                // Only one of these branches can apply, because the total count is 1, so exactly
                // one source has a single entry.
                if (variableLimitWarnings.Count == 1)
                {
                    // One alert, one variable watch alert, specify the IID
                    message.Subject = string.Format(WatchAlertSubjectFormat, variableLimitWarnings.Keys.First().Iid);
                }
                else if (pingFailedWarnings.Count == 1)
                {
                    // One alert, one ping watch alert, specify the target
                    message.Subject = string.Format(WatchAlertSubjectFormat, "Ping Target " + pingFailedWarnings.Keys.First().TargetAddress.ToString());
                }
                else if (trapCount == 1)
                {
                    string trapScenario = string.Empty;
                    if (trapMessage is Trap1Message)
                    {
                        Trap1Message trap1Message = trapMessage as Trap1Message;
                        // Generic trap 6 is enterpriseSpecific in the label table, so only then is
                        // the specific trap number added. GenericTrap indexes the table directly
                        // and must be 0 to 6.
                        if (trap1Message.GenericTrap == 6)
                        {
                            trapScenario = string.Format(TrapSpecificWatchAlertSubjectFormat, trap1Message.Enterprise,
                                ManagerHelper.GenericTrapStrings[trap1Message.GenericTrap], trap1Message.SpecificTrap.ToString());
                        }
                        else
                        {
                            trapScenario = string.Format(TrapGenericWatchAlertSubjectFormat, trap1Message.Enterprise,
                                ManagerHelper.GenericTrapStrings[trap1Message.GenericTrap]);
                        }
                    }
                    else if (trapMessage is Trap2Message)
                    {
                        Trap2Message trap2Message = trapMessage as Trap2Message;
                        trapScenario = string.Format(TrapWatchAlertSubjectFormat, trap2Message.Oid);
                    }
                    // A trap that is neither a Trap1Message nor a Trap2Message leaves the scenario
                    // empty, so the subject ends after the fixed prefix.
                    message.Subject = string.Format(WatchAlertSubjectFormat, trapScenario);
                }
            }
            
            message.Text = bodyBuilder.ToString();

            localSmtp.Send(message);
            // The connection is closed only if it is still open after sending. Any exception from
            // the check or from Close is swallowed, so a send that succeeded is not reported as a
            // failure.
            try
            {
                if (localSmtp.Connection.State != ConnectionState.Closed)
                {
                    localSmtp.Close();
                }
            }
            catch { }
        }

        public static void ValidateEmailConfig(Smtp localSmtp, Manager localManager, CheckBox checkSendEmail)
        {
            // The loop re-checks after every dialog, so it ends only when the settings pass the
            // quick check or the checkbox is cleared. It does nothing when the checkbox is
            // unchecked.
            while (checkSendEmail.Checked && !ValidateEmailConfigQuick(localSmtp.Session))
            {
                if (MessageBox.Show("To, From, or server details not specified or invalid. Configure?", "Email Not Configured",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    // The options dialog is shown modally with the Smtp and Manager passed in, and
                    // the check runs again once it closes.
                    OptionsForm optionForm = new OptionsForm(localSmtp, localManager, true);
                    optionForm.ShowDialog();
                }
                else
                {
                    // Cancelling turns email off instead of leaving an invalid configuration
                    // enabled.
                    checkSendEmail.Checked = false;
                    return;
                }
            }
        }

        public static bool ValidateEmailConfigQuick(SmtpSession session)
        {
            // Each address only needs non-blank text containing an @, so a@b passes. The server
            // only needs a non-blank host name or address, and nothing is resolved or contacted.
            if (string.IsNullOrWhiteSpace(Settings.Default.ToAddress) || !Settings.Default.ToAddress.Contains("@")
                || string.IsNullOrWhiteSpace(Settings.Default.FromAddress) || !Settings.Default.FromAddress.Contains("@")
                || string.IsNullOrWhiteSpace(session.RemoteEndPoint.HostNameOrAddress))
            {
                return false;
            }
            return true;
        }
    }
}
