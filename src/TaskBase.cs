namespace CrawlerLib.Engine
{
    using System;
    using System.Linq;
    using CrawlerLib.Engine.OperationCost;
    using CrawlerLib.Engine.Workflow;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Base class for task implementations.
    /// The engine calls StartWork on an instance of <see cref="TaskBase"/> in order to execute it.
    /// A TaskBase instance is the the 'Workflow Parent' in the workflow environment, so new child workflow elements can be added
    /// when the known static parent ones are running. New elements can be added by the respective container method e.g. <see cref="HttpCookie.AddNewChildToStart(TaskBase,Http.HttpRequest)"/> adds
    /// a new HttpRequest to the task when the Task is executing 
    /// </summary>
    public abstract class TaskBase : IWorkflowParent, IDisposable, IOperationCostAggregator
    {
        /// <summary>
        /// Guards referenceCount only; BeginReference, EndReference and IsReferenced all take it,
        /// so the count never changes between a read and its test.
        /// </summary>
        private readonly object referenceCountLock = new object();

        [Obfuscation(Exclude = true)]
        private readonly OperationCostCollection reservedCosts = new OperationCostCollection();

        /// <summary>
        /// Guards workflowSequence, workflowSequenceProcessingInfos and the forceTermination write;
        /// the two lists must grow together so an index is valid in both.
        /// </summary>
        private readonly object workflowSequenceLock = new object();

        /// <summary>
        /// Parallel to workflowSequence: slot i holds the processing info of the child with
        /// workflow index i, null until InitWorkflowChild fills it.
        /// </summary>
        private readonly List<ProcessingInfoBase> workflowSequenceProcessingInfos = new List<ProcessingInfoBase>();

        internal volatile bool EnqueuedToFinish;

        /// <summary>
        /// Changed only through Interlocked in OnWorkflowChildCreated and OnWorkflowChildDisposed;
        /// zero means CanBeCompleted.
        /// </summary>
        private int aliveWorkflowChilds;

        /// <summary>
        /// Lock object used to lock out two threads
        /// that work with this task 
        /// from completing and disposing of this task
        /// and the other thread from subsequently accessing it (which would crash)
        /// (In fact the race condition can occur)
        /// </summary>
        private object completedAndDisposedLock = new object();

        /// <summary>
        /// If set to true, force stop of the task,
        /// basically all queued and newly added children (outside of current task execution) will be aborted as fast as possible.
        /// When outside of Task execution the only way to set this is to add the fatal exception to TaskResult.FatalException before or after
        /// the task has begun execution.
        /// However if is currently executing within the controlling thread you can call <see cref="ForceTermination"/> which will
        /// set this property and the respective reason. When running outside of the controlling threads you can not set this
        /// directly, you have to to call Engine.ForceTermination(task). 
        /// </summary>
        [Obfuscation(Exclude = true)]
        private bool forceTermination;

        /// <summary>
        /// caching property accessor to save memory and speed up calls to Properties
        /// </summary>
        [Obfuscation(Exclude = true)]
        private PropertyDyanamicAccessor propertyAccessor;

        /// <summary>
        /// Storage for the properties / custom attributes of the task
        /// </summary>
        [Obfuscation(Exclude = true)]
        private Dictionary<string, object> propertyBag;

        /// <summary>
        /// Number of workflow children currently referencing this task; read and written only under
        /// referenceCountLock.
        /// </summary>
        private int referenceCount;

        /// <summary>
        /// Starts the work of the task.
        /// </summary>
        public abstract void StartWork();

        /// <summary>
        /// Inidicates that this instance can be completed
        /// --> there are no more workflow children that could be added to this task
        /// Note: timers started outside the task could still add new children,
        /// however nobody is waiting for them
        /// </summary>
        [Obfuscation(Exclude = true)]
        internal bool CanBeCompleted => aliveWorkflowChilds == 0;

        /// <summary>
        /// Obsolete: Use Properties property instead (unfortunately index properties are not supported by WCF)
        /// Indexed access to properties / custom attributes of a task
        ///  By default does not support auto generation of new properties (which would fail on async/await syntax)
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public object this[string propertyName] {
            get {
                // The bag is created lazily on first write, so a read before any write returns
                // null instead of throwing.
                if (propertyBag == null)
                {
                    return null;
                }
                object value;
                // A missing key yields null rather than KeyNotFoundException, so a stored null and
                // an absent name read the same.
                if (propertyBag.TryGetValue(propertyName, out value))
                {
                    return value;
                }
                return null;
            }
            set {
                // Lazy creation is not locked; writes are expected from one thread at a time.
                if (propertyBag == null)
                {
                    propertyBag = new Dictionary<string, object>();
                }
                propertyBag[propertyName] = value;
            }
        }

        /// <summary>
        /// Finalizer path passes false so Dispose does not call GC.SuppressFinalize.
        /// </summary>
        ~TaskBase()
        {
            Dispose(false);
        }

        public static CrawlerEngine CurrentEngine => CrawlerEngine.GetCurrentEngine();

        public static TaskBase CurrentTask => CrawlerEngine.GetCurrentTask();

        /// <summary>
        /// Reference to engine running this Task
        /// </summary>
        public CrawlerEngine Engine { get; internal set; }

        /// <summary>
        /// Whether the task instance has been disposed.
        /// candidate for internal access only
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Indicates whether the task instance is still being referenced by a workflow element
        /// Property can only be consistent inside the task instance but this instance can only access it after the task has been completed and therefore
        /// is no longer changing
        /// </summary>
        public bool IsReferenced {
            get {
                lock (referenceCountLock)
                {
                    return referenceCount > 0;
                }
            }
        }

        /// <summary>
        /// Provides access to properties/custom attributes dynamically
        /// </summary>
        public dynamic Properties {
            get {
                if (propertyAccessor == null)
                {
                    propertyAccessor = new PropertyDyanamicAccessor(this);
                }
                return propertyAccessor;
            }
        }

        /// <summary>
        /// Indicates that this workflow element is a root workflow element
        /// --> it has no parent
        /// </summary>
        public bool IsRoot => true;

        /// <summary>
        /// Set a System.Action<TaskBase> here that is called when the task has been completed.
        /// It is called before the result and task-request have been passed back to the layer that started the task
        /// When there have been fatal exceptions while running this task they will be available already (but you can also add more)
        /// </summary>
        /// <value>The task completed work handler.</value>
        public Action<TaskBase> TaskCompletedWorkHandler { get; set; }

        /// <summary>
        /// Number of the task chronological to the order the tasks were added to engine. Can be used for sorting the TaskResult array,
        /// e.g. when startWorkInParallel was set to false
        /// </summary>
        /// <value>The task number.</value>
        public int TaskNumber { get; internal set; }

        /// <summary>
        /// Source task request, source task result and time taken properties
        /// Can be used in <see cref="TaskCompletedWorkHandler"/> for example, to examine why something has failed
        /// or to store timing measurements
        /// </summary>
        /// <value>The task request.</value>
        public TaskRequestBase TaskRequest { get; set; }

        /// <summary>
        /// Task result. Used by engine code to return information back to the caller of <see cref="CrawlerEngine.CrawlAsync(TaskRequestBase,bool,int,int)"/> or similar methods
        /// </summary>
        /// <value>The task result.</value>
        public TaskResultBase TaskResult { get; set; }

        [Obfuscation(Exclude = true)]
        private List<IWorkflowChild> workflowSequence = new List<IWorkflowChild>();

        /// <summary>
        /// Adds new Counter to TaskBase, downward from the tasks root call hierarchy to mark the access path as problem free or in trouble, any addition from a
        /// workflow element that has another counter or counter is deeper in the hierarchy shadows the root counter
        /// Normally you do not have to use this method because all counters in workflow elements that can be abused are added automatically by the engine code
        /// </summary>
        /// <param name="property">Property.</param>
        public void AddNewReferencedProperty(IReferencedProperty property)
        {
            Engine.AddNewReferencedProperty(property);
        }

        /// <summary>
        /// Add a new instance of IWorkflowChild to be run by engine.
        /// Implementation will call DoneAsync when you can not add more children after returning from StartWorkflow
        /// </summary>
        /// <param name="child">Child.</param>
        public void AddNewWorkflowChildToStart(IWorkflowChild child)
        {
            lock (workflowSequenceLock)
            {
                // The index is taken from the count before Add, so indexes run 0, 1, 2 … and match
                // positions in both lists.
                child.SetWorkflowIndex(workflowSequence.Count);
                workflowSequence.Add(child);
                // A null placeholder keeps workflowSequenceProcessingInfos the same length as
                // workflowSequence; InitWorkflowChild later writes into this slot.
                workflowSequenceProcessingInfos.Add(null);

                // Counting the child inside the lock means CanBeCompleted turns false before the
                // engine can see or run the child.
                OnWorkflowChildCreated(child);
            }

            // Handed to the engine outside the lock so engine work never runs while
            // workflowSequenceLock is held.
            Engine.AddNewWorkflowChildToStart(child);
        }

        /// <summary>
        /// IWorkflowParent implementation, Task is also a workflow element that can reference to other elements (like Uri, http cookie ..)
        /// </summary>
        /// <param name="child"></param>
        public void BeginReference(IWorkflowChild child)
        {
            lock (referenceCountLock)
            {
                // Not balanced automatically: every BeginReference must be matched by one
                // EndReference or IsReferenced stays true.
                referenceCount++;
            }
        }

        /// <summary>
        /// Dequeues the access path address.
        /// </summary>
        /// <param name="managerName">Name of the Manager for access path</param>
        /// <returns>An address or null if all the Work paths are used up and currently there is none available
        /// If no path manager was found in engine settings a <see cref="System.InvalidOperationException"/> will be thrown
        /// Use manager name "default" to use the default access path manager, no configuration necessary for that</returns>
        public AccessPathScope<T> DequeueAccessPath<T>(string managerName) where T : AccessPathBase
        {
            var manager = Engine.TryGetAccessPathManager(managerName);
            if (manager == null)
            {
                throw new InvalidOperationException("Access Path Manager not found: " + managerName);
            }
            return manager.DequeueAccessPath<T>();
        }

        /// <summary>
        /// Calls Dispose(true)
        /// adopted from http://msdn.microsoft.com/en-us/library/b1yfkh5e%28v=vs.110%29.aspx
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// IWorkflowParent implementation, Task is also a workflow element that can reference to other elements (like Uri, http cookie ..)
        /// </summary>
        /// <param name="child"></param>
        public bool EndReference(IWorkflowChild child)
        {
            lock (referenceCountLock)
            {
                // Returns whether other references remain; false tells the caller this was the
                // last one. Unmatched calls can drive the count below zero.
                referenceCount--;
                return referenceCount > 0;
            }
        }

        /// <summary>
        /// Stops processing all children immediately after each has run through its subsequent process method currently is still running
        /// </summary>
        /// <param name="fatalException">Fatal exception.</param>
        public void ForceTermination(Exception fatalException)
        {
            // Only the first call records its exception; later calls leave the first fatal
            // exception in place. The flag is read again under the lock for concurrent calls.
            if (forceTermination)
            {
                return;
            }
            lock (workflowSequenceLock)
            {
                if (forceTermination)
                {
                    return;
                }
                forceTermination = true;
                if (TaskResult != null)
                {
                    // TaskResult may already be null after Dispose, so the exception is then
                    // dropped.
                    TaskResult.FatalException = new ExceptionInfo(fatalException);
                }
            }
        }
        /// <summary>
        /// IWorkflowParent implementation, does nothing as task has no parent (IsRoot=true)
        /// </summary>
        public void OnAllChildrenProcessed()
        {
        }

        /// <summary>
        /// IWorkflowParent implementation, allows for Task implementations to collect information
        /// about child workflow elements. The engine calls this method before the actual child gets a chance to process.
        /// This event occurs e.g. when the HttpCookie gets the call for the Http request
        /// 
        /// Attention: This should return very quickly because all child workflow elements have to wait for this method
        /// to return on a worker thread of CrawlerEngine / WorkClass
        /// 
        /// </summary>
        /// <param name="child"></param>
        /// <param name="success"></param>
        public void OnBeginChildProcessing(IWorkflowChild child, bool success)
        {
        }

        /// <summary>
        /// IWorkflowParent implementation, allows for Task implementations to collect information
        /// about child workflow elements. The engine calls this method after the child has been processed.
        /// This event occurs e.g. when the HttpCookie gets the call for the Http request
        /// 
        /// Attention: This should return very quickly because all child workflow elements have to wait for this method
        /// to return on a worker thread of CrawlerEngine / WorkClass
        /// </summary>
        /// <param name="child"></param>
        /// <param name="success"></param>
        public void OnEndChildProcessing(IWorkflowChild child, bool success)
        {
            // One failing child marks the whole task unsuccessful; a later success never sets it
            // back to true.
            if (!success && TaskResult != null)
            {
                TaskResult.Success = false;
            }
        }

        /// <summary>
        /// Register workflow child for processing when it's going to be added in another thread that CrawlerEngine/WorkClass
        /// If this itself is running on a CrawlerEngine/WorkClass thread you may just call enqueue directly,
        /// in any case however we need to maintain consistency of the relationship between workflow children and tasks and their workflow sequence
        /// restrictions.
        /// </summary>
        /// <param name="workflowChild"></param>
        public void RegisterWorkflowChildForProcessing(IProcessableWorkflowChild workflowChild)
        {
            Engine.RegisterWorkflowChildForProcessing(workflowChild);
        }

        public override string ToString()
        {
            return
                $"Task #{TaskNumber} Disposed {IsDisposed}";
        }

        void IOperationCostAggregator.BookCosts(IEnumerable<OperationCost.IOperationCost> costs)
        {
            // Throws NullReferenceException if TaskResult was never set or the task has been
            // disposed.
            TaskResult.OperationCosts.Add(costs);
        }

        bool IOperationCostAggregator.ReserveCosts(IEnumerable<OperationCost.IOperationCost> costs)
        {
            // Reservation always succeeds; costs are only collected, never checked against a
            // limit.
            reservedCosts.Add(costs);
            return true;
        }

        [Obfuscation(Exclude = true)]
        internal void FinishTask()
        {
            // Dispose takes the same lock, so it cannot clear TaskResult while this runs.
            lock (completedAndDisposedLock)
            {
                // Finishing a disposed task is a no-op, because Dispose has cleared TaskResult and
                // the sequence.
                if (IsDisposed)
                {
                    return;
                }
                lock (workflowSequenceLock)
                {
                    if (TaskResult != null)
                    {
                        // Copies the infos into an array under the sequence lock so children added
                        // concurrently cannot change the snapshot while it is taken.
                        TaskResult.ProcessingInfos = new ProcessingInfoBase[workflowSequenceProcessingInfos.Count];
                        for (var i = 0; i < workflowSequenceProcessingInfos.Count; i++)
                        {
                            TaskResult.ProcessingInfos[i] = workflowSequenceProcessingInfos[i];
                        }
                    }
                }

                // The completion handler is skipped when a fatal exception is already recorded; an
                // exception it throws becomes the fatal exception.
                if (TaskCompletedWorkHandler != null && TaskResult != null && TaskResult.FatalException == null)
                {
                    try
                    {
                        TaskCompletedWorkHandler(this);
                    }
                    catch (Exception e)
                    {
                        TaskResult.FatalException = new ExceptionInfo(e);
                    }
                }
                if (TaskResult != null)
                {
                    // TaskEnd is set after the handler, so the handler's running time counts in
                    // the task duration.
                    TaskResult.TaskEnd = DateTime.UtcNow;
                    // Any fatal exception, from the handler or earlier, forces Success to false
                    // regardless of child results.
                    if (TaskResult.FatalException != null)
                    {
                        TaskResult.Success = false;
                    }
                }
            }
        }

        internal void Init()
        {
            completedAndDisposedLock = new object();
        }

        /// <summary>
        /// initialize TaskResult object to reflect the content of the TaskRequest, is only called on local Engine!!
        /// Must be run before all Tasks have run to avoid race conditions when updating TaskResult while another parallel task running on another thread equally updates the TaskResult object
        /// </summary>
        [Obfuscation(Exclude = true)]
        internal void InitTaskResult()
        {
            // Precondition: TaskResult must be assigned before this call; TaskRequest is also
            // dereferenced without a null check.
            if (TaskResult == null)
            {
                throw new InvalidOperationException("TaskResult is null, Task Result should be set in StartWorkflow()");
            }
            TaskResult.TaskNumber = TaskNumber;
            // Success starts true and is only ever lowered afterwards by failing children or a
            // fatal exception.
            TaskResult.Success = true;
            TaskResult.Context = TaskRequest.Context;
            TaskResult.ContextDiscriminator = TaskRequest.ContextDiscriminator;
            TaskResult.ContextIndex = TaskRequest.ContextIndex;
            TaskResult.ExternalId = TaskRequest.ExternalId;
            TaskResult.TaskStart = DateTime.UtcNow;
        }

        [Obfuscation(Exclude = true)]
        internal void InitWorkflowChild(IWorkflowChild child, IWorkflowChild predecessor)
        {
            // A child starts successful; processing may later set it to false.
            child.ProcessingInfo.Success = true;

            var parentWorkflowChild = child.WorkflowParent as IWorkflowChild;
            // -1 marks no predecessor, so consumers of ProcessingInfos can tell the first element
            // in a chain.
            if (predecessor != null)
            {
                child.ProcessingInfo.PredecessorIndex = predecessor.WorkflowIndex;
            }
            else
            {
                child.ProcessingInfo.PredecessorIndex = -1;
            }
            // A parent that is not itself a workflow child (the task root) also gives -1.
            if (parentWorkflowChild != null)
            {
                child.ProcessingInfo.ParentIndex = parentWorkflowChild.WorkflowIndex;
            }
            else
            {
                child.ProcessingInfo.ParentIndex = -1;
            }

            lock (workflowSequenceLock)
            {
                // Requires the child to have been added by AddNewWorkflowChildToStart first,
                // otherwise the index is out of range.
                workflowSequenceProcessingInfos[child.WorkflowIndex] = child.ProcessingInfo;
            }
        }

        /// <summary>
        /// Manage task execution state
        /// </summary>
        /// <param name="child">Child.</param>
        [Obfuscation(Exclude = true)]
        protected internal virtual void OnWorkflowChildCreated(IWorkflowChild child)
        {
            Interlocked.Increment(ref aliveWorkflowChilds);
        }

        /// <summary>
        /// Manage task execution state
        /// </summary>
        [Obfuscation(Exclude = true)]
        protected internal virtual void OnWorkflowChildDisposed()
        {
            Interlocked.Decrement(ref aliveWorkflowChilds);
        }

        /// <summary>
        /// Dispose the specified callFromDispose.
        /// </summary>
        /// <param name="callFromDispose">If set to <c>true</c> call from dispose.</param>
        [Obfuscation(Exclude = true)]
        protected virtual void Dispose(bool callFromDispose)
        {
            // Repeated Dispose calls do nothing after the first.
            lock (completedAndDisposedLock)
            {
                if (!IsDisposed)
                {
                    IsDisposed = true;
                    Engine = null;
                    // workflowSequence is set to null, so any later AddNewWorkflowChildToStart on a
                    // disposed task throws NullReferenceException.
                    workflowSequence.Clear();
                    workflowSequence = null;
                    TaskRequest = null;
                    TaskResult = null;
                    if (callFromDispose)
                    {
                        GC.SuppressFinalize(this);
                    }
                }
            }
        }
    }
}
