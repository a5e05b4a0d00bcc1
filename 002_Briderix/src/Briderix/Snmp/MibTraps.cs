/*
 * Holds MIB trap definitions keyed by trap name text. Traps can be found by an enum name or by
 * their trap codes and enterprise, and used to build Trap1Message objects.
 */
using System;

namespace Briderix.Snmp
{
	[Serializable]
	public class MibTraps : System.Collections.Generic.Dictionary<string, MibTrap> 
	{
		public MibTrap GetByTrapName(Enum trapName)
		{
			// The enum member's name is the key, so a name with no entry throws
			// KeyNotFoundException.
			return this[trapName.ToString()];
		}

		public MibTrap GetByTrapAttributes(int genericTrap, int specificTrap, string enterprise)
		{
			MibTrap result = null;
			foreach(string name in this.Keys)
			{
				MibTrap trap = this[name];
				// Below 6, only the generic code must match; otherwise the specific code and
				// enterprise must match too. The first match in key order wins, or null.
				if(genericTrap < 6)
				{
					if(genericTrap == trap.GenericTrap)
					{
						result = trap;
						break;
					}
				}
				else if(genericTrap == trap.GenericTrap)
				{
					if(specificTrap == trap.SpecificTrap)
					{
						if(enterprise == trap.Enterprise)
						{
							result = trap;
							break;
						}
					}
				}
			}
			
			return result;
		}
		
		public Trap1Message CreateGenericTrapMessage(TrapName trapName, string enterprise, long sysUpTime)
		{
			MibTrap trap = this.GetByTrapName(trapName);
			// The caller's enterprise is used here instead of the stored one.
			return new Trap1Message(trap.GenericTrap, trap.SpecificTrap, enterprise, sysUpTime);
		}

		public Trap1Message CreateSpecificTrapMessage(Enum trapName, long sysUpTime)
		{
			MibTrap trap = this.GetByTrapName(trapName);
			return new Trap1Message(trap.GenericTrap, trap.SpecificTrap, trap.Enterprise, sysUpTime);
		}
	}
}
