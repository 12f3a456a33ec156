/*
 * Checks licence handling in an AppDomain of its own: Probe feeds a made-up licence to
 * License.LoadLicense, then tries to build an engine and finally reads RejectedLicenses. The test
 * expects the load to throw and the engine constructor to fail with an InvalidOperationException
 * reporting one rejected licence by its file name. That same file name must be the only entry in
 * RejectedLicenses.
 */
using System;
using System.Text;
using Xunit;

namespace CrawlerLib.Engine.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Runs in an AppDomain of its own, so License's static state is fresh whatever ran before.
        /// </summary>
        public class Probe : MarshalByRefObject
        {
            public string[] Run()
            {
                string loadRefusal = null;
                try
                {
                    License.LoadLicense(Encoding.UTF8.GetBytes("<license><issued>2020-01-01</issued><updates>2030-01-01</updates><granted>engine-unrestricted.1</granted></license>"), "made-up.license");
                }
                catch (Exception e)
                {
                    loadRefusal = e.GetType().Name;
                }

                string engineRefusal = null;
                try
                {
                    new CrawlerEngine(new CrawlerEngineConfig());
                }
                catch (Exception e)
                {
                    // Uses the inner exception when there is one, so a wrapping exception doesn't
                    // hide the licence message.
                    engineRefusal = (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message;
                }

                var rejected = License.RejectedLicenses;
                return new[] { loadRefusal, engineRefusal, rejected.Length.ToString(), rejected[0].LicenseFileName };
            }
        }

        [Fact]
        public void WithoutALicenceTheEngineRefusesAndAMadeUpLicenceIsRejected()
        {
            var domain = AppDomain.CreateDomain("licence", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Probe derives from MarshalByRefObject, so this is a proxy; Run executes in the
                // new domain and its string array comes back by value.
                var probe = (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
                var outcome = probe.Run();

                Assert.NotNull(outcome[0]);
                Assert.StartsWith("InvalidOperationException: No license found", outcome[1]);
                Assert.Contains("1 Rejected Licenses", outcome[1]);
                Assert.Contains("Rejected :made-up.license", outcome[1]);
                Assert.Equal("1", outcome[2]);
                Assert.Equal("made-up.license", outcome[3]);
            }
            finally
            {
                // Unloading in finally discards the domain and its licence state even when an
                // assertion fails.
                AppDomain.Unload(domain);
            }
        }
    }
}
