// Stand-in for the fitting program's driver framework: drivers of a stimulation strategy
// (program parameters, filters, pulse tables, stimulation control, implant id, psychophysics), and the
// Fidelity 120 driver base the NRS driver derives from.
using System;
using System.Diagnostics;
using System.Linq;
using MelneTia.Cochlear;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    public abstract class StrategyDriver : GenericStructureDriver
    {
        /// <summary>Duration of one DSP period in microseconds.</summary>
        private const double DspPeriodMicroseconds = 0.8979591836734694;

        protected StrategyDriver(DriverInfo driverInfo, InvokeQueueThread driverThread)
            : base(driverInfo, driverThread)
        {
        }

        /// <summary>Stops the processor's stimulation around a write that needs it stopped, and starts it again.</summary>
        public class StimulationManager
        {
            private readonly StrategyDriver driver;
            private bool paused;

            public StimulationManager(StrategyDriver driver)
            {
                this.driver = driver;
            }

            public void PauseStimulation()
            {
                if (driver.IsDspStimulating)
                {
                    driver.Port.IsStimulating = false;
                    paused = true;
                }
            }

            /// <param name="delay">Settling time a processor needs before stimulating again; the simulated one needs none.</param>
            public void RestoreStimulation(TimeSpan delay)
            {
                if (paused)
                {
                    driver.Port.IsStimulating = true;
                    paused = false;
                }
            }
        }

        /// <summary>Refuses a pulse table that gives an electrode an anodic phase without a cathodic one, or the reverse.</summary>
        public static void VerifyPulseTableBalance(short[] pulseTable, int electrodeCount)
        {
            var anodic = new int[electrodeCount];
            var cathodic = new int[electrodeCount];
            foreach (var word in pulseTable)
            {
                var op = (word >> 13) & 7;
                var electrode = word & 0xF;
                if (electrode >= electrodeCount)
                    continue;
                if (op == PTABLE.OpPos)
                    anodic[electrode]++;
                else if (op == PTABLE.OpNeg)
                    cathodic[electrode]++;
            }
            for (var e = 0; e < electrodeCount; e++)
                if ((anodic[e] == 0) != (cathodic[e] == 0))
                    throw new DriverException(string.Format("The pulse table is not charge balanced on electrode {0} ({1} anodic, {2} cathodic phases).", e, anodic[e], cathodic[e]));
        }

        public static void DumpPulseTableAndRelatedInfo(string stimName, bool paired, short[] pulseTable)
        {
            Trace.WriteLine(string.Format("{0} pulse table ({1}, {2} words): {3}", stimName, paired ? "paired" : "sequential",
                pulseTable.Length, string.Join(" ", pulseTable.Select(w => ((ushort)w).ToString("X4")))));
        }

        /// <summary>Decodes the Common.MicMuxSel word (see DspParameters.GetMicMuxWord).</summary>
        public static void ExtractFromMicMuxWord(short micMuxWord, ProcessorType processorType, StrategyCommon common, bool supportsStructuresAfterSoundWave22)
        {
            common.MicMuxSel = (MicMuxSelType)(micMuxWord & 7);
            common.TeleCoil = (micMuxWord & 8) != 0 ? ProcessorFeature.Enabled : ProcessorFeature.Disabled;
            if (supportsStructuresAfterSoundWave22 && processorType.IsPanteraLike())
                common.ComPilotStreamMix = (AudioStreamMixSelType)((micMuxWord >> 4) & 7);
        }

        /// <summary>One filter per enabled electrode channel (null for a disabled one): the band from the low-pass cutoff to 8 kHz split evenly on a log scale.</summary>
        public static FilterInfo[] GetFilters(StrategyParams parameters)
        {
            var filters = new FilterInfo[StrategyChannel.OriginalChannelCount];
            var enabled = Enumerable.Range(0, filters.Length).Where(i => parameters.Channel(i).Enabled).ToArray();
            var low = ((CIIStrategyFilters)parameters.Filters).LowPassCutoff;
            Func<int, double> corner = k => low * Math.Pow(8000 / low, (double)k / enabled.Length);
            for (var k = 0; k < enabled.Length; k++)
                filters[enabled[k]] = new FilterInfo(corner(k), corner(k + 1), false);
            return filters;
        }

        /// <summary>Time of one frame over the 16 electrode channels: a biphasic pulse per enabled channel, two at once when paired.</summary>
        protected static double CalculateFrameTimeInSeconds(StrategyParams parameters)
        {
            double periods = Enumerable.Range(0, StrategyChannel.OriginalChannelCount).Select(parameters.Channel)
                .Where(c => c.Enabled).Sum(c => 2 * parameters.IcsConfig.UpdateInterval * c.PulseWidth);
            if (((HiResStimulation)parameters.Stimulation).Paired)
                periods /= 2;
            return periods * DspPeriodMicroseconds / 1.0e6;
        }

        /// <summary>Stores a copy of the parameters and writes them to the processor when online.</summary>
        public virtual void SetParams(StrategyParams parameters)
        {
            CachedParameters = (StrategyParams)parameters.Clone();
            ValidateDspParameters();
            if (IsDriverOnline)
                RefreshDsp(CachedParameters, null, WriteMode.UpdateDirty);
        }

        /// <summary>Reads the program back from the processor.</summary>
        public StrategyParams ReadProgram()
        {
            RefreshFromDsp();
            return CachedParameters;
        }

        public abstract StrategyParams GetDefaultParams();

        protected abstract StrategyParams CachedParameters { get; set; }

        public abstract int CalculateRepetitionRate(StrategyParams strategyParams);

        public abstract ChannelConfigurationVerifier GetChannelVerifier();

        public abstract FilterInfo[] GetFilterList();

        protected abstract bool SupportsEasFilters { get; }

        protected abstract int IcsID { get; set; }

        /// <summary>The id of the implant the program is for.</summary>
        public int ImplantIcsID
        {
            get { return IcsID; }
            set { IcsID = value; }
        }

        protected int PackIcsID(short high, short low)
        {
            return (high << 16) | (ushort)low;
        }

        protected void UnpackIcsID(int icsId, out short high, out short low)
        {
            high = (short)(icsId >> 16);
            low = unchecked((short)icsId);
        }

        public abstract bool AlternateIcsIdEnabled { get; }

        protected abstract int MinPulseWidthInBaseUpdateIntervals { get; }

        protected int MaxPulseWidthInBaseUpdateIntervals
        {
            get { return ((CIIStrategyParams)CachedParameters).MaximumUpdateInterval; }
        }

        protected abstract int GetMaxPulseWidthInBaseUpdateIntervals(int channelIndex);

        /// <summary>Shortest and longest pulse width of a channel, in DSP periods.</summary>
        public Tuple<int, int> GetPulseWidthLimits(int channelIndex)
        {
            return Tuple.Create(MinPulseWidthInBaseUpdateIntervals, GetMaxPulseWidthInBaseUpdateIntervals(channelIndex));
        }

        protected abstract void ForceRelock();

        /// <summary>Starts or ends monitor lock on the processor; ending it relocks the implant.</summary>
        public void SetMonitorLock(bool active)
        {
            Port.MonitorLockActive = active;
            if (!active)
                ForceRelock();
        }

        public abstract bool IsSetToMonitorLock();

        public abstract StimulationPeakData Peaks { get; }

        protected StimulationPeakData CreateNewInstanceOfStimulationPeakData(int count, short[] peaks, short[] peaks2)
        {
            return new StimulationPeakData(count, peaks, peaks2);
        }

        public abstract double GetTankVoltage();

        /// <summary>Refuses extended or span-disabled channels on a Naida-family processor without the structures for them.</summary>
        protected void VerifyProcessorFeatureSupport(StrategyParams parameters)
        {
            if (!ConnectedProcessorType.IsPanteraLike())
                return;
            if (parameters.Channels.Skip(StrategyChannel.OriginalChannelCount).Any(c => c.Enabled) && !SupportsExtChanLevelsStructure())
                throw new DriverException("The processor does not support extended channels.");
            if (parameters.Channels.Any(c => c.SpanDisabledChannel) && !SupportsSpanChansParamsStructure())
                throw new DriverException("The processor does not support span-disabled channels.");
        }

        protected abstract void SetPulsedStimulation(StrategyParams param, StimulationConfiguration stimConfig, StimPulse stimPulse, bool isPestCalibrationTableComplete);

        /// <summary>Programs a psychophysics burst (tone or noise) and starts stimulating.</summary>
        public void StartPulsedStimulation(StrategyParams param, StimulationConfiguration stimConfig, StimPulse stimPulse, bool isPestCalibrationTableComplete)
        {
            SetPulsedStimulation(param, stimConfig, stimPulse, isPestCalibrationTableComplete);
            Port.IsStimulating = true;
        }

        /// <summary>Stops the running stimulation before a burst's parameters are written.</summary>
        protected void BeforeBurstStimulationSetParams(StrategyParams param)
        {
            Port.IsStimulating = false;
        }

        public abstract void SetupToneModeStim();

        public abstract void SetupNoiseModeStim();

        public abstract void SetupSpeechModeStim();
    }

    public abstract class Fidelity120DriverBase : StrategyDriver
    {
        protected Fidelity120DriverBase(DriverInfo driverInfo, InvokeQueueThread driverThread)
            : base(driverInfo, driverThread)
        {
        }
    }
}
