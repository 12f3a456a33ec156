/*
 * Base for a multi-step asynchronous operation run by a processor worker. Start asks the subclass
 * to begin one async call and passes it the shared static callback and a new state object. When
 * that call completes, the callback recovers the operation from AsyncState and hands it to the
 * processor's OnAsyncOperationEnd. Process then lets the subclass finish the call with the stored
 * IAsyncResult, and IsLastOperation tells whether another Start is due. Exceptions from either
 * step go to OnError rather than escaping, and FinishOperation runs OnFinish and counts the
 * operation on its worker.
 */
namespace CrawlerLib.Engine.OperationProcessor.Async
{
    using System;
    using System.Reflection;
    using System.Threading;

    [Obfuscation(Exclude = true)]
    public abstract class AsyncOperationSequenceBase : IDisposable
    {
        private static int nextOperationNumber;

        public readonly int OperationNumber;

        internal DateTime asyncOperationEndTick;

        internal bool asyncOperationInProgress;

        internal DateTime asyncOperationStartTick;

        internal IAsyncResult currentAsyncOperation;

        internal int timeMonitorSlice;

        internal AsyncOperationProcessor.Worker worker;

        public AsyncOperationSequenceBase()
            : this(null)
        {
        }

        public AsyncOperationSequenceBase(object context)
        {
            this.Context = context;
            // Interlocked makes the numbers unique across threads; the first operation gets 1.
            this.OperationNumber = Interlocked.Increment(ref nextOperationNumber);
        }



        public abstract bool IsLastOperation { get; }

        /// <summary>
        /// Static, so one delegate serves every operation; AsyncState must be the
        /// AsyncOperationState passed by Start, or the cast throws InvalidCastException.
        /// </summary>
        public static void AsyncCallback(IAsyncResult result)
        {
            var state = (AsyncOperationState)result.AsyncState;
            state.operation.AsyncCallback(state);
        }



        public object Context
        {
            get;
            private set;
        }

        public bool HasStartException
        {
            get;
            private set;
        }

        public bool IsAborted
        {
            get;
            private set;
        }

        public bool IsDisposed
        {
            get;
            private set;
        }

        public AsyncOperationProcessor Processor
        {
            get;
            internal set;
        }



        public void Abort()
        {
            this.IsAborted = true;
            this.OnAbort();
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected abstract void OnAbort();

        internal void FinishOperation()
        {
            this.OnFinish();
            // Requires worker to be set; the increment is atomic because the counter is a field of
            // the shared worker.
            Interlocked.Increment(ref this.worker.totalProcessedOperationsCount);
        }

        protected abstract void OnError(Exception e);

        protected abstract void OnFinish();

        protected internal abstract bool OnWatchdog(DateTime now);

        protected virtual void OnDispose()
        {
            this.currentAsyncOperation = null;
        }

        protected abstract void OnProcess(IAsyncResult asyncResult);

        protected abstract IAsyncResult OnStart(AsyncCallback asyncCallback, AsyncOperationState asyncState);

        internal void Process()
        {
            try
            {
                this.OnProcess(this.currentAsyncOperation);
            }
            catch (Exception e)
            {
                this.OnError(e);
            }
        }

        internal void Start()
        {
            var state = new AsyncOperationState(this);
            try
            {
                // If OnStart throws synchronously there is no pending call, so the operation is
                // marked aborted and flagged with HasStartException; currentAsyncOperation keeps
                // its previous value.
                this.currentAsyncOperation = this.OnStart(AsyncCallback, state);
            }
            catch (Exception e)
            {
                this.IsAborted = true;
                this.HasStartException = true;
                this.OnError(e);
            }
        }

        private void AsyncCallback(AsyncOperationState state)
        {
            state.operation.Processor.OnAsyncOperationEnd(state.operation);
            // Dropping the reference means the state object no longer keeps the operation alive
            // after completion.
            state.operation = null;
        }

        private void Dispose(bool callFromDispose)
        {
            // Repeated Dispose calls return here, so OnDispose runs at most once.
            if (this.IsDisposed)
            {
                return;
            }

            this.OnDispose();

            this.IsDisposed = true;
            if (callFromDispose)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
