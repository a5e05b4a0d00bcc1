using System;
using Briderix.Snmp;

/// <summary>
/// An agent the manager talks to: its endpoint, version, community and SNMPv3 user.
/// </summary>
[Serializable]
public class SnmpEntity
{
    public SnmpEntity()
    {
        Community = "public";
        Version = SnmpVersion.V1;
        User = new User();
    }

    /// <summary>
    /// The agent's endpoint; null until one is set.
    /// </summary>
    public System.Net.IPEndPoint EndPoint { get; set; }

    public string Community { get; set; }

    public SnmpVersion Version { get; set; }

    /// <summary>
    /// The SNMPv3 user; never null.
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// The endpoint text, which names the agent in lists and in MainForm.AgentDictionary.
    /// </summary>
    public override string ToString()
    {
        return EndPoint == null ? string.Empty : EndPoint.ToString();
    }
}
