namespace CrawlerLib.Engine.Workflow
{
    using System;
    using System.Reflection;
    using CrawlerLib.Engine.OperationCost;

    /// <summary>
    /// Same as a Task, only that it is sitting within the tasks WorkflowSequence and allows for any other IWorkflowChild
    /// to be added within StartWork.
    /// You will need groups when you have to add a (possibly unfinite)number of children of possibly variousChilds
    /// and the sequence thus has to be determined at runtime.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class Group : WorkflowParentBase
    {
        private WorkflowElementAwaiter<Group> awaiter;

        #region Public Methods

        /// <summary>
        /// using (await group.GetAwaiter()) { }
        /// Mix of awaiting and action execution possible
        /// </summary>
        public WorkflowElementAwaiter<Group> GetAwaiter()
        {
            if (awaiter != null)
            {
                // One awaiter per group; a group cannot be awaited twice.
                throw new InvalidOperationException("awaitable workflow element has been awaited already. Don't await it multiple times, create a new one.");
            }
            awaiter = new WorkflowElementAwaiter<Group>();
            return awaiter;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Group"/> class.
        /// </summary>
        /// <param name="config">Configuration.</param>
        public Group(GroupConfig config)
        {
            Config = config;
            ProcessingInfo = new GroupProcessingInfo();
            // Config is stored before the check, and a null config throws NullReferenceException
            // rather than this message.
            if (config.StartWork == null)
            {
                var ex = new InvalidOperationException("GroupConfig has no StartWork handler set");
                ProcessingInfo.Exception = new ExceptionInfo(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Group"/> class.
        /// </summary>
        /// <param name="startWork">Start work handler (read only, will be made part of the config)</param>
        /// <param name="awaitProcessing">Await processing (read only, will be part of the config)</param>
        public Group(Action<Group> startWork, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success)
          : this(new GroupConfig { StartWork = startWork, AwaitProcessing = awaitProcessing })
        {
        }

        /// <summary>
        /// Configuration of the group
        /// </summary>
        /// <value>The configuration.</value>
        public GroupConfig Config { get; set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Contains processing information
        /// </summary>
        /// <value>The processing information.</value>
        public GroupProcessingInfo ProcessingInfo { get; private set; }

        #endregion

        #region Protected Methods

        protected override ProcessingInfoBase GetProcessingInfo()
        {
            return ProcessingInfo;
        }

        protected override void OnAllChildrenProcessed()
        {
            // Handlers run with new children attached to the group's own parent, since the group
            // itself has finished.
            var prevParent = SetWorkflowParentForNewChildren(WorkflowParent);
            try
            {
                // Successful or Failed always runs before Finally, and the awaiter continues last,
                // after both.
                if (Success)
                {
                    if (Config.Successful != null)
                    {
                        Config.Successful(this);
                    }
                    if (Config.Finally != null)
                    {
                        Config.Finally(this);
                    }
                    if (awaiter != null && Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Success))
                    {
                        awaiter.ExecuteContinuation(this);
                    }
                }
                else
                {
                    if (Config.Failed != null)
                    {
                        Config.Failed(this);
                    }
                    if (Config.Finally != null)
                    {
                        Config.Finally(this);
                    }
                    if (awaiter != null && Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Failed))
                    {
                        awaiter.ExecuteContinuation(this);
                    }
                }
            }
            finally
            {
                // The previous parent is restored even if a handler throws.
                SetWorkflowParentForNewChildren(prevParent);
            }
        }

        protected override void OnBeginChildProcessing(IWorkflowChild child, bool success)
        {
            // Base processing runs first, then the optional configured handler.
            base.OnBeginChildProcessing(child, success);
            if (Config.BeginChildProcessing != null)
            {
                Config.BeginChildProcessing(this, child, success);
            }
        }

        protected override void OnEndChildProcessing(IWorkflowChild child, bool success)
        {
            base.OnEndChildProcessing(child, success);
            if (Config.EndChildProcessing != null)
            {
                Config.EndChildProcessing(this, child, success);
            }
        }

        /// <summary>
        /// Starts the work.
        /// </summary>
        protected override void StartWork()
        {
            // StartWork is non-null, checked in the constructor, unless Config was replaced later.
            Config.StartWork(this);
        }

        #endregion
    }
}
