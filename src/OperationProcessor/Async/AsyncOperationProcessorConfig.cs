/*
 * Holds the tuning settings of the async operation processor, with defaults set by the
 * constructor, and names AsyncOperationProcessor as the type to build from it. SetParameter lets
 * settings arrive as text key/value pairs, matching keys without regard to case and passing any
 * unknown key to the base config.
 */
using System;

namespace CrawlerLib.Engine.OperationProcessor.Async
{
    using System.Reflection;

    [Obfuscation(Exclude = true)]
    public class AsyncOperationProcessorConfig : OperationProcessorConfigBase
    {
        public AsyncOperationProcessorConfig()
        {
            // Scales with core count: with 8 processors this is 50000 / 8 = 6250, and integer
            // division drops any remainder, so 12 processors give 4166.
            this.MaxAsyncOperationsPerWorker = 50000 / Environment.ProcessorCount;
            this.MaxAsyncOperationsPerWorkerWithoutIdle = 30;
            this.MinIdleTimeToAllowMaxAsyncOperationsOnWorker = 2;
            this.MaxNewOperationsToStartPerWorker = 20;
            this.MaxWaitingOperationsPerWorker = 1;
            this.DelayBeforeNewOperationMilliseconds = 0;
            this.MaxProcessingRoundMilliseconds = 100;
            this.WatchdogCheckIntervalMilliseconds = 500;
            // Defaults to one worker thread per logical processor.
            this.WorkerThreadCount = Environment.ProcessorCount;
        }



        public int DelayBeforeNewOperationMilliseconds
        {
            get;
            set;
        }

        public int MaxAsyncOperationsPerWorker
        {
            get;
            set;
        }

        public int MaxAsyncOperationsPerWorkerWithoutIdle
        {
            get;
            set;
        }

        public int MaxNewOperationsToStartPerWorker
        {
            get;
            set;
        }

        public int MaxProcessingRoundMilliseconds
        {
            get;
            set;
        }

        public int MaxWaitingOperationsPerWorker
        {
            get;
            set;
        }

        public int MinIdleTimeToAllowMaxAsyncOperationsOnWorker
        {
            get;
            set;
        }

        public int WatchdogCheckIntervalMilliseconds
        {
            get;
            set;
        }

        public int WorkerThreadCount
        {
            get;
            set;
        }



        public override Type GetProcessorType()
        {
            return typeof(AsyncOperationProcessor);
        }

        public override void SetParameter(string key, string value)
        {
            // Keys are lowered with the invariant culture, so 'WorkerThreadCount' and
            // 'workerthreadcount' reach the same case; a null key throws NullReferenceException
            // here.
            switch (key.ToLowerInvariant())
            {
                case "maxasyncoperationsperworker":
                    // int.Parse uses the current culture and throws FormatException for
                    // non-numeric text and OverflowException for values outside the int range; no
                    // range check follows, so zero or negative values are stored as given.
                    this.MaxAsyncOperationsPerWorker = int.Parse(value);
                    break;
                case "maxasyncoperationsperworkerwithoutidle":
                    this.MaxAsyncOperationsPerWorkerWithoutIdle = int.Parse(value);
                    break;
                case "minidletimetoallowmaxasyncoperationsonworker":
                    this.MinIdleTimeToAllowMaxAsyncOperationsOnWorker = int.Parse(value);
                    break;
                case "maxnewoperationstostartperworker":
                    this.MaxNewOperationsToStartPerWorker = int.Parse(value);
                    break;
                case "maxwaitingoperationsperworker":
                    this.MaxWaitingOperationsPerWorker = int.Parse(value);
                    break;
                case "delaybeforenewoperationmilliseconds":
                    this.DelayBeforeNewOperationMilliseconds = int.Parse(value);
                    break;
                case "maxprocessingroundmilliseconds":
                    this.MaxProcessingRoundMilliseconds = int.Parse(value);
                    break;
                case "watchdogcheckintervalmilliseconds":
                    this.WatchdogCheckIntervalMilliseconds = int.Parse(value);
                    break;
                case "workerthreadcount":
                    this.WorkerThreadCount = int.Parse(value);
                    break;
                default:
                    // Keys not matched above are left to the base class's SetParameter.
                    base.SetParameter(key, value);
                    break;
            }
        }
    }
}
