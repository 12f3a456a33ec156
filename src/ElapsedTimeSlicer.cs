/*
 * Converts elapsed time into whole slices of a given size and keeps the leftover time for the next
 * call, so no partial slice is lost between calls.
 */
using System;

namespace CrawlerLib.Engine {
	[System.Reflection.Obfuscation(Exclude = true)]
	public class ElapsedTimeSlicer {
		public ElapsedTimeSlicer() {
			this.Reset();
		}

		private TimeSpan remainingElapsedTime;

		public long NextSlices(TimeSpan sliceSize, TimeSpan elapsedTime) {
			this.remainingElapsedTime += elapsedTime;

			// Integer division of ticks gives the count, and the remainder stays stored. Example:
			// with 100 ms slices, a call with 250 ms returns 2 and keeps 50 ms; a following call
			// with 60 ms reaches 110 ms, returns 1 and keeps 10 ms. sliceSize must be non-zero, or
			// the division throws.
			long sliceCount = this.remainingElapsedTime.Ticks / sliceSize.Ticks;
			this.remainingElapsedTime = this.remainingElapsedTime.Subtract(new TimeSpan(sliceSize.Ticks * sliceCount));

			return sliceCount;
		}

		public void Reset() {
			this.remainingElapsedTime = new TimeSpan();
		}
	}
}
