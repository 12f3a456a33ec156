/*
 * Cost made of a count of units. It compares only with other OperationCostUnits, by count, and its
 * arithmetic overrides change this instance in place. Clone copies both the name and the count.
 */
using System;
using System.Runtime.Serialization;

namespace CrawlerLib.Engine.OperationCost {
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class OperationCostUnits: OperationCostBase, IComparable<OperationCostUnits> {
		[DataMember]
		private long units;

		public long Units {
			get { return this.units; }
		}

		public OperationCostUnits() {
		}

		public OperationCostUnits(long units)
			: this(null, units) {
		}

		public OperationCostUnits(string name)
			: base(name) {
		}

		public OperationCostUnits(string name, long units)
			: base(name) {
			// A negative count is refused here; the name-only and parameterless constructors leave
			// units at 0.
			if (units < 0) {
				throw new ArgumentOutOfRangeException("units", units, "Negative units are not allowed");
			}
			this.units = units;
		}

		public override Object Clone() {
			// Assigns the field directly, so the copy takes the count without passing through the
			// range check.
			return new OperationCostUnits(this.Name) { units = this.units };
		}

		public override int CompareTo(IOperationCost other) {
			if (other == null) {
				throw new ArgumentNullException("other");
			}
			OperationCostUnits uother = other as OperationCostUnits;
			if (uother == null) {
				// Comparing against a different cost type throws rather than returning an order.
				throw new ArgumentException("Wrong type", "other");
			}
			return this.CompareTo(uother);
		}

		public virtual int CompareTo(OperationCostUnits other) {
			if (other == null) {
				throw new ArgumentNullException("other");
			}
			return this.Units.CompareTo(other.Units);
		}

		public override string ToString() {
			return base.ToString() + this.units;
		}

		protected override void Add(IOperationCost cost) {
			// A cost of another type fails the cast with InvalidCastException.
			this.units += ((OperationCostUnits)cost).units;
		}

		protected override void Divide(long factor) {
			// Integer division truncates toward zero, for example 7 units divided by 2 gives 3,
			// and a factor of 0 throws.
			this.units /= factor;
		}

		protected override void Multiply(long factor) {
			this.units *= factor;
		}

		protected override void Sub(IOperationCost cost) {
			this.units -= ((OperationCostUnits)cost).units;
		}
	}
}
