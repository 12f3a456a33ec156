/*
 * Base for workflow elements that own children. It keeps a property bag whose lookups fall back to
 * the parent, a reference count that children raise and lower, and hooks that run as children
 * begin, end and all finish. A failed child sets this element's Success to false in
 * OnEndChildProcessing, and every Success assignment is mirrored into the property bag.
 */
namespace CrawlerLib.Engine.Workflow
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public abstract class WorkflowParentBase : WorkflowChildBase, IWorkflowParent
    {
        /// <summary>
        /// A name not set on this element is looked up in WorkflowParent, so a value set on an
        /// ancestor is visible to descendants unless a nearer element sets the same name. Setting
        /// writes to this element's own bag.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if(this.propertyBag.TryGet(propertyName, out value))
                {
                    return value;
                }

                return this.WorkflowParent[propertyName];
            }
            set
            {
                this.propertyBag.Set(propertyName, value);
            }
        }

        private readonly PropertyBag propertyBag = new PropertyBag();

        private readonly object referenceCountLock = new object();

        private int referenceCount;

        /// <summary>
        /// Created lazily by the Properties getter.
        /// </summary>
        private PropertyDyanamicAccessor propertyAccessor;

        #region Debugging properties

        public override string ToString()
        {
            int refCount;
            lock(this.referenceCountLock)
            {
                refCount = this.referenceCount;
            }

            return base.ToString() + string.Format(" Ref {0}", refCount);
        }

        /// <summary>
        /// Read under the same lock as the count updates.
        /// </summary>
        public bool IsReferenced
        {
            get
            {
                lock(this.referenceCountLock)
                {
                    return this.referenceCount > 0;
                }
            }
        }

        #endregion Debugging properties

        public object Properties
        {
            get
            {
                if(this.propertyAccessor == null)
                {
                    this.propertyAccessor = new PropertyDyanamicAccessor(this);
                }

                return this.propertyAccessor;
            }
        }

        /// <summary>
        /// Always false: an element derived from this class is never the workflow root.
        /// </summary>
        public bool IsRoot
        {
            get
            {
                return false;
            }
        }

        public override bool Success
        {
            get
            {
                return base.Success;
            }
            set
            {
                base.Success = value;
                // Keeps the bag's Success in step with the element's own.
                this.propertyBag.Success = value;
            }
        }

        protected abstract void OnAllChildrenProcessed();

        void IWorkflowParent.BeginReference(IWorkflowChild child)
        {
            lock(this.referenceCountLock)
            {
                ++this.referenceCount;
            }
        }

        /// <summary>
        /// Returns whether references remain. For example, with two children referenced, the first
        /// EndReference returns true and the second returns false.
        /// </summary>
        bool IWorkflowParent.EndReference(IWorkflowChild child)
        {
            lock(this.referenceCountLock)
            {
                --this.referenceCount;
                return this.referenceCount > 0;
            }
        }

        void IWorkflowParent.OnAllChildrenProcessed()
        {
            this.OnAllChildrenProcessed();
        }

        void IWorkflowParent.OnBeginChildProcessing(IWorkflowChild child, bool success)
        {
            this.OnBeginChildProcessing(child, success);
        }

        void IWorkflowParent.OnEndChildProcessing(IWorkflowChild child, bool success)
        {
            this.OnEndChildProcessing(child, success);
        }

        protected virtual void OnBeginChildProcessing(
            IWorkflowChild child,
            bool success
        )
        {}

        protected override void OnDispose(bool releaseManagedResources)
        {
            // The property bag is disposed only when managed resources are released, and before
            // the base class's own disposal.
            if(releaseManagedResources)
            {
                this.propertyBag.Dispose();
            }

            base.OnDispose(releaseManagedResources);
        }

        protected virtual void OnEndChildProcessing(
            IWorkflowChild child,
            bool success)
        {
            // Success only changes from true to false here. A successful child never restores it,
            // so one failure among many children marks the parent failed.
            if(!success)
            {
                this.Success = false;
            }
        }
    }
}
