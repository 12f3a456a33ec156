using System;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides an base type for concrete implementions of an unreliant access path
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class AccessPathBase {
		/// <summary>
		/// The manager which provides this instance
		/// </summary>
		private AccessPathManager manager;

		/// <summary>
		/// Initializes an new instance of class <see cref="AccessPathBase"/>
		/// </summary>
		/// <param name="address">The address that identifies this access path</param>
		protected AccessPathBase(AccessPathAddressBase address) {
			// The address is shared, not copied, so LastUse and LastSuccess updates are visible
			// through every path created from it.
			this.Address = address;
		}

		/// <summary>
		/// The finalizer of the <see cref="AccessPathBase"/> class
		/// </summary>
		~AccessPathBase() {
			// A managed path collected without first being returned to its manager is given back
			// as failed; an exception here would end the process.
			if (HasManager && !IsInManager)
				manager.EnqueueAccessPath(this, false);
		}

		/// <summary>
		/// Gets the <see cref="AccessPathAddressBase"/> that has been specified on the creation of this instance
		/// </summary>
		/// <value>The address</value>
		public AccessPathAddressBase Address { get; private set; }

		/// <summary>
		/// Gets the manager that created this object
		/// </summary>
		/// <value>The access path manager</value>
		internal AccessPathManager Manager {
			get {
				return this.manager;
			}
			set {
				// The manager can be set only once. Assigning the same instance again does
				// nothing, and assigning a different one throws.
				if (manager != null) {
					if (!ReferenceEquals(manager, value)) {
						throw new InvalidOperationException("UnreliableAccessPath has already a different manager");
					}
					return;
				}
				manager = value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this access path has an specific manager
		/// </summary>
		/// <value>true if this access path has a manager; otherwise false</value>
		public bool HasManager {
			get {
				return manager != null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the access path is alive again after <see cref="EnqueueInManager"/> has been called
		/// </summary>
		/// <value>true if this access path is back in manager; otherwise false</value>
		public bool IsInManager { get; internal set; }

		/// <summary>
		/// Makes this access path available again after use
		/// </summary>
		/// <param name="success">True if this access path can be considered a successfull one; otherwise false</param>
		public void EnqueueInManager(bool success) {
			// Only paths handed out by a manager can be returned; others throw here.
			if (!HasManager)
				throw new InvalidOperationException("Access Path has no manager, can't enqueue");
			manager.EnqueueAccessPath(this, success);
		}

		/// <summary>
		/// This value will be set by <see cref="AccessPathManager"/> to provide an optimized management of identical addresses
		/// </summary>
		internal int managerQueueIndex = -1;
	}
}
