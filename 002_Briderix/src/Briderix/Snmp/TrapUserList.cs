using System;
using System.Collections.Generic;
using System.Linq;

namespace Briderix.Snmp
{
	/// <summary>
	/// This class is a listing of users, supplied for accepting trap deliveries from SNMPv3 agents.
	/// Users are identified uniquely by their Name (i.e. the SNMPv3 "USM username", but for other users
	/// authoritative EngineIDs may be provided. Users that have no EngineID associated with them can be
	/// used for traps delivered to the manager from any source (wild mode), whereas users provided with
	/// an EngineId are restricted to traps from that engine.
	/// </summary>
	/// 
	[Serializable]
	public class TrapUserList : List<Briderix.Snmp.User>
	{
		// Because of possible wildcard userlists, we'll attempt to optimize
		// the lookup of clients for incoming messages using these hashtable.
		// Population will be lazy, so we'll keep a local flag to know whether to build it
		// or not across instances of this class. Since this is a lazy init, we must
		// also apply a thread-level lock (via SyncRoot on this class) on member functions
		// that use it and we must ignore "changes" to the userlist after it has been 
		// initialized. In fact, because of the lazy init, we don't want to provide any
		// member functions that would lead a user of this class to believe that changing
		// the list at runtime would have any impact on the traps the system expects or
		// will accept.

		/// <summary>
		/// Internal use only. Used to optimize the selection of a user for incoming messages.
		/// </summary>
		public Dictionary<string, Briderix.Snmp.User> OptimizedCache = null;

		/// <summary>
		/// An empty engine ID gives a key ending in "_", which is the key used for wild-mode users.
		/// </summary>
		private string UserCacheKey(string username, byte[] engineId)
		{
			return username + "_" + BitConverter.ToString(engineId);
		}

		/// <summary>
		/// An exact username and engine match is tried first; a wild-mode user with the same name
		/// is the fallback, and null means no match.
		/// </summary>
		internal Briderix.Snmp.User FindUser(byte[] engineID, string username)
		{
			User foundUser;
			lock (SyncRoot)
			{
				// lazy initialization
				if (OptimizedCache == null)
				{
					OptimizedCache = new Dictionary<string, User>();
					foreach (User usr in this)
					{
						// Duplicate name and engine pairs overwrite each other, so the last such
						// user in the list wins.
						OptimizedCache[UserCacheKey(usr.Name, usr.EngineId)] = usr;
					}					
				}

				// fetch and return matching record from cache
				foundUser = null;
				// check for a known USM user
				OptimizedCache.TryGetValue(UserCacheKey(username, engineID),out foundUser);
				if (foundUser == null)
				{
					// check for a wild-mode user for this username
					OptimizedCache.TryGetValue(UserCacheKey(username,new byte[0]),out foundUser);
				}
				return foundUser;
			}

		}

		/// <summary>
		/// The thread-level object used for locking of list-related operations on this instance. It is
		/// public for the advanced user who would wish to use it for their own locking- however,
		/// caution is advised for use of this object, it can easily cause deadlocks if it is locked.
		/// Use it only if you fully understand inter-thread locking (including notifications) in the .net
		/// framework, or if you can only follow the documentation verbatim. 
		/// </summary>
		public object SyncRoot
		{
			get;
			private set;
		}

		/// <summary>
		/// A clone method that provides a copy of this instance listing. Clones are useful when a member
		/// function "returns" an enumerable class like this out to the user, and one wishes to preclude the
		/// user from modifying "our" copy of the instance. Because they are clones, there is no need for a syncroot. 
		/// </summary>
		/// <returns></returns>
		public TrapUserList Clone()
		{
			// The copy builds its own cache when first used, so it reflects its own contents.
			TrapUserList retVal = new TrapUserList();
			// respect our syncroot in all operations on "this".
			Briderix.Snmp.User[] arr = null;
			// Only the snapshot is taken under the lock; the users are cloned outside it.
			lock (SyncRoot)
			{
				arr = this.ToArray();
			}
			// clone each user in the collection
			foreach (Briderix.Snmp.User user in arr)
			{
				retVal.Add(user.Clone());
			}
			return retVal;
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public TrapUserList() : base()
		{
			SyncRoot = new object();
		}

	}
}
