using System;
using System.Collections.Generic;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides an container for arbitrary properties with unlimited lifetime
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public sealed class PropertyBag : IDisposable, ISuccessProperty {
		/// <summary>
		/// Holds the inner property values
		/// </summary>
		private Dictionary<string, object> properties;

		/// <summary>
		/// The lock object for property access
		/// </summary>
		private readonly object propertiesLock = new object();

		/// <summary>
		/// Finalizes an instance of the <see cref="PropertyBag"/> class
		/// </summary>
		~PropertyBag() {
			// Reset takes the lock and ends references from the finalizer thread when the bag was
			// never disposed.
			this.Dispose(callFromDispose: false);
		}

		/// <summary>
		/// Disposes contained <see cref="IReferencedProperty"/>-instances, after last using (incremented by begin, decremented by Dispose/EndReference)
		/// and clears the inner property storage.
		/// </summary>
		private void Dispose(bool callFromDispose) {
			// A second Dispose does nothing, so references are never ended twice.
			if (this.IsDisposed) {
				return;
			}

			// Every referenced property gets its EndReference call before the bag is marked
			// disposed.
			Reset();

			this.IsDisposed = true;

			if (callFromDispose) {
				// Only an explicit Dispose suppresses finalization; the finalizer path has no need
				// to.
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="PropertyBag"/> is disposed.
		/// </summary>
		/// <value><c>true</c> if this <see cref="PropertyBag"/> is disposed; otherwise, <c>false</c>.</value>
		public bool IsDisposed { get; private set; }

		/// <summary>
		/// Gets or sets a value indicating whether the execution of a crawler-instance
		/// successfully set all properties contained in the bag.
		/// </summary>
		public bool Success {
			get {
				lock (propertiesLock) {
					// An empty bag, or one that has been reset, counts as successful.
					if (properties == null)
						return true;

					foreach (object o in properties.Values) {
						ISuccessProperty p = o as ISuccessProperty;
						// Values that do not implement ISuccessProperty are ignored; any single
						// failing property makes the whole bag fail.
						if (p != null && !p.Success)
							return false;
					}
					return true;
				}
			}
			set {
				lock (propertiesLock) {
					// On an empty bag this setter does nothing; the value is not remembered for
					// properties added later.
					if (properties == null)
						return;

					foreach (object o in properties.Values) {
						ISuccessProperty p = o as ISuccessProperty;
						if (p != null)
							p.Success = value;
					}
				}
			}
		}

		/// <summary>
		/// Determines whether this instance contains a property.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns><c>true</c> if [contains] [the specified name]; otherwise, <c>false</c>.</returns>
		public bool ContainsProperty(string name) {
			lock (propertiesLock) {
				if (properties != null && properties.ContainsKey(name))
					return true;

				return false;
			}
		}

		/// <summary>
		/// Disposes contained <see cref="IReferencedProperty"/>-instances, after last using (incremented by begin, decremented by Dispose/EndReference)
		/// and clears the inner property storage.
		/// </summary>
		public void Dispose() {
			this.Dispose(true);
		}

		/// <summary>
		/// Gets the value of a certain property
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The value of the specified property if set; otherwise null</returns>
		public object Get(string name) {
			object value;
			if (TryGet(name, out value)) {
				return value;
			}
			return null;
		}

		/// <summary>
		/// Resets the specified static properties.
		/// </summary>
		public void Reset() {
			lock (propertiesLock) {
				if (properties == null)
					return;
				foreach (object o in properties.Values) {
					IReferencedProperty ip = o as IReferencedProperty;
					if (ip != null) {
						// Each stored referenced property is released exactly once here, matching
						// the BeginReference call made in Set.
						ip.EndReference();
					}
				}
				// The storage is dropped rather than cleared; the next Set recreates it, so the
				// bag stays usable after Reset.
				properties = null;
			}
		}

		/// <summary>
		/// Sets the specified shared property by name
		/// </summary>
		/// <param name="name">The name of the property</param>
		/// <param name="value">The value of the property</param>
		public void Set(string name, object value) {
			lock (propertiesLock) {
				// Storage is created lazily; Set after Dispose revives it, and the new entries are
				// not released unless Reset or Dispose is called again.
				if (properties == null) {
					properties = new Dictionary<string, object>();
				}
				IReferencedProperty ip = value as IReferencedProperty;
				if (ip != null) {
					// The new value is referenced before the old one is released. If the same
					// instance is set again, its count therefore never reaches zero in between.
					ip.BeginReference();
				}
				object original;
				if (properties.TryGetValue(name, out original)) {
					IReferencedProperty i = original as IReferencedProperty;
					if (i != null) {
						i.EndReference();
					}
				}
				// Replacing an entry keeps the reference counts balanced; a null value is stored
				// as an ordinary entry.
				properties[name] = value;
			}
		}

		/// <summary>
		/// Retrieves the the value of a certain property. Returns true if the property is set; otherwise false
		/// </summary>
		/// <param name="name">The name of the property</param>
		/// <param name="value">The value of the property</param>
		/// <returns>True if the property is set; otherwise false</returns>
		public bool TryGet(string name, out object value) {
			lock (propertiesLock) {
				if (properties == null) {
					value = null;
					// A missing storage behaves like a missing key.
					return false;
				}
				return properties.TryGetValue(name, out value);
			}
		}
	}
}
