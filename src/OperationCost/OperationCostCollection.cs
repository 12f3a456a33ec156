/*
 * Holds at most one cost per key and treats the whole set as a vector of amounts. Adding a cost
 * whose key already exists merges it into that entry; otherwise a clone is stored. The operators
 * work on clones, while Add, Remove, Multiply, Divide, Min, Max and Set change this instance in
 * place under one lock. The limiter code uses a collection as a budget: IsChargeableWith and
 * TryCharge compare requested amounts key by key, and Remove subtracts them, rolling back if a key
 * is missing. The data contract serialises the entries as a list and rebuilds the dictionary and
 * the lock on load.
 */
namespace CrawlerLib.Engine.OperationCost
{
    #region Using Directives

    using CrawlerLib.Engine.Workflow;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;

    #endregion Using Directives

    /**************************************************************************/

    [Obfuscation(Exclude = true)]
    [DataContract]
    public class OperationCostCollection : ICollection<IOperationCost>, ICloneable
    {
        #region Private-Members

        /// <summary>
        /// The stored objects belong to this collection and are changed in place by the arithmetic
        /// methods.
        /// </summary>
        private Dictionary<OperationCostKey, IOperationCost> operationCosts =
          new Dictionary<OperationCostKey, IOperationCost>();

        /// <summary>
        /// Not readonly because deserialisation must replace it: DataContractSerializer skips field
        /// initialisers, so the serialised property's setter creates a new lock.
        /// </summary>
        private object operationCostsLock = new object();

        #endregion Private-Members

        #region Indexers

        public IOperationCost this[OperationCostKey key]
        {
            get { return this.Get(key); }
            // The setter requires the key to match value.Key, then replaces the entry with value
            // itself rather than a copy.
            set
            {
                if (key.CompareTo(value.Key) != 0)
                {
                    throw new ArgumentException("key is not equal to value.Key");
                }

                this.Set(value);
            }
        }

        #endregion Indexers

        #region Constructors

        public OperationCostCollection()
        {
        }

        public OperationCostCollection(IEnumerable<IOperationCost> costs)
        {
            this.Add(costs);
        }

        #endregion Constructors

        #region Public-Properties

        public int Count
        {
            get
            {
                lock (this.operationCostsLock)
                {
                    return this.operationCosts.Count;
                }
            }
        }

        /// <summary>
        /// Checked by every mutating method; Remove(IOperationCost) reaches the check through the
        /// list overload.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Serialised as a snapshot list. On load, the setter rebuilds the lock and the dictionary,
        /// and Add merges any duplicate keys.
        /// </summary>
        [DataMember]
        private IList<IOperationCost> OperationCostsDataMember
        {
            get { return this.Values; }
            set
            {
                this.operationCostsLock = new object();
                this.operationCosts = new Dictionary<OperationCostKey, IOperationCost>();

                this.Add(value);
            }
        }

        #endregion Public-Properties

        #region Self Members

        /// <summary>
        /// Each operator works on a clone of the left operand, so neither operand changes. Example:
        /// {A, B} + {B, C} gives a new collection with A, the merged B, and C.
        /// </summary>
        public static OperationCostCollection operator +(OperationCostCollection op1, OperationCostCollection op2)
        {
            var result = op1.Clone();
            result.Add(op2);

            return result;
        }

        public static OperationCostCollection operator /(OperationCostCollection op1, long op2)
        {
            var result = op1.Clone();
            result.Divide(op2);

            return result;
        }

        public static OperationCostCollection operator *(OperationCostCollection op1, long op2)
        {
            var result = op1.Clone();
            result.Multiply(op2);

            return result;
        }

        public static OperationCostCollection operator *(long op1, OperationCostCollection op2)
        {
            return op2 * op1;
        }

        /// <summary>
        /// Throws KeyNotFoundException when op2 holds a key that op1 lacks.
        /// </summary>
        public static OperationCostCollection operator -(OperationCostCollection op1, OperationCostCollection op2)
        {
            var result = op1.Clone();
            result.Remove(op2);

            return result;
        }

        /// <summary>
        /// Wraps the single cost and reuses the list overload, which repeats the read-only check.
        /// </summary>
        public void Add(IOperationCost cost)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            this.Add(new IOperationCost[] { cost });
        }

        /// <summary>
        /// New keys get a clone, so later changes to the caller's cost do not leak in; existing
        /// entries absorb the cost through their own Add.
        /// </summary>
        public void Add(IEnumerable<IOperationCost> costs)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            lock (this.operationCostsLock)
            {
                foreach (var cost in costs)
                {
                    IOperationCost c;
                    if (!this.operationCosts.TryGetValue(cost.Key, out c))
                    {
                        this.operationCosts.Add(cost.Key, (IOperationCost)cost.Clone());
                    }
                    else
                    {
                        c.Add(cost);
                    }
                }
            }
        }

        public void Clear()
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            lock (this.operationCostsLock)
            {
                this.operationCosts.Clear();
            }
        }

        /// <summary>
        /// Deep copy: each entry is cloned, and Add clones it again on insert. The copy is not
        /// read-only even when this collection is.
        /// </summary>
        public virtual OperationCostCollection Clone()
        {
            var clone = new OperationCostCollection();

            lock (this.operationCostsLock)
            {
                foreach (var cost in this.operationCosts.Values)
                {
                    clone.Add((IOperationCost)cost.Clone());
                }
            }

            return clone;
        }

        /// <summary>
        /// Matches by key only, not by amount.
        /// </summary>
        public bool Contains(IOperationCost item)
        {
            lock (this.operationCostsLock)
            {
                return this.operationCosts.ContainsKey(item.Key);
            }
        }

        /// <summary>
        /// The key is built from TCost and the name.
        /// </summary>
        public bool Contains<TCost>(string name = "")
        {
            return this.ContainsKey(new OperationCostKey(name, typeof(TCost)));
        }

        public bool ContainsKey(OperationCostKey key)
        {
            lock (this.operationCostsLock)
            {
                return this.operationCosts.ContainsKey(key);
            }
        }

        /// <summary>
        /// Copies the live entries rather than clones, and stops silently when the array is full
        /// instead of throwing.
        /// </summary>
        public void CopyTo(IOperationCost[] array, int arrayIndex)
        {
            if (array.Rank > 1)
            {
                throw new ArgumentException("Dimension of array must be 1, but is: " + array.Rank, "array");
            }

            lock (this.operationCostsLock)
            {
                foreach (var cost in this.operationCosts.Values)
                {
                    if (arrayIndex >= array.Length)
                    {
                        break;
                    }

                    array[arrayIndex] = cost;
                    ++arrayIndex;
                }
            }
        }

        public void Divide(long factor)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            // Each entry is the live object, so it is changed with the lock held.
            lock (this.operationCostsLock)
            {
                // Enumerates a snapshot taken from Values; the nested lock in GetEnumerator is
                // taken by the same thread, and Monitor locks are reentrant, so it does not
                // deadlock.
                foreach (var cost in this)
                {
                    cost.Divide(factor);
                }
            }
        }

        public TCost Get<TCost>(string name = "")
        {
            return (TCost)this.Get(new OperationCostKey(name, typeof(TCost)));
        }

        /// <summary>
        /// Returns the stored object itself, and throws KeyNotFoundException for a missing key.
        /// </summary>
        public IOperationCost Get(OperationCostKey key)
        {
            lock (this.operationCostsLock)
            {
                return this.operationCosts[key];
            }
        }

        /// <summary>
        /// Fails on the first missing key with KeyNotFoundException, so no partial list is
        /// returned.
        /// </summary>
        public IList<IOperationCost> Get(IEnumerable<OperationCostKey> keys)
        {
            lock (this.operationCostsLock)
            {
                var costs = new List<IOperationCost>();

                foreach (var key in keys)
                {
                    costs.Add(this.operationCosts[key]);
                }

                return costs;
            }
        }

        /// <summary>
        /// Enumerates a copy taken under the lock, so the collection can change during enumeration
        /// without breaking it.
        /// </summary>
        public IEnumerator<IOperationCost> GetEnumerator()
        {
            lock (this.operationCostsLock)
            {
                return this.Values.GetEnumerator();
            }
        }

        /// <summary>
        /// With checkOnlyAvailable true, keys this collection lacks are ignored; with false, any
        /// such key makes the check fail.
        /// </summary>
        public bool IsChargeableWith(IEnumerable<IOperationCost> costs, bool checkOnlyAvailable = false)
        {
            lock (this.operationCostsLock)
            {
                return this.CheckIsChargeableWithInternal(costs, checkOnlyAvailable);
            }
        }

        /// <summary>
        /// Raises only existing entries, by storing the other cost object itself. Example: this
        /// holds A and B, and other holds a larger B and a C, so only B is replaced and C is
        /// ignored.
        /// </summary>
        public void Max(OperationCostCollection other)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            lock (this.operationCostsLock)
            {
                foreach (var otherCost in other)
                {
                    IOperationCost current;
                    if (this.operationCosts.TryGetValue(otherCost.Key, out current)
                      && current.CompareTo(otherCost) < 0)
                    {
                        this.Set(otherCost);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of Max: existing entries that are larger are replaced by the other object itself,
        /// and keys found only in other are ignored.
        /// </summary>
        public void Min(OperationCostCollection other)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            lock (this.operationCostsLock)
            {
                foreach (var otherCost in other)
                {
                    IOperationCost current;
                    if (this.operationCosts.TryGetValue(otherCost.Key, out current)
                      && current.CompareTo(otherCost) > 0)
                    {
                        this.Set(otherCost);
                    }
                }
            }
        }

        public void Multiply(long factor)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            lock (this.operationCostsLock)
            {
                foreach (var cost in this)
                {
                    cost.Multiply(factor);
                }
            }
        }

        /// <summary>
        /// Reports true whenever it returns; a missing key throws from the list overload instead.
        /// </summary>
        public bool Remove(IOperationCost cost)
        {
            this.Remove(new IOperationCost[] { cost });

            return true;
        }

        /// <summary>
        /// Subtracts each cost from its entry. A missing key is skipped when chargeOnlyAvailable is
        /// set; otherwise it throws, after every subtraction made so far has been added back, so
        /// the collection is left as it was.
        /// </summary>
        public void Remove(IEnumerable<IOperationCost> costs, bool chargeOnlyAvailable = false)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            lock (this.operationCostsLock)
            {
                List<IOperationCost> removedCosts = new List<IOperationCost>();

                try
                {
                    foreach (var removeCost in costs)
                    {
                        IOperationCost cost;
                        if (this.operationCosts.TryGetValue(removeCost.Key, out cost))
                        {
                            cost.Sub(removeCost);

                            removedCosts.Add(removeCost);
                        }
                        else if (!chargeOnlyAvailable)
                        {
                            throw new KeyNotFoundException("Cost key not found: " + removeCost.Key);
                        }
                    }
                }
                catch (Exception)
                {
                    foreach (var removedCost in removedCosts)
                    {
                        this.operationCosts[removedCost.Key].Add(removedCost);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Stores the object itself under its key, replacing any previous entry.
        /// </summary>
        public void Set(IOperationCost cost)
        {
            if (this.IsReadOnly) { throw new InvalidOperationException("Collection is read only"); }

            lock (this.operationCostsLock)
            {
                this.operationCosts[cost.Key] = cost;
            }
        }

        /// <summary>
        /// The input is materialised once, so the same items are both checked and removed; check
        /// and removal share one lock, so no other thread can spend in between.
        /// </summary>
        public bool TryCharge(IEnumerable<IOperationCost> costsEnum, bool chargeOnlyAvailable = false)
        {
            var costs = costsEnum.ToList();

            lock (this.operationCostsLock)
            {
                if (!this.CheckIsChargeableWithInternal(costs, chargeOnlyAvailable))
                {
                    return false;
                }

                this.Remove(costs, chargeOnlyAvailable);

                return true;
            }
        }

        /// <summary>
        /// Returns a new list on each call; its elements are the live entries.
        /// </summary>
        public IList<IOperationCost> Values
        {
            get
            {
                lock (this.operationCostsLock)
                {
                    return new List<IOperationCost>(this.operationCosts.Values);
                }
            }
        }

        #endregion Self Members

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion ICloneable Members

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion IEnumerable Members

        #region Private-Methods

        /// <summary>
        /// Callers must hold operationCostsLock. Costs with the same key in the input are added
        /// together before they are compared against their entry; a collection holds each key
        /// once already, so it is used as it is.
        /// </summary>
        private bool CheckIsChargeableWithInternal(IEnumerable<IOperationCost> costs, bool checkOnlyAvailable)
        {
            // Example: input A:2 and A:3 becomes A:5 before comparing, so two requests that would
            // each fit alone can still fail together.
            costs = costs as OperationCostCollection ?? new OperationCostCollection(costs);
            foreach (var costsToCheck in costs)
            {
                IOperationCost availableCosts;

                if (this.operationCosts.TryGetValue(costsToCheck.Key, out availableCosts))
                {
                    // The available amount must be at least the requested amount; an equal amount
                    // counts as chargeable.
                    if (availableCosts.CompareTo(costsToCheck) >= 0)
                    {
                        continue;
                    }

                    return false;
                }
                else if (checkOnlyAvailable)
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        #endregion Private-Methods
    }
}
