/*
 * Settings and callbacks that a Retry reads: the retry limit, which outcomes resume awaiting code,
 * the StartWork handler it requires, and optional hooks per child and per outcome.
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
    public class RetryConfig
    {
        #region Constructors

        public RetryConfig()
        {
            // Same default as the Retry convenience constructor: only a successful end resumes
            // awaiting code.
            AwaitProcessing = AwaitProcessingEnum.Success;
        }

        #endregion

        #region Properties

        public AwaitProcessingEnum AwaitProcessing { get; set; }

        public Action<Retry, IWorkflowChild, bool> BeginChildProcessing { get; set; }

        /// <summary>
        /// Action, which is handling children executions
        /// </summary>
        public Action<Retry, IWorkflowChild, bool> EndChildProcessing { get; set; }

        public Action<Retry> Failed { get; set; }

        public Action<Retry> Finally { get; set; }

        /// <summary>
        /// Restarts allowed after the first round; with 0 a failed round ends the Retry at once.
        /// </summary>
        public int MaxRetryCount { get; set; }

        public Action<Retry> StartWork { get; set; }

        public Action<Retry> Successful { get; set; }

        /// <summary>
        /// Called after every round, before the retry decision, so it can call SetRetryWork or
        /// ResetRetryWork to change the default choice.
        /// </summary>
        public Action<Retry> WorkFinished { get; set; }

        #endregion
    }
}
