/*
 * Checks pulsed stimulation in tone mode, in noise mode and with the optimized stimulation range.
 * Config builds a setup whose sweep pattern gives 400 on all 18 entries, and OnChannel4 pulses
 * channel 4 only with the values 300 and 40. After a start, the test words in the simulated
 * processor and a program read back by a fresh driver show what was written.
 */
using System;
using System.Linq;
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.AuditoryHardware.Nrs;
using Xunit;

namespace AuditoryHardware.NRDriver.Tests
{
    public class StimulationTests
    {
        private static StimulationConfiguration Config(bool tone, bool noise)
        {
            return new StimulationConfiguration
            {
                IsToneMode = tone,
                IsNoiseMode = noise,
                StimSweepPattern = new StimSweepPattern(Enumerable.Repeat((short)400, 18).ToArray()),
            };
        }

        /// <summary>
        /// Bit 4 of the mask, value 16, selects channel 4.
        /// </summary>
        private static readonly StimPulse OnChannel4 = new StimPulse { ChannelMask = 1 << 4, M = 300, T = 40 };

        [Fact]
        public void ToneModeStimulatesOneChannelAndItsPairs()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);

            driver.StartPulsedStimulation(Connected.Defaults(driver), Config(true, false), OnChannel4, true);

            // Four header words come first, then 15 words in which only positions 3 and 4 hold
            // 2048 and all the others hold -1.
            var expected = new short[] { 42, 0, 0, 15 }.Concat(Enumerable.Range(0, 15).Select(w => (short)(w == 3 || w == 4 ? 2048 : -1)));
            Assert.Equal(expected, processor.NrsTestWords);
            Assert.True(processor.IsStimulating);
            var back = Connected.Driver(processor).ReadProgram();
            // Channel 4 reads back with the pulse's values and the sweep pattern's 400 as clip,
            // and every other channel reads back as zeros.
            Assert.Equal(new short[] { 300, 40, 400 }, new[] { back.Channel(4).M, back.Channel(4).T, back.Channel(4).Clip });
            Assert.All(Enumerable.Range(0, 16).Where(c => c != 4), c => Assert.Equal(new short[3], new[] { back.Channel(c).M, back.Channel(c).T, back.Channel(c).Clip }));
        }

        [Fact]
        public void NoiseModeGainsReachTheLevelsOfThatBurstOnly()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);

            driver.StartPulsedStimulation(program, Config(false, true), OnChannel4, true);
            var burst = Connected.Driver(processor).ReadProgram();
            // Rewriting the original program must undo the burst's negative gains, leaving every
            // channel at 0.
            driver.SetParams(program);
            var after = Connected.Driver(processor).ReadProgram();

            // In noise mode the 15 words after the header rise by 512: 0, 512, and so on up to
            // 7168.
            Assert.Equal(Enumerable.Range(0, 15).Select(w => (short)(w * 512)), processor.NrsTestWords.Skip(4));
            Assert.All(Enumerable.Range(0, 16), c => Assert.True(burst.Channel(c).Gain < 0));
            Assert.Equal(-16, burst.Channel(0).Gain); // -log2(3 bins of channel 0) dB, in tenths
            Assert.All(Enumerable.Range(0, 16), c => Assert.Equal(0, after.Channel(c).Gain));
        }

        [Fact]
        public void AStimulationNeedsToneOrNoiseAndACompletePestTableForClipLevels()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);

            // A setup with neither tone nor noise is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => driver.StartPulsedStimulation(Connected.Defaults(driver), Config(false, false), OnChannel4, true));
            // With the last argument false, every clip level reads back as 0, including channel
            // 4's.
            driver.StartPulsedStimulation(Connected.Defaults(driver), Config(true, false), OnChannel4, false);

            var back = Connected.Driver(processor).ReadProgram();
            Assert.All(Enumerable.Range(0, 16), c => Assert.Equal(0, back.Channel(c).Clip));
        }

        [Fact]
        public void OnAnEverestTheStimulationModesAndFrequenciesGoToDspMemory()
        {
            var processor = new SimulatedProcessor(ProcessorType.Everest);
            var driver = Connected.Driver(processor);

            driver.SetupToneModeStim();
            // Address 7168 is where the Everest map puts dbgMODE; tone setup writes 8063 there and
            // noise setup writes 8191.
            Assert.Equal(8063, processor.Ram[7168]);
            driver.SetupNoiseModeStim();
            Assert.Equal(8191, processor.Ram[7168]);
            driver.StartPulsedStimulation(Connected.Defaults(driver), Config(false, true), OnChannel4, true);

            // Noise stimulation fills the 15 words from freqsIn's address 14336 with 12000 and
            // leaves the 16th word at 0.
            Assert.Equal(Enumerable.Repeat((short)12000, 15), processor.Ram.Skip(14336).Take(15));
            Assert.Equal(0, processor.Ram[14336 + 15]);
        }

        [Fact]
        public void AnOptimizedStimulationRangeScalesTheLevels()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);

            driver.SetupToneModeStim();
            driver.StartPulsedStimulation(Connected.Defaults(driver), Config(true, false), OnChannel4, true);

            Assert.True(driver.OptimizeGlobalStimRange);
            // With the optimized range, the 300 given to channel 4 is stored as 300 × 32767 / 1024
            // ≈ 9599.7, rounded to 9600, in structure 3, record 4, word 1.
            Assert.Equal((short)Math.Round(300 * 32767.0 / 1024), processor.ReadStructure(3, 4, 1, 1)[0]);
            Assert.Equal(7, processor.ReadStructure(2, 0, 513, 1)[0]);
            // A fresh driver still reads 300, so the scaling is reversed on read.
            Assert.Equal(300, Connected.Driver(processor).ReadProgram().Channel(4).M);
            driver.SetupSpeechModeStim();
            // Switching to speech mode turns the optimization off.
            Assert.False(driver.OptimizeGlobalStimRange);
        }
    }
}
