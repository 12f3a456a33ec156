/*
 * Reference-counted base for workflow properties. Construction registers the object with the
 * running task, and BeginReference and EndReference change the count under a lock. The step that
 * brings the count to exactly zero calls OnUnreferenced, then disposes the object unless the count
 * has risen again in the meantime. Dispose refuses to run while references remain.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    using System.Reflection;

    [Obfuscation(Exclude = true)]
    public abstract class ReferencedPropertyBase : IReferencedProperty, IDisposable
    {


        private readonly object referenceCountLock = new object();

        private int referenceCount;

        public ReferencedPropertyBase()
        {
            // Construction only works while a task is current; anywhere else it throws before
            // registering.
            var runningTask = TaskBase.CurrentTask;
            if (runningTask == null)
            {
                throw new InvalidOperationException("TaskBase.CurrentTask is null, ReferencedProperties can only be created within a workflow handler or StartWorkflow()");
            }

            runningTask.AddNewReferencedProperty(this);
        }

        ~ReferencedPropertyBase()
        {
            this.Dispose(false);
        }



        public bool IsDisposed
        {
            get;
            private set;
        }

        public bool SupressDisposeOnUnreferenced
        {
            get;
            private set;
        }

        void IReferencedProperty.BeginReference()
        {
            this.BeginReference();
        }

        void IReferencedProperty.EndReference()
        {
            this.EndReference();
        }

        protected internal virtual void BeginReference()
        {
            lock (this.referenceCountLock)
            {
                this.referenceCount++;
            }
        }

        protected internal virtual void EndReference()
        {
            bool referenceCountZero = false;
            lock (this.referenceCountLock)
            {
                this.referenceCount--;
                if (this.referenceCount == 0)
                {
                    referenceCountZero = true;
                }
            }

            if (referenceCountZero)
            {
                // OnUnreferenced runs outside the lock, so subclass code does not execute while
                // holding it.
                this.OnUnreferenced();
                if (!this.SupressDisposeOnUnreferenced)
                {
                    lock (this.referenceCountLock)
                    {
                        // Re-checked because OnUnreferenced may have taken a new reference; in
                        // that case disposal is skipped, and the next drop to zero repeats this
                        // path.
                        referenceCountZero = this.referenceCount == 0;
                    }

                    if (referenceCountZero)
                    {
                        this.Dispose();
                    }
                }
            }
        }



        public void Dispose()
        {
            this.Dispose(true);
        }

        private void Dispose(bool callFromDispose)
        {
            // Disposing while the property is still referenced throws. The finalizer goes through
            // this path too, but never throws, as that would end the process.
            if (callFromDispose && this.referenceCount > 0)
            {
                throw new InvalidOperationException("Dispose called where reference count is: " + this.referenceCount);
            }

            // A second Dispose after a successful first one returns here, so OnDispose runs only
            // once.
            if (this.IsDisposed)
            {
                return;
            }

            this.OnDispose();

            // IsDisposed is set after OnDispose, so a throw from OnDispose leaves the object
            // undisposed and a later call tries again.
            this.IsDisposed = true;
            if (callFromDispose)
            {
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose()
        {
        }

        protected abstract void OnUnreferenced();
    }
}
