/*
 * Contracts for throttling work by limits: a limiter bound to a CrawlerEngine, a cluster tied to
 * one Limit that counts its running limited items and keeps the time of its last check, and a
 * config that takes string key/value parameters and creates the limiter. Enter takes costs to
 * allocate, while Exit and Abort take costs that went unused.
 */
using CrawlerLib.Engine.OperationCost;
using CrawlerLib.Engine.Workflow;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CrawlerLib.Engine.Limiter
{
    [Obfuscation(Exclude = true)]
    public interface ILimiter
    {
        CrawlerEngine Engine { get; set; }
        string Name { get; }

        void Abort(Limit limit, OperationCostCollection freeUnusedCosts);
        void CheckAndStartWorkflows();
        void Enter(Limit limit, OperationCostCollection allocateCosts);
        void Exit(Limit.Limited limited, OperationCostCollection freeUnusedCosts);
    }

    [Obfuscation(Exclude = true)]
    public interface ILimiterCluster
    {
        bool CanBeRemoved { get; }
        DateTime LastCheckTimestamp { get; set; }
        Limit Limit { get; }
        ILimiter Limiter { get; }
        int RunningLimited { get; set; }

        void Abort(Limit limit, OperationCostCollection freeUnusedCosts);
        bool CanLimitedStart(Limit limit);
        /// <summary>
        /// The caller supplies the current UTC time, and LastCheckTimestamp is settable, so the
        /// caller can record when this check ran.
        /// </summary>
        void CheckAndStartItems(DateTime utcNow);
        void Enter(Limit limit, OperationCostCollection allocateCosts);
        void Exit(Limit.Limited limited, OperationCostCollection freeUnusedCosts);
    }


    [Obfuscation(Exclude = true)]
    public interface ILimiterConfig
    {
        string Name { get; set; }
        ILimiter CreateLimiter();
        Type GetLimiterType();
        void SetParameter(string key, string value);
        /// <summary>
        /// Takes a sequence of the same string pairs that SetParameter takes one at a time.
        /// </summary>
        void SetParameters(IEnumerable<KeyValuePair<string, string>> parameters);
    }

}
