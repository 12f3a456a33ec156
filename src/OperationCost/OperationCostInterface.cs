/*
 * Contracts for operation costs: an aggregator that reserves costs, reporting the outcome as a
 * bool, and books them. Each cost has a name and key, is cloneable and comparable, and can be
 * added to, subtracted from, multiplied and divided in place.
 */
using CrawlerLib.Engine.Limiter;
using CrawlerLib.Engine.OperationProcessor;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CrawlerLib.Engine.OperationCost
{
    [Obfuscation(Exclude = true)]
    public interface IOperationCostAggregator
    {
        void BookCosts(IEnumerable<IOperationCost> costs);
        bool ReserveCosts(IEnumerable<IOperationCost> costs);
    }

    [Obfuscation(Exclude = true)]
    public interface IOperationCost : ICloneable, IComparable, IComparable<IOperationCost>
    {
        string Name { get; }
        OperationCostKey Key { get; }

        void Add(IOperationCost cost);
        void Divide(Int64 factor);
        void Multiply(Int64 factor);
        void Sub(IOperationCost cost);
    }
}
