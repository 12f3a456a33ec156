/*
 * Base for workflow elements that belong to the task running when they are constructed. The
 * constructor registers the element with that task as a child to start, and the explicit
 * IWorkflowChild members let the owner set its index and parent and start its work. Success,
 * failure and exception state live in the processing info the subclass supplies, and MarkFailed
 * and MarkSuccessful only change it while that info is started and not complete. A child holds at
 * most one reference on its parent, tracked by IsParentReferenced, and disposal clears both the
 * parent and task links.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    using System.Reflection;

    using CrawlerLib.Engine.OperationCost;

    [Obfuscation(Exclude = true)]
    public abstract class WorkflowChildBase : IWorkflowChild, IDisposable, ISuccessProperty
    {
        public WorkflowChildBase()
        {
            var runningTask = TaskBase.CurrentTask;
            if (runningTask == null)
            {
                throw new InvalidOperationException("TaskBase.CurrentTask is null, workflow children can only be created within a workflow handler or StartWorkflow(). Async await only workflow elements, otherwise the continuation isn't a workflow handler and cause this too.");
            }

            this.Task = runningTask;
            // Registration happens in the base constructor, so the task holds the element before
            // any subclass constructor body runs.
            this.Task.AddNewWorkflowChildToStart(this);
        }

        ~WorkflowChildBase()
        {
            this.Dispose(false);
        }



        public bool IsDisposed { get; private set; }

        public bool IsParentReferenced { get; private set; }

        public Limit ParentLimit { get; private set; }

        /// <summary>
        /// Reads and writes the subclass's processing info, so it reflects MarkFailed and
        /// MarkSuccessful; unlike those methods, the setter has no state check.
        /// </summary>
        public virtual bool Success
        {
            get
            {
                return this.GetProcessingInfo().Success;
            }

            set
            {
                this.GetProcessingInfo().Success = value;
            }
        }

        public TaskBase Task { get; private set; }

        public int WorkflowIndex { get; private set; }

        public IWorkflowParent WorkflowParent { get; private set; }



        bool IWorkflowChild.IsParentReferenced
        {
            get
            {
                return this.IsParentReferenced;
            }

            set
            {
                this.IsParentReferenced = value;
            }
        }

        ProcessingInfoBase IWorkflowChild.ProcessingInfo
        {
            get
            {
                return this.GetProcessingInfo();
            }
        }

        TaskBase IWorkflowChild.Task
        {
            get
            {
                return this.Task;
            }
        }



        public void Dispose()
        {
            this.Dispose(true);
        }

        public IOperationCostAggregator GetCostAggregator()
        {
            // Walks up the chain, casting each parent to IWorkflowChild to step further; for child
            // to A to B where only B aggregates costs, B is returned. Reaching a null parent
            // throws, and a parent that is not an IWorkflowChild throws InvalidCastException.
            for (IWorkflowParent parent = this.WorkflowParent; parent != null; parent = ((IWorkflowChild)parent).WorkflowParent)
            {
                var costAggregator = parent as IOperationCostAggregator;
                if (costAggregator != null)
                {
                    return costAggregator;
                }
            }

            throw new InvalidOperationException(
                "GetCostAggregator has gone back to root without finding a cost aggregator.");
        }

        public void MarkFailed(Exception e)
        {
            ProcessingInfoBase info = this.GetProcessingInfo();
            if (!info.IsStarted || info.IsComplete)
            {
                throw new InvalidOperationException("A call to MarkFailed() is only allowed in workflow handlers of the element");
            }

            // A null exception marks the element failed without recording anything; the first
            // exception creates the ExceptionInfo and later ones are appended to it.
            if (e != null)
            {
                if (info.Exception == null)
                {
                    info.Exception = new ExceptionInfo(e);
                }
                else
                {
                    info.Exception.Add(e);
                }
            }

            info.Success = false;
        }

        public void MarkSuccessful()
        {
            ProcessingInfoBase info = this.GetProcessingInfo();
            if (!info.IsStarted || info.IsComplete)
            {
                throw new InvalidOperationException(
                    "A call to MarkSuccessful() is only allowed in workflow handlers of the element");
            }

            info.Success = true;
        }

        public void SetParentLimit(Limit limit)
        {
            this.ParentLimit = limit;
        }

        public override string ToString()
        {
            string type = this.GetType().Name;
            string stateString = string.Empty;

            ProcessingInfoBase info = this.GetProcessingInfo();

            // A null processing info leaves the state text empty instead of throwing.
            if (info != null)
            {
                if (info.IsStarted)
                {
                    if (info.IsComplete)
                    {
                        stateString += info.Success ? " Sucess" : " Failue";
                        stateString += info.Exception == null ? string.Empty : " Exception";
                    }
                    else
                    {
                        stateString += " Running";
                    }
                }
                else
                {
                    stateString += " Not Started";
                }
            }

            stateString += this.IsDisposed ? " Disposed" : string.Empty;

            // Task is cleared on dispose, so a disposed element prints '?' for task and parent.
            if (this.Task == null)
            {
                return string.Format("Task ? WF[?->{1}] {0} {2}", type, this.WorkflowIndex, stateString);
            }

            var parentChild = this.WorkflowParent as IWorkflowChild;
            // Shows the parent's index and the element's own index as 'WF[2->5]', or 'WF[|->5]'
            // when the parent is not itself a workflow child.
            return parentChild != null
                       ? string.Format(
                           "Task {1} WF[{2}->{3}] {0} {4}",
                           type,
                           this.Task.TaskNumber,
                           parentChild.WorkflowIndex,
                           this.WorkflowIndex,
                           stateString)
                       : string.Format("Task{1} WF[|->{2}] {0} {3}", type, this.Task.TaskNumber, this.WorkflowIndex, stateString);
        }



        void IWorkflowChild.BeginParentReference()
        {
            this.BeginParentReference();
        }

        bool IWorkflowChild.EndParentReference()
        {
            return this.EndParentReference();
        }

        void IWorkflowChild.SetWorkflowIndex(int index)
        {
            this.WorkflowIndex = index;
        }

        void IWorkflowChild.SetWorkflowParent(IWorkflowParent parent)
        {
            this.WorkflowParent = parent;
        }

        void IWorkflowChild.StartWork()
        {
            this.StartWork();
        }



        protected void BeginParentReference()
        {
            // Idempotent: a child that already holds its reference does not add another.
            if (this.IsParentReferenced)
            {
                return;
            }

            // The flag is set only after the parent accepts the reference, so a throw leaves it
            // false.
            this.WorkflowParent.BeginReference(this);
            this.IsParentReferenced = true;
        }

        /// <summary>
        /// Returns the parent's answer for whether it is still referenced. If no reference was
        /// held, it returns the parent's IsReferenced flag, which answers the same question.
        /// </summary>
        protected bool EndParentReference()
        {
            if (!this.IsParentReferenced)
            {
                return this.WorkflowParent.IsReferenced;
            }

            bool parentIsUnreferenced = this.WorkflowParent.EndReference(this);
            // Cleared after the parent call, so a later EndParentReference falls back to the
            // IsReferenced query.
            this.IsParentReferenced = false;
            return parentIsUnreferenced;
        }

        protected abstract ProcessingInfoBase GetProcessingInfo();

        protected virtual void OnDispose(bool releaseManagedResources)
        {
            // After disposal, GetCostAggregator throws because its walk starts from a null parent,
            // and SetWorkflowParentForNewChildren fails on the null Task.
            this.WorkflowParent = null;
            this.Task = null;
        }

        protected IWorkflowParent SetWorkflowParentForNewChildren(IWorkflowParent parent)
        {
            return this.Task.Engine.SetWorkflowParentForNewChildren(parent);
        }

        protected abstract void StartWork();



        private void Dispose(bool callFromDispose)
        {
            if (this.IsDisposed)
            {
                return;
            }

            // IsDisposed is set before OnDispose, so a Dispose reached again from inside OnDispose
            // returns early.
            this.IsDisposed = true;

            // releaseManagedResources is false when the finalizer is the caller.
            this.OnDispose(callFromDispose);

            if (callFromDispose)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
