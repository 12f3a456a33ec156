/*
 * Settings for an Expense element: the costs to reserve up front, when to book its own and its
 * children's costs upward, when to resume an awaiter, and the callbacks invoked during its life.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    using CrawlerLib.Engine.OperationCost;

    [System.Reflection.Obfuscation(Exclude = true)]
    public class ExpenseConfig
    {
        public ExpenseConfig()
        {
            this.BookCosts = BookCostsEnum.Success;
            this.AggregateCosts = AggregateCostsEnum.All;
            // With an empty collection, a fresh config passes Expense's null check, and the
            // reservation in StartWork then covers no costs.
            this.OperationCosts = new OperationCostCollection();
        }

        /// <summary>
        /// Not set in the constructor, so it keeps the enum's default value unless assigned. The
        /// Expense constructors that take a delegate always assign it.
        /// </summary>
        public AwaitProcessingEnum AwaitProcessing { get; set; }

        public Action<Expense, IWorkflowChild, bool> BeginChildProcessing
        {
            get;
            set;
        }

        public BookCostsEnum BookCosts { get; set; }

        public AggregateCostsEnum AggregateCosts { get; set; }

        public Action<Expense, IWorkflowChild, bool> EndChildProcessing
        {
            get;
            set;
        }

        public Action<Expense> Failed { get; set; }

        public Action<Expense> Finally { get; set; }

        public OperationCostCollection OperationCosts { get; set; }

        public Action<Expense> ReserveCostsFailed { get; set; }

        public Action<Expense> StartWork { get; set; }

        public Action<Expense> Successful { get; set; }
    }
}
