/*
 * Checks which driver the NRS factory returns: the concrete driver when no driver thread is given,
 * a proxy when one is, and null for any other DSP id.
 */
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.Nrs;
using MelneTia.Components.Core;
using Xunit;

namespace AuditoryHardware.NRDriver.Tests
{
    public class FactoryTests
    {
        [Fact]
        public void FactoryCreatesTheNrsDriverWithItsSideAndNothingElse()
        {
            var factory = new NRDriverFactory { AssignedHiSide = PalioHiSide.Left };

            // The id is matched after trimming and regardless of case, while DriverInfo reports
            // the lowercase "nrs".
            var driver = factory.CreateDspDriver(" nrs ", null);

            Assert.IsType<MelneTia.Components.AuditoryHardware.Nrs.NRDriver>(driver);
            Assert.Equal(PalioHiSide.Left, driver.AssignedHiSide);
            Assert.Equal("nrs", driver.DriverInfo.DspId);
            // Only the full NRS id matches; "NR" is not accepted as a prefix.
            Assert.Null(factory.CreateDspDriver("NR", null));
            Assert.Null(factory.CreateDspDriver("CIS", null));
        }
    
        [Fact]
        public void WithADriverThreadTheFactoryGivesTheProxyThatInitializesOnThatThread()
        {
            var thread = new InvokeQueueThread();

            var driver = new NRDriverFactory { AssignedHiSide = PalioHiSide.Right }.CreateDspDriver("NRS", thread);

            Assert.IsType<MelneTia.Components.AuditoryHardware.Nrs.Proxies.NRDriver>(driver);
            Assert.Equal(PalioHiSide.Right, driver.AssignedHiSide);
            // Creating the proxy runs exactly one queued call, its initialization, on the given
            // thread, after which the filter list is available through the proxy.
            Assert.Equal(1, thread.ExecutedCount);
            Assert.NotNull(((StrategyDriver)driver).GetFilterList());
        }
    }
}
