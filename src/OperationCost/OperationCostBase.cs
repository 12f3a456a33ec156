/*
 * Base for a single named operation cost that can be added, subtracted, scaled and compared with
 * another cost. Its Key combines the name with a type, and collections use that key to merge costs
 * of the same kind. Subclasses supply the arithmetic, the comparison and the clone.
 */
namespace CrawlerLib.Engine.OperationCost
{
    #region Using Directives

    using CrawlerLib.Engine.Workflow;
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;

    #endregion Using Directives

    /**************************************************************************/

    [Obfuscation(Exclude = true)]
    [DataContract]
    public abstract class OperationCostBase : IOperationCost
    {
        #region Private-Members

        /// <summary>
        /// Serialised through the data contract; a null or whitespace name is stored as an empty
        /// string, so all such names give the same key name.
        /// </summary>
        [DataMember]
        private string name;

        #endregion Private-Members

        #region Constructors

        public OperationCostBase()
          : this(null)
        {
        }

        public OperationCostBase(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                name = String.Empty;
            }

            this.name = name;
        }

        #endregion Constructors

        #region Public-Methodes

        public abstract object Clone();

        /// <summary>
        /// A new key is built on each read from the name and GetTypeForKey.
        /// </summary>
        public OperationCostKey Key
        {
            get { return new OperationCostKey(this.name, this.GetTypeForKey()); }
        }

        public string Name
        {
            get { return this.name; }
        }

        #endregion Public-Methodes

        #region IComparable Members

        /// <summary>
        /// Rejects null and objects that are not IOperationCost, then uses the typed overload.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) { throw new ArgumentNullException("obj"); }

            var other = obj as IOperationCost;
            if (other == null) { throw new ArgumentException("Object has the wrong type", "obj"); }

            return this.CompareTo(other);
        }

        #endregion IComparable Members

        #region IOperationCost Members

        public abstract int CompareTo(IOperationCost other);

        /// <summary>
        /// The interface arithmetic methods forward to protected abstract ones, so outside code
        /// changes a cost only through IOperationCost.
        /// </summary>
        void IOperationCost.Add(IOperationCost cost)
        {
            this.Add(cost);
        }

        protected abstract void Add(IOperationCost cost);

        protected abstract void Divide(long factor);

        protected abstract void Multiply(long factor);

        void IOperationCost.Sub(IOperationCost cost)
        {
            this.Sub(cost);
        }

        protected abstract void Sub(IOperationCost cost);

        void IOperationCost.Divide(long factor)
        {
            this.Divide(factor);
        }

        void IOperationCost.Multiply(long factor)
        {
            this.Multiply(factor);
        }

        #endregion IOperationCost Members

        #region Protected-Methodes

        /// <summary>
        /// By default the runtime type is used, so costs of different subclasses with the same name
        /// stay separate; overriding this lets subclasses share a key.
        /// </summary>
        protected virtual Type GetTypeForKey()
        {
            return this.GetType();
        }

        #endregion Protected-Methodes

        #region Object overrides

        public override string ToString()
        {
            return this.GetType().Name + " [" + this.name + "] ";
        }

        #endregion Object overrides
    }
}
