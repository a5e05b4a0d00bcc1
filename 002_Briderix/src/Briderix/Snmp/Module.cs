/*
 * Gathers what belongs to one named module: the node-name and imported-module-name maps, lists of
 * identifiers, objects, groups, notifications and traps, and textual conventions keyed by name.
 * Every collection starts empty and stays mutable, while the name is fixed at construction.
 */
using System;
using System.Collections.Generic;
using Briderix.Snmp;

namespace Briderix.Snmp
{
    /// <summary>
    /// 模块
    /// </summary>
    [Serializable]
    public class Module
    {
        public Dictionary<string, string> NodeNameDefinitions = new Dictionary<string, string>();

        public Dictionary<string, string> ImportedModuleNames = new Dictionary<string, string>();

        internal List<MibModel.Identifier> Identifiers = new List<MibModel.Identifier>();

        internal List<MibModel.ObjectDefinition> Objects = new List<MibModel.ObjectDefinition>();

        internal List<MibModel.GroupDefinition> Groups = new List<MibModel.GroupDefinition>();

        internal List<MibModel.NotificationDefinition> Notifications = new List<MibModel.NotificationDefinition>();

        internal List<MibModel.TrapDefinition> Traps = new List<MibModel.TrapDefinition>();

        internal Dictionary<string, TextualConvention> TextualConventions = new Dictionary<string, TextualConvention>();

        /// <summary>
        /// The constructor always replaces this empty default with its argument, so a null name
        /// stays null.
        /// </summary>
        internal readonly string Name = "";

        internal Module(string name)
        {
            Name = name;
        }
    }
}
