/*
 * Keeps at most a fixed number of items, each with a duration, and retains the longest ones. Items
 * with equal duration share one FIFO bucket in a sorted dictionary. When the queue is full, a new
 * item either replaces the oldest item of the shortest duration or, if it is shorter than that
 * duration, is rejected. ToList and enumeration return copies ordered from longest to shortest,
 * and Reset returns such a copy before emptying the queue. Every access goes through itemsLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CrawlerLib.Engine {
	[System.Reflection.Obfuscation(Exclude = true)]
	public class LongestDurationQueue<ItemType>: IEnumerable<KeyValuePair<TimeSpan, ItemType>> {
		private readonly SortedDictionary<TimeSpan, Queue<ItemType>> items;
		private readonly object itemsLock = new object();

		private readonly int maxItemCount;
		/// <summary>
		/// Total across all buckets, because the dictionary count only gives the number of distinct
		/// durations.
		/// </summary>
		private int currenItemCount;

		public LongestDurationQueue(int maxItems) {
			this.maxItemCount = maxItems;
			this.items = new SortedDictionary<TimeSpan, Queue<ItemType>>();
		}

		#region IEnumerable implementation
		IEnumerator IEnumerable.GetEnumerator() {
			return this.GetEnumerator();
		}
		#endregion

		public bool Enqueue(TimeSpan duration, ItemType item) {
			lock (this.itemsLock) {
				// if the current queue is full
				if (this.currenItemCount >= this.maxItemCount) {
					// if the item would be smaller than the smallest item in the queue => reject
					if (this.items.ElementAt(0).Key > duration) {
						return false;
					}

					// A SortedDictionary enumerates keys in ascending order, so element 0 is the
					// shortest duration. A tie with that duration is accepted and evicts the
					// bucket's oldest item. Example: with a limit of 2 holding 5 s and 3 s, adding
					// 4 s evicts 3 s, and adding 2 s is then rejected.
					KeyValuePair<TimeSpan, Queue<ItemType>> kvp = this.items.ElementAt(0);

					if (kvp.Value.Count > 1) {
						kvp.Value.Dequeue();
					} else {
						// An emptied bucket is removed, so element 0 always holds at least one
						// item.
						this.items.Remove(kvp.Key);
					}

					this.currenItemCount--;
				}

				Queue<ItemType> q;
				if (!this.items.TryGetValue(duration, out q)) {
					q = new Queue<ItemType>();
					this.items.Add(duration, q);
				}

				q.Enqueue(item);
				this.currenItemCount++;
				return true;
			}
		}

		public IEnumerator<KeyValuePair<TimeSpan, ItemType>> GetEnumerator() {
			// Enumerates a locked copy, so enqueues during iteration neither affect it nor throw.
			return this.ToList().GetEnumerator();
		}

		public List<KeyValuePair<TimeSpan, ItemType>> Reset() {
			lock (this.itemsLock) {
				List<KeyValuePair<TimeSpan, ItemType>> l = this.ToList();
				this.items.Clear();
				this.currenItemCount = 0;
				return l;
			}
		}

		public List<KeyValuePair<TimeSpan, ItemType>> ToList() {
			List<KeyValuePair<TimeSpan, ItemType>> l = new List<KeyValuePair<TimeSpan, ItemType>>();
			lock (this.itemsLock) {
				// Reverse yields longest durations first; within one duration items keep their
				// enqueue order.
				foreach (var entry in this.items.Reverse()) {
					foreach (var item in entry.Value) {
						l.Add(new KeyValuePair<TimeSpan, ItemType>(entry.Key, item));
					}
				}
			}
			return l;
		}
	}
}
