/*
 * Status record for Limit elements; it only prefixes "Limit" to the debug text of
 * ProcessingInfoBase.
 */
namespace CrawlerLib.Engine.Workflow
{
    using System.Runtime.Serialization;

    [System.Reflection.Obfuscation(Exclude = true)]
    [System.Runtime.Serialization.DataContractAttribute()]
    public class LimitProcessingInfo : ProcessingInfoBase
    {
        #region Debug information

        public override string ToString()
        {
            return "Limit " + base.ToString();
        }

        #endregion Debug information
    }
}
