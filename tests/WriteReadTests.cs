/*
 * Checks that program writes reach the processor and come back on read. It covers a full round
 * trip on three processor types, delta writes, writes that need stimulation paused, a refused
 * change, older firmware record sizes, SPI logging, and the structures the driver derives from the
 * program. Most tests write through one driver and read through a second one connected to the same
 * simulated processor, so nothing cached in the writing driver can hide a value that never reached
 * memory.
 */
using System;
using System.IO;
using System.Linq;
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.Nrs;
using MelneTia.Components.AuditoryHardware.Palio;
using Xunit;
using static MelneTia.Components.AuditoryHardware.Nrs.NRStrategyParams.ExtendedChannel;

namespace AuditoryHardware.NRDriver.Tests
{
    public class WriteReadTests
    {
        [Theory]
        [InlineData(ProcessorType.Harmony)]
        [InlineData(ProcessorType.Neptune)]
        [InlineData(ProcessorType.Naida)]
        public void AProgramWrittenIsReadBackFromTheProcessor(ProcessorType processorType)
        {
            var processor = new SimulatedProcessor(processorType);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            // Distinct values per channel, 150 + i and 10 + i, make any mix-up between channels
            // visible on read back.
            for (var i = 0; i < 16; i++)
            {
                program.Channel(i).M = (short)(150 + i);
                program.Channel(i).T = (short)(10 + i);
            }
            program.Channel(6).Enabled = false;
            program.Channel(16).Enabled = true;
            program.Channel(16).M = 300;
            program.nrfp.bNREnabled = true;
            program.nrfp.NRMinGainDB = -2048;
            program.nrfep.bEnhance = true;
            program.nrfp.LowPowerEnabled = true;
            // These gains, entry 3 and band 2, are compared below only for processors where
            // IsPanteraLike holds.
            var gains = program.Common.PalioGainParameters.HiProgramGains[3];
            gains.FrequencyBandGains[2].GcEkQuiet = (GcEkGainDb)7;
            gains.FrequencyBandGains[2].Mpo = new MpoLevelDb(40);
            gains.InputGain1 = (InputGain)2;

            driver.SetParams(program);
            var back = (NRStrategyParams)Connected.Driver(processor).ReadProgram();

            Assert.Equal(Enumerable.Range(0, 16).Select(i => 150 + i), Enumerable.Range(0, 16).Select(i => (int)back.Channel(i).M));
            Assert.Equal(Enumerable.Range(0, 16).Select(i => 10 + i), Enumerable.Range(0, 16).Select(i => (int)back.Channel(i).T));
            Assert.False(back.Channel(6).Enabled);
            Assert.True(back.IsPhantomChannelEnabled());
            Assert.Equal(300, back.Channel(16).M);
            Assert.True(back.nrfp.bNREnabled);
            Assert.Equal(-2048, back.nrfp.NRMinGainDB);
            Assert.True(back.nrfep.bEnhance);
            Assert.True(back.nrfp.LowPowerEnabled);
            if (processorType.IsPanteraLike())
            {
                var gainsBack = back.Common.PalioGainParameters.HiProgramGains[3];
                Assert.Equal((GcEkGainDb)7, gainsBack.FrequencyBandGains[2].GcEkQuiet);
                Assert.Equal(40 + 2, gainsBack.FrequencyBandGains[2].Mpo.Value); // written with Naida's MPO compensation
                Assert.Equal((InputGain)2, gainsBack.InputGain1);
            }
        }

        [Fact]
        public void ASecondWriteSendsOnlyTheChangedField()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            driver.SetParams(program);
            // Clearing the log after the first full write leaves only what the second write sends.
            processor.WriteLog.Clear();

            program.Channel(3).M = 400;
            driver.SetParams(program);

            var write = Assert.Single(processor.WriteLog);
            // Changing channel 3 sends one word: ChannelLevels record 3, word 1, count 1.
            Assert.Equal(Tuple.Create((int)MelneTia.Components.AuditoryHardware.GenericStructureDriver.GenericStructureType.ChannelLevels, 3, 1, 1), write);
        }

        [Fact]
        public void AWriteThatNeedsStoppedStimulationPausesAndRestoresIt()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            driver.SetParams(program);
            // Stimulation is running when a channel is disabled; the write must still store the
            // change and leave stimulation running afterwards.
            processor.IsStimulating = true;

            program.Channel(9).Enabled = false;
            driver.SetParams(program);

            Assert.True(processor.IsStimulating);
            Assert.False(Connected.Driver(processor).ReadProgram().Channel(9).Enabled);
        }

        [Fact]
        public void DacDischargeCannotChangeWhileStimulating()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            driver.SetParams(program);
            processor.IsStimulating = true;

            ((CIIStrategyIcsConfig)program.IcsConfig).DACdischarge = (DacDischargeType)1;

            // Changing the DAC discharge type while stimulating fails with a DriverException whose
            // base exception names DAC Discharge.
            var error = Assert.Throws<DriverException>(() => driver.SetParams(program));
            Assert.Contains("DAC Discharge", error.GetBaseException().Message);
        }

        [Theory]
        [InlineData(13, ExtendedChannelsShapes.AC2)]
        [InlineData(12, ExtendedChannelsShapes.AC1)]
        public void OlderFirmwareReadsTheExtendedChannelsWithoutShape(int recordSize, ExtendedChannelsShapes shapeBack)
        {
            // The simulated processor gets a record size: with 13 the AC2 shape is read back, with
            // 12 it comes back as AC1, and sigma 6 survives in both cases.
            var processor = new SimulatedProcessor(ProcessorType.Harmony, recordSize);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            program.extendedChannels[0].shape = ExtendedChannelsShapes.AC2;
            program.extendedChannels[0].sigma = 6;
            driver.SetParams(program);

            var back = (NRStrategyParams)Connected.Driver(processor).ReadProgram();

            Assert.Equal(6, back.extendedChannels[0].sigma);
            Assert.Equal(shapeBack, back.extendedChannels[0].shape);
        }

        [Fact]
        public void SpiLoggingRecordsEveryFieldOfOneWrite()
        {
            var driver = Connected.Driver(ProcessorType.Harmony);
            var program = Connected.Defaults(driver);
            driver.SetParams(program);
            // Logging starts after a first write, so the logged write repeats an unchanged
            // program.
            driver.StartSpiLogging();

            driver.SetParams(program);
            var log = File.ReadAllLines("CSParams_NET.txt");
            program.Channel(0).M = 99;
            driver.SetParams(program);

            // Channel 3's Mcl appears although nothing changed, so the log lists every field and
            // not only changed ones.
            Assert.Contains("ChannelLevels[3].Mcl = 0", log);
            Assert.Contains(log, line => line.StartsWith("NrParams[0].NREnabled"));
            // The later write that changes channel 0 leaves the file as it was, so only one write
            // is logged.
            Assert.Equal(log, File.ReadAllLines("CSParams_NET.txt"));
        }
    
        [Fact]
        public void TheDerivedStructuresFollowTheTunersChannels()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            // Channel 17 on, paired stimulation, and four AGC bands with cutoffs at 500, 1500 and
            // 4000 Hz feed the derived structures checked below.
            program.Channel(17).Enabled = true;
            ((HiResStimulation)program.Stimulation).Paired = true;
            program.agcParams.NumAgcChan = 4;
            program.agcParams.bUseAllFrequencies = true;
            program.agcParams.fCutoffsHz = new short[] { 500, 1500, 4000 };
            driver.SetParams(program);

            var agc = Enumerable.Range(0, 4).Select(k => processor.ReadStructure(46, k, 0, 5)).ToArray();
            Assert.Equal(new short[] { 0, 7, 22, 59 }, agc.Select(a => a[0]));
            Assert.Equal(new short[] { 7, 15, 37, 69 }, agc.Select(a => a[1]));
            // Word 2 of each band record is one past word 3 of the band before it, so the bands
            // follow each other without a gap.
            Assert.All(Enumerable.Range(1, 3), k => Assert.Equal(agc[k - 1][3] + 1, agc[k][2]));
            Assert.Equal(new short[] { 0, 0, 0, 1 }, agc.Select(a => a[4]));

            var starts = processor.ReadStructure(15, 0, 0, 15);
            // The 15 channel start entries of structure 15 must rise strictly.
            Assert.True(starts.Skip(1).Zip(starts, (next, previous) => next > previous).All(up => up));

            // Of the 54 words of structure 44, entries 6 and 29 (7 + 16 + 6) are set, and every
            // word from 36 (7 + 16 + 13) on is 0.
            var mask = processor.ReadStructure(44, 0, 0, 54);
            Assert.Equal(6, mask[6]);
            Assert.NotEqual(0, mask[7 + 16 + 6]);
            Assert.All(mask.Skip(7 + 16 + 13), word => Assert.Equal(0, word));

            var output = processor.ReadStructure(16, 0, 0, 15);
            // Structure 16 begins with 17, the repetition rate the driver computes for this
            // program, and 31, and its word 12 is -1.
            Assert.Equal(new short[] { 17, (short)driver.CalculateRepetitionRate(program), 31 }, output.Take(3));
            Assert.Equal(-1, output[12]);

            program.Channel(16).Enabled = true;
            driver.SetParams(program);
            // Enabling the phantom channel also sets word 4 of the first band record, turning {0,
            // 0, 0, 1} into {1, 0, 0, 1}.
            Assert.Equal(new short[] { 1, 0, 0, 1 }, Enumerable.Range(0, 4).Select(k => processor.ReadStructure(46, k, 4, 1)[0]));
        }

        [Fact]
        public void LowPowerWeightsPlaceEachOutputChannelInTheMiddleOfItsPair()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            program.nrfp.LowPowerEnabled = true;
            driver.SetParams(program);

            var outChans = Enumerable.Range(0, 15).Select(i => processor.ReadStructure(48, i, 0, 2)).ToArray();
            // With low power, each of the 15 records of structure 48 has a first weight of 8192 (1
            // << 13) and a second of 256 - 512 i: 256, -256, -768 and so on.
            Assert.All(outChans, weights => Assert.Equal(1 << 13, weights[0]));
            Assert.Equal(Enumerable.Range(0, 15).Select(i => (short)(256 - 512 * i)), outChans.Select(weights => weights[1]));
        }

        [Fact]
        public void ChannelsDisabledAfterAWriteLeaveNoChannelStarts()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            driver.SetParams(program);

            for (var i = 9; i < 16; i++)
                program.Channel(i).Enabled = false;
            driver.SetParams(program);

            // After channels 9 to 15 are disabled, words 8 to 14 of structure 15 read 0 while word
            // 7 stays non-zero, so the second write clears starts left by the first.
            Assert.All(processor.ReadStructure(15, 0, 8, 7), entry => Assert.Equal(0, entry));
            Assert.NotEqual(0, processor.ReadStructure(15, 0, 7, 1)[0]);
        }
    }
}
