/*
 * Runs caller work under a cost budget. Before starting, it reserves the configured operation
 * costs from the enclosing cost aggregator and then calls the StartWork delegate, or calls
 * ReserveCostsFailed if the reservation is refused. It acts as the cost aggregator for its own
 * children: their reservations go straight up, while their bookings are collected here. Once all
 * children are processed it runs Successful or Failed, then Finally, then resumes an awaiter if
 * AwaitProcessing allows. Afterwards it books its own reserved costs and the collected child costs
 * upward, each only when the BookCosts or AggregateCosts flags cover the outcome.
 */
using System;
using System.Collections.Generic;

namespace CrawlerLib.Engine.Workflow
{
    using CrawlerLib.Engine.OperationCost;

    [System.Reflection.Obfuscation(Exclude = true)]
    public class Expense : WorkflowParentBase, IOperationCostAggregator
    {
        public Expense(
            OperationCostCollection operationCosts,
            Action<Expense> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this (
            new ExpenseConfig()
            {
                OperationCosts = operationCosts,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        public Expense(
            OperationCostCollection operationCosts,
            BookCostsEnum bookCosts,
            Action<Expense> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success
        ) : this (
            new ExpenseConfig()
            {
                OperationCosts = operationCosts,
                BookCosts = bookCosts,
                StartWork = startWork,
                AwaitProcessing = awaitProcessing
            }
        )
        { }

        /// <summary>
        /// Costs that children booked through this element's IOperationCostAggregator.BookCosts.
        /// They are forwarded upward on completion depending on AggregateCosts.
        /// </summary>
        private readonly OperationCostCollection aggregatedCosts
            = new OperationCostCollection();

        /// <summary>
        /// Costs this element reserved itself, starting with Config.OperationCosts. They are booked
        /// upward on completion depending on BookCosts.
        /// </summary>
        private readonly OperationCostCollection bookedCosts
            = new OperationCostCollection();

        /// <summary>
        /// The aggregator above this element. Every reservation and both final bookings go to it.
        /// </summary>
        private readonly IOperationCostAggregator costAggregator;

        private WorkflowElementAwaiter<Expense> awaiter;

        public Expense(ExpenseConfig config)
        {
            this.Config = config;
            this.ProcessingInfo = new ExpenseProcessingInfo();
            // The failure is recorded in ProcessingInfo before the throw, so the element's status
            // explains it.
            if(config.StartWork == null)
            {
                var exception = new InvalidOperationException(
                    "ExpendConfig has no StartWork handler set"
                );
                this.ProcessingInfo.Exception = new ExceptionInfo(exception);
                throw exception;
            }
            if(config.OperationCosts == null)
            {
                throw new ArgumentNullException("config.OperationCost");
            }
            // Resolved once, after validation; all later reservations and bookings use this
            // aggregator.
            this.costAggregator = this.GetCostAggregator();
        }

        public ExpenseConfig Config { get; set; }

        public ExpenseProcessingInfo ProcessingInfo { get; private set; }

        public bool BookAdditionalCost(IOperationCost cost)
        {
            return this.BookAdditionalCosts(new[] { cost });
        }

        /// <summary>
        /// Costs are added to bookedCosts only after the upper aggregator accepts the reservation,
        /// so a refused call returns false and leaves bookedCosts unchanged.
        /// </summary>
        public bool BookAdditionalCosts(IEnumerable<IOperationCost> costs)
        {
            if(!this.costAggregator.ReserveCosts(costs))
            {
                return false;
            }

            this.bookedCosts.Add(costs);
            return true;
        }

        public WorkflowElementAwaiter<Expense> GetAwaiter()
        {
            if(this.awaiter != null)
            {
                throw new InvalidOperationException(
                    "awaitable workflow element has been awaited already. "
                    + "Don't await it multiple times, create a new one."
                );
            }

            this.awaiter = new WorkflowElementAwaiter<Expense>();
            return this.awaiter;
        }

        /// <summary>
        /// Child bookings are only collected here. They reach the upper aggregator in
        /// OnAllChildrenProcessed, and only if AggregateCosts covers the outcome.
        /// </summary>
        void IOperationCostAggregator.BookCosts(IEnumerable<IOperationCost> costs)
        {
            this.aggregatedCosts.Add(costs);
        }

        /// <summary>
        /// Child reservations are not tracked locally; the upper aggregator alone decides whether
        /// they fit.
        /// </summary>
        bool IOperationCostAggregator.ReserveCosts(
            IEnumerable<IOperationCost> costs
        )
        {
            return this.costAggregator.ReserveCosts(costs);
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
                this.SetWorkflowParentForNewChildren(origWorkflowParent);

                // These bookings run in the finally block, so they happen even if a callback or
                // the continuation throws. With the default BookCosts of Success, a failed expense
                // does not book its own reserved costs upward.
                if((this.Success
                        && this.Config.BookCosts.HasFlag(BookCostsEnum.Success)
                    )
                    || (!this.Success
                        && this.Config.BookCosts.HasFlag(BookCostsEnum.Failed)
                    )
                )
                {
                    this.costAggregator.BookCosts(this.bookedCosts);
                }

                // This decision is independent of the one above. For example, with BookCosts set
                // to Success and AggregateCosts including Failed, a failed run still forwards its
                // children's bookings but not its own reserved costs.
                if((this.Success
                        && this.Config.AggregateCosts.HasFlag(
                            AggregateCostsEnum.Success
                        )
                    )
                    || (!this.Success
                        && this.Config.AggregateCosts.HasFlag(
                            AggregateCostsEnum.Failed
                        )
                    )
                )
                {
                    this.costAggregator.BookCosts(this.aggregatedCosts);
                }
            }
        }

        protected override void OnBeginChildProcessing(
            IWorkflowChild child,
            bool success
        )
        {
            base.OnBeginChildProcessing(child, success);
            if(this.Config.BeginChildProcessing != null)
            {
                this.Config.BeginChildProcessing(this, child, success);
            }
        }

        protected override void OnEndChildProcessing(
            IWorkflowChild child,
            bool success
        )
        {
            // The base call runs first and sets Success to false when the child failed, so the
            // config hook already sees the updated state.
            base.OnEndChildProcessing(child, success);
            if(this.Config.EndChildProcessing != null)
            {
                this.Config.EndChildProcessing(this, child, success);
            }
        }

        protected override void StartWork()
        {
            // Config.OperationCosts goes through the same reservation path as later additional
            // costs, so it becomes part of bookedCosts. If the reservation is refused, StartWork
            // is never called, and with no ReserveCostsFailed handler nothing else happens here.
            if(this.BookAdditionalCosts(this.Config.OperationCosts))
            {
                this.Config.StartWork(this);
            }
            else if(this.Config.ReserveCostsFailed != null)
            {
                this.Config.ReserveCostsFailed(this);
            }
        }
    }
}
