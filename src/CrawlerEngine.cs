/*
 * Runs a multithreaded task engine. Callers queue task requests. A starter thread turns them into
 * tasks at a pace capped by a working-task limit and a per-minute rate. Each task's workflow
 * children run on a pool of worker threads, either at once or after a delay. Completed tasks go to
 * a finishing thread, which moves their results into a list that callers drain. While a task or
 * child runs, thread-static fields hold the current engine, task, child and the lists of new
 * children and referenced properties; they must be set before each unit of work and reset after
 * it. Start must run before Stop, and Stop hands back the requests that did not finish.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using CrawlerLib.Engine.Limiter;
using CrawlerLib.Engine.OperationProcessor;
using CrawlerLib.Engine.Workflow;

namespace CrawlerLib.Engine
{
	/// <summary>
	/// Owns the queues, counters, locks and threads of one engine. Processor types and their
	/// indices are shared by all engines in the process through static members.
	/// </summary>
	[Obfuscation(Exclude = false)]
	public class CrawlerEngine:
		IDisposable
	{
	    
		#region Public

		#region Constructor, Destructor

		/// <summary>
		/// Gets each configured processor type's index from the process-wide registry and builds
		/// the processor through a constructor that takes its config object. It then places each
		/// processor in an array sized to the largest index. For example, if the types come back as
		/// indices 1 and 3 because another engine registered a different type at 2, the array has
		/// length 4, with slots 0 and 2 left null.
		/// </summary>
		public CrawlerEngine(CrawlerEngineConfig config)
		{
			this.config = config;

			// With no processor configs, index stays 0 and the array gets a single null slot.
			int index = 0;
			var operationProcessorList = new List<IOperationProcessor>();
			foreach (var processorConfig in config.OperationProcessorConfigs)
			{
				Type processorType = processorConfig.GetProcessorType();
				int processorIndex = RegisterOperationProcessor(processorType);
			    index = Math.Max(index, processorIndex);

                // The processor type needs a public constructor that accepts its config; otherwise
                // Activator throws and the engine is not constructed.
                var processor = (IOperationProcessor)Activator.CreateInstance(processorType, processorConfig);
                processor.SingletonIndex = processorIndex;
                operationProcessorList.Add(processor);
			}
		    this.operationProcessors = new IOperationProcessor[index + 1];
		    foreach (var operationProcessorItem in operationProcessorList)
		    {
                this.operationProcessors[operationProcessorItem.SingletonIndex] = operationProcessorItem;
		    }
		}

		/// <summary>
		/// Only marks the engine disposed; OnDispose(false) releases nothing.
		/// </summary>
		~CrawlerEngine()
		{
			Dispose(false);
		}

		#endregion

		#region Properties

		public bool IsDisposed { get; private set; }
		public bool IsIdle { get { return engineIsIdle; } }
		public bool NeedsInput
		{
			// No locking used to improve performance
			// false positives are a problem - so the threshold is limited.
			get
			{
				// Both limits are upper bounds on unlocked counter reads. For example, with
				// MaxWorkingTasks 10, 4 waiting plus 6 working already reports no need for input.
				if (waitingTaskRequestsCount + workingTasksCount >= config.MaxWorkingTasks)
				{
					return false;
				}
				// Results count here until GetFinishedTaskResults drains them, so an undrained
				// result list also stops input.
				if (finishedTaskResultsCount >= config.MaxFinishedTasks)
				{
					return false;
				}
				return true;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// The registry is static and shared by every engine in the process. Types are matched by
		/// FullName, so the same type always gets the same index. The first type registered gets 1,
		/// because slot 0 holds a null placeholder.
		/// </summary>
		public static int RegisterOperationProcessor(Type operationProcessorType)
		{
            lock (operationProcessorTypesLock)
            {
                int result = GetOperationProcessorIndex(operationProcessorType);
                if (result >= 0)
                {
                    // already registered
                    return result;
                }

                result = operationProcessorTypes.Count;
                operationProcessorTypes.Add(operationProcessorType);
                return result;
            }
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException on a duplicate Name. Engine is assigned before
		/// the add, so a rejected limiter still points at this engine.
		/// </summary>
		public void AddLimiter(ILimiter limiter)
		{
			lock (limiterLock)
			{
				limiter.Engine = this;
				limiterDictionary.Add(limiter.Name, limiter);
			}
		}

		/// <summary>
		/// If a duplicate name throws partway through, the limiters before it stay registered.
		/// </summary>
		public void AddLimiters(IEnumerable<ILimiter> limiters)
		{
			lock (limiterLock)
			{
				foreach (ILimiter limiter in limiters)
				{
					limiter.Engine = this;
					limiterDictionary.Add(limiter.Name, limiter);
				}
			}
		}

		/// <summary>
		/// The number is taken outside the lock, so numbers are unique but two threads may enqueue
		/// in the opposite order of their numbers. The idle event is reset before the starter
		/// thread is woken, so WaitTillIdle blocks until this task has been finished.
		/// </summary>
		public void AddTask(TaskRequestBase taskRequest)
		{
			if (shutdown)
			{
				throw new InvalidOperationException("CrawlerEngine is shutdown");
			}

			taskRequest.TaskNumber = GetNextTaskNumber();
			lock (taskCollectionsLock)
			{
				waitingTaskRequests.Enqueue(taskRequest);
				Interlocked.Increment(ref waitingTaskRequestsCount);
				engineIsIdle = false;
				engineIsIdleEvent.Reset();
				waitingTasksAvailable.Set();
			}
		}

		/// <summary>
		/// The sequence is enumerated while taskCollectionsLock is held. An empty sequence leaves
		/// the idle state and the starter thread untouched.
		/// </summary>
		public void AddTasks(IEnumerable<TaskRequestBase> taskRequests)
		{
			if (shutdown)
			{
				throw new InvalidOperationException("CrawlerEngine is shutdown");
			}

			lock (taskCollectionsLock)
			{
				bool anyTaskAdded = false;
				foreach(TaskRequestBase taskRequest in taskRequests)
				{
					taskRequest.TaskNumber = GetNextTaskNumber();
					waitingTaskRequests.Enqueue(taskRequest);
					Interlocked.Increment(ref waitingTaskRequestsCount);
					anyTaskAdded = true;
				}

				if (anyTaskAdded)
				{
					engineIsIdleEvent.Reset();
					engineIsIdle = false;
					waitingTasksAvailable.Set();
				}
			}
		}

		public void AddUnreliableAccessPathAdresses(AccessPathAdressBlock addressBlock)
		{
			// creating new AccessPathManager is outside of addressBlock loop, since addressBlock need to have a ManagerName
			if (string.IsNullOrEmpty(addressBlock.ManagerName))
			{
				throw new ArgumentException("Address block needs an ManagerName");
			}

			// The manager for a name is created on its first block. Every address in the block is
			// turned into an access path and enqueued as unsuccessful.
			lock (accessPathManagersLock)
			{
				AccessPathManager accessPathManager = null;
				if (accessPathManagers.TryGetValue(addressBlock.ManagerName, out accessPathManager) == false)
				{
					accessPathManager = new AccessPathManager();
					accessPathManagers.Add(addressBlock.ManagerName, accessPathManager);
				}

				foreach (AccessPathAddressBase address in addressBlock.Addresses)
				{
					AccessPathBase accessPath = address.CreateAccessPath();
					accessPathManager.EnqueueAccessPath(accessPath, success: false);
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Unlike TryGetAccessPathManager, an unknown name throws here instead of returning null.
		/// </summary>
		public AccessPathManagerOperationsInfo GetAccessPathManagerOperationsInfo(string managerName)
		{
			AccessPathManager accessPathManager = TryGetAccessPathManager(managerName);
			if (accessPathManager == null)
			{
				throw new InvalidOperationException("Access path manager not found: " + managerName);
			}
			return accessPathManager.GetOperationsInfo();
		}

		/// <summary>
		/// The list is swapped out under the lock, so each result is returned exactly once.
		/// Resetting the counter lets NeedsInput report true again.
		/// </summary>
		public TaskResultBase[] GetFinishedTaskResults()
		{
			TaskResultBase[] result;
			lock (taskCollectionsLock)
			{
				result = finishedTaskResults.ToArray();
				finishedTaskResults = new List<TaskResultBase>();
				Interlocked.Exchange(ref finishedTaskResultsCount, 0);
			}
			return result;
		}

		/// <summary>
		/// Throws KeyNotFoundException for unknown names instead of returning null.
		/// </summary>
		public ILimiter GetLimiter(string name)
		{
			lock (limiterLock)
			{
				ILimiter limiter;
				if (limiterDictionary.TryGetValue(name, out limiter))
				{
					return limiter;
				}
				throw new KeyNotFoundException("Limiter: " + name + " not found");
			}
		}

		public IEnumerable<KeyValuePair<string, ILimiter>> GetLimiters()
		{
			lock (limiterLock)
			{
				// A copy is returned so the caller can enumerate without holding limiterLock.
				return new List<KeyValuePair<string, ILimiter>>(limiterDictionary);
			}
		}

		/// <summary>
		/// The three counters are read without a lock and each collection under its own lock, so
		/// the snapshot may not be consistent across fields. Null processor slots, including slot
		/// 0, are skipped.
		/// </summary>
		public CrawlerEngineOperationsInfo GetOperationsInfo()
		{
			var operationsInfo = new CrawlerEngineOperationsInfo();
			operationsInfo.Timestamp = DateTime.UtcNow;
			operationsInfo.WaitingTasks = waitingTaskRequestsCount;
			operationsInfo.WorkingTasks = workingTasksCount;
			operationsInfo.FinishedTasks = finishedTaskResultsCount;
			lock (waitingDelayedWorkItemsLock)
			{
				operationsInfo.AdditionalProcessingWaitingTasks = waitingDelayedWorkItems.Count;
			}
			lock (waitingWorkflowChildrenForProcessingLock)
			{
				operationsInfo.WaitingWorkflowChildrenForProcessing = waitingWorkflowChildrenForProcessing.Count;
			}
			var accessPathManagerOperationsInfos = new List<AccessPathManagerOperationsInfo>();
			lock (accessPathManagersLock)
			{
				foreach (var kvp in accessPathManagers)
				{
					var accessPathOperationsInfo = kvp.Value.GetOperationsInfo();
					accessPathOperationsInfo.ManagerName = kvp.Key;
					accessPathManagerOperationsInfos.Add(accessPathOperationsInfo);
				}
			}
			operationsInfo.UnreliableAccessPathManagerOperationsInfos = accessPathManagerOperationsInfos.ToArray();
            var operationProcessorInfos = new List<OperationProcessorOperationsInfoBase>();
            foreach (var processor in operationProcessors)
            {
                if (processor != null)
                {
                    operationProcessorInfos.Add(processor.GetOperationsInfo());
                }
            }
            operationsInfo.OperationProcessorOperationsInfos = operationProcessorInfos.ToArray();
			return operationsInfo;
		}

		/// <summary>
		/// Produces one block per manager name, holding that manager's current access paths.
		/// </summary>
		public AccessPathAdressBlock[] GetUnreliableAccessPathAddresses()
		{
			var result = new List<AccessPathAdressBlock>();
			lock (accessPathManagersLock)
			{
				foreach (var item in accessPathManagers)
				{
					var addresses = item.Value.GetAccessPaths();
					result.Add(new AccessPathAdressBlock(item.Key, addresses));
				}
			}
			return result.ToArray();
		}

        /// <summary>
        /// An index past the array end and an empty slot, such as slot 0, both throw the same
        /// InvalidOperationException.
        /// </summary>
        public IOperationProcessor GetOperationProcessor(int index)
        {
            if (index >= operationProcessors.Length)
            {
                throw new InvalidOperationException("No Operation Processor configured for index: " + index);
            }
		    var result = operationProcessors[index];
            if (result == null)
            {
                throw new InvalidOperationException("No Operation Processor configured for index: " + index);
            }
			return result;
		}

		/// <summary>
		/// Start order matters: the finishing, delay and limiter threads, the semaphore and the
		/// workers, and the processors all exist before the task starter thread runs, so the first
		/// task's children already have consumers.
		/// </summary>
		public void Start()
		{
			LogMessage(false, "Start Engine", null);

			shutdown = false;

			finishTasksThread = new Thread(FinishTasksThreadFkt);
			finishTasksThread.Name = "CrawlerEngine Finish Task Thread";
			finishTasksThread.Start();

			delayedWorkStartThread = new Thread(DelayedWorkProcessingStartThreadFkt);
			delayedWorkStartThread.Name = "CrawlerEngine Delayed Work Processing Start Thread";
			delayedWorkStartThread.Start();

			limitedWorkPeriodicallyCheckThread = new Thread(LimitedWorkPeriodicallyCheckThreadFkt);
			limitedWorkPeriodicallyCheckThread.Name = "CrawlerEngine Limited Work Periodically Check Thread";
			limitedWorkPeriodicallyCheckThread.Start();

			// The semaphore is created here rather than at construction, so OnDispose checks it
			// for null. Stop also depends on the threads created here, so it needs Start to have
			// run first.
			waitingWorkflowChildrenForProcessingAvailable = new SemaphoreSlim(0);
			workflowChildProcessingWorkerThreads = new Thread[config.WorkerThreadCount];
			for(int workerThreadIndex = 0; workerThreadIndex < workflowChildProcessingWorkerThreads.Length; ++workerThreadIndex)
			{
				workflowChildProcessingWorkerThreads[workerThreadIndex] = new Thread(WorkflowChildProcessingThreadFkt);
				workflowChildProcessingWorkerThreads[workerThreadIndex].Name = "CrawlerEngine Workflow Child Processing Worker Thread #" + workerThreadIndex;
				workflowChildProcessingWorkerThreads[workerThreadIndex].Start();
			}
			foreach (var operationProcessor in operationProcessors)
			{
			    if (operationProcessor != null)
			    {
                    operationProcessor.Start();
			    }
			}

			waitingTasksStartThread = new Thread(WaitingTasksStartThreadFkt);
			waitingTasksStartThread.Start();

			LogMessage(false, "Engine Started", null);
		}

		/// <summary>
		/// Sets the shutdown flag, then waits up to five seconds for each background thread,
		/// aborting any that is still alive. Tasks still in the finish queue are not finished,
		/// because FinishTask returns early once shutdown is set. Their requests remain in
		/// workingTasks and are returned.
		/// </summary>
		public TaskRequestBase[] Stop()
		{
			LogMessage(false, "Stop Engine", null);

			// stop all processing threads
			shutdown = true;
			delayedWorkStartThread.Join(5000);
			if (delayedWorkStartThread.IsAlive)
			{
				delayedWorkStartThread.Abort();
				delayedWorkStartThread.Join(5000);
			}
			limitedWorkPeriodicallyCheckThread.Join(5000);
			if (limitedWorkPeriodicallyCheckThread.IsAlive)
			{
				limitedWorkPeriodicallyCheckThread.Abort();
				limitedWorkPeriodicallyCheckThread.Join(5000);
			}
			foreach (var operationProcessor in operationProcessors)
			{
			    if (operationProcessor != null)
			    {
                    operationProcessor.Stop();
			    }
			}
			// One release per worker wakes every thread blocked in Wait, so each can see shutdown
			// and return.
			waitingWorkflowChildrenForProcessingAvailable.Release(workflowChildProcessingWorkerThreads.Length);
			// The first worker gets up to five seconds and the rest 50 ms each. With 8 workers the
			// wait is at most about 5.35 seconds, not 40.
			workflowChildProcessingWorkerThreads[0].Join(5000);
			for(int workerThreadIndex = 0; workerThreadIndex < workflowChildProcessingWorkerThreads.Length; ++workerThreadIndex)
			{
				workflowChildProcessingWorkerThreads[workerThreadIndex].Join(50);
			}
			for (int workerThreadIndex = 0; workerThreadIndex < workflowChildProcessingWorkerThreads.Length; ++workerThreadIndex)
			{
				if (workflowChildProcessingWorkerThreads[workerThreadIndex].IsAlive)
				{
					workflowChildProcessingWorkerThreads[workerThreadIndex].Abort();
				}
			}
			// Gives aborted workers the same bounded time to end before the finishing thread is
			// stopped.
			workflowChildProcessingWorkerThreads[0].Join(5000);
			for(int workerThreadIndex = 0; workerThreadIndex < workflowChildProcessingWorkerThreads.Length; ++workerThreadIndex)
			{
				workflowChildProcessingWorkerThreads[workerThreadIndex].Join(50);
			}

			// Wakes the finishing thread from WaitOne so it sees shutdown.
			tasksToFinishAvailable.Set();
			finishTasksThread.Join(5000);
			if (finishTasksThread.IsAlive)
			{
				finishTasksThread.Abort();
				finishTasksThread.Join(5000);
			}

			// Wakes the starter thread at once rather than after its timed wait.
			waitingTasksAvailable.Set();
			waitingTasksStartThread.Join(5000);
			if (waitingTasksStartThread.IsAlive)
			{
				waitingTasksStartThread.Abort();
				waitingTasksStartThread.Join(5000);
			}

			// build TaskRequestBase[] to return
			var leftOverTaskRequestCollection = new List<TaskRequestBase>();
			// Requests of tasks that had started come first, then requests that never started, so
			// a caller can resubmit them all.
			lock (taskCollectionsLock)
			{
				foreach (TaskBase taskBase in workingTasks)
				{
					leftOverTaskRequestCollection.Add(taskBase.TaskRequest);
				}
				foreach (TaskRequestBase taskRequestBase in waitingTaskRequests)
				{
					leftOverTaskRequestCollection.Add(taskRequestBase);
				}
			}
			LogMessage(false, "Engine Stopped", null);
			return leftOverTaskRequestCollection.ToArray();
		}

		/// <summary>
		/// The event starts signaled, so on a fresh engine this returns at once. Otherwise it
		/// blocks with no timeout until FinishTask finds no waiting and no working tasks.
		/// </summary>
		public void WaitTillIdle()
		{
			engineIsIdleEvent.WaitOne();
		}

		/// <summary>
		/// Does nothing when no logging delegate is configured.
		/// </summary>
		internal void LogMessage(bool isError, string message, string details)
		{
			if (config.LogMessage != null)
				config.LogMessage(isError, message, details);
		}

		/// <summary>
		/// Returns null for an unknown name, unlike GetAccessPathManagerOperationsInfo.
		/// </summary>
		internal AccessPathManager TryGetAccessPathManager(string managerName)
		{
			AccessPathManager accessPathManager = null;
			AccessPathManager result;
			lock (accessPathManagersLock)
			{
				accessPathManagers.TryGetValue(managerName, out accessPathManager);
				result = accessPathManager;
			}
			return result;
		}

		#endregion

		#endregion

		#region Internal

		#region Method

		#endregion

		#endregion

		#region Protected

		#region Methods

		/// <summary>
		/// Frees the wait handles only when called from Dispose. Overrides get false from the
		/// finalizer path.
		/// </summary>
		protected virtual void OnDispose(bool releaseManagedResources)
		{
			if (releaseManagedResources)
			{
				engineIsIdleEvent.Dispose();
				tasksToFinishAvailable.Dispose();
				waitingTasksAvailable.Dispose();
				if (waitingWorkflowChildrenForProcessingAvailable != null)
				{
					waitingWorkflowChildrenForProcessingAvailable.Dispose();
				}
			}
		}

		#endregion

		#endregion

		#region Private

		#region Static

		#region Methods

		/// <summary>
		/// Starts at 1 to skip the null placeholder in slot 0, which would throw on FullName.
		/// Matching is by FullName, so two distinct Type objects with the same full name share one
		/// index.
		/// </summary>
		private static int GetOperationProcessorIndex(Type operationProcessorType)
		{
			for (int index = 1; index < operationProcessorTypes.Count; ++index)
			{
				if (operationProcessorTypes[index].FullName == operationProcessorType.FullName)
				{
					return index;
				}
			}
			return -1;
		}

		#endregion

		#region Member

		#endregion

		#endregion

		#region Methods

		/// <summary>
		/// Repeat calls are ignored through IsDisposed. The finalizer is suppressed only when
		/// Dispose was called explicitly.
		/// </summary>
		private void Dispose(bool callFromDispose)
		{
			if (IsDisposed)
			{
				return;
			}
			IsDisposed = true;
			OnDispose(callFromDispose);
			if (callFromDispose)
			{
				GC.SuppressFinalize(this);
			}
		}

        /// <summary>
        /// The thread-static accessors return null on a thread that is not inside a unit of engine
        /// work.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal static CrawlerEngine GetCurrentEngine()
		{
			return currentEngine;
		}

        [Obfuscation(Exclude = true)]
		internal static TaskBase GetCurrentTask()
		{
			return currentTask;
		}

        [Obfuscation(Exclude = true)]
		internal static IWorkflowChild GetCurrentWorkflowChild()
		{
			return currentWorkflowChild;
		}

        /// <summary>
        /// Finds the delay by its scheduled time and by reference, removes it and hands it to the
        /// workers right away. If the delay thread has already released it, nothing happens. An
        /// emptied list stays under its key until the delay thread removes that key.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal void AbortDelayedWork(Delay delayedWorkItem)
		{
			lock (waitingDelayedWorkItemsLock)
			{
				List<Delay> sameScheduleTimeDelayedWorkItems;
				if (waitingDelayedWorkItems.TryGetValue(delayedWorkItem.ScheduledTime, out sameScheduleTimeDelayedWorkItems))
				{
					for (var index = 0; index < sameScheduleTimeDelayedWorkItems.Count; ++index)
					{
						var currentDelayedWorkItem = sameScheduleTimeDelayedWorkItems[index];
						if (object.ReferenceEquals(currentDelayedWorkItem, delayedWorkItem))
						{
							sameScheduleTimeDelayedWorkItems.RemoveAt(index);
							RegisterWorkflowChildForProcessing(delayedWorkItem);
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// Needs the thread-static list set by SetCurrentThreadStaticFields. The reference taken
		/// here ends in ResetCurrentThreadStaticFields, so the property is held for the rest of the
		/// current unit of work.
		/// </summary>
		[Obfuscation(Exclude = true)]
		internal void AddNewReferencedProperty(IReferencedProperty property)
		{
			newReferencedProperties.Add(property);
			property.BeginReference();
		}

        /// <summary>
        /// Attaches the child to the current parent for new children and copies that parent's
        /// ParentLimit if the child has none. It takes the parent reference now, so the parent
        /// stays referenced until the child starts or is destroyed. The child starts only after the
        /// current unit's work returns, in StartNewWorkflowChildren.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal void AddNewWorkflowChildToStart(IWorkflowChild child)
		{
			child.SetWorkflowParent(newChildrenWorkflowParent);
			IWorkflowChild parentChild = newChildrenWorkflowParent as IWorkflowChild;
			if (parentChild != null && child.ParentLimit == null)
			{
				child.SetParentLimit(parentChild.ParentLimit);
			}
			child.BeginParentReference();
			workflowChildrenToStart.Add(child);
		}

        /// <summary>
        /// The EnqueuedToFinish flag makes repeat calls no-ops, so a task is queued for finishing
        /// at most once.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal void CompleteTask(TaskBase task)
		{
			lock (tasksToFinishQueueLock)
			{
				if(task.EnqueuedToFinish) return;
				task.EnqueuedToFinish = true;
				tasksToFinishQueue.Enqueue(task);
				tasksToFinishAvailable.Set();
			}
		}

        /// <summary>
        /// Runs on the finishing thread. It checks for idle, and it wakes the starter when capacity
        /// frees up. For example, with MaxWorkingTasks 10, working dropping from 10 to 9 while 3
        /// requests wait signals the starter instead of leaving it until its timeout.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal void FinishTask(TaskBase task)
		{
			if (shutdown)
			{
				return;
			}
			task.FinishTask();

			lock (taskCollectionsLock)
			{
				workingTasks.Remove(task);
				Interlocked.Decrement(ref workingTasksCount);
				finishedTaskResults.Add(task.TaskResult);
				Interlocked.Increment(ref finishedTaskResultsCount);
				if (waitingTaskRequestsCount == 0 && workingTasksCount == 0)
				{
					engineIsIdle = true;
					engineIsIdleEvent.Set();
				}
				if (waitingTaskRequestsCount > 0 && workingTasksCount < config.MaxWorkingTasks)
				{
					waitingTasksAvailable.Set();
				}
			}

			LogMessage(false, "Task Finished: " + task, null);
			task.Dispose();
		}

        /// <summary>
        /// Increments before returning, so the first task number is 1.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal int GetNextTaskNumber()
		{
			return Interlocked.Increment(ref nextTaskNumber);
		}

        [Obfuscation(Exclude = true)]
		internal IWorkflowParent GetParentForNewChild()
		{
			return newChildrenWorkflowParent;
		}

        /// <summary>
        /// Each enqueue is matched by exactly one Release, keeping the semaphore count equal to the
        /// queue length.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal void RegisterWorkflowChildForProcessing(IProcessableWorkflowChild workflowChild)
		{
			lock (waitingWorkflowChildrenForProcessingLock)
			{
				waitingWorkflowChildrenForProcessing.Enqueue(workflowChild);
			}
			waitingWorkflowChildrenForProcessingAvailable.Release();
		}

        /// <summary>
        /// Returns the previous parent so a caller can put it back after adding children elsewhere.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal IWorkflowParent SetWorkflowParentForNewChildren(IWorkflowParent parent)
		{
			var result = newChildrenWorkflowParent;
			newChildrenWorkflowParent = parent;
			return result;
		}

        /// <summary>
        /// A zero delay bypasses the timed dictionary. Items with an identical due time share one
        /// list. For example, a 500 ms delay gets a key of now plus 500 ms and is released on the
        /// delay thread's first pass after that, about 20 ms apart. A negative delay gets a past
        /// key and is released on the next pass.
        /// </summary>
        [Obfuscation(Exclude = true)]
		internal void StartDelayedWork(Delay delayedWorkItem)
		{
			var now = DateTime.UtcNow;
			delayedWorkItem.ScheduledTime = now.AddMilliseconds(delayedWorkItem.DelayMilliseconds);

			if (delayedWorkItem.DelayMilliseconds == 0)
			{ // do it now
				RegisterWorkflowChildForProcessing(delayedWorkItem);
				return;
			}

			lock (waitingDelayedWorkItemsLock)
			{
				List<Delay> sameScheduleTimeDelayedWorkItems;
				if (waitingDelayedWorkItems.TryGetValue(delayedWorkItem.ScheduledTime, out sameScheduleTimeDelayedWorkItems) == false)
				{
					sameScheduleTimeDelayedWorkItems = new List<Delay>();
					waitingDelayedWorkItems.Add(delayedWorkItem.ScheduledTime, sameScheduleTimeDelayedWorkItems);
				}
				sameScheduleTimeDelayedWorkItems.Add(delayedWorkItem);
			}
		}

        [Obfuscation(Exclude = true)]
		private void CompleteTaskIfPossible(TaskBase task)
		{
			if (task.CanBeCompleted)
			{
				CompleteTask(task);
			}
		}

        /// <summary>
        /// Polls every 20 ms. Keys are sorted ascending, so the scan stops at the first one not yet
        /// due. Due keys are collected and removed only after enumeration, since changing a
        /// SortedDictionary while enumerating it throws. Items are handed to the workers while
        /// waitingDelayedWorkItemsLock is held.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void DelayedWorkProcessingStartThreadFkt()
		{
			while (true)
			{
				if (shutdown)
				{
					return;
				}
				Thread.Sleep(20);
				if (shutdown)
				{
					return;
				}

				var now = DateTime.UtcNow;
				List<DateTime> processedScheduleTimes = new List<DateTime>();
				lock (waitingDelayedWorkItemsLock)
				{
					foreach (var kvp in waitingDelayedWorkItems)
					{
						if (kvp.Key >= now)
						{
							break;
						}
						foreach (var delayedWorkItem in kvp.Value)
						{
							RegisterWorkflowChildForProcessing(delayedWorkItem);
						}
						processedScheduleTimes.Add(kvp.Key);
					}
					bool removed = false;
					foreach (var processedScheduleTime in processedScheduleTimes)
					{
						waitingDelayedWorkItems.Remove(processedScheduleTime);
						removed = true;
					}
					if (removed && waitingDelayedWorkItems.Count == 0)
					{
						waitingDelayedWorkItems = new SortedDictionary<DateTime, List<Delay>>();
					}
				}
			}
		}

        /// <summary>
        /// Ends a child that was created but will not run. It is marked complete and its parent
        /// reference released; if that was the parent's last reference, the parent is handled
        /// without handlers. Then the child is disposed and its task told. Already disposed
        /// children are skipped.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void DestroyNewWorkflowChild(IWorkflowChild child)
		{
			if (child.IsDisposed)
			{
				return;
			}
			child.ProcessingInfo.IsComplete = true;
			bool parentActive = child.EndParentReference();
			if (parentActive == false)
			{
				ProcessUnreferencedParentOfChild(child, executeHandlers: false);
			}
			TaskBase task = child.Task;
			child.Dispose();
			task.OnWorkflowChildDisposed();
		}

        /// <summary>
        /// The list is swapped before each pass and the loop repeats, so any children added while
        /// initializing or destroying the previous ones are destroyed too.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void DestroyNewWorkflowChildren(TaskBase task, IWorkflowChild predecessor)
		{
			while (workflowChildrenToStart.Count > 0)
			{
				var waitingWorkflowChilds = workflowChildrenToStart;
				workflowChildrenToStart = new List<IWorkflowChild>();
				foreach (var child in waitingWorkflowChilds)
				{
					if (child.IsDisposed == false)
					{
						task.InitWorkflowChild(child, predecessor);
						DestroyNewWorkflowChild(child);
					}
				}
			}
		}

		/// <summary>
		/// An AutoResetEvent merges several Sets into one wake, so the inner loop drains the whole
		/// queue on each wake.
		/// </summary>
		private void FinishTasksThreadFkt()
		{
			while (true)
			{
				if (shutdown)
				{
					return;
				}
				tasksToFinishAvailable.WaitOne();
				while (true)
				{
					if (shutdown)
					{
						return;
					}
					TaskBase taskToFinish = null;
					lock (tasksToFinishQueueLock)
					{
						if (tasksToFinishQueue.Count > 0)
						{
							taskToFinish = tasksToFinishQueue.Dequeue();
						}
					}
					if (taskToFinish == null)
					{
						break;
					}
					FinishTask(taskToFinish);
				}
			}
		}

        /// <summary>
        /// Every 20 ms, calls CheckAndStartWorkflows on a snapshot of the limiters taken under the
        /// lock. The calls run after the lock is released, so other threads can add or look up
        /// limiters meanwhile.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void LimitedWorkPeriodicallyCheckThreadFkt()
		{
			while (true)
			{
				if (shutdown)
				{
					return;
				}
				Thread.Sleep(20);
				if (shutdown)
				{
					return;
				}

				List<ILimiter> limiterSnapshot;
				lock (limiterLock)
				{
					limiterSnapshot = new List<ILimiter>(limiterDictionary.Values);
				}
				foreach (var limiter in limiterSnapshot)
				{
					limiter.CheckAndStartWorkflows();
				}
			}
		}

        /// <summary>
        /// Called after a child gives up the last reference on its parent. A parent that is
        /// referenced again is left alone. A root gets OnAllChildrenProcessed. Any other parent is
        /// itself a child and is finalized, which may climb further up.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void ProcessUnreferencedParentOfChild(IWorkflowChild child, bool executeHandlers)
		{
			var parent = child.WorkflowParent;
			if (parent.IsReferenced)
			{
				return;
			}
			if (parent.IsRoot)
			{
				parent.OnAllChildrenProcessed();
				return;
			}
			ProcessUnreferencedWorkflowParent(parent, executeHandlers);
		}

		/// <summary>
		/// The parent is cast to IWorkflowChild, so every non-root parent must also be a child. For
		/// a chain root, A, B: when B's last child ends, B's handlers run, B releases A, A is
		/// handled the same way if now unreferenced, and finally root gets OnAllChildrenProcessed.
		/// </summary>
		private void ProcessUnreferencedWorkflowParent(IWorkflowParent parent, bool executeHandlers)
		{
			IWorkflowChild child = parent as IWorkflowChild;

			bool parentOfChildIsReferenced = true;
			try
			{
				if (executeHandlers)
				{
					child.WorkflowParent.OnBeginChildProcessing(child, child.ProcessingInfo.Success);
					parent.OnAllChildrenProcessed();
					child.WorkflowParent.OnEndChildProcessing(child, child.ProcessingInfo.Success);
					// The handlers may have added new references, for example by starting
					// children; the parent then stays alive for them.
					if (parent.IsReferenced)
					{
						return;
					}
				}

				bool parentStillReferenced = child.EndParentReference();
				parentOfChildIsReferenced = false;
				if (parentStillReferenced == false)
				{
					ProcessUnreferencedParentOfChild(child, executeHandlers: true);
				}
				child.ProcessingInfo.IsComplete = true;
			}
			catch (Exception)
			{
				// The reference is released here only if the exception came before the normal
				// release above, so it is never released twice.
				if(parentOfChildIsReferenced)
				{
					bool parentOfChildStillIsReferenced = child.EndParentReference();
					if (parentOfChildStillIsReferenced == false)
					{
						ProcessUnreferencedParentOfChild(child, executeHandlers: false);
					}
				}
				child.ProcessingInfo.IsComplete = true;
				child.ProcessingInfo.Success = false;
				throw;
			}
			finally
			{
				// Disposal is tied to the parent reference. A parent that returned early while
				// still referenced is kept.
				if (child.IsParentReferenced == false)
				{
					var task = child.Task;
					child.Dispose();
					task.OnWorkflowChildDisposed();
				}
			}
		}

        /// <summary>
        /// Runs one child on a worker thread: begin handler, Process, end handler, release the
        /// parent reference, then start any children it created. On failure the task is
        /// force-terminated, the parent reference is released if still held, pending children are
        /// destroyed and the child is marked failed. On both paths the child is then completed and
        /// disposed.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void ProcessWorkflowChild(IProcessableWorkflowChild child)
		{
			TaskBase task = child.Task;
			var parent = child.WorkflowParent;
			SetCurrentThreadStaticFields(child);

			var parentOfChildIsReferenced = true;
			try
			{
				parent.OnBeginChildProcessing(child, child.ProcessingInfo.Success);
				child.Process();
				parent.OnEndChildProcessing(child, child.ProcessingInfo.Success);

				bool parentStillReferenced = child.EndParentReference();
				// From here on the reference is gone. A later exception, for example from
				// StartNewWorkflowChildren, must not release it again.
				parentOfChildIsReferenced = false;
				if (parentStillReferenced == false)
				{
					ProcessUnreferencedParentOfChild(child, executeHandlers: true);
				}

				StartNewWorkflowChildren(task, child);
				ResetCurrentThreadStaticFields();
			}
			catch (Exception e)
			{
				task.ForceTermination(e);
				if (parentOfChildIsReferenced)
				{
					bool parentOfChildStillIsReferenced = child.EndParentReference();
					if(parentOfChildStillIsReferenced == false)
					{
						ProcessUnreferencedParentOfChild(child, executeHandlers: false);
					}
				}
				DestroyNewWorkflowChildren(task, child);
				ResetCurrentThreadStaticFields();
				child.Success = false;
			}

			child.ProcessingInfo.IsComplete = true;
			child.Dispose();
			task.OnWorkflowChildDisposed();
		}

        /// <summary>
        /// Ends each property referenced during the unit, then clears every thread-static field so
        /// the next unit on this thread begins empty.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void ResetCurrentThreadStaticFields()
		{
			if (newReferencedProperties != null)
			{
				foreach (var property in newReferencedProperties)
				{
					property.EndReference();
				}
			}
			newReferencedProperties = null;
		
			currentEngine = null;
			workflowChildrenToStart = null;
			currentWorkflowChild = null;
			newChildrenWorkflowParent = null;
			currentTask = null;
		}

        /// <summary>
        /// New children go under the child itself when it is a parent, otherwise under its own
        /// parent as siblings.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void SetCurrentThreadStaticFields(IWorkflowChild currentChild)
		{
			currentEngine = this;
			newReferencedProperties = new List<IReferencedProperty>();
			workflowChildrenToStart = new List<IWorkflowChild>();
			currentWorkflowChild = currentChild;

			IWorkflowParent parent = currentChild as IWorkflowParent;
			if (parent != null)
			{
				newChildrenWorkflowParent = parent;
			}
			else
			{
				newChildrenWorkflowParent = currentChild.WorkflowParent;
			}

			currentTask = currentChild.Task;
		}

        /// <summary>
        /// The task is the parent of its first children. currentWorkflowChild is left unchanged.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void SetCurrentThreadStaticFields(TaskBase task)
		{
			currentEngine = this;
			newReferencedProperties = new List<IReferencedProperty>();
			workflowChildrenToStart = new List<IWorkflowChild>();
			newChildrenWorkflowParent = task;
			currentTask = task;
		}

        /// <summary>
        /// Starts children generation by generation: each StartWork may add more children, which
        /// collect in a fresh list and form the next pass. A child that is a parent but added
        /// nothing during its start has no children to wait for, so it is finalized at once.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void StartNewWorkflowChildren(TaskBase task, IWorkflowChild predecessor)
		{
			while (workflowChildrenToStart.Count > 0)
			{
				var orderedChildrenToStart = new Queue<IWorkflowChild>();
				foreach (var newChild in workflowChildrenToStart)
				{
					task.InitWorkflowChild(newChild, predecessor);
					orderedChildrenToStart.Enqueue(newChild);
				}
				workflowChildrenToStart = new List<IWorkflowChild>();

				IWorkflowChild child = null;
				try
				{
					while (orderedChildrenToStart.Count > 0)
					{
						child = orderedChildrenToStart.Dequeue();
						currentWorkflowChild = child;
						IWorkflowParent parent = child as IWorkflowParent;
						if (parent != null)
						{
							newChildrenWorkflowParent = parent;
						}
						else
						{
							newChildrenWorkflowParent = child.WorkflowParent;
						}

						// Set before StartWork so the child counts as started while its start
						// runs.
						child.ProcessingInfo.IsStarted = true;
						int startCount = workflowChildrenToStart.Count;
						child.StartWork();
						if (parent != null && workflowChildrenToStart.Count == startCount)
						{
							ProcessUnreferencedWorkflowParent(parent, executeHandlers: true);
						}
					}
				}
				catch (Exception e)
				{
					// On failure, the failing child is marked failed. Children it had just added
					// are destroyed, then the failing child and every one still queued behind it,
					// and the exception is rethrown to the caller.
					if (child.ProcessingInfo != null)
					{
						child.ProcessingInfo.IsStarted = false;
						child.ProcessingInfo.IsComplete = true;
						child.Success = false;
						child.ProcessingInfo.Exception = new ExceptionInfo(e);
					}
					DestroyNewWorkflowChildren(task, predecessor);
					while (true)
					{
						DestroyNewWorkflowChild(child);
						if(orderedChildrenToStart.Count == 0)
						{
							break;
						}
						child = orderedChildrenToStart.Dequeue();
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Starts waiting tasks in rate windows. The allowance is MaxTasksPerMinute times the
		/// interval in ms over 60000; for example, 120 per minute with a 10 s interval allows 20
		/// starts per window. The cast truncates, so the product must reach 60000 for any task to
		/// start.
		/// </summary>
		private void WaitingTasksStartThreadFkt()
		{
			// just in case the checkInterval is to short.
			int waitCheckCycleMillisecondsToUse = (int)Math.Max(config.TasksPerMinuteCheckInterval.TotalMilliseconds / 10, 100);

			long startedTasksInCheckInterval = 0;
			long startAllowedInCheckInterval = (long)(config.MaxTasksPerMinute * config.TasksPerMinuteCheckInterval.TotalMilliseconds / 60000);
			var lastCheckTimePoint = DateTime.UtcNow;

			while (true)
			{
				if (shutdown)
				{
					return;
				}
				// Waits a tenth of the interval but at least 100 ms, so a 10 s interval gives 1000
				// ms and a 500 ms interval gives 100 ms. A new window is therefore noticed within
				// one cycle even with no signal.
				waitingTasksAvailable.WaitOne(waitCheckCycleMillisecondsToUse);
				while (true)
				{
					if (shutdown)
					{
						return;
					}

					TaskBase taskToStart = null;
					var now = DateTime.UtcNow;
					if ((now - lastCheckTimePoint).TotalMilliseconds >= config.TasksPerMinuteCheckInterval.TotalMilliseconds)
					{
						lastCheckTimePoint = now;
						startedTasksInCheckInterval = 0;
					}
					lock (taskCollectionsLock)
					{
						// A task starts only when a request waits, the working limit has room and
						// the window still has allowance. Otherwise the inner loop ends and the
						// thread waits again.
						if (waitingTaskRequestsCount > 0
							&& workingTasksCount < config.MaxWorkingTasks
							&& startedTasksInCheckInterval < startAllowedInCheckInterval)
						{
							var taskRequest = waitingTaskRequests.Dequeue();
							taskToStart = taskRequest.CreateTask();
							taskToStart.TaskNumber = taskRequest.TaskNumber;
							taskToStart.Engine = this;
							taskRequest.InitTask(taskToStart);
							workingTasks.Add(taskToStart);
							++startedTasksInCheckInterval;
							Interlocked.Increment(ref workingTasksCount);
							Interlocked.Decrement(ref waitingTaskRequestsCount);
							if (waitingTaskRequestsCount == 0)
							{
								// A fresh queue replaces the emptied one.
								waitingTaskRequests = new Queue<TaskRequestBase>();
							}
						}
					}
					if (taskToStart == null)
					{
						break;
					}
					// The task holds a reference on itself while StartWork runs and releases it
					// before its children start. This flag lets the error path release it only if
					// it is still held.
					bool referenceExists = false;
					DateTime taskStart = DateTime.UtcNow;
					try
					{
						SetCurrentThreadStaticFields(taskToStart);
						taskToStart.Init();
						workflowChildrenToStart = new List<IWorkflowChild>();

						taskToStart.BeginReference(null);
						referenceExists = true;

						taskToStart.StartWork();
						taskToStart.InitTaskResult();
						taskToStart.TaskResult.TaskStart = taskStart;

						taskToStart.EndReference(null);
						referenceExists = false;

						StartNewWorkflowChildren(taskToStart, null);

						ResetCurrentThreadStaticFields();
					}
					catch (Exception e)
					{
						// The start time is recorded even on failure when a result exists.
						// CompleteTaskIfPossible runs after both paths.
						taskToStart.ForceTermination(e);
						if(taskToStart.TaskResult != null)
						{
							taskToStart.TaskResult.TaskStart = taskStart;
						}
						DestroyNewWorkflowChildren(taskToStart, null);
						if(referenceExists)
						{
							taskToStart.EndReference(null);
						}
						ResetCurrentThreadStaticFields();
					}
					CompleteTaskIfPossible(taskToStart);
				}
			}
		}

        /// <summary>
        /// Each semaphore wait matches one queued item. After Stop's releases the shutdown check
        /// returns.
        /// </summary>
        [Obfuscation(Exclude = true)]
		private void WorkflowChildProcessingThreadFkt()
		{
			while (true)
			{
				if (shutdown)
				{
					return;
				}
				IProcessableWorkflowChild child = null;
				waitingWorkflowChildrenForProcessingAvailable.Wait();
				if (shutdown)
				{
					return;
				}

				lock (waitingWorkflowChildrenForProcessingLock)
				{
					if (waitingWorkflowChildrenForProcessing.Count > 0)
					{
						child = waitingWorkflowChildrenForProcessing.Dequeue();
						if(waitingWorkflowChildrenForProcessing.Count == 0)
						{
							waitingWorkflowChildrenForProcessing = new Queue<IProcessableWorkflowChild>();
						}
					}
				}
				// A child that was disposed after being queued is skipped and logged through the
				// same branch as an empty queue.
				if (child != null && child.IsDisposed == false)
				{
					// The task is captured first because ProcessWorkflowChild disposes the child.
					var task = child.Task;
					ProcessWorkflowChild(child);
					CompleteTaskIfPossible(task);
				}
				else
				{ // two thread enter this loop race condition
					LogMessage(true, "WorkflowChildProcessingThreadFkt has no currentWorkflowChild", Thread.CurrentThread.Name);
					Thread.Sleep(10);
				}
			}
		}

		#endregion

		#region Member

		/// <summary>
		/// Each thread has its own copy of these fields. They let code called from inside Process
		/// or StartWork find the current engine, task and child without parameters.
		/// </summary>
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		[ThreadStatic]
		private static CrawlerEngine currentEngine;

		[ThreadStatic]
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private static TaskBase currentTask;

		[ThreadStatic]
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private static IWorkflowChild currentWorkflowChild;

		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		[ThreadStatic]
		private static IWorkflowParent newChildrenWorkflowParent;

		[ThreadStatic]
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private static List<IReferencedProperty> newReferencedProperties;

		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		[ThreadStatic]
		private static List<IWorkflowChild> workflowChildrenToStart;

        [Obfuscation(Exclude = true, ApplyToMembers = true)]
		private static readonly List<Type> operationProcessorTypes = new List<Type>(new Type[1]);
	    private static readonly object operationProcessorTypesLock = new object();

		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private readonly Dictionary<string, AccessPathManager> accessPathManagers = new Dictionary<string, AccessPathManager>();
		private readonly object accessPathManagersLock = new object();
		/// <summary>
		/// Signaled at construction because a new engine has no tasks.
		/// </summary>
		private readonly ManualResetEvent engineIsIdleEvent = new ManualResetEvent(initialState: true);
		private readonly CrawlerEngineConfig config;
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
        private readonly IOperationProcessor[] operationProcessors;

		private Thread delayedWorkStartThread;
		private bool engineIsIdle = true;
		private Thread finishTasksThread;
		/// <summary>
		/// Mirrors the result list's size and is updated with Interlocked, so readers such as
		/// NeedsInput need no lock.
		/// </summary>
		private int finishedTaskResultsCount;
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private List<TaskResultBase> finishedTaskResults = new List<TaskResultBase>();
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private readonly Dictionary<string, ILimiter> limiterDictionary = new Dictionary<string, ILimiter>();
		private readonly object limiterLock = new object();
		private Thread limitedWorkPeriodicallyCheckThread;
		private int nextTaskNumber;
		private bool shutdown;
		private readonly object taskCollectionsLock = new object();
		/// <summary>
		/// Auto-reset: one Set wakes the finishing thread once, and that thread then drains the
		/// whole queue.
		/// </summary>
		private readonly AutoResetEvent tasksToFinishAvailable = new AutoResetEvent(false);
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private readonly Queue<TaskBase> tasksToFinishQueue = new Queue<TaskBase>();
		private readonly object tasksToFinishQueueLock = new object();
		/// <summary>
		/// Waiting and working counts mirror their collections for the same lock-free reads.
		/// </summary>
		private int waitingTaskRequestsCount;
		private Thread waitingTasksStartThread;
		private readonly AutoResetEvent waitingTasksAvailable = new AutoResetEvent(false);
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private SortedDictionary<DateTime, List<Delay>> waitingDelayedWorkItems = new SortedDictionary<DateTime, List<Delay>>();
		private readonly object waitingDelayedWorkItemsLock = new object();
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private Queue<TaskRequestBase> waitingTaskRequests = new Queue<TaskRequestBase>();
		/// <summary>
		/// Created in Start, so it stays null until then.
		/// </summary>
		private SemaphoreSlim waitingWorkflowChildrenForProcessingAvailable;
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private Queue<IProcessableWorkflowChild> waitingWorkflowChildrenForProcessing = new Queue<IProcessableWorkflowChild>();
		private readonly object waitingWorkflowChildrenForProcessingLock = new object();
		private Thread[] workflowChildProcessingWorkerThreads;
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private readonly HashSet<TaskBase> workingTasks = new HashSet<TaskBase>();
		private int workingTasksCount;

		#endregion

		#endregion
	}
}
