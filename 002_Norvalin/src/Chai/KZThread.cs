using System;
using System.Threading;

namespace Norvalin.Chai
{
	public class KZThread : IRunnable {
		
		private static readonly String DEFAULT_THREAD_NAME = "KZThread";
		
		private String name;
		
		private IRunnable runnable;
		
		private Thread _thread;
		
		public KZThread()
			: this((IRunnable)null, DEFAULT_THREAD_NAME)
		{
		}
		
		public KZThread(String name)
			: this((IRunnable)null, name)
		{
		}
		
		public KZThread(IRunnable runnable)
			: this(runnable, DEFAULT_THREAD_NAME)
		{
		}
		
		public KZThread(IRunnable runnable, String name)
		{
			this.name = name;
			// With no runnable the thread runs itself, so a subclass overriding Run is what
			// executes.
			this.runnable = runnable == null ? this : runnable;
		}
		
		/// <summary>
		/// Queues work on the thread pool instead of creating a Thread; calling Start twice runs
		/// the work twice.
		/// </summary>
		public void Start()
		{
			// Spawn this thread and leave
			if(!ThreadPool.QueueUserWorkItem(
				delegate(object state)
				{
					runnable.Run();
				}
				))
				
			{
				throw new Exception("Thread cannot be started");
			}
			
		}
		
		public virtual void Run()
		{
		}
		
		public String GetName()
		{
			return name;
		}
		
		public void Interrupt()
		{
			// Wakes the captured thread from a blocking wait with ThreadInterruptedException.
			if (_thread != null)
			{
				_thread.Interrupt();
			}
		}
		
		public static KZThread CurrentThread
		{
			get
			{
				// A new wrapper each call, with the default name, holding the calling thread.
				return new KZThread() {_thread=Thread.CurrentThread};
			}
		}
	
	
	}
}
