/*
 * Identifies an operation cost by a name plus a type. It orders keys by name and then by the
 * type's full name, and Equals and GetHashCode use those same two fields, so equal keys hash alike
 * in both sorted and hashed collections.
 */
using System;
using System.Runtime.Serialization;

namespace CrawlerLib.Engine.OperationCost {
	[System.Reflection.Obfuscation(Exclude = true)]
	public class OperationCostKey: IComparable<OperationCostKey> {
		[DataMember]
		private string name;

		[DataMember]
		private Type type;

		public OperationCostKey(string name, Type type) {
			this.name = name;
			this.type = type;
		}

		public string Name {
			get { return this.name; }
		}

		int IComparable<OperationCostKey>.CompareTo(OperationCostKey other) {
			return this.CompareTo(other);
		}

		public int CompareTo(OperationCostKey other) {
			// string.CompareTo is culture-sensitive, and the type's short name plays no part, only
			// its FullName.
			int r = this.name.CompareTo(other.name);
			if (r != 0) return r;

			return this.type.FullName.CompareTo(other.type.FullName);
		}

		public override bool Equals(Object obj) {
			OperationCostKey o = obj as OperationCostKey;
			if (o == null) return false;

			return (this.CompareTo(o) == 0);
		}

		public override int GetHashCode() {
			return (this.name.GetHashCode() ^ this.type.FullName.GetHashCode());
		}

		public override string ToString() {
			// Shows the short type name, so two keys with the same short name in different
			// namespaces print alike.
			return "Key: " + this.type.Name + " [" + this.Name + "]";
		}
	}
}
