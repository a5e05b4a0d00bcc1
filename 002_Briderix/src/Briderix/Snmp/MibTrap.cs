/*
 * Extends the base definition with a trap's generic and specific numbers, its enterprise and its
 * variables text. The constructor sets each of these once and passes description, name and module
 * on to the base constructor.
 */
using System;

namespace Briderix.Snmp
{
    /// <summary>
    /// 跟踪配置文件定义
    /// </summary>
    [Serializable]
    public class MibTrap : MibDefinition
    {
        /// <summary>
        /// 初始化新实例
        /// </summary>
        public MibTrap(int genericTrap, int specificTrap, string name, string enterprise, string variables, string description, string module)
            : base(description, name, module)
        {
            GenericTrap = genericTrap;
            SpecificTrap = specificTrap;
            Enterprise = enterprise;
            Variables = variables;
        }

        public readonly int GenericTrap;

        public readonly int SpecificTrap;

        public readonly string Enterprise;

        public readonly string Variables;
    }
}
