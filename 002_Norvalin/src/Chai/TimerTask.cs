/*
 * Wraps a parameterless callback, kept in an internal field for code in this assembly.
 */
using System;

namespace Norvalin.Chai
{
	public class TimerTask 
	{ 
		
		public delegate void TimerCallback();
		
		internal TimerCallback _callback;
		
		public TimerTask(TimerCallback callback)
		{
			_callback = callback;
		}
		
		
		private readonly Object Lock = new Object();


	}

}
