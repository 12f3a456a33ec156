/*
 * Runs caller work inside a limiter, in two stages. A Limit validates its config and, when
 * started, enters its limiter after checking that no enclosing Limit uses the same limiter. When
 * processed, it creates a Limited element that shares its config, limiter and awaiter and runs the
 * StartWork delegate. The Limited element is the cost aggregator for its children: it charges
 * reservations against a local copy of MaximumOperationCosts before passing them up, and exits the
 * limiter at most once with the unused budget, after its callbacks or on dispose. A Limit that
 * entered but was never processed aborts its limiter entry on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrawlerLib.Engine.Workflow
{
    using System.Runtime.Serialization;
    using CrawlerLib.Engine.Limiter;
    using CrawlerLib.Engine.OperationCost;

    /// <summary>
    /// Settings shared by a Limit and the Limited element it creates: which limiter to use (by name
    /// or by instance), an optional cluster label and cost maximum, and the callbacks, all of which
    /// except LimitsExceeded receive the Limited element.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class LimitConfig
    {
        public LimitConfig()
        {
            this.AwaitProcessing = AwaitProcessingEnum.Success;
        }

        public AwaitProcessingEnum AwaitProcessing { get; set; }

        /// <summary>
        /// May be null or non-blank. Limit's constructor rejects a whitespace-only value and turns
        /// null into an empty string.
        /// </summary>
        public string Cluster { get; set; }

        public Action<Limit.Limited> Failed { get; set; }

        public Action<Limit.Limited> Finally { get; set; }

        /// <summary>
        /// Used only when LimiterName is null or blank.
        /// </summary>
        public ILimiter Limiter { get; set; }

        public string LimiterName { get; set; }

        public Action<Limit> LimitsExceeded { get; set; }

        /// <summary>
        /// Passed to the limiter's Enter, Abort and Exit. When it is set, Limited also enforces it
        /// on reservations and computes the unused remainder from it.
        /// </summary>
        public OperationCostCollection MaximumOperationCosts { get; set; }

        public Action<Limit.Limited> StartWork { get; set; }

        public Action<Limit.Limited> Successful { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class Limit : ProcessableWorkflowChildBase
    {
        /// <summary>
        /// Resolved once in the constructor and shared with the Limited element. The ancestor check
        /// in StartWork compares limiters by reference.
        /// </summary>
        private readonly ILimiter limiter;

        /// <summary>
        /// Copied into the Limited element when Process creates it, so GetAwaiter must be called
        /// before Process for the continuation to run.
        /// </summary>
        private WorkflowElementAwaiter<Limit.Limited> awaiter;

        /// <summary>
        /// True from just before Enter until Process has built the Limited element. If it is still
        /// true at dispose, the limiter entry is aborted.
        /// </summary>
        private bool mustAbortLimiter;

        public WorkflowElementAwaiter<Limit.Limited> GetAwaiter()
        {
            // One await per Limit; a second call throws instead of replacing the first awaiter.
            if(this.awaiter != null)
            {
                throw new InvalidOperationException(
                    "awaitable object has been awaited already. "
                    + "Don't await it multiple times"
                );
            }

            this.awaiter =
                new WorkflowElementAwaiter<Limit.Limited>();
            return this.awaiter;
        }

        public Limit(
            string limiterName,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                LimiterName = limiterName,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(
            string limiterName,
            string cluster,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                LimiterName = limiterName,
                Cluster = cluster,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(
            string limiterName,
            OperationCostCollection maximumOperationCosts,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                LimiterName = limiterName,
                MaximumOperationCosts = maximumOperationCosts,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(
            string limiterName,
            string cluster,
            OperationCostCollection maximumOperationCosts,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                LimiterName = limiterName,
                Cluster = cluster,
                MaximumOperationCosts = maximumOperationCosts,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(
            ILimiter limiter,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                Limiter = limiter,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(
            ILimiter limiter,
            string cluster,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                Limiter = limiter,
                Cluster = cluster,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(
            ILimiter limiter,
            OperationCostCollection maximumOperationCosts,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                Limiter = limiter,
                MaximumOperationCosts = maximumOperationCosts,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(
            ILimiter limiter,
            string cluster,
            OperationCostCollection maximumOperationCosts,
            Action<Limited> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this(
            new LimitConfig()
            {
                Limiter = limiter,
                Cluster = cluster,
                MaximumOperationCosts = maximumOperationCosts,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Limit(LimitConfig config)
        {
            this.ProcessingInfo = new LimitProcessingInfo();
            try
            {
                // A non-blank LimiterName wins: the limiter is looked up by name and
                // config.Limiter is ignored. Otherwise config.Limiter is used as given.
                if(!string.IsNullOrWhiteSpace(config.LimiterName))
                {
                    this.limiter = Task.Engine.GetLimiter(config.LimiterName);
                }
                else
                {
                    this.limiter = config.Limiter;
                }

                // Covers both a null config.Limiter and a null lookup result.
                if(this.limiter == null)
                {
                    throw new ArgumentNullException("config.Limiter");
                }

                // A null Cluster is allowed and becomes empty below, but a non-null blank value
                // such as " " is rejected.
                if(config.Cluster != null
                    && string.IsNullOrWhiteSpace(config.Cluster))
                {
                    throw new ArgumentOutOfRangeException(
                        "config.Cluster",
                        "contains only whitespace"
                    );
                }

                if(config.StartWork == null)
                {
                    throw new ArgumentNullException("config.StartWork");
                }

                // This changes the caller's config object, which the Limited element later shares,
                // so it sees an empty string rather than null.
                if(config.Cluster == null)
                {
                    config.Cluster = string.Empty;
                }

                this.Config = config;
            }
            catch(Exception exception)
            {
                // Every validation failure is recorded in ProcessingInfo before it is rethrown.
                this.ProcessingInfo.Exception = new ExceptionInfo(exception);
                throw;
            }
            // Marked successful only after all checks pass; a throw above leaves Success false
            // with the exception recorded.
            this.ProcessingInfo.Success = true;
        }

        public LimitConfig Config { get; private set; }

        public LimitProcessingInfo ProcessingInfo { get; private set; }

        /// <summary>
        /// Passes the same MaximumOperationCosts that StartWork gave to Enter.
        /// </summary>
        protected override void Abort()
        {
            this.limiter.Abort(this, this.Config.MaximumOperationCosts);
        }

        protected override ProcessingInfoBase GetProcessingInfo()
        {
            return this.ProcessingInfo;
        }

        protected override void OnDispose(bool releaseManagedResources)
        {
            base.OnDispose(releaseManagedResources);

            // Still set when Enter succeeded but no Limited element was built. The flag is cleared
            // first so the abort happens only once.
            if(this.mustAbortLimiter)
            {
                this.mustAbortLimiter = false;
                this.limiter.Abort(this, this.Config.MaximumOperationCosts);
            }

            // Config is cleared only after the abort above, which still reads
            // MaximumOperationCosts from it.
            this.Config = null;
        }

        protected override void Process()
        {
            try
            {
                new Limited(this);
                // Cleared only after the Limited element is built. If its constructor throws, the
                // flag stays set and dispose aborts the limiter entry.
                this.mustAbortLimiter = false;
            }
            catch(Exception)
            {
                throw;
            }
        }

        protected override void StartWork()
        {
            // Walks all enclosing Limit elements through ParentLimit and throws if any of them
            // uses this same limiter object. Two distinct limiter objects never match here,
            // however they are configured.
            for(var limit = this.ParentLimit; limit != null; limit = limit.ParentLimit)
            {
                if (object.ReferenceEquals(this.limiter, limit.limiter))
                {
                    throw new InvalidOperationException(
                        "Nested Limit workflows with the same limiter are not supported. "
                        + "Parent Limit: " + limit
                    );
                }
            }
            // Set before Enter, because Enter may hand this Limit to a worker at once.
            this.mustAbortLimiter = true;
            try
            {
                this.limiter.Enter(this, this.Config.MaximumOperationCosts);
            }
            catch(Exception)
            {
                // Enter failed, so there is no entry for dispose to abort.
                this.mustAbortLimiter = false;
                throw;
            }
        }

        /// <summary>
        /// Created by Limit.Process. It runs the configured StartWork with itself, checks its
        /// children's reservations against MaximumOperationCosts, and exits the limiter when it
        /// finishes or is disposed.
        /// </summary>
        public class Limited : WorkflowParentBase, IOperationCostAggregator
        {
            /// <summary>
            /// The remaining local budget, cloned from MaximumOperationCosts. It is null when no
            /// maximum is set, which makes every reservation pass.
            /// </summary>
            private readonly OperationCostCollection availableCosts;

            /// <summary>
            /// Everything booked through this element; used at exit to work out how much of the
            /// maximum was left unused.
            /// </summary>
            private readonly OperationCostCollection bookedCosts
                = new OperationCostCollection();

            private readonly WorkflowElementAwaiter<Limit.Limited> awaiter;

            private readonly IOperationCostAggregator costAggregator;

            private readonly ILimiter limiter;

            /// <summary>
            /// Guards CheckAndExitLimiter so the limiter is exited at most once across completion
            /// and dispose.
            /// </summary>
            private bool limiterExited;

            internal Limited(Limit limit)
            {
                this.SetParentLimit(limit);

                this.ProcessingInfo = new LimitedProcessingInfo();
                this.Config = limit.Config;
                this.limiter = limit.limiter;
                // Captured at construction, so an awaiter requested from the Limit after this
                // point is not seen.
                this.awaiter = limit.awaiter;
                this.costAggregator = this.GetCostAggregator();

                // Reservations are charged against this clone rather than against
                // Config.MaximumOperationCosts itself.
                if(this.Config.MaximumOperationCosts != null)
                {
                    this.availableCosts =
                        this.Config.MaximumOperationCosts.Clone();
                }
            }

            public LimitConfig Config { get; private set; }

            public LimitedProcessingInfo ProcessingInfo { get; private set; }

            /// <summary>
            /// Each booking is recorded locally for the exit calculation and also forwarded at once
            /// to the upper aggregator.
            /// </summary>
            void IOperationCostAggregator.BookCosts(IEnumerable<IOperationCost> costs)
            {
                this.bookedCosts.Add(costs);
                this.costAggregator.BookCosts(costs);
            }

            bool IOperationCostAggregator.ReserveCosts(
                IEnumerable<IOperationCost> costs
            )
            {
                // With no maximum configured, the reservation is accepted without asking the upper
                // aggregator at all.
                if(this.availableCosts == null)
                {
                    return true;
                }
                // The local budget is charged first; only if it fits is the reservation passed up
                // to the enclosing aggregator. If that refuses, the local charge is given back.
                if(!this.availableCosts.TryCharge(costs, true))
                {
                    return false;
                }
                if(!this.costAggregator.ReserveCosts(costs))
                {
                    // Only keys that the local budget tracks are added back. For example, after 4
                    // is charged against a budget of 10, the give-back restores 10, while a cost
                    // kind with no entry in the budget is left out.
                    this.availableCosts.Add(costs.Where(cost => this.availableCosts.ContainsKey(cost.Key)));
                    return false;
                }
                return true;
            }

            protected override ProcessingInfoBase GetProcessingInfo()
            {
                return this.ProcessingInfo;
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
                    // The limiter is exited after the callbacks and the continuation call, and
                    // before the parent for new children is restored. Because this runs in the
                    // finally block, the exit also happens if a callback throws.
                    this.CheckAndExitLimiter();
                    this.SetWorkflowParentForNewChildren(origWorkflowParent);
                }
            }

            protected override void OnDispose(bool releaseManagedResources)
            {
                // Exits the limiter if completion has not already done so, before the base class
                // releases its resources.
                this.CheckAndExitLimiter();
                base.OnDispose(releaseManagedResources);
            }

            protected override void StartWork()
            {
                try
                {
                    this.Config.StartWork(this);
                }
                catch(Exception)
                {
                    throw;
                }
            }

            private void CheckAndExitLimiter()
            {
                if(this.limiterExited)
                {
                    return;
                }
                // Set before the cost check, so if the check throws, OnDispose does not attempt a
                // second exit.
                this.limiterExited = true;
                if(this.Config.MaximumOperationCosts != null)
                {
                    // The amount handed back is the maximum minus everything booked. With a
                    // maximum of 10 and 7 booked, Exit gets 3; with 12 booked, the charge fails
                    // and this throws.
                    var availableCosts =
                        this.Config.MaximumOperationCosts.Clone();
                    if(!availableCosts.TryCharge(this.bookedCosts, true))
                    {
                        throw new InvalidOperationException(
                            "BookedCosts exceed MaximumOperationCosts"
                        );
                    }
                    this.limiter.Exit(this, availableCosts);
                }
                else
                {
                    // With no maximum configured, the limiter is exited without a remaining
                    // amount.
                    this.limiter.Exit(this, null);
                }
            }
        }

        /// <summary>
        /// Status record for Limited elements; it prefixes "Limit.Limited" to the base debug text.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.Runtime.Serialization.DataContractAttribute()]
        public class LimitedProcessingInfo : ProcessingInfoBase
        {
            #region Debug information

            public override string ToString()
            {
                return "Limit.Limited " + base.ToString();
            }

            #endregion Debug information
        }
    }
}
