/*
 * Stands in for a UI-thread synchronizing object. One background thread drains a blocking queue in
 * order, and both BeginInvoke and Invoke add the delegate there and raise Calls atomically. Invoke
 * blocks until the queued call has run and returns its result. BeginInvoke returns null at once.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Briderix.Tests
{
	/// <summary>
	/// A SynchronizingObject for tests: it reports InvokeRequired and runs each marshalled call on
	/// its own thread, counting the calls it was handed.
	/// </summary>
	class SyncTarget : ISynchronizeInvoke
	{
		public int Calls;
		readonly Thread thread;
		readonly System.Collections.Concurrent.BlockingCollection<Action> queue = new System.Collections.Concurrent.BlockingCollection<Action>();

		public SyncTarget()
		{
			thread = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true };
			thread.Start();
		}
		public bool InvokeRequired { get { return Thread.CurrentThread != thread; } }
		public IAsyncResult BeginInvoke(Delegate method, object[] args)
		{
			Interlocked.Increment(ref Calls);
			queue.Add(() => method.DynamicInvoke(args));
			return null;
		}
		public object EndInvoke(IAsyncResult result) { return null; }
		public object Invoke(Delegate method, object[] args)
		{
			Interlocked.Increment(ref Calls);
			object r = null;
			using (var done = new ManualResetEventSlim())
			{
				// Calling Invoke from the queue's own thread would wait forever, since only that
				// thread can run the action that sets done.
				queue.Add(() => { r = method.DynamicInvoke(args); done.Set(); });
				done.Wait();
			}
			return r;
		}
		public bool OnTargetThread { get { return !InvokeRequired; } }
	}
}
