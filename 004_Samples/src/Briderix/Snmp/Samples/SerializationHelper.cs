/*
 * Persists the sample's state in application settings as Base64 text. Each Save method serializes
 * one object graph with BinaryFormatter, stores the string in its own settings property and saves
 * the settings immediately. DeserializeFromBase64 reverses the encoding when a stored value is
 * read back. Two Save methods take their data from static collections on MainForm, and the rest
 * take it as an argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Briderix.Mail;
using Briderix.Snmp.Samples.Properties;

namespace Briderix.Snmp.Samples
{
    internal class SerializationHelper
    {
        // Converts object to base64 string for serialization
        public static string SerializeToBase64(object graph)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                BinaryFormatter serializer = new BinaryFormatter();
                serializer.Serialize(memStream, graph);
                // Serialize leaves the stream positioned at its end, so without rewinding, the
                // Read below would copy nothing and the result would be the encoding of zero
                // bytes.
                memStream.Position = 0;
                byte[] bytes = new byte[memStream.Length];
                // The buffer is sized to the stream length, and a MemoryStream read returns
                // everything remaining, so one call fills the buffer.
                memStream.Read(bytes, 0, bytes.Length);
                return Convert.ToBase64String(bytes);
            }
        }

        public static object DeserializeFromBase64(string s)
        {
            // Convert.FromBase64String throws FormatException when the text is not valid Base64,
            // before any deserialization starts.
            using (MemoryStream memStream = new MemoryStream(Convert.FromBase64String(s)))
            {
                BinaryFormatter serializer = new BinaryFormatter();
                // The returned object has to be cast by the caller to the type that was saved
                // under that settings property.
                return serializer.Deserialize(memStream);
            }
        }

        public static void SaveAgentDictionary()
        {
            // Settings.Default.Save writes every settings property, so each Save method here also
            // persists any other values changed but not yet saved.
            Settings.Default.AgentDictionaryBase64 = SerializeToBase64(MainForm.AgentDictionary);
            Settings.Default.Save();
        }

        public static void SaveNetworkDeviceList()
        {
            Settings.Default.NetworkDeviceListBase64 = SerializeToBase64(MainForm.NetworkDeviceList);
            Settings.Default.Save();
        }

        public static void SaveVariableWatchItems(List<VariableWatchItem> variableWatchItems)
        {
            // The list is serialized as a whole, so every VariableWatchItem and everything it
            // references must be serializable.
            Settings.Default.VariableWatchItemsBase64 = SerializeToBase64(variableWatchItems);
            Settings.Default.Save();
        }

        public static void SavePingWatchItems(List<PingWatchItem> pingWatchItems)
        {
            Settings.Default.PingWatchItemsBase64 = SerializeToBase64(pingWatchItems);
            Settings.Default.Save();
        }

        public static void SaveTrapWatchItems(List<TrapWatchItem> trapWatchItems)
        {
            Settings.Default.TrapWatchItemsBase64 = SerializeToBase64(trapWatchItems);
            Settings.Default.Save();
        }

        public static void SaveSmtpSession(SmtpSession smtpSession)
        {
            // The SMTP session and the manager session security below are stored the same way,
            // each under its own settings property.
            Settings.Default.SmtpSessionBase64 = SerializeToBase64(smtpSession);
            Settings.Default.Save();
        }

        public static void SaveManagerSessionSecurity(SessionSecurity managerSessionSecurity)
        {
            Settings.Default.ManagerSessionSecurityBase64 = SerializeToBase64(managerSessionSecurity);
            Settings.Default.Save();
        }
    }
}
