/*
 * Wraps a caller-supplied delegate as a calculation workflow element. Both constructors put the
 * delegate into a CalculateConfig, and the StartWork override passes this instance to that
 * delegate so it can set Result and start further work.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    public class Calculate<TResult> : CalculateResult<TResult>
    {
        public Calculate(CalculateConfig<TResult> config) : base(config)
        {
            if(config.StartWork == null)
            {
                var exception = new InvalidOperationException(
                    "CaclulateConfig has no StartWork handler set"
                );
                // The exception is recorded in ProcessingInfo before it is thrown, so the
                // element's status shows why construction failed.
                this.ProcessingInfo.Exception = new ExceptionInfo(exception);
                throw exception;
            }
        }

        public Calculate(Action<Calculate<TResult>> startWork,
            AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success)
            : base(
                new CalculateConfig<TResult>()
                {
                    StartWork = startWork,
                    AwaitProcessing = awaitProcessing
                }
            )
        { }

        public new CalculateConfig<TResult> Config
        {
            get
            {
                // The cast holds because both constructors hand a CalculateConfig<TResult> to the
                // base. If another config type is later assigned to the base's public Config, this
                // throws InvalidCastException.
                return (CalculateConfig<TResult>)base.Config;
            }
        }

        protected override void StartWork()
        {
            this.Config.StartWork(this);
        }
    }
}
