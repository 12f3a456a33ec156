/*
 * Base for calculation elements that produce a typed result: it holds the config, a status record,
 * the result and an optional awaiter, and runs the completion callbacks once all children are
 * processed. On completion it calls Successful or Failed according to Success, then Finally, then
 * resumes an awaiting caller if the config's AwaitProcessing flags include that outcome. While the
 * callbacks run, the parent used for new children is switched to this element's WorkflowParent,
 * and the previous value is restored in a finally block even if a callback throws.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    public abstract class CalculateResult<TResult> : WorkflowParentBase
    {
        /// <summary>
        /// Set by the first GetAwaiter call. While it is null nobody awaits, so completion skips
        /// the continuation.
        /// </summary>
        private WorkflowElementAwaiter<CalculateResult<TResult>> awaiter;

        private TResult result;

        /// <summary>
        /// Exposed through SyncRoot for callers; nothing in this class locks on it.
        /// </summary>
        private readonly object syncRoot = new object();

        public CalculateResult(CalculateResultConfig<TResult> config)
        {
            this.Config = config;
            this.ProcessingInfo = new CalculateProcessingInfo();
        }

        public CalculateResultConfig<TResult> Config { get; set; }

        public CalculateProcessingInfo ProcessingInfo { get; private set; }

        public TResult Result
        {
            get
            {
                return this.result;
            }
            set
            {
                this.SetResultInternal(value);
            }
        }

        public object SyncRoot
        {
            get
            {
                return this.syncRoot;
            }
        }

        protected virtual void SetResultInternal(TResult value)
        {
            // A null result is rejected, so an assigned Result is never null. For a value-type
            // TResult this check is always false. Before any assignment, Result holds
            // default(TResult).
            if(value == null)
            {
                throw new ArgumentNullException(
                    "value",
                    "Setting a null result is not supported"
                );
            }
            this.result = value;
        }

        protected override ProcessingInfoBase GetProcessingInfo()
        {
            return this.ProcessingInfo;
        }

        public WorkflowElementAwaiter<CalculateResult<TResult>> GetAwaiter()
        {
            // Only one awaiter per element: a second await throws rather than replacing the first
            // continuation.
            if(this.awaiter != null)
            {
                throw new InvalidOperationException(
                    "awaitable workflow element has been awaited already. "
                    + "Don't await it multiple times, create a new one."
                );
            }

            this.awaiter =
                new WorkflowElementAwaiter<CalculateResult<TResult>>();
            return this.awaiter;
        }

        protected override void OnAllChildrenProcessed()
        {
            var origWorkflowParent =
                this.SetWorkflowParentForNewChildren(this.WorkflowParent);

            try
            {
                if(this.Success)
                {
                    if(this.Config.Successful != null)
                    {
                        this.Config.Successful(this);
                    }
                    if(this.Config.Finally != null)
                    {
                        this.Config.Finally(this);
                    }
                    if(this.awaiter != null
                        && this.Config.AwaitProcessing.HasFlag(
                            AwaitProcessingEnum.Success
                        )
                    )
                    {
                        this.awaiter.ExecuteContinuation(this);
                    }
                }
                else
                {
                    if(this.Config.Failed != null)
                    {
                        this.Config.Failed(this);
                    }
                    if(this.Config.Finally != null)
                    {
                        this.Config.Finally(this);
                    }
                    // AwaitProcessing defaults to Success, so by default a failed element runs its
                    // callbacks but does not resume its awaiter.
                    if(this.awaiter != null
                        && this.Config.AwaitProcessing.HasFlag(
                            AwaitProcessingEnum.Failed
                        )
                    )
                    {
                        this.awaiter.ExecuteContinuation(this);
                    }
                }
            }
            finally
            {
                this.SetWorkflowParentForNewChildren(origWorkflowParent);
            }
        }
    }
}
