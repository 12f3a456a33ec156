/*
 * Runs asynchronous operation sequences on a fixed set of worker threads. AddOperation appends to
 * a shared pending queue that is handed off as a batch once it reaches a backlog-dependent size,
 * and each add wakes one worker in turn. Each worker round takes sequences whose async step has
 * ended, as recorded by OnAsyncOperationEnd, then processes and restarts or finishes them, runs
 * the watchdog periodically, and pulls new batches to start within the configured limits. Per
 * worker, a ring of half-second slices counts operations started within the last two slices. Start
 * must run before AddOperation; Stop aborts in-flight work and joins the threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;

namespace CrawlerLib.Engine.OperationProcessor.Async {
	[System.Reflection.Obfuscation(Exclude = true)]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class AsyncOperationProcessor: OperationProcessorBase {
		#region Worker
		[System.Reflection.Obfuscation(Exclude = true)]
		internal class Worker {
			#region ... using a Time Slice Ring Buffer
			/// <summary>
			/// 100 ring slots, far more than the two-slice window needs.
			/// </summary>
			private const int timeSlicesLength = 100;
			private readonly int shortOperationSlices = 2;
			/// <summary>
			/// 500 ms per slice, so with two slices an operation counts as short for roughly its
			/// first second.
			/// </summary>
			private readonly TimeSpan timeSliceDuration = new TimeSpan(TimeSpan.TicksPerMillisecond * 500);
			#region shortOperationSlice 0 1 ... 98 99 0 1 ... 98 99 0 1 ... 98 99 0 1 ... 98 99
			#region   currentTimeSlice 0 100   8  9  0   1   2   3   4   5   6   7   8   9 200 201
			#region currentTimeSlice % 0   0   8  9  0   1   2   3   4   5   6   7   8   9   0   1
			#region =>       shortSlice                                                           
				/// <summary>
				/// Each slot holds the operations started in the absolute slice congruent to its
				/// index mod 100 that have neither ended nor been rotated out of the window.
				/// </summary>
				private readonly int[] timeSlices = new int[timeSlicesLength];
			#endregion
			#endregion
			#endregion
			#endregion

			/// <summary>
			/// Absolute slice number that only grows; starting at 100 keeps currentTimeSlice -
			/// shortOperationSlices non-negative, so the % index is never negative.
			/// </summary>
			private int currentTimeSlice = timeSlicesLength;
			/// <summary>
			/// Advanced in fixed 500 ms steps rather than set to now, so time between calls is
			/// caught up slice by slice.
			/// </summary>
			private DateTime lastTimeSlicesShift = DateTime.UtcNow;
			#endregion

			/// <summary>
			/// Sequences with an async step in flight, guarded by operationsLock; the separate
			/// counters are updated with Interlocked so GetOperationsInfo can read them without
			/// taking the lock.
			/// </summary>
			internal HashSet<AsyncOperationSequenceBase> asyncOperations;
			internal int asyncOperationsCount;

			/// <summary>
			/// Batch this worker is draining; only its own thread touches it.
			/// </summary>
			internal Queue<AsyncOperationSequenceBase> newOperations;
			internal int newOperationsCount;

			internal object operationsLock;

			internal int shortOperationsCount;

			internal long totalProcessedOperationsCount;

			/// <summary>
			/// Stopwatch ticks, converted to milliseconds in GetOperationsInfo.
			/// </summary>
			internal long totalTimeProcessingOperations;
			internal long totalTimeProcessingWatchdog;
			internal long totalTimeStartingNew;
			internal long totalTimeWaiting;

			/// <summary>
			/// Sequences whose async step has ended, filled by OnAsyncOperationEnd under
			/// operationsLock and swapped for a new list by the worker thread.
			/// </summary>
			internal List<AsyncOperationSequenceBase> waitingOperations;
			/// <summary>
			/// An AutoResetEvent folds several Sets before a wait into one wake-up, which loses
			/// nothing because a round drains everything that is queued.
			/// </summary>
			internal AutoResetEvent waitingOperationsAvailableEvent;
			internal int waitingOperationsCount;

			internal int workerIndex;

			internal Thread workerThread;

			public AsyncOperationProcessorWorkerInfo GetOperationsInfo() {
				AsyncOperationProcessorWorkerInfo info = new AsyncOperationProcessorWorkerInfo();
				info.Index = this.workerIndex;
				info.TotalProcessedOperations = Interlocked.Read(ref this.totalProcessedOperationsCount);
				info.WaitingOperations = this.waitingOperationsCount;
				info.NewOperations = this.newOperationsCount;
				info.AsyncOperations = this.asyncOperationsCount;
				info.ShortOperations = this.shortOperationsCount;
				// Ticks times 1000 divided by Frequency gives milliseconds; for example,
				// 25,000,000 ticks at a frequency of 10,000,000 is 2500 ms.
				info.TotalTimeWaiting = Interlocked.Read(ref this.totalTimeWaiting) * 1000 / Stopwatch.Frequency;
				info.TotalTimeProcessingOperations = Interlocked.Read(ref this.totalTimeProcessingOperations) * 1000 / Stopwatch.Frequency;
				info.TotalTimeProcessingWatchdog = Interlocked.Read(ref this.totalTimeProcessingWatchdog) * 1000 / Stopwatch.Frequency;
				info.TotalTimeStartingNew = Interlocked.Read(ref this.totalTimeStartingNew) * 1000 / Stopwatch.Frequency;
				return info;
			}

			public override string ToString() {
				return string.Format("Worker # {0}", this.workerIndex);
			}

			/// <summary>
			/// Undoes the count for an operation whose async step ended, but only while its start
			/// slice is still inside the two-slice window. Example: at slice 205, slice 204 is
			/// still counted, so slot 4 and shortOperationsCount drop by one.
			/// </summary>
			internal void TimeSliceDecrementCount(AsyncOperationSequenceBase operation) {
				this.TimeSliceShift();

				// if we cannot be sure that the object has been accounted => do nothing
				//   0 100   8  9  0   1   2   3   4   5   6   7   8   9 200 201
				//  96  97  98  99  0   1 <2   3   4   5   6   7   8   9  10  11>
				if (operation.timeMonitorSlice < this.currentTimeSlice - Worker.timeSlicesLength) {
					return;
				}

				// At slice 205, an operation from slice 203 returns here: that slot was cleared
				// and subtracted when the current slice reached 205, so decrementing again would
				// count it twice.
				if (operation.timeMonitorSlice <= this.currentTimeSlice - this.shortOperationSlices) {
					return;
				}

				this.shortOperationsCount--;

				int shortSlice = operation.timeMonitorSlice % Worker.timeSlicesLength;
				this.timeSlices[shortSlice]--;
			}

			internal void TimeSliceIncrementCount(AsyncOperationSequenceBase operation) {
				this.TimeSliceShift();

				// Stores the absolute slice so that TimeSliceDecrementCount can later tell whether
				// the slot was already rotated out.
				operation.timeMonitorSlice = this.currentTimeSlice;

				int index = this.currentTimeSlice % Worker.timeSlicesLength;
				this.timeSlices[index]++;
				this.shortOperationsCount++;
			}

			/// <summary>
			/// Each call in this class happens under the worker's operationsLock. For each full 500
			/// ms since the last shift, the current slice advances one step and the slot leaving
			/// the window is cleared. Example: 1.2 s since the last shift gives two steps, and the
			/// remaining 0.2 s carries over.
			/// </summary>
			internal void TimeSliceShift() {
				DateTime currentTime = DateTime.UtcNow;

				while ((currentTime - this.lastTimeSlicesShift) > this.timeSliceDuration) {
					this.lastTimeSlicesShift += this.timeSliceDuration;
					this.currentTimeSlice++;
					// After the step to slice c, the slot for slice c-2 falls out of the two-slice
					// window, so its starts stop counting as short.
					int shortSliceToRotate = (this.currentTimeSlice - this.shortOperationSlices) % Worker.timeSlicesLength;
					this.shortOperationsCount -= this.timeSlices[shortSliceToRotate];
					this.timeSlices[shortSliceToRotate] = 0;
				}
			}
		}
		#endregion

		/// <summary>
		/// Only stores the config; workers and threads are created by Start.
		/// </summary>
		public AsyncOperationProcessor(AsyncOperationProcessorConfig config) {
			License.Lock();
			this.Config = config;
		}

		/// <summary>
		/// Read throughout each round; WorkerThreadCount must be at least 1, since
		/// EnqueueNewOperation divides by it.
		/// </summary>
		internal readonly AsyncOperationProcessorConfig Config;

		/// <summary>
		/// Operations added but not yet taken by a worker, counting both the pending queue and the
		/// handed-off batches.
		/// </summary>
		private int newOperationsCount;
		private object newOperationsLock = new object();

		private Queue<AsyncOperationSequenceBase> newOperations = new Queue<AsyncOperationSequenceBase>();

		/// <summary>
		/// Round-robin index of the worker to wake on the next add.
		/// </summary>
		private int nextWorkerToSignalNewOperations;

		private object newOperationsQueuesLock = new object();
		/// <summary>
		/// Batches ready for any worker, each taken whole by one worker.
		/// </summary>
		private Queue<Queue<AsyncOperationSequenceBase>> newOperationsQueues = new Queue<Queue<AsyncOperationSequenceBase>>();

		private int waitingOperationsCount;

		private Worker[] workers;

		/// <summary>
		/// Starts true so that AddOperation throws until Start has run.
		/// </summary>
		private bool shutdown = true;

		public void AddOperation(AsyncOperationSequenceBase operation) {
			if (this.shutdown) {
				throw new InvalidOperationException("Operation Procerssor is shutdown");
			}
			// Links the sequence to this processor before it can reach a worker.
			operation.Processor = this;

			this.EnqueueNewOperation(operation);
		}

		/// <summary>
		/// Needs Start to have run, since workers is created there; each worker is read under its
		/// own lock, so the result is not one consistent moment across workers.
		/// </summary>
		public AsyncWaitingOperationInfo[] GetAsyncWaitingOperationsInfo() {
			List<AsyncWaitingOperationInfo> asyncInfo = new List<AsyncWaitingOperationInfo>();
			for (int wi = 0; wi < this.Config.WorkerThreadCount; wi++) {
				Worker worker = this.workers[wi];

				lock (worker.operationsLock) {
					DateTime current = DateTime.UtcNow;

					foreach (var aseq in worker.asyncOperations) {
						AsyncWaitingOperationInfo info = new AsyncWaitingOperationInfo();

						info.ElapsedTime = current - aseq.asyncOperationStartTick;

						asyncInfo.Add(info);
					}
				}
			}
			return asyncInfo.ToArray();
		}

		/// <summary>
		/// Counters are read without locks, so the figures are a loose snapshot that can disagree
		/// slightly with each other.
		/// </summary>
		public override OperationProcessorOperationsInfoBase GetOperationsInfo() {
			AsyncOperationProcessorInfo info = new AsyncOperationProcessorInfo();
			info.WorkerInfos = new AsyncOperationProcessorWorkerInfo[this.Config.WorkerThreadCount];
			for (int wi = 0; wi < this.Config.WorkerThreadCount; wi++) {
				info.WorkerInfos[wi] = this.workers[wi].GetOperationsInfo();
			}

			info.WaitingRequests = this.waitingOperationsCount;
			info.NewRequests = this.newOperationsCount;

			return info;
		}

		public override void Start() {
			this.shutdown = false;

			//  to avoid that we can not establish persistent connections when continuously using different endpoints
			//  see: http://forums.msdn.microsoft.com/en-US/netfxnetcom/thread/65de9c08-8e75-4892-9e35-10cd5e3e01a2
			System.Net.ServicePointManager.MaxServicePoints = 0;
			// MaxServicePoints of 0 means no limit; these ServicePointManager settings apply to
			// the whole process, not only to this processor.
			System.Net.ServicePointManager.MaxServicePointIdleTime = 10000; // 10 seconds
			System.Net.ServicePointManager.DefaultConnectionLimit = 100000;

			this.workers = new Worker[this.Config.WorkerThreadCount];

			for (int wi = 0; wi < this.Config.WorkerThreadCount; wi++) {
				this.workers[wi] = new Worker();
				this.workers[wi].workerIndex = wi;
				// Each worker's lock, event and collections are set before its thread starts, and
				// the thread receives its index as the start parameter.
				this.workers[wi].operationsLock = new object();
				this.workers[wi].waitingOperationsAvailableEvent = new AutoResetEvent(false);
				this.workers[wi].newOperations = new Queue<AsyncOperationSequenceBase>();
				this.workers[wi].waitingOperations = new List<AsyncOperationSequenceBase>();
				this.workers[wi].asyncOperations = new HashSet<AsyncOperationSequenceBase>();

				this.workers[wi].workerThread = new Thread(this.WorkerThreadFunction);
				this.workers[wi].workerThread.Name = "Async Operation Processor Worker Thread #" + wi;
				this.workers[wi].workerThread.Priority = ThreadPriority.Normal;
				this.workers[wi].workerThread.Start(wi);
			}
		}

		public override void Stop() {
			// Set first so that AddOperation rejects new work while shutting down.
			this.shutdown = true;

			lock (this.newOperationsLock) {
				// Only the unbatched pending queue is cleared here.
				this.newOperations.Clear();
			}

			for (int wi = 0; wi < this.Config.WorkerThreadCount; wi++) {
				AsyncOperationSequenceBase[] aseqs;

				lock (this.workers[wi].operationsLock) {
					// Aborts run on a copy taken under the lock, so they don't iterate a set that
					// OnAsyncOperationEnd may change.
					aseqs = this.workers[wi].asyncOperations.ToArray();
				}

				foreach (var aseq in aseqs) {
					aseq.Abort();
				}
			}

			// The one-second pause gives aborted operations time to report their end before the
			// workers are stopped.
			Thread.Sleep(1000);

			for (int wi = 0; wi < this.workers.Length; wi++) {
				// Wakes the worker so it finishes its round and sees the shutdown flag;
				// Thread.Abort is only used if it hasn't exited within a second.
				this.workers[wi].waitingOperationsAvailableEvent.Set();
				this.workers[wi].workerThread.Join(1000);
				if (this.workers[wi].workerThread.IsAlive) {
					this.workers[wi].workerThread.Abort();
				}
				this.workers[wi].workerThread.Join(1000);
			}
		}

		/// <summary>
		/// Acts only if the sequence is still in asyncOperations, so a repeated end report, or one
		/// arriving after removal, does nothing. The move to waitingOperations happens under the
		/// same lock as the worker's list swap, so no ended sequence is lost between rounds.
		/// </summary>
		internal void OnAsyncOperationEnd(AsyncOperationSequenceBase operation) {
			bool removed;
			lock (operation.worker.operationsLock) {
				System.Diagnostics.Debug.Assert(operation.asyncOperationInProgress);

				removed = operation.worker.asyncOperations.Remove(operation);

				if (removed) {
					operation.worker.TimeSliceDecrementCount(operation);
					Interlocked.Decrement(ref operation.worker.asyncOperationsCount);

					operation.asyncOperationInProgress = false;
					operation.asyncOperationEndTick = DateTime.UtcNow;
					operation.worker.waitingOperations.Add(operation);

					Interlocked.Increment(ref this.waitingOperationsCount);
					Interlocked.Increment(ref operation.worker.waitingOperationsCount);

					operation.worker.waitingOperationsAvailableEvent.Set();
				}
			}
		}

		/// <summary>
		/// Same bookkeeping as OnAsyncOperationEnd, but the sequence is not queued for processing;
		/// the caller finishes and disposes it.
		/// </summary>
		internal void RemoveNotStartedAsyncOperation(AsyncOperationSequenceBase operation) {
			bool removed;
			lock (operation.worker.operationsLock) {
				System.Diagnostics.Debug.Assert(operation.asyncOperationInProgress);

				removed = operation.worker.asyncOperations.Remove(operation);

				if (removed) {
					Interlocked.Decrement(ref operation.worker.asyncOperationsCount);
					operation.worker.TimeSliceDecrementCount(operation);
					operation.asyncOperationInProgress = false;
				}
			}
		}

		/// <summary>
		/// Prefers a full batch; otherwise it takes whatever sits in the pending queue. The result
		/// may be empty, which the worker treats as having nothing new to start.
		/// </summary>
		private Queue<AsyncOperationSequenceBase> DequeueNewOperationQueue() {
			lock (this.newOperationsQueuesLock) {
				if (this.newOperationsQueues.Count > 0) {
					Queue<AsyncOperationSequenceBase> readyQueue = this.newOperationsQueues.Dequeue();
					if (this.newOperationsQueues.Count == 0) {
						this.newOperationsQueues = new Queue<Queue<AsyncOperationSequenceBase>>();
					}
					Interlocked.Add(ref this.newOperationsCount, -readyQueue.Count);
					return readyQueue;
				}
			}

			lock (this.newOperationsLock) {
				Queue<AsyncOperationSequenceBase> currentQueue = this.newOperations;
				this.newOperations = new Queue<AsyncOperationSequenceBase>();
				Interlocked.Add(ref this.newOperationsCount, -currentQueue.Count);
				return currentQueue;
			}
		}

		/// <summary>
		/// The hand-off threshold scales with the backlog. Example: with 4 workers, 40 pending and
		/// a MaxNewOperationsToStartPerWorker of 5, the threshold is 40/4 = 10, which is clamped to
		/// at least 2 and at most 50, so it stays 10. A worker is woken even if no batch was handed
		/// off, and it can still take the partial queue through DequeueNewOperationQueue.
		/// </summary>
		private void EnqueueNewOperation(AsyncOperationSequenceBase operation) {
			Queue<AsyncOperationSequenceBase> aseqToEnqueue = null;
			int workerToSignal;

			lock (this.newOperationsLock) {
				workerToSignal = this.nextWorkerToSignalNewOperations;
				this.nextWorkerToSignalNewOperations++;
				if (this.nextWorkerToSignalNewOperations >= this.Config.WorkerThreadCount) {
					this.nextWorkerToSignalNewOperations = 0;
				}

				this.newOperations.Enqueue(operation);

				int threshold = this.newOperationsCount / this.Config.WorkerThreadCount;
				threshold = Math.Max(threshold, 2);
				threshold = Math.Min(threshold, 10 * this.Config.MaxNewOperationsToStartPerWorker);

				if (this.newOperations.Count >= threshold) {
					aseqToEnqueue = this.newOperations;
					this.newOperations = new Queue<AsyncOperationSequenceBase>();
				}
			}

			if (aseqToEnqueue != null) {
				lock (this.newOperationsQueuesLock) {
					this.newOperationsQueues.Enqueue(aseqToEnqueue);
				}
			}

			Interlocked.Increment(ref this.newOperationsCount);
			this.workers[workerToSignal].waitingOperationsAvailableEvent.Set();
		}

		/// <summary>
		/// Registers the sequence under the lock before Start, so an end reported quickly from
		/// another thread finds it in asyncOperations; registering afterwards would make
		/// OnAsyncOperationEnd's Remove fail and drop that end. An operation aborted during Start
		/// is unregistered, finished and disposed right here.
		/// </summary>
		private void StartAsyncOperation(AsyncOperationSequenceBase operation) {
			lock (operation.worker.operationsLock) {
				operation.asyncOperationInProgress = true;
				operation.asyncOperationStartTick = DateTime.UtcNow;

				operation.worker.asyncOperations.Add(operation);
				operation.worker.TimeSliceIncrementCount(operation);

				Interlocked.Increment(ref operation.worker.asyncOperationsCount);
			}

			operation.Start();

			if (operation.IsAborted) {
				this.RemoveNotStartedAsyncOperation(operation);
				operation.FinishOperation();
				operation.Dispose();
			}
		}

		/// <summary>
		/// One worker's loop: wait, process ended sequences, run the watchdog on its interval, then
		/// start new operations within the limits, until shutdown is set.
		/// </summary>
		private void WorkerThreadFunction(object param) {
			const long toMs = 1000;

			int wi = (int)param;
			DateTime lastWatchdog = DateTime.UtcNow;
			Worker worker = this.workers[wi];
			long ticksPerMs = Stopwatch.Frequency / toMs;
			Stopwatch stopwatch = new Stopwatch();
			long waitStart = stopwatch.ElapsedTicks;
			bool stayedIdle = false;
			int maxDelayMilliseconds = Int32.MaxValue;

			while (true) {
				bool hasPerformedWork = false;
				List<AsyncOperationSequenceBase> waitingOperations = null;
				// If the previous round did not find the new-operation source empty, including a
				// round that skipped starting, the wait is skipped; a round that did no work still
				// sleeps 10 ms at its end.
				if (!stayedIdle) {
					// The wait is capped by the watchdog interval, so the watchdog still runs
					// without signals, and by MinIdleTimeToAllowMaxAsyncOperationsOnWorker after a
					// throttled round.
					maxDelayMilliseconds = Math.Min(maxDelayMilliseconds, this.Config.WatchdogCheckIntervalMilliseconds);
					worker.waitingOperationsAvailableEvent.WaitOne(maxDelayMilliseconds);
					maxDelayMilliseconds = Int32.MaxValue;
				}

				// Time since the end of the previous round, including any wait or 10 ms sleep; it
				// feeds the idle check further down.
				long waitTicks = stopwatch.ElapsedTicks - waitStart;
				Interlocked.Add(ref worker.totalTimeWaiting, waitTicks);
				stayedIdle = false;

				stopwatch.Restart();

				/* Grab new info from this worker */
				lock (worker.operationsLock) {
					worker.TimeSliceShift();
					// Swaps the list so processing runs outside the lock and doesn't block
					// OnAsyncOperationEnd.
					waitingOperations = worker.waitingOperations;
					worker.waitingOperations = new List<AsyncOperationSequenceBase>();
				}

				int stoppedConnections = 0;
				int notStoppedConnections = 0;
				foreach (var aseq in waitingOperations) {
					Interlocked.Decrement(ref this.waitingOperationsCount);
					Interlocked.Decrement(ref worker.waitingOperationsCount);
					// A sequence whose start failed skips Process but still goes through the
					// finish-or-restart choice below.
					if (!aseq.HasStartException) {
						aseq.Process();
					}

					if (aseq.IsAborted || aseq.IsLastOperation) {
						stoppedConnections++;
						aseq.FinishOperation();
						aseq.Dispose();
					} else {
						notStoppedConnections++;
						this.StartAsyncOperation(aseq);
					}

					hasPerformedWork = true;
				}

				long endWaitingOperationsStartNewOperations = stopwatch.ElapsedTicks;
				Interlocked.Add(ref worker.totalTimeProcessingOperations, endWaitingOperationsStartNewOperations);

				long startWatchdog = stopwatch.ElapsedTicks;
				DateTime currentTime = DateTime.UtcNow;
				// Works on a copy of the in-flight set taken under the lock, and aborts outside
				// the lock each sequence for which OnWatchdog returns true.
				if ((currentTime - lastWatchdog).TotalMilliseconds > this.Config.WatchdogCheckIntervalMilliseconds) {
					lock (worker.operationsLock) {
						waitingOperations = worker.asyncOperations.ToList();
					}

					bool watchdogNotComplete = false;
					int onWatchdogAbortCount = 0;
					foreach (var aseq in waitingOperations) {
						if (aseq.OnWatchdog(currentTime)) {
							onWatchdogAbortCount++;
							aseq.Abort();
							hasPerformedWork = true;
						}
					}

					if (!watchdogNotComplete) {
						lastWatchdog = currentTime;
					}

				}

				long watchdogTicks = stopwatch.ElapsedTicks - startWatchdog;
				Interlocked.Add(ref worker.totalTimeProcessingWatchdog, watchdogTicks);

				long endWatchdog = stopwatch.ElapsedTicks;

				int newOperationsCount = 0;
				bool hasStayedIdle = false;
				bool startNew = true;
				// Throttles a busy worker. Example: MinIdleTimeToAllowMaxAsyncOperationsOnWorker
				// of 50 ms, a 5 ms wait and 300 in flight against
				// MaxAsyncOperationsPerWorkerWithoutIdle of 200 means nothing new starts this
				// round.
				if (waitTicks < ticksPerMs * this.Config.MinIdleTimeToAllowMaxAsyncOperationsOnWorker) {
					if (worker.asyncOperationsCount > this.Config.MaxAsyncOperationsPerWorkerWithoutIdle) {
						maxDelayMilliseconds = this.Config.MinIdleTimeToAllowMaxAsyncOperationsOnWorker; // Limit wakeups
						startNew = false;
					}
				}

				if (startNew) {
					while (true) {
						// Starting stops at whichever limit is reached first: in-flight count,
						// round duration, starts this round (the check passes until more than the
						// maximum have started) or ended sequences waiting.
						bool canBreak =
							worker.asyncOperationsCount > this.Config.MaxAsyncOperationsPerWorker
							|| stopwatch.ElapsedMilliseconds >= this.Config.MaxProcessingRoundMilliseconds
							|| newOperationsCount > this.Config.MaxNewOperationsToStartPerWorker
							|| worker.waitingOperationsCount > this.Config.MaxWaitingOperationsPerWorker;
						if (canBreak) break;

						// Get new operation(s) to process.
						if (worker.newOperations.Count == 0) {
							// A refill happens only once the local batch is drained; the whole
							// batch then belongs to this worker.
							worker.newOperations = this.DequeueNewOperationQueue();
							Interlocked.Add(ref worker.newOperationsCount, worker.newOperations.Count);
						}

						if (worker.newOperations.Count == 0) {
							hasStayedIdle = true;
							break;
						}

						newOperationsCount++;

						AsyncOperationSequenceBase operation = worker.newOperations.Dequeue();
						Interlocked.Decrement(ref worker.newOperationsCount);
						// Must be set before StartAsyncOperation, which locks
						// operation.worker.operationsLock.
						operation.worker = worker;

						if (this.Config.DelayBeforeNewOperationMilliseconds > 0) {
							Thread.Sleep(this.Config.DelayBeforeNewOperationMilliseconds);
						}
						this.StartAsyncOperation(operation);
						hasPerformedWork = true;
					}
				}

				if (!hasStayedIdle) {
					stayedIdle = true;
				}

				long startNewTicks = stopwatch.ElapsedTicks - endWatchdog;
				Interlocked.Add(ref worker.totalTimeStartingNew, startNewTicks);

				// Shutdown is checked once per round, after the work; Stop's Set ends any pending
				// wait.
				if (this.shutdown) {
					return;
				}

				waitStart = stopwatch.ElapsedTicks;

				if (!hasPerformedWork) {
					Thread.Sleep(10);
				}
			}
		}

	}
}
