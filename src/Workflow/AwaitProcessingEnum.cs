/*
 * Bit flags for which outcomes make a Retry resume awaiting code; All covers both.
 */
using System;
using System.Reflection;

namespace CrawlerLib.Engine.Workflow
{
    [Flags]
    [Obfuscation(Exclude = true)]
    public enum AwaitProcessingEnum
    {
        None = 0,
        Success = 1,
        Failed = 2,
        All = Success | Failed
    }
}
