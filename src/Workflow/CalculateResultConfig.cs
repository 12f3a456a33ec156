/*
 * Holds the completion callbacks and the await policy for calculation elements, plus three
 * variants that add a StartWork delegate typed to the Calculate element it starts. The copy
 * constructor builds any variant from a shared base config; it copies AwaitProcessing and the
 * three callbacks but not StartWork, which the base type does not have.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    public class CalculateResultConfig<TResult>
    {
        public CalculateResultConfig()
        {
            // With this default, awaiters resume on success only unless the caller changes the
            // setting.
            this.AwaitProcessing = AwaitProcessingEnum.Success;
        }

        public CalculateResultConfig(
            CalculateResultConfig<TResult> config
        )
        {
            this.AwaitProcessing = config.AwaitProcessing;

            // Delegates are copied by reference, so both configs invoke the same callback
            // instances.
            this.Successful = config.Successful;
            this.Failed = config.Failed;
            this.Finally = config.Finally;
        }

        public AwaitProcessingEnum AwaitProcessing { get; set; }

        public Action<CalculateResult<TResult>> Failed { get; set; }

        public Action<CalculateResult<TResult>> Finally { get; set; }

        public Action<CalculateResult<TResult>> Successful { get; set; }
    }

    public class CalculateConfig<TResult, TKey, TValue>
        : CalculateResultConfig<TResult>
    {
        public CalculateConfig()
        {
        }

        public CalculateConfig(CalculateResultConfig<TResult> config)
            : base(config)
        {
        }

        public Action<Calculate<TResult, TKey, TValue>> StartWork { get; set; }
    }

    public class CalculateConfig<TResult, TItem> : CalculateResultConfig<TResult>
    {
        public CalculateConfig()
        {
        }

        public CalculateConfig(CalculateResultConfig<TResult> config)
            : base(config)
        {
        }

        public Action<Calculate<TResult, TItem>> StartWork { get; set; }
    }

    public class CalculateConfig<TResult> : CalculateResultConfig<TResult>
    {
        public CalculateConfig()
        {
        }

        public CalculateConfig(CalculateResultConfig<TResult> config)
            : base(config)
        {
        }

        /// <summary>
        /// Invoked by Calculate&lt;TResult&gt;.StartWork with the element itself. The Calculate
        /// constructor that takes a config throws if this is null.
        /// </summary>
        public Action<Calculate<TResult>> StartWork { get; set; }
    }
}
