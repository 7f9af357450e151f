/*
 * Checks values the driver reads from, or writes singly to, a live processor: peaks, tank voltage,
 * idle statistics, ICS registers, the implant ICS id, the ComPilot link and monitor lock. A
 * simulated processor subclass answers the peaks command with too few words to exercise the size
 * check. Several tests look at processor memory, or use a second driver, to see that a value
 * really reached the processor.
 */
using System;
using System.Linq;
using MelneTia.Components.AuditoryHardware;
using Xunit;

namespace AuditoryHardware.NRDriver.Tests
{
    public class LiveReadingTests
    {
        /// <summary>
        /// Replies to GetPeaks with three zero words and passes every other command to the normal
        /// simulation.
        /// </summary>
        private class ShortPeaksAnswer : SimulatedProcessor
        {
            public ShortPeaksAnswer() : base(ProcessorType.Harmony) { }

            public override UserCommandResponse SendUserCommand(DspOpCode opCode, short[] data)
            {
                return opCode == DspOpCode.GetPeaks ? new UserCommandResponse(0, new short[3]) : base.SendUserCommand(opCode, data);
            }
        }

        /// <summary>
        /// Builds count input peaks that rise in steps of 2048: 2048, 4096, 6144 and so on.
        /// </summary>
        private static short[] InputPeaks(int count)
        {
            // log2 Q11 of 2^(i+1)
            return Enumerable.Range(0, count).Select(i => (short)(2048 * (i + 1))).ToArray();
        }

        [Fact]
        public void PeaksAreScaledAndMappedOntoTheElectrodes()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            program.Channel(6).Enabled = false;
            program.Channel(16).Enabled = true;
            driver.SetParams(program);
            // Eighteen raw output peaks of 128 each, and 15 input peaks for the program with
            // channel 6 off and the phantom channel on.
            processor.SetPeaks(Enumerable.Repeat((short)128, 18).ToArray(), InputPeaks(15));

            var peaks = driver.Peaks;

            Assert.Equal(18, peaks.Count);
            // Each raw 128 must come out scaled to 1028.
            Assert.All(peaks.OutputPeaks, peak => Assert.Equal(1028, peak));
            Assert.Equal(2, peaks.ElectrodePeaks[0]);
            Assert.Equal(3, peaks.ElectrodePeaks[1]);
            // The disabled channel 6 and the last electrode entry read 0, while the phantom entry
            // 16 reads 16384.
            Assert.Equal(0, peaks.ElectrodePeaks[6]);
            Assert.Equal(8192, peaks.ElectrodePeaks[15]);
            Assert.Equal(16384, peaks.ElectrodePeaks[16]);
            Assert.Equal(0, peaks.ElectrodePeaks[17]);
        }

        [Fact]
        public void PeaksWithAWrongAnswerFail()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            driver.SetParams(Connected.Defaults(driver));

            // Reply sizes that do not fit the program raise DriverException: an empty output array
            // with 17 inputs, or 18 outputs with 19 inputs.
            processor.SetPeaks(new short[0], InputPeaks(17));
            Assert.Throws<DriverException>(() => driver.Peaks);
            processor.SetPeaks(new short[18], InputPeaks(19));
            Assert.Throws<DriverException>(() => driver.Peaks);
            var shortAnswer = Connected.Driver(new ShortPeaksAnswer());
            var error = Assert.Throws<DriverException>(() => shortAnswer.Peaks);
            // A raw reply of the wrong length is wrapped, and the size message sits in the inner
            // exception.
            Assert.Contains("expected size", error.InnerException.Message);
        }

        [Fact]
        public void TankVoltageComesFromTheRawReading()
        {
            var processor = new SimulatedProcessor(ProcessorType.Neptune) { TankReading = 128 };
            var driver = Connected.Driver(processor);

            // A raw reading of 128 on a Neptune must give 11.78 to two decimals, and a reading of
            // -1 is refused.
            Assert.Equal(11.78, driver.GetTankVoltage(), 2);
            processor.TankReading = -1;
            Assert.Throws<DriverException>(() => driver.GetTankVoltage());
        }

        [Fact]
        public void IdleStatsAndIcsRegistersAreTheProcessors()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony) { IdleCount = 700, BusyCount = 300 };
            var driver = Connected.Driver(processor);
            long idle, busy;
            short register;

            driver.GetIdleStats(out idle, out busy);
            // The value 77 written to register 0x12 must reach the simulated register bank and
            // read back unchanged.
            driver.Write_ICS_Reg(0x12, 77);
            driver.Read_ICS_Reg(0x12, out register);

            Assert.Equal(700, idle);
            Assert.Equal(300, busy);
            Assert.Equal(77, processor.IcsRegisters[0x12]);
            Assert.Equal(77, register);
        }

        [Fact]
        public void TheIcsIdIsCachedOfflineAndKeptByTheProcessorOnline()
        {
            var offline = (StrategyDriver)new MelneTia.Components.AuditoryHardware.Nrs.NRDriverFactory().CreateDspDriver("NRS", null);
            // Without a processor, the driver simply keeps the id.
            offline.ImplantIcsID = 0x01020304;
            Assert.Equal(0x01020304, offline.ImplantIcsID);

            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);
            driver.SetParams(Connected.Defaults(driver));
            driver.ImplantIcsID = 0x12345678;

            // Online, the id goes to structure 2, record 0, words 522 and 523, high half first,
            // and a fresh driver reads it back from there.
            Assert.Equal(new short[] { 0x1234, 0x5678 }, processor.ReadStructure(2, 0, 522, 2));
            Assert.Equal(0x12345678, Connected.Driver(processor).ImplantIcsID);
        }

        [Fact]
        public void TheComPilotLinkIsReadFromANaidaOnly()
        {
            var naida = new SimulatedProcessor(ProcessorType.Naida) { ComPilotLinked = true };
            var driver = Connected.Driver(naida);

            Assert.True(driver.IsComPilotLinked());
            naida.ComPilotLinked = false;
            Assert.False(driver.IsComPilotLinked());
            // The alternate ICS id is enabled on a Naida and not on a Harmony, where asking for
            // the ComPilot link throws.
            Assert.True(driver.AlternateIcsIdEnabled);
            var harmony = Connected.Driver(ProcessorType.Harmony);
            Assert.Throws<AuditoryHardwareException>(() => harmony.IsComPilotLinked());
            Assert.False(harmony.AlternateIcsIdEnabled);
        }

        [Fact]
        public void AWriteDuringMonitorLockSetsTheProgramToMonitorLock()
        {
            var processor = new SimulatedProcessor(ProcessorType.Neptune);
            var driver = Connected.Driver(processor);
            var program = Connected.Defaults(driver);
            driver.SetParams(program);
            Assert.False(driver.IsSetToMonitorLock());

            driver.SetMonitorLock(true);
            // With monitor lock on, the next program write marks the program as set to monitor
            // lock.
            driver.SetParams(program);
            Assert.True(driver.IsSetToMonitorLock());

            processor.WriteLog.Clear();
            driver.SetMonitorLock(false);
            // Turning the lock off costs exactly one one-word write, to word 514 of structure 2.
            Assert.Equal(Tuple.Create(2, 0, 514, 1), Assert.Single(processor.WriteLog));
        }
    }
}
