/*
 * Admits limited items under three quotas: a cap on running items, a number of new starts per
 * interval, and an operation-cost budget per interval. Both budgets are refilled in
 * CalculateThroughputLimits from elapsed time measured in interval slices. They are then capped by
 * an idle maximum or a working maximum, depending on whether items are waiting. Starting an item
 * spends one start and its reserved costs; finishing returns the unused costs to the budget.
 */
namespace CrawlerLib.Engine.Limiter
{
    #region Using Directives

    using CrawlerLib.Engine.OperationCost;
    using CrawlerLib.Engine.Workflow;
    using System;
    using System.Collections.Concurrent;
    using System.Reflection;

    #endregion Using Directives

    /**************************************************************************/

    [Obfuscation(Exclude = true)]
    public class QuotaLimiterCluster : LimiterClusterBase
    {
        #region Private-Members

        /// <summary>
        /// Starts still allowed; it begins at the idle maximum, so a new cluster can start items
        /// without waiting for a refill.
        /// </summary>
        private long limitedThroughputAvail;
        private readonly ElapsedTimeSlicer limitedThroughputTimeSlicer = new ElapsedTimeSlicer();
        private readonly ElapsedTimeSlicer operationCostThroughputTimeSlicer = new ElapsedTimeSlicer();

        /// <summary>
        /// Has no entries at first, so a cost check with checkOnlyAvailable false fails until the
        /// first refill adds the keys.
        /// </summary>
        private OperationCostCollection operationCostThroghputAvail = new OperationCostCollection();
        /// <summary>
        /// Set at construction, so the first refill counts time from when the cluster was created.
        /// </summary>
        private DateTime previousCalculateThroughputLimitsTimestamp = DateTime.UtcNow;

        #endregion Private-Members

        #region Constructors

        public QuotaLimiterCluster(ILimiter limiter, Limit limit)
          : base(limiter, limit)
        {
            this.limitedThroughputAvail = Config.LimitedThroughputIdleMax;
        }

        #endregion Constructors

        #region Public-Methodes

        public override bool CanLimitedStart(Limit limit)
        {
            if (this.RunningLimited >= this.Config.MaxRunningLimited)
            {
                // too many running workflows in this limit
                return false;
            }

            // Only an exact zero blocks here, and CalculationsOnStartItem never takes the count
            // below zero.
            if (this.Config.LimitedThroughput > 0 && this.limitedThroughputAvail == 0)
            {
                // too many new workflows in this limit
                return false;
            }

            // The item's maximum costs are tested, not its actual reservation, and a key that is
            // missing from the budget fails the check.
            if (this.Config.OperationCostThroughput != null
              && !this.operationCostThroghputAvail.IsChargeableWith(limit.Config.MaximumOperationCosts, checkOnlyAvailable: false))
            {
                // too many workflows with that operation cost profile
                return false;
            }

            return true;
        }

        public override bool CanBeRemoved
        {
            get
            {
                if (!base.CanBeRemoved)
                {
                    return false;
                }

                return true;
            }
        }

        #endregion Public-Methodes

        #region Protected-Methodes

        /// <summary>
        /// Casts the owning limiter to QuotaLimiter, so the cast throws InvalidCastException under
        /// any other limiter type.
        /// </summary>
        public QuotaLimiterConfig Config
        {
            get { return ((QuotaLimiter)this.Limiter).Config; }
        }

        protected override void CalculateThroughputLimits(DateTime utcNow)
        {
            var elapsedTime = utcNow - this.previousCalculateThroughputLimitsTimestamp;

            this.previousCalculateThroughputLimitsTimestamp = utcNow;

            // The timestamp is already updated, so returning early here counts no time twice.
            if (elapsedTime.Ticks == 0)
            {
                return;
            }

            if (this.Config.LimitedThroughput > 0)
            {
                // An interval of 0 resets the throughput at every check: one slice per call.
                var throughputCount = this.Config.LimitedThroughputInterval.Ticks == 0
                    ? 1
                    : this.limitedThroughputTimeSlicer.NextSlices(this.Config.LimitedThroughputInterval, elapsedTime);

                // Example: LimitedThroughput 5 and two elapsed intervals add 10 starts before the
                // cap below applies.
                this.limitedThroughputAvail += this.Config.LimitedThroughput * throughputCount;

                // With nothing waiting the idle cap applies, otherwise the working cap, so queued
                // items can build up a different budget than an idle cluster.
                if (this.WaitingLimited == 0)
                {
                    this.limitedThroughputAvail = Math.Min(this.limitedThroughputAvail, this.Config.LimitedThroughputIdleMax);
                }
                else
                {
                    this.limitedThroughputAvail = Math.Min(this.limitedThroughputAvail, this.Config.LimitedThroughputWorkingMax);
                }
            }

            if (this.Config.OperationCostThroughput != null)
            {
                var throughputCount = this.operationCostThroughputTimeSlicer.NextSlices(this.Config.OperationCostThroughputInterval, elapsedTime);

                // Zero slices adds nothing, but the caps below are still applied.
                if (throughputCount > 0)
                {
                    this.operationCostThroghputAvail += (this.Config.OperationCostThroughput * throughputCount);
                }

                if (this.WaitingLimited == 0)
                {
                    // Min lowers only keys already in the budget and stores the passed object
                    // itself, so a clone is passed to keep later budget changes out of the shared
                    // config values.
                    this.operationCostThroghputAvail.Min(this.Config.OperationCostThroughputIdleMax.Clone());
                }
                else
                {
                    this.operationCostThroghputAvail.Min(this.Config.OperationCostThroughputWorkingMax.Clone());
                }
            }
        }

        protected override void CalculationsOnFinishItem(OperationCostCollection freeUnusedCosts)
        {
            if (freeUnusedCosts != null)
            {
                // Add merges each returned cost into its existing budget entry, or stores a clone
                // under a new key.
                this.operationCostThroghputAvail.Add(freeUnusedCosts);
            }

            base.CalculationsOnFinishItem(freeUnusedCosts);
        }

        protected override void CalculationsOnStartItem(DateTime utcNow, OperationCostCollection reserveCosts)
        {
            // Spends one start only when a start budget is configured and still above zero.
            if (this.Config.LimitedThroughput > 0
              && this.limitedThroughputAvail > 0)
            {
                --this.limitedThroughputAvail;
            }

            if (reserveCosts != null)
            {
                // chargeOnlyAvailable skips keys that are absent from the budget instead of
                // throwing.
                this.operationCostThroghputAvail.Remove(reserveCosts, chargeOnlyAvailable: true);
            }

            base.CalculationsOnStartItem(utcNow, reserveCosts);
        }

        #endregion Protected-Methodes
    }
}
