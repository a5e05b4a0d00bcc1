using Briderix.Snmp;

namespace Briderix.Snmp.Trap1
{
	// ColdStart == 0
	/// <summary>
	/// This is a class that defines a coldStart trap.
	/// </summary>
	public class coldStart : Trap1Message
	{
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int GenericTrapConst = 0;
		
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int SpecificTrapConst = 0;

		/// <summary>
		/// Hidden so the trap type numbers always come from the constants.
		/// </summary>
		private coldStart()
		{
			
		}

		/// <summary>
		/// This constructor initializes a new instance of a coldStart Trap1Message.
		/// </summary>
		/// <param name="enterpriseId"></param>
		/// <param name="sysUpTime"></param>
		public coldStart(string enterpriseId, long sysUpTime)
			: base(coldStart.GenericTrapConst, coldStart.SpecificTrapConst, enterpriseId, sysUpTime)
		{
		}
	}

	// WarmStart == 1

	/// <summary>
	/// This is a class that defines a warmStart trap.
	/// </summary>
	public class warmStart : Trap1Message
	{
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int GenericTrapConst = 1;
		
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int SpecificTrapConst = 0;


		private warmStart()
		{
			
		}

		/// <summary>
		/// This constructor initializes a new instance of a warmStart Trap1Message.
		/// </summary>
		/// <param name="enterpriseId"></param>
		/// <param name="sysUpTime"></param>
		public warmStart(string enterpriseId, 
			long sysUpTime)
			: base(warmStart.GenericTrapConst, warmStart.SpecificTrapConst, enterpriseId, sysUpTime)
		{
		}	

	}

	// LinkDown == 2

	/// <summary>
	/// This is a class that defines a linkDown trap.
	/// </summary>
	public class linkDown : Trap1Message
	{
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int GenericTrapConst = 2;
		
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int SpecificTrapConst = 0;

		private linkDown()
		{
			
		}

		/// <summary>
		/// This constructor initializes a new instance of a linkDown Trap1Message
		/// </summary>
		/// <param name="enterpriseId">Specific enterprise ID for non-RFC 1215 errors</param>
		/// <param name="sysUpTime">System up time</param>
		public linkDown(string enterpriseId, long sysUpTime)
			: base(linkDown.GenericTrapConst, linkDown.SpecificTrapConst, enterpriseId, sysUpTime)
		{
			// ifIndex
			Variables.Add(new Variable("1.3.6.1.2.1.2.2.1.1.0",
				new Briderix.Snmp.SimpleType.Empty()));
		}
		/// <summary>
		/// Accessor property to get and set the ifIndex of a linkDown <see cref="Briderix.Snmp.Trap1.Trap1Message"/>.
		/// This property represents the first value in the variable bindings.
		/// </summary>
		public int ifIndex
		{
			get
			{
				// A value that is not an Integer makes the cast null and throws here.
				return (Variables[0].Value as SimpleType.Integer).Value;
			}
			set
			{
				Variables[0].Value =
					new Briderix.Snmp.SimpleType.Integer(value);
			}
		}
	}

	// LinkUp == 3

	/// <summary>
	/// This is a class that defines a linkUp trap.
	/// </summary>
	public class linkUp : Trap1Message
	{
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int GenericTrapConst = 3;
		
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int SpecificTrapConst = 0;

		private linkUp()
		{
			
		}

		/// <summary>
		/// This constructor initializes a new instance of a linkUp Trap1Message.
		/// </summary>
		/// <param name="enterpriseId"></param>
		/// <param name="sysUpTime"></param>
		public linkUp(string enterpriseId, 
			long sysUpTime)
			: base(linkUp.GenericTrapConst, linkUp.SpecificTrapConst, enterpriseId, sysUpTime)
		{
			// ifIndex
			Variables.Add(new Variable("1.3.6.1.2.1.2.2.1.1.0",
				new Briderix.Snmp.SimpleType.Empty()));
		}

		/// <summary>
		/// Accessor property to get and set the ifIndex of a linkUp <see cref="Briderix.Snmp.Trap1.Trap1Message"/>.
		/// This property represents the first value in the variable bindings.
		/// </summary>
		public int ifIndex
		{
			get
			{
				return (Variables[0].Value as SimpleType.Integer).Value;
			}
			set
			{
				Variables[0].Value =
					new Briderix.Snmp.SimpleType.Integer(value);
			}
		}
	}

	// authenticationFailure == 4

	/// <summary>
	/// This is a class that defines an authenticationFailure trap.
	/// </summary>
	public class authenticationFailure : Trap1Message
	{
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int GenericTrapConst = 4;
		
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int SpecificTrapConst = 0;

		private authenticationFailure()
		{
			
		}

		/// <summary>
		/// This constructor initializes a new instance of a authenticationFailure Trap1Message.
		/// </summary>
		/// <param name="enterpriseId"></param>
		/// <param name="sysUpTime"></param>
		public authenticationFailure(string enterpriseId, 
			long sysUpTime)
			: base(authenticationFailure.GenericTrapConst, authenticationFailure.SpecificTrapConst, enterpriseId, sysUpTime)
		{
		}

	}

	// egpNeighborLoss == 5

	/// <summary>
	/// This is a class that defines an egpNeighborLoss trap.
	/// </summary>
	public class egpNeighborLoss : Trap1Message
	{
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int GenericTrapConst = 5;
		
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int SpecificTrapConst = 0;

		private egpNeighborLoss()
		{
			
		}

		/// <summary>
		/// This constructor initializes a new instance of a egpNeighborLoss Trap1Message
		/// </summary>
		/// <param name="enterpriseId"></param>
		/// <param name="sysUpTime"></param>
		public egpNeighborLoss(string enterpriseId, long sysUpTime)
			: base(egpNeighborLoss.GenericTrapConst, egpNeighborLoss.SpecificTrapConst, enterpriseId, sysUpTime)
		{
			// egpNeighAddr
			Variables.Add(new Variable("1.3.6.1.2.1.8.5.1.2.0",
				new Briderix.Snmp.SimpleType.Empty()));
		}

		/// <summary>
		/// Accessor property to get and set the egpNeighAddr of a egpNeighborLoss <see cref="Briderix.Snmp.Trap1.Trap1Message"/>.
		/// This property represents the first value in the variable bindings.
		/// </summary>
		public Briderix.Snmp.SimpleType.IpAddress egpNeighAddr
		{
			get
			{
				return Variables[0].Value as Briderix.Snmp.SimpleType.IpAddress;
			}
			set
			{
				// The caller's object is stored as passed, so later changes to it show up in this
				// trap.
				Variables[0].Value = value; // Value is not cloned.
			}
		}

	}

	// SpecificTrap == 6

	/// <summary>
	/// This is a class that defines an enterprise specific trap.
	/// </summary>
	public class SpecificTrap : Trap1Message
	{
		/// <summary>
		/// This is a constant for automated class handling.
		/// </summary>
		public const int GenericTrapConst = 6;
		
      
		private SpecificTrap()
		{
			
		}

		/// <summary>
		/// This constructor initializes a new instance of a specific type Trap1Message.
		/// </summary>
		/// <param name="specificTrap"></param>
		/// <param name="enterpriseId"></param>
		/// <param name="sysUpTime"></param>
		public SpecificTrap(
			int specificTrap, 
			string enterpriseId, 
			long sysUpTime)
			: base(GenericTrapConst, specificTrap, enterpriseId, sysUpTime)
		{
		}
	}
}
