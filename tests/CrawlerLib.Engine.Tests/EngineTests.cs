using System.Linq;
using CrawlerLib.Engine.Workflow;
using Xunit;

namespace CrawlerLib.Engine.Tests
{
    public class EngineTests
    {
        [Fact]
        public void TwoTasksEachRunAWorkAndReturnTheirResults()
        {
            using (var test = new TestEngine())
            {
                var results = test.Run(task => new Work(() => { }), task => new Work(() => { }));

                Assert.Equal(new object[] { 0, 1 }, results.Select(r => r.ExternalId).OrderBy(id => id).ToArray());
                Assert.All(results, r => Assert.True(r.Success));
            }
        }
    }
}
