using Briderix.Snmp;

/// <summary>
/// Mib Node extension class.
/// </summary>
internal static class MibNodeExtensions
{
    /// <summary>
    /// Global enterprise oid constant.
    /// </summary>
    private const string _enterprise = "1.3.6.1.4.1.";

    /// <summary>
    /// Determines whether the Oid is a private enterprise Oid in the format: 1.3.6.1.4.1.###, where ### is an integer.
    /// </summary>
    /// <param name="node">MIB tree node.</param>
    /// <returns>True, if the oid is a private enterprise oid. Othewise false.</returns>
    public static bool IsEnterpriseNode(this MibNode node)
    {
        // Must contain exactly: 1.3.6.1.4.1.###
        bool isUserDefinedEnterprise = node.Oid.Contains(_enterprise) && node.Oid.Replace(_enterprise, string.Empty).Contains(".") == false;

        // For "1.3.6.1.4.1.9" the remainder is "9" and the result is true; for "1.3.6.1.4.1.9.1"
        // the remainder "9.1" still holds a dot, so it is false. Contains matches the prefix
        // anywhere in the OID, not only at the start.
        return isUserDefinedEnterprise;
    }

    /// <summary>
    /// Gets a value indicating whether the MIB node is a column or a read-only object.
    /// </summary>
    /// <param name="node">MIB tree node.</param>
    /// <returns>True if MIB Table, Table Row, Object Usage or an enterprise node, otherwise false.</returns>
    public static bool HasReadableUsage(this MibNode node)
    {
        // Enterprise nodes count as readable whatever their Usage, so the enterprise root itself
        // stays selectable.
        return node.Usage == Usage.Object || node.Usage == Usage.Table || node.Usage == Usage.TableRow || node.IsEnterpriseNode();
    }
}
