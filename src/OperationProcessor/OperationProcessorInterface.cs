/*
 * Contracts for operation processors, which are started, stopped and report operation info and
 * carry a settable SingletonIndex. Each has a config that names the processor type and takes
 * string key/value parameters.
 */
using CrawlerLib.Engine.Limiter;
using CrawlerLib.Engine.OperationCost;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CrawlerLib.Engine.OperationProcessor
{
    [Obfuscation(Exclude = true)]
    public interface IOperationProcessor
    {
        int SingletonIndex { get; set; }

        OperationProcessorOperationsInfoBase GetOperationsInfo();
        void Start();
        void Stop();
    }


    [Obfuscation(Exclude = true)]
    public interface IOperationProcessorConfig
    {
        Type GetProcessorType();
        void SetParameter(string key, string value);
        void SetParameters(IEnumerable<KeyValuePair<string, string>> parameters);
    }
}
