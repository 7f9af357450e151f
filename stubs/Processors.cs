// Stand-in for the fitting program's driver framework: processor types, platforms and feature settings.
using System;
using System.Linq;

namespace MelneTia.Components.AuditoryHardware
{
    public enum ProcessorType
    {
        Harmony,
        Neptune,
        Rainier,
        Everest,
        Pantera,
        Naida,
        NaidaQ90,
        NaidaNonQ90,
        NaidaQ30,
        Esprit3GS,
    }

    public enum DSPPlatformType
    {
        Sp,
        DspDsc,
        IosDsc,
        Wolverine,
    }

    public static class ProcessorTypeExtensions
    {
        /// <summary>Pantera, the Naida family and Esprit3GS carry the Palio structures.</summary>
        public static bool IsPanteraLike(this ProcessorType processorType)
        {
            switch (processorType)
            {
                case ProcessorType.Pantera:
                case ProcessorType.Naida:
                case ProcessorType.NaidaQ90:
                case ProcessorType.NaidaNonQ90:
                case ProcessorType.NaidaQ30:
                case ProcessorType.Esprit3GS:
                    return true;
                default:
                    return false;
            }
        }
    }

    public class ProcessorInfo
    {
        private static readonly ProcessorInfo[] All =
            ((ProcessorType[])Enum.GetValues(typeof(ProcessorType))).Select(t => new ProcessorInfo(t)).ToArray();

        private ProcessorInfo(ProcessorType type) { Type = type; }

        public ProcessorType Type { get; private set; }

        public static ProcessorInfo FindByType(ProcessorType type)
        {
            return All.First(info => info.Type == type);
        }

        public static bool IsPanteraLike(ProcessorType type)
        {
            return type.IsPanteraLike();
        }

        internal DSPPlatformType Platform
        {
            get
            {
                if (Type == ProcessorType.Neptune) return DSPPlatformType.DspDsc;
                if (Type == ProcessorType.Rainier || Type == ProcessorType.Everest) return DSPPlatformType.Wolverine;
                return Type.IsPanteraLike() ? DSPPlatformType.IosDsc : DSPPlatformType.Sp;
            }
        }
    }

    public enum ProcessorFeature
    {
        Disabled,
        Enabled,
    }

    public enum ProcessorAlarmFeature
    {
        Disabled,
        Led1Only,
        BuzzerOnly,
        LedAndBuzzer,
    }

    public enum LockSensitivityType { }

    [Serializable]
    public abstract class ProcessorFeatures
    {
        internal ProcessorFeatures Copy() { return (ProcessorFeatures)MemberwiseClone(); }
    }

    [Serializable]
    public class NeptuneProcessorFeatures : ProcessorFeatures
    {
        public ProcessorAlarmFeature UnlockedAlarm { get; set; }
        public ProcessorAlarmFeature UnassociatedImplantAlarm { get; set; }
        public ProcessorAlarmFeature LowBatteryAlarm { get; set; }
        public ProcessorAlarmFeature SleepModeAlarm { get; set; }
        public ProcessorAlarmFeature SystemErrorAlarm { get; set; }
        public ProcessorFeature AgcInCompressionLed { get; set; }
        public LockSensitivityType LockSensitivity { get; set; }
    }

    [Serializable]
    public class NaidaBaseProcessorFeatures : ProcessorFeatures
    {
        public ProcessorFeature UnlockedLED { get; set; }
        public ProcessorFeature UnassociatedImplantLED { get; set; }
        public ProcessorFeature LowBatteryLED { get; set; }
        public ProcessorFeature SleepModeLED { get; set; }
        public ProcessorFeature SystemErrorLED { get; set; }
        public ProcessorFeature AgcInCompressionLED { get; set; }
    }

    /// <summary>The program's feature settings: one for Neptune, one shared by the Naida family.</summary>
    [Serializable]
    public class ProcessorFeaturesSet
    {
        private NeptuneProcessorFeatures neptune = new NeptuneProcessorFeatures();
        private NaidaBaseProcessorFeatures naida = new NaidaBaseProcessorFeatures();

        /// <summary>A copy of the features for the processor type; hand it back with <see cref="Set"/>.</summary>
        public ProcessorFeatures Get(ProcessorType processorType)
        {
            if (processorType == ProcessorType.Neptune)
                return neptune.Copy();
            return processorType.IsPanteraLike() ? naida.Copy() : null;
        }

        public void Set(ProcessorFeatures features)
        {
            if (features is NeptuneProcessorFeatures)
                neptune = (NeptuneProcessorFeatures)features.Copy();
            else
                naida = (NaidaBaseProcessorFeatures)features.Copy();
        }
    }
}
