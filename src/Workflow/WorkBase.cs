using System;
using System.Threading;
using System.Threading.Tasks;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides the base functionallity to execute work on TPL-tasks
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public abstract class WorkBase : WorkflowChildBase, IProcessableWorkflowChild, ISuccessProperty {
		/// <summary>
		/// The cancellation token source for this workflow element
		/// </summary>
		internal CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		/// Initializes new instance of class <see cref="WorkBase"/> 
		/// </summary>
		/// <param name="config">The behavior of the element</param>
		protected WorkBase(WorkConfigBase config) : base() {
			// Config and ProcessingInfo are set before a derived constructor creates its task, and
			// that task reads CancellationToken from the base.
			this.Config = config;
			this.ProcessingInfo = new WorkProcessingInfo();
		}

		/// <summary>
		/// Cancels the execution of the workflow element
		/// </summary>
		void IProcessableWorkflowChild.Abort() {
			// This only signals the token. A task that has already started stops only if its own
			// code observes the token.
			cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Processes the execution result of the task, called by task scheduling engine
		/// </summary>
		void IProcessableWorkflowChild.Process() {
			OnProcess();
		}

		/// <summary>
		/// Gets the cancellation token of the workflow element
		/// </summary>
		/// <value>The cancellation token</value>
		public CancellationToken CancellationToken {
			get {
				return cancellationTokenSource.Token;
			}
		}

		/// <summary>
		/// Gets the config that has been set when this workflow element has been initialized
		/// </summary>
		/// <value>Behavior configuration</value>
		public WorkConfigBase Config { get; private set; }

		/// <summary>
		/// Gets an object that holds further information about the execution of this workflow element.
		/// </summary>
		/// <value>The <see cref="WorkProcessingInfo"/> that represents the processing information</value>
		public WorkProcessingInfo ProcessingInfo { get; private set; }

		/// <summary>
		/// Gets the task object which executes the work
		/// </summary>
		/// <value>The TPL task</value>
		public Task TPLTask { get; private set; }

		/// <summary>
		/// Processes the execution result of the work
		/// must be implemented in derived classes
		/// </summary>
		protected abstract void OnProcess();

		/// <summary>
		/// Retrieves the <see cref="ProcessingInfoBase"/> 
		/// </summary>
		/// <returns>The <see cref="ProcessingInfoBase"/> of this workflow element</returns>
		protected override ProcessingInfoBase GetProcessingInfo() {
			return this.ProcessingInfo;
		}

		/// <summary>
		/// Sets the tpl task which is associated with this workflow element
		/// </summary>
		/// <param name="tplTask"></param>
		protected void SetTPLTask(Task tplTask) {
			this.TPLTask = tplTask;
		}

		/// <summary>
		/// Starts the execution of the workflow element
		/// </summary>
		protected override void StartWork() {
			// The continuation is attached before the task starts, so completion is never missed.
			// ExecuteSynchronously runs it on the thread that completes the task.
			TPLTask.ContinueWith(TaskContinuation, TaskContinuationOptions.ExecuteSynchronously);
			// A task handed in from outside may already be running or finished. Start is only
			// valid on a task that is still in the Created state.
			if (TPLTask.Status == TaskStatus.Created) {
				TPLTask.Start();
			}
		}

		/// <summary>
		/// This is the continuation of the task which is associated with this work.
		/// The task'S result will be converted into the workflow element's ProcessingInfo
		/// </summary>
		/// <param name="task">The completed task</param>
		private void TaskContinuation(Task task) {
			// Without an owning task or engine, the result is not recorded and the element is not
			// queued for processing.
			if (Task == null || Task.Engine == null) {
				return;
			}
			// Only Faulted and Canceled are written here. On RanToCompletion, ProcessingInfo is
			// left as it was.
			switch (TPLTask.Status) {
				case TaskStatus.Faulted:
					ProcessingInfo.Success = false;
					if (TPLTask.Exception != null) {
						var aggregateException = TPLTask.Exception;
						if (aggregateException != null) {
							//Resolve AggregateException and set the original exception into WorkProcessingInfo
							//so the said exception gets serialized, too
							if (aggregateException.InnerExceptions.Count == 1) {
								// A single inner exception is unwrapped, so the recorded exception
								// is the one the work actually threw rather than the aggregate
								// wrapper.
								ProcessingInfo.Exception = new ExceptionInfo(aggregateException.InnerException);
							}
							else {
								ProcessingInfo.Exception = new ExceptionInfo(aggregateException);
							}
						}
					}
					break;
				case TaskStatus.Canceled:
					ProcessingInfo.Success = false;
					// A cancelled task carries no exception of its own, so one is synthesized to
					// keep Exception non-null for failed results.
					ProcessingInfo.Exception = new ExceptionInfo(new OperationCanceledException());
					break;
			}

			// Callbacks and awaiter resumption happen later in OnProcess, which the engine invokes
			// after this registration, and not on the task's thread.
			this.Task.RegisterWorkflowChildForProcessing(this);
		}

		/// <summary>
		/// the workflow element processor which will handle this workflow element
		/// </summary>
		private static readonly int workflowProcessorIndex = CrawlerEngine.RegisterOperationProcessor(typeof(CrawlerLib.Engine.OperationProcessor.Async.AsyncOperationProcessor));
	}
}
