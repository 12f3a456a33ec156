using System.Dynamic;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides a dynamic accessor for local properties provided by a workflow element
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class PropertyDyanamicAccessor : DynamicObject {
		/// <summary>
		/// The source of the properties
		/// </summary>
		private readonly IWorkflowParent propertySource;

		/// <summary>
		/// Initializes a new instance of class <see cref="PropertyDyanamicAccessor"/>
		/// </summary>
		/// <param name="source">The source of the properties</param>
		public PropertyDyanamicAccessor(IWorkflowParent source) {
			this.propertySource = source;
		}

		/// <summary>
		/// Gets or sets an property with a specific name
		/// </summary>
		/// <param name="propertyName">The name of the property</param>
		/// <returns>The value of the local property</returns>
		public object this[string propertyName] {
			get {
				// The accessor holds no values of its own; every read and write goes to the
				// parent.
				return this.propertySource[propertyName];
			}
			set {
				this.propertySource[propertyName] = value;
			}
		}

		/// <summary>
		/// Provides implementation for get member operations for objects of a derived class.
		/// </summary>
		/// <param name="binder">Provides information about the object that called the dynamic operation. </param>
		/// <param name="result">The result of the dynamic member binding operation</param>
		/// <returns>True if member get accesss succeeded; otherwise false</returns>
		public override bool TryGetMember(GetMemberBinder binder, out object result) {
			// Always returning true means an unknown name yields whatever the parent indexer
			// returns instead of a binder exception.
			result = this.propertySource[binder.Name];
			return true;
		}

		/// <summary>
		/// Provides implementation for set member operations for objects of a derived class.
		/// </summary>
		/// <param name="binder">Provides information about the object that called the dynamic operation. </param>
		/// <param name="value">The value to set to the member.</param>
		/// <returns>True if member set access succeeded; otherwise false</returns>
		public override bool TrySetMember(SetMemberBinder binder, object value) {
			this.propertySource[binder.Name] = value;
			return true;
		}
	}
}
