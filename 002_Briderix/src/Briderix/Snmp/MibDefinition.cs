/*
 * Holds the description, name and module of a MIB definition as read-only fields that the public
 * constructor sets once. The internal parameterless constructor leaves all three null.
 */
using System;
using System.ComponentModel;

namespace Briderix.Snmp
{
    /// <summary>
    /// 配置文件定义
    /// </summary>
    [Serializable]
    public class MibDefinition
    {

        internal MibDefinition()
        {

        }

        /// <summary>
        /// 初始化新实例
        /// </summary>
        public MibDefinition(string description, string name, string module)
        {
            Description = description;
            Name = name;
            Module = module;
        }

        public readonly string Description;

        public readonly string Module;

        public readonly string Name;
    }
}
