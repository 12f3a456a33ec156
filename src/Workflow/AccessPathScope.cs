/*
 * Wraps an access path as a reference-counted workflow property and enqueues it in its manager,
 * with the current Success value, at most once. This happens either through an explicit
 * EnqueueInManager call or automatically when the last reference ends.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    using System.Reflection;

    [Obfuscation(Exclude = true)]
    public class AccessPathScope<T> : ReferencedPropertyBase, ISuccessProperty
        where T : AccessPathBase
    {


        private readonly T accessPath;

        private bool isEnqueuedInManager;

        public AccessPathScope(T accessPath)
        {
            // Success starts true, so a scope nobody changes is enqueued as successful.
            this.Success = true;
            this.accessPath = accessPath;
        }



        public T AccessPath
        {
            get
            {
                return this.accessPath;
            }
        }

        public bool Success
        {
            get;
            set;
        }



        public static implicit operator T(AccessPathScope<T> scope)
        {
            return scope.AccessPath;
        }

        public void EnqueueInManager()
        {
            if (!this.accessPath.HasManager)
            {
                throw new InvalidOperationException("Access path has no manager");
            }

            if (this.isEnqueuedInManager)
            {
                throw new InvalidOperationException("Access path already enqueued in manager");
            }

            // Rejects a path that reached its manager by some route other than this scope.
            if (this.accessPath.IsInManager)
            {
                throw new InvalidOperationException("Access path enqueued in manager outside of scope");
            }

            this.isEnqueuedInManager = true;
            this.accessPath.EnqueueInManager(this.Success);
        }

        protected override void OnUnreferenced()
        {
            // Checking HasManager first avoids the throw in EnqueueInManager for paths without a
            // manager; those are left alone.
            if (this.accessPath.HasManager && !this.isEnqueuedInManager)
            {
                this.EnqueueInManager();
            }
        }
    }
}
