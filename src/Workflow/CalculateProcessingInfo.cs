/*
 * Status record for calculate elements; it only adds a "Calculate" prefix to the debug text of
 * ProcessingInfoBase.
 */
using System.Runtime.Serialization;

namespace CrawlerLib.Engine.Workflow
{
    [System.Runtime.Serialization.DataContractAttribute()]
    public class CalculateProcessingInfo : ProcessingInfoBase
    {
        #region Debug information

        public override string ToString()
        {
            return "Calculate " + base.ToString();
        }

        #endregion Debug information
    }
}
