/*
 * Contracts linking workflow children to their parents. A child carries Success, processing info,
 * a task, a parent limit and its index, can be marked successful or failed, and holds a reference
 * on its parent through BeginParentReference and EndParentReference. A parent is told when each
 * child begins and ends processing and when all children are processed; Retry uses these hooks to
 * decide whether to restart its work. Parents also expose named values through a string indexer.
 */
using CrawlerLib.Engine.Limiter;
using CrawlerLib.Engine.OperationCost;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace CrawlerLib.Engine.Workflow
{
    [Obfuscation(Exclude = true)]
    public interface IProcessableWorkflowChild : IWorkflowChild, IDisposable, ISuccessProperty
    {
        void Abort();
        void Process();
    }

    [Obfuscation(Exclude = true)]
    public interface IReferencedProperty : IDisposable
    {
        void BeginReference();
        void EndReference();
    }

    [Obfuscation(Exclude = true)]
    public interface ISuccessProperty
    {
        bool Success { get; set; }
    }

    [Obfuscation(Exclude = true)]
    public interface IWorkflowChild : IDisposable, ISuccessProperty
    {
        bool IsDisposed { get; }
        bool IsParentReferenced { get; set; }
        ProcessingInfoBase ProcessingInfo { get; }
        Limit ParentLimit { get; }
        TaskBase Task { get; }
        IWorkflowParent WorkflowParent { get; }
        int WorkflowIndex { get; }

        void BeginParentReference();
        bool EndParentReference();
        IOperationCostAggregator GetCostAggregator();
        void MarkFailed(Exception e);
        void MarkSuccessful();
        void SetParentLimit(Limit limit);
        void SetWorkflowIndex(int index);
        void SetWorkflowParent(IWorkflowParent parent);
        void StartWork();
    }

    [Obfuscation(Exclude = true)]
    public interface IWorkflowParent
    {
        object this[string propertyName] { get; set; }

        bool IsReferenced { get; }
        bool IsRoot { get; }

        void BeginReference(IWorkflowChild child);
        bool EndReference(IWorkflowChild child);
        void OnAllChildrenProcessed();
        void OnBeginChildProcessing(IWorkflowChild child, bool success);
        void OnEndChildProcessing(IWorkflowChild child, bool success);

        object Properties { get; }
    }
}
