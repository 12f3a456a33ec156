/*
 * Tracks one cluster of limited workflow items: how many are running, which are waiting in arrival
 * order, and the operation costs reserved by running items. Enter either starts an item at once or
 * queues it. Exit and Abort release an item's costs, then start queued items from the head for as
 * long as the subclass's CanLimitedStart allows. Counters and the queue change only under
 * blockedLimitsLock, while started items are handed to the engine after the lock is released.
 * Subclasses supply the admission test and the throughput refill, and can extend the start and
 * finish bookkeeping.
 */
namespace CrawlerLib.Engine.Limiter
{
    #region Using Directives

    using CrawlerLib.Engine.OperationCost;
    using CrawlerLib.Engine.Workflow;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    #endregion Using Directives

    /**************************************************************************/

    [Obfuscation(Exclude = true)]
    public abstract class LimiterClusterBase : ILimiterCluster
    {
        #region Private-Members

        /// <summary>
        /// Guards the queue, RunningLimited, WaitingLimited and the reserved-cost total; subclass
        /// overrides of the calculation hooks and CanLimitedStart run with it held.
        /// </summary>
        private readonly object blockedLimitsLock = new object();

        /// <summary>
        /// Only the head is ever tested, so a head that cannot start also holds back every item
        /// queued behind it.
        /// </summary>
        private readonly Queue<BlockedLimit> blockedLimitsQueue = new Queue<BlockedLimit>();

        /// <summary>
        /// Sum of reserveCosts of started items, minus the freeUnusedCosts passed when they finish.
        /// </summary>
        private readonly OperationCostCollection totalReservedCosts = new OperationCostCollection();

        #endregion Private-Members

        #region Constructors

        public LimiterClusterBase(ILimiter limiter, Limit limit)
        {
            this.Limit = limit;
            this.Limiter = limiter;
        }

        #endregion Constructors

        #region Public-Properties

        /// <summary>
        /// True once nothing runs and nothing waits; LimiterBase then drops the cluster, and a
        /// later Enter for the same cluster key creates a fresh one.
        /// </summary>
        public virtual bool CanBeRemoved
        {
            get
            {
                lock (blockedLimitsLock)
                {
                    return this.RunningLimited == 0
                      && this.WaitingLimited == 0;
                }
            }
        }

        public DateTime LastCheckTimestamp { get; private set; }

        public Limit Limit { get; private set; }

        public ILimiter Limiter { get; private set; }

        public int RunningLimited { get; private set; }

        public OperationCostCollection TotalReservedCosts
        {
            get { return this.totalReservedCosts; }
        }

        /// <summary>
        /// Counts every start over the cluster's lifetime and is never decremented.
        /// </summary>
        public long TotalStartedLimited { get; private set; }

        public int WaitingLimited { get; private set; }

        #endregion Public-Properties

        #region ILimiterCluster Members

        /// <summary>
        /// Explicit implementations let the limiter set these values through ILimiterCluster while
        /// the public properties keep private setters.
        /// </summary>
        DateTime ILimiterCluster.LastCheckTimestamp
        {
            get { return this.LastCheckTimestamp; }
            set { this.LastCheckTimestamp = value; }
        }

        int ILimiterCluster.RunningLimited
        {
            get { return this.RunningLimited; }
            set { this.RunningLimited = value; }
        }

        /// <summary>
        /// Same bookkeeping as Exit: releases the item's slot and unused costs, then starts
        /// whatever queued items now fit.
        /// </summary>
        public virtual void Abort(Limit limit, OperationCostCollection freeUnusedCosts)
        {
            List<Limit> itemsToStart;

            lock (blockedLimitsLock)
            {
                this.CalculationsOnFinishItem(freeUnusedCosts);

                // The list is built under the lock, but the items are registered afterwards, so
                // engine calls never run while blockedLimitsLock is held.
                itemsToStart = this.GetItemsToStart(DateTime.UtcNow);
            }

            this.StartItems(itemsToStart);
        }

        /// <summary>
        /// Periodic path: refills throughput for the time that has passed and starts queued items
        /// that now fit, without releasing anything.
        /// </summary>
        public void CheckAndStartItems(DateTime utcNow)
        {
            List<Limit> itemsToStart;

            lock (blockedLimitsLock)
            {
                itemsToStart = this.GetItemsToStart(utcNow);
            }

            this.StartItems(itemsToStart);
        }

        public virtual void Enter(Limit limit, OperationCostCollection reserveCosts)
        {
            bool startNow = false;
            lock (blockedLimitsLock)
            {
                // Requiring an empty queue keeps arrival order: a new item may not overtake
                // waiting ones, even if it would fit now.
                if (this.blockedLimitsQueue.Count == 0
                  && this.CanLimitedStart(limit))
                {
                    // Reserves costs and counts the item as running before the lock is released,
                    // so concurrent Enter calls already see the slot as taken.
                    this.CalculationsOnStartItem(DateTime.UtcNow, reserveCosts);

                    // As in Abort and Exit, the registration happens after the lock is released.
                    startNow = true;
                }
                else
                {
                    ++this.WaitingLimited;

                    this.blockedLimitsQueue.Enqueue(new BlockedLimit(limit, reserveCosts));
                }
            }

            if (startNow)
            {
                this.Limiter.Engine.RegisterWorkflowChildForProcessing(limit);
            }
        }

        public void Exit(Limit.Limited limited, OperationCostCollection freeUnusedCosts)
        {
            List<Limit> itemsToStart;

            lock (blockedLimitsLock)
            {
                this.CalculationsOnFinishItem(freeUnusedCosts);

                itemsToStart = this.GetItemsToStart(DateTime.UtcNow);
            }

            this.StartItems(itemsToStart);
        }

        #endregion ILimiterCluster Members

        #region Protected-Abstract

        /// <summary>
        /// Decides whether the item may start, given current counters and available throughput;
        /// always called with blockedLimitsLock held.
        /// </summary>
        public abstract bool CanLimitedStart(Limit limit);
        /// <summary>
        /// Refills throughput for the time up to utcNow; it runs before each queue drain and again
        /// after every start.
        /// </summary>
        protected abstract void CalculateThroughputLimits(DateTime utcNow);

        #endregion Methodes

        #region Protected-Methods

        /// <summary>
        /// Remove with chargeOnlyAvailable false throws KeyNotFoundException for a cost key that
        /// was never reserved; the reserved totals are restored, and the exception leaves before
        /// the running count is changed.
        /// </summary>
        protected virtual void CalculationsOnFinishItem(OperationCostCollection freeUnusedCosts)
        {
            if (freeUnusedCosts != null)
            {
                this.totalReservedCosts.Remove(freeUnusedCosts, false);
            }

            --this.RunningLimited;
        }

        /// <summary>
        /// Subclasses override this to charge their own budgets, then call this base to count the
        /// start and add the reservation.
        /// </summary>
        protected virtual void CalculationsOnStartItem(DateTime utcNow, OperationCostCollection reserveCosts)
        {
            if (reserveCosts != null)
            {
                this.totalReservedCosts.Add(reserveCosts);
            }

            ++this.RunningLimited;
            ++this.TotalStartedLimited;

            // Because this runs after the counters change, the hook sees the updated
            // RunningLimited; when utcNow equals the previous call's time, the elapsed time is
            // zero.
            this.CalculateThroughputLimits(utcNow);
        }

        #endregion Protected-Methods

        #region Private-Methodes

        /// <summary>
        /// Dequeues from the head while each item passes CanLimitedStart, charging each one as
        /// started so the next item is tested against the reduced availability. Example: if
        /// CanLimitedStart allows two more starts and three items wait, the first two are dequeued
        /// and the loop stops at the third. The caller must hold blockedLimitsLock.
        /// </summary>
        private List<Limit> GetItemsToStart(DateTime utcNow)
        {
            var itemsToStart = new List<Limit>();

            this.CalculateThroughputLimits(utcNow);

            while (this.blockedLimitsQueue.Count > 0
              && this.CanLimitedStart(this.blockedLimitsQueue.Peek().Limit))
            {
                var blockedLimit = this.blockedLimitsQueue.Dequeue();

                // Decremented before CalculationsOnStartItem, so the throughput hook sees the
                // remaining queue length.
                --this.WaitingLimited;

                this.CalculationsOnStartItem(utcNow, blockedLimit.ReservedCosts);

                itemsToStart.Add(blockedLimit.Limit);
            }

            return itemsToStart;
        }

        /// <summary>
        /// Registers items with the engine in queue order; called outside the lock.
        /// </summary>
        private void StartItems(IEnumerable<Limit> itemsToStart)
        {
            foreach (var item in itemsToStart)
            {
                this.Limiter.Engine.RegisterWorkflowChildForProcessing(item);
            }
        }

        #endregion Private-Methodes

        /**************************************************************************/

        private class BlockedLimit
        {
            #region Private-Members

            private readonly Limit limit;
            private readonly OperationCostCollection reservedCosts;

            #endregion Private-Members

            #region Constructors

            /// <summary>
            /// Keeps each item together with the costs it asked to reserve, so those costs are
            /// charged only when the item actually leaves the queue.
            /// </summary>
            public BlockedLimit(Limit limit, OperationCostCollection reservedCosts)
            {
                this.limit = limit;
                this.reservedCosts = reservedCosts;
            }

            #endregion Constructors

            #region Public-Properties

            public Limit Limit
            {
                get { return this.limit; }
            }

            public OperationCostCollection ReservedCosts
            {
                get { return this.reservedCosts; }
            }

            #endregion Public-Properties
        }
    }
}
