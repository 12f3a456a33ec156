namespace CrawlerLib.Engine.Workflow
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Delay. Causes the task the Delay object resides in to sleep (or to be re-scheduled) for the amount of <see cref="DelayMilliseconds"/>
    /// Can be used to schedule Workflow containers to run at a later moment.
    /// In short useful debugging and testing and working around server limitations.
    /// Often times workflow elements will be awaited already, if not and you wait for the delay to complete in another async task, you need not call
    /// add the Delay.GetAwaiter().GetResult() call into your task.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Delay : ProcessableWorkflowChildBase
    {
        private readonly int delayMilliseconds;

        private Action<Delay> action;

        private WorkflowElementAwaiter<Delay> awaiter;

        /// <summary>
        /// Initializes a new instance of the <see cref="Delay"/> class.
        /// </summary>
        /// <param name="delayMilliseconds">Delay milliseconds.</param>
        public Delay(int delayMilliseconds)
          : this(delayMilliseconds, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Delay"/> class.
        /// </summary>
        /// <param name="delayMilliseconds">Delay milliseconds.</param>
        /// <param name="action">Action (of type System.Action&lt;Delay&gt;) that should be executed when this delay has elapsed. Be advised the action will be executed
        /// an a workflow thread that also is running other short-running instances, declare your
        /// result lengthy operations to be done yourself at a later stage (see e.g. <see cref="TaskResultBase.PostProcessFatalOnly"/> or <see cref="TaskResultBase.PostProcess"/>)</param>
        public Delay(int delayMilliseconds, Action<Delay> action)
        {

            ProcessingInfo = new DelayProcessingInfo();
            // The value is stored before the check so ProcessingInfo records the failure for a
            // negative delay.
            this.delayMilliseconds = delayMilliseconds;
            this.action = action;
            if (delayMilliseconds < 0)
            {
                var ex = new ArgumentOutOfRangeException("delayMilliseconds", delayMilliseconds, "cannot be negative");
                ProcessingInfo.Exception = new ExceptionInfo(ex);
                throw ex;
            }
            // Zero is allowed; only negative values are rejected.
            ProcessingInfo.Success = true;
        }

        /// <summary>
        /// Delay in milliseconds. Note that this delay is only average. The actual running time of the task the Delay object is running in will depend on the load
        /// at this moment. This will not produce exact times of day for scheduling.
        /// </summary>
        /// <value>The delay milliseconds.</value>
        public int DelayMilliseconds => delayMilliseconds;

        /// <summary>
        /// Gets the processing info.
        /// </summary>
        /// <value>The processing info.</value>
        public DelayProcessingInfo ProcessingInfo { get; private set; }

        /// <summary>
        /// ScheduledTime allows for maintaining an approximate rolling delay, Set it in the action.
        /// Please not it will still depend on the worker thread running time how fast the next call really will happen
        /// </summary>
        /// <value>The scheduled time.</value>
        public DateTime ScheduledTime { get; internal set; }

        /// <summary>
        /// using (await delay.GetAwaiter()) { }
        /// Mix of awaiting and action execution possible
        /// </summary>
        public WorkflowElementAwaiter<Delay> GetAwaiter()
        {
            // An awaiter can be taken only once per Delay; a second call throws.
            if (awaiter != null)
            {
                throw new InvalidOperationException("awaitable object has been awaited already. Don't await it multiple times");
            }
            awaiter = new WorkflowElementAwaiter<Delay>();
            return awaiter;
        }

        public override string ToString()
        {
            return base.ToString() + " " + DelayMilliseconds + " ms";
        }

        protected override void Abort()
        {
            // Aborting cancels the engine timer that StartWork registered.
            Task.Engine.AbortDelayedWork(this);
        }

        protected override ProcessingInfoBase GetProcessingInfo()
        {
            return ProcessingInfo;
        }

        protected override void OnDispose(bool releaseManagedResources)
        {
            base.OnDispose(releaseManagedResources);
            if (releaseManagedResources)
            {
                //releases all referenced objects in closures of lambda
                action = null;
            }
        }

        protected override void Process()
        {
            try
            {
                // The action runs before the awaiter continues, so anything the action sets is
                // visible after the await.
                ProcessingInfo.Success = true;
                if (action != null)
                {
                    action(this);
                }
                if (awaiter != null)
                {
                    awaiter.ExecuteContinuation(this);
                }
                ProcessingInfo.IsComplete = true;
            }
            catch (Exception)
            {
                // Failure is recorded and the delay marked complete before rethrowing so the
                // engine still sees a finished element.
                ProcessingInfo.Success = false;
                ProcessingInfo.IsComplete = true;
                throw;
            }
        }

        protected override void StartWork()
        {
            //ask Engine to notify us when this Delay has elapsed
            Task.Engine.StartDelayedWork(this);
        }
    }
}
