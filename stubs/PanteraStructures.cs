// Stand-in for the fitting program's driver framework: the generic structures of the Pantera (Naida) processors.
namespace MelneTia.Components.AuditoryHardware
{
    public abstract partial class GenericStructureDriver
    {
        public abstract class PanteraStructure : GenericStructure
        {
            private readonly GenericStructureType type;

            protected PanteraStructure(GenericStructureDriver driver, GenericStructureType type, int index, int size)
                : base(driver, index, size)
            {
                this.type = type;
            }

            protected override short Type { get { return (short)type; } }
            protected override string Name { get { return type.ToString(); } }

            protected short this[int field]
            {
                get { return GetFieldValue(field); }
                set { SetFieldValue(field, value); }
            }
        }

        public sealed class PalioParamsStructure : PanteraStructure
        {
            /// <summary>The hearing-instrument side is the one the driver was assigned.</summary>
            public PalioParamsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.PalioParams, 0, 14)
            {
                this[5] = (short)driver.AssignedHiSide;
            }

            public short DeviceID { get { return this[0]; } set { this[0] = value; } }
            public short Version { get { return this[1]; } set { this[1] = value; } }
            public short SyncFlags { get { return this[2]; } set { this[2] = value; } }
            public short CommFlags { get { return this[3]; } set { this[3] = value; } }
            public short PairingID { get { return this[4]; } set { this[4] = value; } }
            public short HiSide { get { return this[5]; } }
            public short PalioConfig { get { return this[6]; } set { this[6] = value; } }
            public short ZoomControlSlot { get { return this[7]; } set { this[7] = value; } }
            public short ComPilotMixV22 { get { return this[8]; } }

            public byte[] GetProgramIconIndex()
            {
                var icons = new byte[5];
                for (var i = 0; i < icons.Length; i++)
                    icons[i] = (byte)this[9 + i];
                return icons;
            }

            public void SetProgramIconIndex(short[] iconIndexes)
            {
                for (var i = 0; i < 5; i++)
                    this[9 + i] = iconIndexes[i];
            }
        }

        /// <summary>The 50 gain bytes of one hearing-instrument program, one per field.</summary>
        public sealed class PalioGainParamsStructure : PanteraStructure
        {
            public PalioGainParamsStructure(GenericStructureDriver driver, int index)
                : base(driver, GenericStructureType.PalioGainParams, index, 50)
            {
            }

            public short CommandVersion { get { return this[0]; } set { this[0] = value; } }

            public void SetGainParameter(int index, byte value) { this[index] = value; }

            public short GetGainParameter(int index) { return this[index]; }
        }

        public sealed class PalioSoundParamsStructure : PanteraStructure
        {
            public PalioSoundParamsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.PalioSoundParams, 0, 5)
            {
            }

            public short StaticBF { get { return this[0]; } set { this[0] = value; } }
            public short AdaptBF { get { return this[1]; } set { this[1] = value; } }
            public short Noise { get { return this[2]; } set { this[2] = value; } }
            public short WindNoise { get { return this[3]; } set { this[3] = value; } }
            public short Reverb { get { return this[4]; } set { this[4] = value; } }
        }

        public sealed class PalioAudioParamsStructure : PanteraStructure
        {
            public PalioAudioParamsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.PalioAudioParams, 0, 10)
            {
            }

            public short CheckClasPropPeriod { get { return this[0]; } set { this[0] = value; } }
            public short CountDebounceSpn { get { return this[1]; } set { this[1] = value; } }
            public short CountEnterBF { get { return this[2]; } set { this[2] = value; } }
            public short CountExitBF { get { return this[3]; } set { this[3] = value; } }
            public short NfeThreshold { get { return this[4]; } set { this[4] = value; } }
            public short SpNEnterThreshold { get { return this[5]; } set { this[5] = value; } }
            public short SpNExitThreshold { get { return this[6]; } set { this[6] = value; } }
            public short Flags { get { return this[7]; } set { this[7] = value; } }
            public short AcousticVolMin { get { return this[8]; } set { this[8] = value; } }
            public short AcousticVolMax { get { return this[9]; } set { this[9] = value; } }
        }

        /// <summary>One internal alarm tone: 0 P, 1 L, 2 VMax, 3 VMin, 4 VMid, 5 VUp, 6 VDwn.</summary>
        public sealed class InternalAlarmsStructure : PanteraStructure
        {
            public InternalAlarmsStructure(GenericStructureDriver driver, int index)
                : base(driver, GenericStructureType.InternalAlarms, index, 5)
            {
            }

            public short Option { get { return this[0]; } set { this[0] = value; } }
            public short ToneFreq { get { return this[1]; } set { this[1] = value; } }
            public short ToneDuration { get { return this[2]; } set { this[2] = value; } }
            public short DbSnr { get { return this[3]; } set { this[3] = value; } }
            public short ToneNum { get { return this[4]; } set { this[4] = value; } }
        }

        public sealed class FrameDescrParamsStructure : PanteraStructure
        {
            public FrameDescrParamsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.FrameDescrParams, 0, 3)
            {
                for (short i = 0; i < Size; i++)
                    SetFieldAsRequiringStoppedStimulationToChange(i);
            }

            public short UpdateInterval { get { return this[0]; } set { this[0] = value; } }
            public short DacDischarge { get { return this[1]; } set { this[1] = value; } }
            public short ShortZero { get { return this[2]; } set { this[2] = value; } }
        }

        public sealed class FrameDescriptorsStructure : PanteraStructure
        {
            public FrameDescriptorsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.FrameDescriptors, 0, 2)
            {
            }

            public short IcsIDHigh { get { return this[0]; } set { this[0] = value; } }
            public short IcsIDLow { get { return this[1]; } set { this[1] = value; } }
        }

        public sealed class DacRangeParamsStructure : PanteraStructure
        {
            public DacRangeParamsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.DacRangeParams, 0, 1)
            {
            }

            public short DacRange { get { return this[0]; } set { this[0] = value; } }
        }

        public sealed class SlotParamsStructure : PanteraStructure
        {
            public SlotParamsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.SlotParams, 0, 3)
            {
            }

            public short SlotDeviceSettings { get { return this[0]; } set { this[0] = value; } }
            public short AudioConfig1 { get { return this[1]; } set { this[1] = value; } }
            public short AudioConfig2 { get { return this[2]; } set { this[2] = value; } }
        }

        /// <summary>Levels of one of the two extended (phantom) channels.</summary>
        public sealed class ExtChanLevelsStructure : PanteraStructure
        {
            public ExtChanLevelsStructure(GenericStructureDriver driver, int index)
                : base(driver, GenericStructureType.ExtChanLevels, index, 7)
            {
            }

            public short Threshold { get { return this[0]; } set { this[0] = value; } }
            public short Mcl { get { return this[1]; } set { this[1] = value; } }
            public short Idr { get { return this[2]; } set { this[2] = value; } }
            public short Ulcl { get { return this[3]; } set { this[3] = value; } }
            public short Gain { get { return this[4]; } set { this[4] = value; } }
            public short Mode { get { return this[5]; } set { this[5] = value; } }
            public short Clip { get { return this[6]; } set { this[6] = value; } }
        }

        /// <summary>The mode (enabled, span-disabled, disabled) of each of the 16 electrode channels.</summary>
        public sealed class SpanChansParamsStructure : PanteraStructure
        {
            public SpanChansParamsStructure(GenericStructureDriver driver)
                : base(driver, GenericStructureType.SpanChansParams, 0, StrategyChannel.OriginalChannelCount)
            {
            }

            public void SetMode(int channel, ModeType mode) { this[channel] = (short)mode; }
        }
    }
}
