using System;
using System.Threading.Tasks;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Represents work on taskes
	/// </summary>
	/// <typeparam name="TResult">Type of result</typeparam>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class Work<TResult> : WorkBase, IProcessableWorkflowChild, ISuccessProperty {
		/// <summary>
		/// The cr-lib awaiter instance which will be called while await processing
		/// </summary>
		private WorkflowElementAwaiter<Work<TResult>> awaiter;

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="task">The TPL task to execute</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(Task<TResult> task, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig<TResult> {AwaitProcessing = awaitProcessing}) {
			// The task is used as given. If it was created without this element's token, Abort
			// does not cancel it.
			base.SetTPLTask(tplTask: task);
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(Func<TResult> function, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig<TResult> {AwaitProcessing = awaitProcessing}) {
			base.SetTPLTask(new Task<TResult>(function: function, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="creationOptions">TPL task creation options</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(Func<TResult> function, TaskCreationOptions creationOptions, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig<TResult> {AwaitProcessing = awaitProcessing}) {
			base.SetTPLTask(new Task<TResult>(function: function, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="state">The state object which will be given to the function parameter</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(Func<object, TResult> function, object state, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig<TResult> {AwaitProcessing = awaitProcessing}) {
			base.SetTPLTask(new Task<TResult>(function: function, state: state, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="state">The state object which will be given to the function parameter</param>
		/// <param name="creationOptions">TPL task creation options</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(Func<object, TResult> function, object state, TaskCreationOptions creationOptions, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig<TResult> {AwaitProcessing = awaitProcessing}) {
			base.SetTPLTask(new Task<TResult>(function: function, state: state, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="config">The behavior of the element</param>
		public Work(Func<TResult> function, WorkConfig<TResult> config) : base(config) {
			base.SetTPLTask(new Task<TResult>(function: function, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="creationOptions">TPL task creation options</param>
		/// <param name="config">The behavior of the element</param>
		public Work(Func<TResult> function, TaskCreationOptions creationOptions, WorkConfig<TResult> config) : base(config) {
			base.SetTPLTask(new Task<TResult>(function: function, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="state">The state object which will be given to the function parameter</param>
		/// <param name="config">The behavior of the element</param>
		public Work(Func<object, TResult> function, object state, WorkConfig<TResult> config) : base(config) {
			base.SetTPLTask(new Task<TResult>(function: function, state: state, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="function">The work to execute</param>
		/// <param name="state">The state object which will be given to the function parameter</param>
		/// <param name="creationOptions">TPL task creation options</param>
		/// <param name="config">The behavior of the element</param>
		public Work(Func<object, TResult> function, object state, TaskCreationOptions creationOptions, WorkConfig<TResult> config) : base(config) {
			base.SetTPLTask(new Task<TResult>(function: function, state: state, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Cancels the execution of the workflow element
		/// </summary>
		void IProcessableWorkflowChild.Abort() {
			// This re-implements Abort for this type with the same behavior as the base: it only
			// signals the token.
			cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Gets the <see cref="Workflow.WorkConfig{TResult}"/> specified in the constructor.
		/// </summary>
		/// <value>The <see cref="Workflow.WorkConfig{TResult}"/> specified in the constructor.</value>
		public new WorkConfig<TResult> Config {
			get {
				// This cast is valid because every constructor passes a WorkConfig<TResult> to the
				// base.
				return (WorkConfig<TResult>) base.Config;
			}
		}

		/// <summary>
		/// Gets an awaiter for the workflow element. To be called by C# compiler only.
		/// </summary>
		/// <returns>An new awaiter for this workflow element</returns>
		public WorkflowElementAwaiter<Work<TResult>> GetAwaiter() {
			// Awaiting a second time throws, because only one continuation can be resumed.
			if (awaiter != null) {
				throw new InvalidOperationException("awaitable workflow element has been awaited already. Don't await it multiple times, create a new one.");
			}
			awaiter = new WorkflowElementAwaiter<Work<TResult>>();
			return awaiter;
		}

		/// <summary>
		/// Retrieves the result of the work
		/// </summary>
		/// <value>Execution result</value>
		public TResult Result {
			get {
				// Task<TResult>.Result blocks until the task completes and rethrows a fault
				// wrapped in an AggregateException, so read it only after Success is true.
				return TPLTask.Result;
			}
		}

		/// <summary>
		/// Represents the actual TPL task for easier access
		/// </summary>
		/// <value>The TPL task</value>
		public new Task<TResult> TPLTask {
			get {
				// This cast is valid because every constructor stores a Task<TResult>.
				return (Task<TResult>) base.TPLTask;
			}
		}

		/// <summary>
		/// Processes the execution result of the work
		/// must be implemented in derived classes
		/// </summary>
		protected override void OnProcess() {
			// Do not execute awaiter NOW. It cannot be ensured that the results
			// (assigned to the Task in the awaited Work) are atomically assigned to the instance of the Work.
			if (Success) {
				// Successful runs first, then Finally, then resumption, so callbacks see the
				// result before the awaiting code does.
				if (Config.Successful != null)
					Config.Successful(this);
				if (Config.Finally != null)
					Config.Finally(this);

				if (awaiter != null) {
					// Resume only if it is desired by the awaiter.
					if (Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Success)) {
						awaiter.ExecuteContinuation(this);
					}
				}
			}
			else {
				// Reading Result inside Failed or Finally rethrows the task's fault.
				if (Config.Failed != null)
					Config.Failed(this);
				if (Config.Finally != null)
					Config.Finally(this);

				if (awaiter != null) {
					// Resume only if it is desired by the awaiter.
					if (Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Failed)) {
						awaiter.ExecuteContinuation(this);
					}
				}
			}
		}
	}
}
