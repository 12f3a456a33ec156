/*
 * Bit flags for success, failure, both or neither; All combines Success and Failed.
 */
using System;
using System.Reflection;

namespace CrawlerLib.Engine.Workflow
{
    [Flags]
    [Obfuscation(Exclude = true)]
    public enum AggregateCostsEnum
    {
        None = 0,
        Success = 1,
        Failed = 2,
        All = Success | Failed
    }
}
