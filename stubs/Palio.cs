// Stand-in for the fitting program's data model: the Palio (Naida) gain settings.
using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    public enum GcEkGainDb : byte { }

    public enum EkSoftLevelDb : byte { }

    public enum EkMidLevelDb : byte { }

    public enum EndBand : byte { }

    public enum InputGain : byte { }

    /// <summary>A maximum power output level, stored in the DSP as two bytes (low byte first).</summary>
    [Serializable]
    public struct MpoLevelDb
    {
        public MpoLevelDb(short value) { Value = value; }

        public short Value { get; private set; }

        public static explicit operator byte[](MpoLevelDb value)
        {
            return new[] { (byte)(value.Value & 0xFF), (byte)((value.Value >> 8) & 0xFF) };
        }

        public static explicit operator MpoLevelDb(byte[] raw)
        {
            return new MpoLevelDb((short)(raw[0] | (raw[1] << 8)));
        }
    }

    /// <summary>Per-band MPO offsets of the processors whose microphones need them.</summary>
    public static class MpoCompensation
    {
        private static short Offset(ProcessorType processorType, int band)
        {
            switch (processorType)
            {
                case ProcessorType.Naida: return new short[] { 0, 1, 2, 2, 3 }[band];
                case ProcessorType.Esprit3GS: return new short[] { 2, 2, 1, 0, 0 }[band];
                default: return 0;
            }
        }

        public static MpoLevelDb ApplyCompensation(MpoLevelDb mpo, ProcessorType processorType, int band)
        {
            return new MpoLevelDb((short)(mpo.Value + Offset(processorType, band)));
        }

        public static MpoLevelDb RemoveCompensation(MpoLevelDb mpo, ProcessorType processorType, int band)
        {
            return new MpoLevelDb((short)(mpo.Value - Offset(processorType, band)));
        }
    }

    [Serializable]
    public class PalioGainParameters
    {
        public PalioGainParameters()
        {
            HiProgramGains = new HiProgramGain[15];
            for (short i = 0; i < HiProgramGains.Length; i++)
                HiProgramGains[i] = new HiProgramGain(i);
        }

        public HiProgramGain[] HiProgramGains { get; private set; }
    }

    [Serializable]
    public class HiProgramGain
    {
        public HiProgramGain(short programIndex)
        {
            CommandVersion = 1;
            ProgramIndex = programIndex;
            FrequencyBandGains = new FrequencyBandGain[5];
            for (int i = 0; i < FrequencyBandGains.Length; i++)
                FrequencyBandGains[i] = new FrequencyBandGain();
        }

        public short CommandVersion { get; private set; }
        public short ProgramIndex { get; private set; }
        public FrequencyBandGain[] FrequencyBandGains { get; private set; }
        public EndBand EndBand { get; set; }
        public InputGain InputGain1 { get; set; }
        public InputGain InputGain2 { get; set; }
    }

    [Serializable]
    public class FrequencyBandGain
    {
        public GcEkGainDb GcEkQuiet { get; set; }
        public GcEkGainDb GcEkSoft { get; set; }
        public GcEkGainDb GcEkMid { get; set; }
        public GcEkGainDb GcEkLoud { get; set; }
        public MpoLevelDb Mpo { get; set; }
        public EkSoftLevelDb EkSoft { get; set; }
        public EkMidLevelDb EkMid { get; set; }
        public GcEkGainDb GMax { get; set; }
    }
}
