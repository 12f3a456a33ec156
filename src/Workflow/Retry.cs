/*
 * Runs work given as a StartWork callback and restarts it after a failed round, up to
 * MaxRetryCount extra rounds. When a round's children are all processed, OnAllChildrenProcessed
 * sets RetryWork from Success and lets WorkFinished change it. It then either finishes, calling
 * Successful or Failed, then Finally, and resuming an awaiter, or counts a retry and calls
 * StartWork again. RetryConfig holds every callback and the limit; ProcessingInfo holds the retry
 * count.
 */
using CrawlerLib.Engine.Limiter;
using CrawlerLib.Engine.OperationCost;
using CrawlerLib.Engine.OperationProcessor;
using CrawlerLib.Engine.Workflow;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace CrawlerLib.Engine.Workflow
{
    #region Using Directives

    #endregion

    [Obfuscation(Exclude = true)]
    public class Retry : WorkflowParentBase
    {
        #region Constructors

        /// <summary>
        /// Convenience form that builds a RetryConfig; maxRetyCount is the number of restarts
        /// allowed after the first round.
        /// </summary>
        public Retry(int maxRetyCount, Action<Retry> startWork, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success)
            : this(new RetryConfig() { MaxRetryCount = maxRetyCount, StartWork = startWork, AwaitProcessing = awaitProcessing })
        { }

        public Retry(RetryConfig config)
        {
            // Created before the handler check so the error below is stored in ProcessingInfo
            // before the constructor throws.
            ProcessingInfo = new RetryProcessingInfo();

            Config = config;

            if (config.StartWork == null)
            {
                var e = new InvalidOperationException("Retry Config has no StartWork Handler set");
                ProcessingInfo.Exception = new ExceptionInfo(e);
                throw e;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set by the single allowed call to GetAwaiter; while it is null, finishing runs no
        /// continuation.
        /// </summary>
        WorkflowElementAwaiter<Retry> awaiter;
        #endregion

        #region Properties

        public RetryConfig Config { get; private set; }

        public RetryProcessingInfo ProcessingInfo { get; internal set; }
        /// <summary>
        /// True while another restart is allowed: with MaxRetryCount 2 it holds for RetryCount 0
        /// and 1, the same bound OnAllChildrenProcessed uses.
        /// </summary>
        internal bool IsRetryPossibleByCount
        {
            get
            {
                return ProcessingInfo.RetryCount < Config.MaxRetryCount;
            }
        }

        /// <summary>
        /// Read at the end of each round to decide whether to restart; WorkFinished can change it
        /// through SetRetryWork or ResetRetryWork.
        /// </summary>
        public bool RetryWork { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// Allows one await per instance; a second call throws. The continuation runs only in the
        /// final branch of OnAllChildrenProcessed and only for outcomes set in
        /// Config.AwaitProcessing, so with the default Success an awaited Retry that ends failed is
        /// not resumed here.
        /// </summary>
        public WorkflowElementAwaiter<Retry> GetAwaiter()
        {
            if (awaiter != null)
                throw new InvalidOperationException("awaitable workflow element has been awaited already. Don't await it multiple times, create a new one.");

            awaiter = new WorkflowElementAwaiter<Retry>();
            return awaiter;
        }

        public void ResetRetryWork()
        {
            RetryWork = false;
        }

        public void SetRetryWork()
        {
            RetryWork = true;
        }

        protected override ProcessingInfoBase GetProcessingInfo()
        {
            return ProcessingInfo;
        }

        protected override void OnAllChildrenProcessed()
        {
            // Callbacks below run with new children attached to this element's own parent, not to
            // this element; the previous setting is kept in parentTemp and restored in finally.
            var parentTemp = SetWorkflowParentForNewChildren(WorkflowParent);
            try
            {
                // Default decision: a failed round asks for a retry, a successful one does not;
                // WorkFinished runs next and can override it.
                if (Success)
                    ResetRetryWork();
                else
                    SetRetryWork();

                if (Config.WorkFinished != null)
                    Config.WorkFinished(this);

                // Finishes when no retry is wanted or the count is used up. Example with
                // MaxRetryCount 2: rounds failing at RetryCount 0 and 1 restart, and after the
                // third failing round RetryCount is 2, so Failed and Finally run.
                if ((!RetryWork) || (ProcessingInfo.RetryCount >= Config.MaxRetryCount))
                {
                    if (Success)
                    {
                        if (Config.Successful != null)
                            Config.Successful(this);

                        if (Config.Finally != null)
                            Config.Finally(this);

                        if (awaiter != null && Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Success))
                            awaiter.ExecuteContinuation(this);
                    }
                    else
                    {
                        if (Config.Failed != null)
                            Config.Failed(this);

                        if (Config.Finally != null)
                            Config.Finally(this);

                        if (awaiter != null && Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Failed))
                            awaiter.ExecuteContinuation(this);
                    }

                    return;
                }
            }
            finally
            {
                SetWorkflowParentForNewChildren(parentTemp);
            }

            // The restarted work attaches its children to this element again; the previous
            // parent for new children is restored afterwards.
            ProcessingInfo.RetryCount++;
            // Clears the last round's failure so the next check of Success judges only the
            // restarted round.
            Success = true;
            SetWorkflowParentForNewChildren(this);
            try
            {
                // An exception from the work propagates, but only after the parent setting is
                // restored.
                StartWork();
            }
            finally
            {
                SetWorkflowParentForNewChildren(parentTemp);
            }
        }

        protected override void OnBeginChildProcessing(IWorkflowChild child, bool success)
        {
            // Base handling runs first, then the optional configured callback.
            base.OnBeginChildProcessing(child, success);
            if (Config.BeginChildProcessing != null)
                Config.BeginChildProcessing(this, child, success);
        }

        protected override void OnEndChildProcessing(IWorkflowChild child, bool success)
        {
            base.OnEndChildProcessing(child, success);
            if (Config.EndChildProcessing != null)
                Config.EndChildProcessing(this, child, success);
        }

        protected override void StartWork()
        {
            // Called for the first round and, through OnAllChildrenProcessed, for each retry; the
            // constructor rejects a config without StartWork.
            Config.StartWork(this);
        }
        #endregion
    }
}
