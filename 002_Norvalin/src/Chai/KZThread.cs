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
			: this(null, DEFAULT_THREAD_NAME)
		{
		}
		
		public KZThread(String name)
			: this(null, name)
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
		/// Runs the work on a thread of its own, as a Java thread does, so work that blocks for
		/// long does not hold a pool thread; calling Start twice runs the work twice.
		/// </summary>
		public void Start()
		{
			Thread thread = new Thread(delegate() { runnable.Run(); });
			thread.IsBackground = true;
			thread.Name = name;
			thread.Start();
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
