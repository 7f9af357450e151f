/*
 * Checks numbers the NRS driver derives from a program: filter lists and corners, repetition
 * rates, virtual channel counts, pulse width limits and EAS filter settings, plus AGC time
 * constant conversion and structure naming. Corners are compared with the FFT bin records the
 * simulated processor holds after a write. EAS settings are checked through a second driver that
 * reads the program back.
 */
using System;
using System.Linq;
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.Nrs;
using Xunit;

namespace AuditoryHardware.NRDriver.Tests
{
    public class FilterAndRateTests
    {
        [Fact]
        public void ThePhantomChannelAddsOneExtendedFilter()
        {
            var driver = (MelneTia.Components.AuditoryHardware.Nrs.NRDriver)new NRDriverFactory().CreateDspDriver("NRS", null);
            var program = Connected.Defaults(driver);

            // An unconnected driver already gives a list of 16 ordinary filters for the default
            // program.
            var filters = driver.GetFilterList();
            // Enabling channel 16, the phantom channel, appends a 17th, extended filter from 60 to
            // 250 Hz, below the first ordinary corner at 250 Hz.
            program.Channel(16).Enabled = true;
            driver.SetParams(program);
            var withPhantom = driver.GetFilterList();

            Assert.Equal(16, filters.Length);
            Assert.All(filters, f => Assert.False(f.Extended));
            Assert.Equal(250, filters[0].LowerCorner);
            Assert.Equal(17, withPhantom.Length);
            Assert.Equal(new object[] { 60.0, 250.0, true }, new object[] { withPhantom[16].LowerCorner, withPhantom[16].UpperCorner, withPhantom[16].Extended });
        }

        [Fact]
        public void AWriteDeterminesTheFilterCornersFromTheTunersBins()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var completed = 0;
            // Counts completed DSP refreshes, and one SetParams must raise the event exactly once.
            driver.RefreshDSPcompleted += (sender, e) => completed++;

            driver.SetParams(Connected.Defaults(driver));

            Assert.Equal(1, completed);
            Assert.Equal(16, driver.FilterCorners.Length);
            for (var i = 0; i < 15; i++)
            {
                // Record i of structure 11 holds two bin numbers. The corner lies half a bin below
                // bins[0], and the bandwidth spans bins[1] + 1 bins. For example, bins {3, 2} give
                // 2.5 and 3 times FFTBIN_BW.
                var bins = processor.ReadStructure(11, i, 0, 2);
                Assert.Equal((int)Math.Round((bins[0] - 0.5) * MelneTia.Components.AuditoryHardware.Nrs.NRDriver.FFTBIN_BW), driver.FilterCorners[i]);
                Assert.Equal((int)Math.Round((bins[1] + 1) * MelneTia.Components.AuditoryHardware.Nrs.NRDriver.FFTBIN_BW), driver.FilterBandwidths[i]);
                // Each center lies between its own corner and the next one, which is why the loop
                // stops after 15 of the 16 corners.
                Assert.InRange(driver.FilterCenters[i], driver.FilterCorners[i], driver.FilterCorners[i + 1]);
            }
            Assert.Null(driver.PhantomFilterCorners);
            Assert.True(driver.SteeringLimits.Item1 < driver.SteeringLimits.Item2);

            var program = Connected.Defaults(driver);
            program.Channel(16).Enabled = true;
            driver.SetParams(program);
            // With the phantom channel enabled the driver reports two phantom corners.
            Assert.Equal(2, driver.PhantomFilterCorners.Length);

            ((NRStrategyFilters)program.Filters).SetFromLowPassCutoff(850);
            driver.SetParams(program);
            Assert.Equal(2957, driver.FilterCorners[12]); // with no upper corner, one slope from 380 Hz to the top channel's edge
        }

        [Fact]
        public void RatesAndVirtualChannelsCountTheExtendedChannels()
        {
            var driver = Connected.Driver(ProcessorType.Harmony);
            var program = Connected.Defaults(driver);

            Assert.Equal(3480, driver.CalculateRepetitionRate(program));
            Assert.Equal(120, MelneTia.Components.AuditoryHardware.Nrs.NRDriver.CalculateVirtualChannelCount(program));
            program.Channel(6).Enabled = false;
            program.Channel(16).Enabled = true;
            // The expected 104 + 1 keeps the single virtual channel of the phantom channel apart
            // from the 104 of the ordinary channels.
            Assert.Equal(104 + 1, MelneTia.Components.AuditoryHardware.Nrs.NRDriver.CalculateVirtualChannelCount(program));
            program.Channel(6).Enabled = true;
            // With channel 16 added, the rate falls from 3480 to 2784, a factor of 16/20, so the
            // extended channel counts in the rate.
            Assert.Equal(2784, driver.CalculateRepetitionRate(program));
        }

        [Fact]
        public void ThePhantomChannelMayHaveFourTimesThePulseWidth()
        {
            var driver = Connected.Driver(ProcessorType.Harmony);

            Assert.Equal(Tuple.Create(20, 255), driver.GetPulseWidthLimits(0));
            // The phantom channel's upper limit of 1020 is four times the 255 of an ordinary
            // channel, and the lower limit stays at 20.
            Assert.Equal(Tuple.Create(20, 1020), driver.GetPulseWidthLimits(16));
        }

        [Fact]
        public void EasUpperFrequenciesFollowTheEasCutoff()
        {
            var filters = new NRStrategyFilters(FilterDesignType.Legacy);
            var before = filters.EasUpperFrequencies[12][0].Item1;

            filters.SetEasUpperSpecFrequency(7000);
            // After 7000 has been accepted, 6000 is refused; for channel 15, 1270 is accepted and
            // 1234 is refused.
            Assert.Throws<ArgumentException>(() => filters.SetEasUpperSpecFrequency(6000));
            filters.SetEasUpperSpecFrequency(1270, 15);
            Assert.Throws<ArgumentException>(() => filters.SetEasUpperSpecFrequency(1234, 15));
            // The cutoff switches the design to EAS and moves entry 12 from its default of 1270 to
            // 1791, while the spec frequency stays at 1270.
            filters.SetFromLowPassCutoff(850);

            Assert.Equal(1270, filters.EasUpperSpecFrequency);
            Assert.Equal(FilterDesignType.Eas, filters.FilterDesign);
            Assert.Equal(850, filters.EasCutoffFrequency);
            Assert.Equal(1270, before);
            Assert.Equal(1791, filters.EasUpperFrequencies[12][0].Item1);
        }

        [Fact]
        public void AnEasCutoffIsReadBackFromTheProcessor()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            ((NRStrategyFilters)program.Filters).SetFromLowPassCutoff(850);
            driver.SetParams(program);

            // A second driver on the same processor shares nothing with the first, so the EAS
            // design and the 850 Hz cutoff must come from processor memory.
            var back = (NRStrategyFilters)Connected.Driver(processor).ReadProgram().Filters;

            Assert.Equal(FilterDesignType.Eas, back.FilterDesign);
            Assert.Equal(850, back.LowPassCutoff);
            Assert.Equal(850, back.EasCutoffFrequency);
        }

        [Fact]
        public void AgcTimeConstantsConvertBothWays()
        {
            var alpha = NRStrategyParams.FDAGCParams.TCmsToAlpha(10);

            // Converting 10 ms to alpha and back must return 10 to one decimal place.
            Assert.Equal(10, NRStrategyParams.FDAGCParams.AlphaToTCms(alpha), 1);
        }

        [Fact]
        public void StructureNamesSectionDataAndVerifier()
        {
            var driver = Connected.Driver(ProcessorType.Harmony);

            Assert.Equal("NrExtChannel", driver.GetGenericStructureName(47));
            Assert.Equal("ChannelLevels", driver.GetGenericStructureName(3));
            // An unknown structure number gets a generated name, "Structure" plus the number,
            // instead of an error.
            Assert.Equal("Structure99", driver.GetGenericStructureName(99));
            Assert.Null(driver.GetDriverSectionData());
            Assert.IsType<F120ChannelConfigurationVerifier>(driver.GetChannelVerifier());
        }
    }
}
