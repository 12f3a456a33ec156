using System;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides an awaitable object for CR-lib's workflow elements
	/// </summary>
	/// <typeparam name="TWorkflowElement">The workflow element type</typeparam>
	[System.Reflection.Obfuscation(Exclude = true)]
	[HostProtection(Synchronization = true, ExternalThreading = true)]
	public class WorkflowElementAwaiter<TWorkflowElement> : ICriticalNotifyCompletion {
		/// <summary>
		/// The continuation delegate provided by CLR
		/// </summary>
		private Action continuation;

		/// <summary>
		/// The result value of the workflow element
		/// </summary>
		private TWorkflowElement result;

		/// <summary>
		/// Gets a value indicating whether the awaited workflow element has been finished executing yet.
		/// </summary>
		public bool IsCompleted {
			get {
				// Always reporting false forces the compiler to call OnCompleted, so the engine's
				// OnProcess decides whether and when the await resumes.
				return false; //always do the following steps to ensure the success state will match the awaiter setting
			}
		}

		/// <summary>
		/// Can be called by CR-lib to continue the execution after the await statement.
		/// Should only be called by CR-lib
		/// </summary>
		public void ExecuteContinuation(TWorkflowElement result) {
			// The result must be stored before the continuation runs, because the continuation
			// calls GetResult straight away.
			this.result = result;
			// This throws if no continuation was ever registered, so it must be called only after
			// the compiler has called OnCompleted.
			continuation();
		}

		/// <summary>
		/// Retrieves the result of the awaited workflow element
		/// </summary>
		/// <returns>The result of the executed workflow element</returns>
		public TWorkflowElement GetResult() {
			return result;
		}

		/// <summary>
		/// Schedules the continuation action after the await statement
		/// </summary>
		/// <param name="continuation">The continuation delegate</param>
		public void OnCompleted(Action continuation) {
			// Only one continuation is kept; a second registration replaces the first.
			this.continuation = continuation;
		}

		/// <summary>
		/// Schedules the continuation action after the await statement
		/// </summary>
		/// <param name="continuation">The continuation delegate</param>
		public void UnsafeOnCompleted(Action continuation) {
			// This behaves the same as OnCompleted; no execution context is captured in either
			// case.
			this.continuation = continuation;
		}
	}
}
