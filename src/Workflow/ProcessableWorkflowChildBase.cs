/*
 * Base for workflow children that can be processed or aborted from outside. The explicit
 * IProcessableWorkflowChild methods forward to protected abstract Abort and Process, which
 * subclasses implement.
 */
namespace CrawlerLib.Engine.Workflow
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public abstract class ProcessableWorkflowChildBase : WorkflowChildBase,
        IProcessableWorkflowChild
    {
        protected abstract void Abort();

        protected abstract void Process();

        void IProcessableWorkflowChild.Abort()
        {
            this.Abort();
        }

        void IProcessableWorkflowChild.Process()
        {
            this.Process();
        }
    }
}
