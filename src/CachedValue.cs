using System;
using System.Reflection;

namespace CrawlerLib.Engine
{
	/// <summary>
	/// Responsible for handling a cached value and its associated lifetime.
	/// </summary>
	/// <typeparam name="ItemType">The type of cached value.</typeparam>
	[Obfuscation(Exclude = true)]
	public class CachedValue<ItemType>
	{
		/// <summary>
		/// Retrieves the current value of the cached value.
		/// </summary>
		/// <returns>The current value of the cached value.</returns>
		public delegate ItemType GetCurrentValueDelegate();

		/// <summary>
		/// Kept unsigned so the tick arithmetic wraps instead of going negative.
		/// </summary>
		private readonly uint maxValidLifetime;

		private uint lastTimeSet;

		private ItemType value;

		/// <summary>
		/// Initializes a new instance of the <see cref="CachedValue{ItemType}"/> class.
		/// </summary>
		/// <param name="maxLifetime">The value's maximum lifetime.</param>
		public CachedValue(int maxLifetime)
		{
			if (maxLifetime <= 0)
			{
				// The parameter name passed here differs from the actual parameter name.
				throw new ArgumentOutOfRangeException("valueValid", maxLifetime, "must be positive");
			}
			maxValidLifetime = (uint)maxLifetime;

			// initialize the maximum valid lifetime such that querying will happen on the next Get()
			uint now = (uint)Environment.TickCount;
			// Backdating by one more than the lifetime makes the first Get see an elapsed time
			// above the limit; unsigned wraparound keeps this valid even when TickCount is small
			// or negative.
			lastTimeSet = now - maxValidLifetime - 1;
		}

		/// <summary>
		/// 	Retrieves the cached value.
		/// </summary>
		/// <param name="getCurrentValueDelegate">Retrieves the current value of the cached value.</param>
		/// <returns>The cached value.</returns>
		/// <remarks>
		///	Prior to retrieving the cached value from the the getCurrentValueDelegate delegate, this function will
		///	first see if the cached value has aged enough as to require a refresh of the value. If the cached value
		///	has not aged beyond its lifetime, this function simply returns the cached value. If the cached value has
		///	aged beyond its lifetime, this function will retrieve the current value of the cached value by calling
		///	the getCurrentValueDelegate delegate.
		///	</remarks>
		public ItemType Get(GetCurrentValueDelegate getCurrentValueDelegate)
		{
			uint now = (uint)Environment.TickCount;

			// Environment.TickCount wraps after about 49.7 days; unsigned subtraction still gives
			// the correct elapsed time across the wrap, as long as a single interval stays under
			// that span.
			uint msElapsed = now - lastTimeSet;
			if (msElapsed > maxValidLifetime)
			{
				// The timestamp is set after the delegate runs, so if it throws, the next Get asks
				// again.
				value = getCurrentValueDelegate();
				lastTimeSet = now;
			}
			// Nothing is locked; concurrent callers can both refresh and see each other's writes
			// in any order.
			return value;
		}
	}
}
