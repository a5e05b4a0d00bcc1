using System;
using System.Collections.Concurrent;

namespace Briderix.Snmp
{
	/// <summary>
	/// A dictionary that many threads may read and change at once (the receive loop and worker threads).
	/// </summary>
	[Serializable]
	public class SafeDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
	{
		/// <summary>
		/// Adds an entry; a key already present throws ArgumentException.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			if (!TryAdd(key, value))
				throw new ArgumentException("An item with the same key has already been added.", "key");
		}
	}
}
