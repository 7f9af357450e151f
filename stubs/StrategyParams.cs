// Stand-in for the fitting program's data model: a program's strategy parameters
// (common section, ICS configuration, stimulation, filters, channels).
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using MelneTia.Cochlear;
using MelneTia.Components.AuditoryHardware.Palio;

namespace MelneTia.Components.AuditoryHardware
{
    [Serializable]
    public abstract class StrategyParams : ICloneable
    {
        protected StrategyParams(bool allowDisabledChannelSpanning)
        {
            Common = new StrategyCommon();
            ProcessorFeaturesSet = new ProcessorFeaturesSet();
            Channels = new StrategyChannel[ChannelCount];
            for (short i = 0; i < Channels.Length; i++)
                Channels[i] = NewChannel(Channels.Length, i, allowDisabledChannelSpanning);
        }

        public StrategyCommon Common { get; private set; }
        public StrategyIcsConfig IcsConfig { get; protected set; }
        public StrategyStimulation Stimulation { get; protected set; }
        public StrategyFilters Filters { get; set; }
        public StrategyChannel[] Channels { get; set; }
        public ProcessorFeaturesSet ProcessorFeaturesSet { get; private set; }

        public StrategyChannel Channel(int index)
        {
            return Channels[index];
        }

        /// <summary>The smallest stimulation range the implant knows (1024 or 2048) that holds every enabled channel's M and clip level.</summary>
        public short GetCalculatedDacMaxLevel()
        {
            var need = Channels.Where(c => c.Enabled).Select(c => Math.Max(c.M, c.Clip)).DefaultIfEmpty((short)0).Max();
            short level = 1024;
            while (level < need && level < 2048)
                level *= 2;
            return level;
        }

        public virtual bool IsPhantomChannelEnabled()
        {
            return false;
        }

        public object Clone()
        {
            return DerivedClone();
        }

        /// <summary>A memberwise clone with its own common section, ICS configuration, stimulation, filters and features; subclasses deepen the rest.</summary>
        protected virtual object DerivedClone()
        {
            var clone = (StrategyParams)MemberwiseClone();
            clone.Common = Copy(Common);
            clone.IcsConfig = Copy(IcsConfig);
            clone.Stimulation = Copy(Stimulation);
            clone.Filters = Copy(Filters);
            clone.ProcessorFeaturesSet = Copy(ProcessorFeaturesSet);
            return clone;
        }

        private static T Copy<T>(T value)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        protected abstract int ChannelCount { get; }

        protected abstract StrategyChannel NewChannel(int numberOfChannels, short channelNumber, bool allowDisabledChannelSpanning);

        /// <summary>Charge limit in uC/cm2 for the channel.</summary>
        protected virtual double GetMaxChargeLimit(int channelNumber)
        {
            return 216;
        }
    }

    /// <summary>Parameters of the CII/HiRes 90K implant family.</summary>
    [Serializable]
    public abstract class CIIStrategyParams : StrategyParams
    {
        protected CIIStrategyParams(short minimumUpdateInterval, short maximumUpdateInterval, bool allowDisabledChannelSpanning)
            : base(allowDisabledChannelSpanning)
        {
            MaximumUpdateInterval = maximumUpdateInterval;
            IcsConfig = new CIIStrategyIcsConfig { UpdateInterval = minimumUpdateInterval };
            Stimulation = new HiResStimulation();
            Filters = new CIIStrategyFilters(FilterDesignType.Legacy);
        }

        public short MaximumUpdateInterval { get; private set; }
    }

    public enum ModeType : short
    {
        Disabled = 0,
        Off = Disabled,
        Enabled = 1,
        MCS = Enabled,
        SpanDisabled = 2,
    }

    [Serializable]
    public abstract class StrategyChannel
    {
        /// <summary>Channels 0..15 are electrodes; from 16 on are the extended (phantom) channels.</summary>
        public const int OriginalChannelCount = 16;

        protected StrategyChannel(int channelCount, short channelIndex, bool allowDisabledChannelSpanning)
        {
            Enabled = true;
            PulseWidth = 1;
            IDR = 60;
            Clip = 2048;
        }

        protected abstract int MaximumPulseWidth { get; }

        public bool Enabled { get; set; }
        public bool SpanDisabledChannel { get; set; }

        public ModeType Mode
        {
            get { return Enabled ? ModeType.Enabled : SpanDisabledChannel ? ModeType.SpanDisabled : ModeType.Disabled; }
        }

        /// <summary>Phase duration in update intervals.</summary>
        public short PulseWidth { get; set; }
        public short T { get; set; }
        public short M { get; set; }
        public short IDR { get; set; }
        public short Gain { get; set; }
        public short Clip { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public enum VolSensType { }

    public enum MicMuxSelType { }

    public enum RFOptType
    {
        Disable = 0,
        Off = Disable,
        Enable = 1,
    }

    public enum PowerModeType
    {
        Asynchronous,
        Synchronous,
    }

    [Serializable]
    public class SlotDeviceSettings
    {
        public short DataWord { get; set; }
    }

    [Serializable]
    public class AudioConfig
    {
        public short DataWord1 { get; set; }
        public short DataWord2 { get; set; }
    }

    [Serializable]
    public class PalioAudio
    {
        public short CheckClasPropPeriod { get; set; }
        public short CountDebounceSpn { get; set; }
        public short CountEnterBF { get; set; }
        public short CountExitBF { get; set; }
        public short NfeThreshold { get; set; }
        public short SpNEnterThreshold { get; set; }
        public short SpNExitThreshold { get; set; }
        public short Flags { get; set; }
        public short AcousticVolMin { get; set; }
        public short AcousticVolMax { get; set; }
    }

    /// <summary>The program's common section: volume, sensitivity, alarms, RF and the Palio settings.</summary>
    [Serializable]
    public class StrategyCommon
    {
        public StrategyCommon()
        {
            TargetTankV = 7.5;
            LockCheckInterval = 10;
            StimRFlevel = 7;
            PalioGainParameters = new PalioGainParameters();
            SlotDeviceSettings = new SlotDeviceSettings();
            AudioConfig = new AudioConfig();
            PalioAudio = new PalioAudio();
        }

        public VolSensType VolSens { get; set; }
        public short VolDefault { get; set; }
        public int CWvolRange { get; set; }
        public int CCWvolRange { get; set; }
        public short SensDefault { get; set; }
        public MicMuxSelType MicMuxSel { get; set; }
        public ProcessorFeature TeleCoil { get; set; }
        public short StimRFlevel { get; set; }
        public ProcessorFeature RelockBuzzer { get; set; }
        public ProcessorFeature BattBuzzer { get; set; }
        public ProcessorFeature StatusLed { get; set; }
        public double TargetTankV { get; set; }
        public RFOptType EnableRFOptFlag { get; set; }
        public PowerModeType PowerMode { get; set; }
        public short LockCheckInterval { get; set; }
        public AgcType AGCdec { get; set; }
        public short DeviceID { get; set; }
        public short PalioVersion { get; set; }
        public short PalioSyncFlags { get; set; }
        public short PalioCommFlags { get; set; }
        public short PalioPairingID { get; set; }
        public PalioHiSide PalioHiSide { get; set; }
        public short PalioConfig { get; set; }
        public short ZoomControlSlot { get; set; }
        public short ProgramIconIndex1 { get; set; }
        public short ProgramIconIndex2 { get; set; }
        public short ProgramIconIndex3 { get; set; }
        public short ProgramIconIndex4 { get; set; }
        public short ProgramIconIndex5 { get; set; }
        public PalioGainParameters PalioGainParameters { get; private set; }
        public short PalioCleanParamStaticBF { get; set; }
        public short PalioCleanParamAdaptBF { get; set; }
        public short PalioCleanParamNoise { get; set; }
        public short PalioCleanParamWindNoise { get; set; }
        public short PalioCleanParamReverb { get; set; }
        public AudioStreamMixSelType ComPilotStreamMix { get; set; }
        public SlotDeviceSettings SlotDeviceSettings { get; private set; }
        public AudioConfig AudioConfig { get; private set; }
        public PalioAudio PalioAudio { get; private set; }
        public short POption { get; set; }
        public short PToneFreq { get; set; }
        public short PToneDuration { get; set; }
        public short PDbSnr { get; set; }
        public short PToneNum { get; set; }
        public short LOption { get; set; }
        public short LToneFreq { get; set; }
        public short LToneDuration { get; set; }
        public short LDbSnr { get; set; }
        public short LToneNum { get; set; }
        public short VOption { get; set; }
        public short VMaxToneFreq { get; set; }
        public short VMaxToneDuration { get; set; }
        public short VMaxDbSnr { get; set; }
        public short VMaxToneNum { get; set; }
        public short VMinOption { get; set; }
        public short VMinToneFreq { get; set; }
        public short VMinToneDuration { get; set; }
        public short VMinDbSnr { get; set; }
        public short VminToneNum { get; set; }
        public short VMidOption { get; set; }
        public short VMidToneFreq { get; set; }
        public short VMidToneDuration { get; set; }
        public short VMidDbSnr { get; set; }
        public short VmidToneNum { get; set; }
        public short VUpOption { get; set; }
        public short VUpToneFreq { get; set; }
        public short VUpToneDuration { get; set; }
        public short VUpDbSnr { get; set; }
        public short VupToneNum { get; set; }
        public short VDwnOption { get; set; }
        public short VDwnToneFreq { get; set; }
        public short VDwnToneDuration { get; set; }
        public short VDwnDbSnr { get; set; }
        public short VdwnToneNum { get; set; }
    }

    public enum DacDischargeType { }

    [Serializable]
    public abstract class StrategyIcsConfig
    {
        /// <summary>Base update interval of the implant's pulse table, in DSP periods.</summary>
        public short UpdateInterval { get; set; }
    }

    [Serializable]
    public class CIIStrategyIcsConfig : StrategyIcsConfig
    {
        public short ICSID_High { get; set; }
        public short ICSID_Low { get; set; }
        public DacDischargeType DACdischarge { get; set; }
        public short ShortZero { get; set; }
    }

    [Serializable]
    public abstract class StrategyStimulation
    {
    }

    [Serializable]
    public class HiResStimulation : StrategyStimulation
    {
        /// <summary>Two channels stimulated at once.</summary>
        public bool Paired { get; set; }
    }

    public enum FilterDesignType
    {
        Legacy,
        FIRForwardFilter,
        ExpansionFilter,
        Nrt,
        Eas,
    }

    [Serializable]
    public abstract class StrategyFilters
    {
    }

    [Serializable]
    public class CIIStrategyFilters : StrategyFilters
    {
        /// <summary>Low-pass cutoffs (Hz) of an EAS (electro-acoustic) program.</summary>
        public static readonly int[] EasCutoffFrequencies = { 500, 650, 850, 1000, 1200, 1500 };

        public CIIStrategyFilters(FilterDesignType filterDesign)
        {
            FilterDesign = filterDesign;
            LowPassCutoff = 250;
        }

        public FilterDesignType FilterDesign { get; set; }
        public double LowPassCutoff { get; private set; }

        /// <summary>Sets the cutoff; an EAS cutoff makes the design EAS.</summary>
        public virtual void SetFromLowPassCutoff(short lowPassCutoffHz)
        {
            LowPassCutoff = lowPassCutoffHz;
            if (Array.IndexOf(EasCutoffFrequencies, (int)lowPassCutoffHz) >= 0)
                FilterDesign = FilterDesignType.Eas;
        }
    }

    /// <summary>One analysis filter: corners in Hz, and whether it feeds an extended channel.</summary>
    public class FilterInfo
    {
        public FilterInfo(double lowerCorner, double upperCorner, bool extended)
        {
            LowerCorner = lowerCorner;
            UpperCorner = upperCorner;
            Extended = extended;
        }

        public double LowerCorner { get; private set; }
        public double UpperCorner { get; private set; }
        public bool Extended { get; private set; }
    }
}
