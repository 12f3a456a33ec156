/*
 * Status record for Expense elements; it only prefixes "Expense" to the debug text of
 * ProcessingInfoBase.
 */
namespace CrawlerLib.Engine.Workflow
{
    using System.Runtime.Serialization;

    [System.Reflection.Obfuscation(Exclude = true)]
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ExpenseProcessingInfo : ProcessingInfoBase
    {
        #region Debug information

        public override string ToString()
        {
            return "Expense " + base.ToString();
        }

        #endregion Debug information
    }
}
