/*
 * Carries the owning operation through the AsyncState of each async call so the static callback
 * can find it.
 */
namespace CrawlerLib.Engine.OperationProcessor.Async
{
    using System.Reflection;

    [Obfuscation(Exclude = true)]
    public class AsyncOperationState
    {
        internal AsyncOperationSequenceBase operation;

        internal AsyncOperationState(AsyncOperationSequenceBase operation)
        {
            this.operation = operation;
        }
    }
}
