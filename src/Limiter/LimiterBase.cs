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
    public abstract class LimiterBase<ClusterDataType> : ILimiter
      where ClusterDataType : ILimiterCluster
    {
        #region Private-Members

        private readonly LimiterConfigBase config;

        private readonly object clustersLock = new object();

        /// <summary>
        /// The highest number of clusters seen at once. It is never lowered, so once it passes 1024
        /// the shrink in CheckAndStartWorkflows can run again on later removals.
        /// </summary>
        private int maxClusters;

        // clusterKey, cluster
        private Dictionary<string, ILimiterCluster> clusters =
          new Dictionary<string, ILimiterCluster>();

        #endregion Private-Members

        #region Constructors

        protected LimiterBase(LimiterConfigBase config)
        {
            this.config = config;
        }

        #endregion Constructors

        #region Public-Properties

        public LimiterConfigBase Config
        {
            get { return this.config; }
        }

        public CrawlerEngine Engine { get; set; }

        public string Name
        {
            get { return this.config.Name; }
        }

        #endregion Public-Properties

        #region ILimiter Members

        public void Abort(Limit limit, OperationCostCollection freeUnusedCost)
        {
            ILimiterCluster cluster;

            lock (clustersLock)
            {
                if (!this.clusters.TryGetValue(limit.Config.Cluster, out cluster))
                {
                    throw new KeyNotFoundException("Limiter: " + this.Config.Name + " has no cluster: " + limit.Config.Cluster);
                }
            }

            // do not wait inside the lock!
            cluster.Abort(limit, freeUnusedCost);
        }

        /// <summary>
        /// Works on a copy of the pairs so that removing a cluster from the dictionary does not
        /// break the loop. Each cluster is checked while clustersLock is held.
        /// </summary>
        public void CheckAndStartWorkflows()
        {
            List<KeyValuePair<string, ILimiterCluster>> clusters;
            DateTime utcNow;

            lock (clustersLock)
            {
                clusters = new List<KeyValuePair<string, ILimiterCluster>>(this.clusters);
                utcNow = DateTime.UtcNow;

                // for each cluster
                foreach (var cluster in clusters)
                {
                    // check if new workflows can be started
                    cluster.Value.CheckAndStartItems(utcNow);
                    // The time the check used is recorded; it is read again for the next cluster,
                    // so a slow cluster does not hold the next one at an old time.
                    cluster.Value.LastCheckTimestamp = utcNow;
                    utcNow = DateTime.UtcNow;

                    if (cluster.Value.CanBeRemoved)
                    {
                        // cluster is empty because no workflows exist
                        // and none are waiting to start
                        // so delete the cluster
                        this.clusters.Remove(cluster.Key);

                        // A Dictionary keeps its capacity after removals. Copying it into a new
                        // one once it has dropped from over 1024 clusters to under 16 gives that
                        // memory back.
                        if (this.clusters.Count < 16
                          && this.maxClusters > 1024)
                        {
                            // reduce the cluster-array size in case there are too
                            // many free reserved array items
                            this.clusters = new Dictionary<string, ILimiterCluster>(this.clusters);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the cluster on first use for a cluster key. The cluster type must have a
        /// constructor that takes (this limiter, limit).
        /// </summary>
        public void Enter(Limit limit, OperationCostCollection reserveCosts)
        {
            ILimiterCluster cluster;

            lock (clustersLock)
            {
                if (!this.clusters.TryGetValue(limit.Config.Cluster, out cluster))
                {
                    cluster = (ILimiterCluster)Activator.CreateInstance(typeof(ClusterDataType), new object[] { this, limit });
                    this.clusters.Add(limit.Config.Cluster, cluster);

                    this.maxClusters = Math.Max(this.clusters.Count, this.maxClusters);
                }

                // Entered under the lock, so the periodic check cannot remove the still-empty
                // cluster before the item is in it.
                cluster.Enter(limit, reserveCosts);
            }
        }

        /// <summary>
        /// Throws if the cluster was already removed. It can only be removed once nothing is
        /// running, so an Exit after removal points to an unmatched Enter.
        /// </summary>
        public void Exit(Limit.Limited limited, OperationCostCollection freeUnusedCosts)
        {
            ILimiterCluster cluster;

            lock (clustersLock)
            {
                if (!clusters.TryGetValue(limited.Config.Cluster, out cluster))
                {
                    throw new KeyNotFoundException("Limiter: " + this.Config.Name + " has no cluster: " + limited.Config.Cluster);
                }
            }

            // do not wait inside the lock!
            cluster.Exit(limited, freeUnusedCosts);
        }

        #endregion ILimiter Members
    }
}
