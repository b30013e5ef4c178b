/*
 * Java-style time units, each a fixed size in nanoseconds. ConcurrentQueue compares these units by
 * reference when it turns a timeout into an expiry time.
 */
using System;

namespace Norvalin.Chai
{
#pragma warning disable 1591
	public class TimeUnit
	{

		// C# only includes DateTime in Ticks (100-ns units)
		// so we implement our own base time in nanoseconds 
		// to convert between time
		private long _unitInNanoseconds;

		public static readonly TimeUnit NANOSECONDS = new TimeUnit (1);
		public static readonly TimeUnit MICROSECONDS = new TimeUnit (1000);
		public static readonly TimeUnit MILLISECONDS = new TimeUnit (1000000);
		public static readonly TimeUnit SECONDS = new TimeUnit (1000000000);
		public static readonly TimeUnit MINUTES = new TimeUnit (60000000000L);
		public static readonly TimeUnit HOURS = new TimeUnit (3600000000000L);
		public static readonly TimeUnit DAYS = new TimeUnit (86400000000000L);

		/// <summary>
		/// The constructor is private, so the seven static instances are the only ones and ==
		/// between units is reliable.
		/// </summary>
		private TimeUnit(long unitInNanoseconds)
		{
			_unitInNanoseconds = unitInNanoseconds;
		}

		public long ToSeconds(long duration)
		{
			// Multiplies before dividing and truncates the result: MINUTES.ToSeconds(2) = 120, but
			// MILLISECONDS.ToSeconds(1500) = 1. Very large durations can overflow long.
			return duration * _unitInNanoseconds / SECONDS._unitInNanoseconds;
		}

		public long ToMillis(long duration)
		{
			return duration * _unitInNanoseconds / MILLISECONDS._unitInNanoseconds;
		}

		public long ToMicros(long duration)
		{
			return duration * _unitInNanoseconds / MICROSECONDS._unitInNanoseconds;
		}

		public long ToNanos(long duration)
		{
			return duration * _unitInNanoseconds / NANOSECONDS._unitInNanoseconds;
		}

	}
}
