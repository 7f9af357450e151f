/*
 * Copies fitting values from a StrategyCommon into the NR driver's DSP parameter blocks, and
 * converts the two extended channel levels between native units and DSP fixed-point scale in both
 * directions. The Update methods of NRDspParameters each fill one block (Palio gains, clean-sound
 * settings, seven internal alarms, slot words, Palio audio), and all except UpdateInternalAlarms
 * return 1. Each remaining nested class wraps a GenericStructure with a fixed field count and a
 * structure type id, and exposes fields as short properties that read and write through
 * GetFieldValue and SetFieldValue by enum index. Constructors mark the fields that may only change
 * while stimulation is stopped, or that are read-only. IcsConfigDataStructure changes the write
 * order, so a zero pulse table length is sent before pulse table entries are written.
 */
using System;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
    public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
    {
        private partial class NRDspParameters : GenericStructureDriver.DspParameters
        {
            /// <summary>
            /// Packs 50 bytes for each of 15 programs: slot 0 is the command version, slot 1 the
            /// program index, slots 2 to 46 hold per-band values for five bands, and slots 47 to 49
            /// hold end band and the two input gains. processorType only decides whether MPO values
            /// are compensated. Every value is narrowed to a byte before it is stored, and the
            /// method returns 1 whatever the input.
            /// </summary>
            public short UpdatePalioGainParams(StrategyCommon common, ProcessorType processorType)
            {
                // The count is fixed at 15, so both PalioGainParams and HiProgramGains must hold
                // at least 15 entries, or indexing throws.
                for (int i = 0; i < 15; i++)
                {
                    PalioGainParams[i].SetGainParameter(0, (byte)common.PalioGainParameters.HiProgramGains[i].CommandVersion);
                    PalioGainParams[i].SetGainParameter(1, (byte)common.PalioGainParameters.HiProgramGains[i].ProgramIndex);
                    // Each per-band group is five slots wide, with the band as the offset inside
                    // the group. For band 3: Quiet goes to 5, Soft to 10, Mid to 15, Loud to 20,
                    // MPO to 28 and 29, EkSoft to 35, EkMid to 40 and GMax to 45.
                    for (int band = 0; band < 5; band++)
                    {
                        PalioGainParams[i].SetGainParameter(2 + band, (byte) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].GcEkQuiet);
                        PalioGainParams[i].SetGainParameter(7 + band, (byte) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].GcEkSoft);
                        PalioGainParams[i].SetGainParameter(12 + band, (byte) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].GcEkMid);
                        PalioGainParams[i].SetGainParameter(17 + band, (byte) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].GcEkLoud);

                        // Only Naida processors pass the band's MPO through
                        // Palio.MpoCompensation.ApplyCompensation, with the processor type and
                        // band index. Any other type uses the stored Mpo as it is. Either result
                        // is cast to byte[] and must hold at least two bytes.
                        var mpo = processorType == ProcessorType.Naida
                                      ? (byte[])
                                        Palio.MpoCompensation.ApplyCompensation(
                                            common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].Mpo,
                                            processorType, band)
                                      : (byte[]) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].Mpo;

                        // MPO takes two neighbouring slots per band, at 22 + 2 * band and the slot
                        // after it. Bands 0 to 4 therefore fill 22 to 31, and the next five-wide
                        // group starts at 32.
                        PalioGainParams[i].SetGainParameter(22 + band * 2, mpo[0]);
                        PalioGainParams[i].SetGainParameter(23 + band * 2, mpo[1]);

                        PalioGainParams[i].SetGainParameter(32 + band, (byte) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].EkSoft);
                        PalioGainParams[i].SetGainParameter(37 + band, (byte) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].EkMid);
                        PalioGainParams[i].SetGainParameter(42 + band, (byte) common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[band].GMax);
                    }
                    
                    // These per-program values sit after the last band group, which ends at slot
                    // 46.
                    PalioGainParams[i].SetGainParameter(47, (byte)common.PalioGainParameters.HiProgramGains[i].EndBand);
                    PalioGainParams[i].SetGainParameter(48, (byte)common.PalioGainParameters.HiProgramGains[i].InputGain1);
                    PalioGainParams[i].SetGainParameter(49, (byte)common.PalioGainParameters.HiProgramGains[i].InputGain2);
                }
                return 1;
            }

            /// <summary>
            /// Copies the five Palio clean settings (static and adaptive beamformer, noise, wind
            /// noise, reverb) one to one, and always returns 1.
            /// </summary>
            public short UpdatePalioSoundParams(StrategyCommon common)
            {
                PalioSoundParams.StaticBF = common.PalioCleanParamStaticBF;
                PalioSoundParams.AdaptBF = common.PalioCleanParamAdaptBF;
                PalioSoundParams.Noise = common.PalioCleanParamNoise;
                PalioSoundParams.WindNoise = common.PalioCleanParamWindNoise;
                PalioSoundParams.Reverb = common.PalioCleanParamReverb;
                return 1;
            }

            /// <summary>
            /// Fills seven alarm slots in a fixed order: 0 from the P values, 1 from the L values,
            /// then 2 to 6 from the VMax, VMin, VMid, VUp and VDwn values. Only slot 0 takes its
            /// tone count from common. The others use a fixed 1 or 2. All five volume slots take
            /// their option from VOption. The method also writes VOption back into common's VMin,
            /// VMid, VUp and VDwn options, so the caller's object is changed.
            /// </summary>
            public void UpdateInternalAlarms(StrategyCommon common)
            {
                InternalAlarmsParams[0].Option = common.POption;
                InternalAlarmsParams[0].ToneFreq = common.PToneFreq;
                InternalAlarmsParams[0].ToneDuration = common.PToneDuration;
                InternalAlarmsParams[0].DbSnr = common.PDbSnr;
                InternalAlarmsParams[0].ToneNum = common.PToneNum;
                
                InternalAlarmsParams[1].Option = common.LOption;
                InternalAlarmsParams[1].ToneFreq = common.LToneFreq;
                InternalAlarmsParams[1].ToneDuration = common.LToneDuration;
                InternalAlarmsParams[1].DbSnr = common.LDbSnr ;
                // The tone count for slot 1 is fixed at 1 here and is not read from common.
                InternalAlarmsParams[1].ToneNum = 1;

                InternalAlarmsParams[2].Option = common.VOption;
                InternalAlarmsParams[2].ToneFreq = common.VMaxToneFreq;
                InternalAlarmsParams[2].ToneDuration = common.VMaxToneDuration;
                InternalAlarmsParams[2].DbSnr = common.VMaxDbSnr;
                // Slots 2, 3 and 4 use two tones, and slots 5 and 6 use one.
                InternalAlarmsParams[2].ToneNum = 2;

                // This overwrites common.VMinOption before it is read, so the slot always gets
                // VOption. The same pattern follows for VMid, VUp and VDwn.
                common.VMinOption = common.VOption;
                InternalAlarmsParams[3].Option = common.VMinOption;
                InternalAlarmsParams[3].ToneFreq = common.VMinToneFreq;
                InternalAlarmsParams[3].ToneDuration = common.VMinToneDuration;
                InternalAlarmsParams[3].DbSnr = common.VMinDbSnr;
                InternalAlarmsParams[3].ToneNum = 2;

                common.VMidOption = common.VOption;
                InternalAlarmsParams[4].Option = common.VMidOption;
                InternalAlarmsParams[4].ToneFreq = common.VMidToneFreq;
                InternalAlarmsParams[4].ToneDuration = common.VMidToneDuration;
                InternalAlarmsParams[4].DbSnr = common.VMidDbSnr;
                InternalAlarmsParams[4].ToneNum = 2;

                common.VUpOption = common.VOption;
                InternalAlarmsParams[5].Option = common.VUpOption;
                InternalAlarmsParams[5].ToneFreq = common.VUpToneFreq;
                InternalAlarmsParams[5].ToneDuration = common.VUpToneDuration;
                InternalAlarmsParams[5].DbSnr = common.VUpDbSnr;
                InternalAlarmsParams[5].ToneNum = 1;

                common.VDwnOption = common.VOption;
                InternalAlarmsParams[6].Option = common.VDwnOption;
                InternalAlarmsParams[6].ToneFreq = common.VDwnToneFreq;
                InternalAlarmsParams[6].ToneDuration = common.VDwnToneDuration;
                InternalAlarmsParams[6].DbSnr = common.VDwnDbSnr;
                InternalAlarmsParams[6].ToneNum = 1;
            }

            /// <summary>
            /// Copies the slot device settings word and the two audio config words into SlotParams,
            /// and always returns 1.
            /// </summary>
            public short UpdateSlotParams(StrategyCommon common)
            {
                SlotParams.SlotDeviceSettings = common.SlotDeviceSettings.DataWord;
                SlotParams.AudioConfig1 = common.AudioConfig.DataWord1;
                SlotParams.AudioConfig2 = common.AudioConfig.DataWord2;
                return 1;
            }

            /// <summary>
            /// Copies the ten Palio audio fields one to one from common.PalioAudio, and always
            /// returns 1.
            /// </summary>
            public short UpdatePalioAudioParams(StrategyCommon common)
            {
                PalioAudioParams.CheckClasPropPeriod = common.PalioAudio.CheckClasPropPeriod;
                PalioAudioParams.CountDebounceSpn = common.PalioAudio.CountDebounceSpn;
                PalioAudioParams.CountEnterBF = common.PalioAudio.CountEnterBF;
                PalioAudioParams.CountExitBF = common.PalioAudio.CountExitBF;
                PalioAudioParams.NfeThreshold = common.PalioAudio.NfeThreshold;
                PalioAudioParams.SpNEnterThreshold = common.PalioAudio.SpNEnterThreshold;
                PalioAudioParams.SpNExitThreshold = common.PalioAudio.SpNExitThreshold;
                PalioAudioParams.Flags = common.PalioAudio.Flags;
                PalioAudioParams.AcousticVolMin = common.PalioAudio.AcousticVolMin;
                PalioAudioParams.AcousticVolMax = common.PalioAudio.AcousticVolMax;
                return 1;
            }

            /// <summary>
            /// Scales channels 16 and 17 into ExtChanLvls[0] and [1]. T and M map to a 0..32767
            /// range of stimRange, Clip maps to 0..255 for Ulcl, IDR is stored in hundredths, and
            /// Gain is multiplied by 512/10. stimRange is the calculated DAC maximum when the
            /// driver's OptimizeGlobalStimRange is set, and 2048 otherwise.
            /// ExtractFromExtChanLvlsStructures performs the reverse conversion.
            /// </summary>
            private void UpdateExtChanLevels(NRStrategyParams parameters)
            {
                // Update extended channels levels
                var stimRange = ((NRDriver) Driver).OptimizeGlobalStimRange
                                    ? parameters.GetCalculatedDacMaxLevel()
                                    : 2048;

                // The extended channels follow the 16 regular ones, so channel 16 + i lands in
                // ExtChanLvls[i].
                for (int i = 0; i < 2; i++)
                {
                    var channel = parameters.Channel(16 + i);

                    // The cast to double keeps the division fractional before rounding. With
                    // stimRange 2048 and T = 512, the value is 512 * 32767 / 2048 = 8191.75,
                    // stored as 8192.
                    ExtChanLvls[i].Threshold = (short)Math.Round((double)channel.T * 32767 / stimRange);
                    ExtChanLvls[i].Mcl = (short)Math.Round((double)channel.M * 32767 / stimRange);
                    // The product is cast to short without rounding.
                    ExtChanLvls[i].Idr = (short)(channel.IDR * 100);
                    // Math.Round uses banker's rounding by default. With stimRange 2048 and Clip =
                    // 1024, the value is 1024 * 255 / 2048 = 127.5, which rounds to 128, the even
                    // neighbour.
                    ExtChanLvls[i].Ulcl = (short)Math.Round((double)channel.Clip * 255 / stimRange);
                    // Gain becomes a 2^9 fixed-point value divided by 10. A gain of 10 becomes
                    // 512, and a gain of 5 becomes 256.
                    ExtChanLvls[i].Gain = (short)Math.Round(channel.Gain * Math.Pow(2, 9) / 10);
                    ExtChanLvls[i].Mode = (short)GetMode(channel);
                    // The raw clip level is kept here unscaled, in addition to the scaled Ulcl.
                    ExtChanLvls[i].Clip = channel.Clip;
                }
            }

            /// <summary>
            /// Converts the extended channel DSP levels back to native units.
            /// </summary>
            private void ExtractFromExtChanLvlsStructures(StrategyParams parameters)
            {
                // Scales using StimRangeRead, not the range used when writing, so a round trip
                // matches only if both ranges agree. Ulcl is not read back.
                for (int i = 0; i < 2; i++)
                {
                    // This reverses the 32767 scaling. With StimRangeRead 2048 and Mcl = 8192, the
                    // value is about 512.
                    parameters.Channel(16 + i).M = (short)Math.Round(ExtChanLvls[i].Mcl * StimRangeRead / 32767, 0);
                    parameters.Channel(16 + i).T = (short)Math.Round(ExtChanLvls[i].Threshold * StimRangeRead / 32767, 0);
                    parameters.Channel(16 + i).IDR = (short)Math.Round(ExtChanLvls[i].Idr / 100.0, 1);
                    // This reverses the 2^9 / 10 gain scaling, so 256 becomes 5.
                    parameters.Channel(16 + i).Gain = (short)Math.Round(ExtChanLvls[i].Gain / Math.Pow(2, 9) * 10);
                    // The stored short is treated as a ModeType and applied through SetMode, which
                    // reverses GetMode in UpdateExtChanLevels.
                    SetMode(parameters.Channel(16 + i), (ModeType)ExtChanLvls[i].Mode);
                    // The clip level comes back from the raw Clip field, not from the scaled Ulcl.
                    parameters.Channel(16 + i).Clip = ExtChanLvls[i].Clip;
                }
            }

            /////////////////////////////////////////////////////////////////////////// 
            // 
            //                Pulse Table Data For Each Mapping Record 
            //  
            //      Bit #     Bit Name         Description 
            //        0       ChanOutIndex     a zero-based index pointing to the a specific 
            //                                 element in the array of ChansOut  structures 
            //        1       elParamsIndex    a zero-based index pointing to a specific 
            //                                 element in the array of ElParams structures 
            //        2       weightIndex      a zero-based index pointing to a specific 
            //                                 element in the array of Weights structures. 
            // 
            /////////////////////////////////////////////////////////////////////////// 
            public struct MAPRECORD
            {
                public short ChanOutIndex;
                public short elParamsIndex;
                public short weightIndex;
            }
        }
        /*
            0: ch0Threshold
            1: ch0Mcl
            2: ch0Idr
            3: ch0UserLimitedClipLevel
            4: ch0Gain
            5: ch0Mode
            6: ch0ClipLevel
        */
        protected sealed class CssCommonStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The structure has 14 fields. Only MicMuxSel, TargetTankV and EnableRFOptFlag are
            /// marked so that changing them requires stopped stimulation. Other fields can be set
            /// while stimulating.
            /// </summary>
            internal CssCommonStructure(GenericStructureDriver driver) : base(driver, 14)
            {
                SetFieldAsRequiringStoppedStimulationToChange((short)CssCommonField.MicMuxSel);
                SetFieldAsRequiringStoppedStimulationToChange((short)CssCommonField.TargetTankV);
                SetFieldAsRequiringStoppedStimulationToChange((short)CssCommonField.EnableRFOptFlag);
            }

            /// <summary>
            /// The type id and name both come from GenericStructureType.CssCommonParams. The name
            /// is the enum member's text.
            /// </summary>
            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.CssCommonParams; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.CssCommonParams.ToString(); } }
            /// <summary>
            /// Casting an index with no matching CssCommonField member gives its number as text,
            /// not a name.
            /// </summary>
            protected override string GetFieldName(int index) { return ((CssCommonField)index).ToString(); }

            /// <summary>
            /// Each property goes through the base accessors by the CssCommonField value, so those
            /// enum values set each field's position in the structure.
            /// </summary>
            public short VolSens { get { return GetFieldValue((short)CssCommonField.VolSens); } set { SetFieldValue((short)CssCommonField.VolSens, value); } }
            public short VolDefault { get { return GetFieldValue((short)CssCommonField.VolDefault); } set { SetFieldValue((short)CssCommonField.VolDefault, value); } }
            public short CWVolRange { get { return GetFieldValue((short)CssCommonField.CWVolRange); } set { SetFieldValue((short)CssCommonField.CWVolRange, value); } }
            public short CCWVolRange { get { return GetFieldValue((short)CssCommonField.CCWVolRange); } set { SetFieldValue((short)CssCommonField.CCWVolRange, value); } }
            public short SensDefault { get { return GetFieldValue((short)CssCommonField.SensDefault); } set { SetFieldValue((short)CssCommonField.SensDefault, value); } }
            public short MicMuxSel { get { return GetFieldValue((short)CssCommonField.MicMuxSel); } set { SetFieldValue((short)CssCommonField.MicMuxSel, value); } }
            public short MicMuxChanged { get { return GetFieldValue((short)CssCommonField.MicMuxChanged); } set { SetFieldValue((short)CssCommonField.MicMuxChanged, value); } }
            public short StimRF { get { return GetFieldValue((short)CssCommonField.StimRF); } set { SetFieldValue((short)CssCommonField.StimRF, value); } }
            public short RelockBuzzer { get { return GetFieldValue((short)CssCommonField.RelockBuzzer); } set { SetFieldValue((short)CssCommonField.RelockBuzzer, value); } }
            public short BattBuzzer { get { return GetFieldValue((short)CssCommonField.BattBuzzer); } set { SetFieldValue((short)CssCommonField.BattBuzzer, value); } }
            public short StatusLed { get { return GetFieldValue((short)CssCommonField.StatusLed); } set { SetFieldValue((short)CssCommonField.StatusLed, value); } }
            public short TargetTankV { get { return GetFieldValue((short)CssCommonField.TargetTankV); } set { SetFieldValue((short)CssCommonField.TargetTankV, value); } }
            public short EnableRFOptFlag { get { return GetFieldValue((short)CssCommonField.EnableRFOptFlag); } set { SetFieldValue((short)CssCommonField.EnableRFOptFlag, value); } }
            public short LockCheckInterval { get { return GetFieldValue((short)CssCommonField.LockCheckInterval); } set { SetFieldValue((short)CssCommonField.LockCheckInterval, value); } }
        }
        protected sealed class CssTuningInfoStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The structure has 19 fields: four named ones plus 15 slopes reached through SetSlope
            /// and GetSlope. No field is marked as needing stopped stimulation.
            /// </summary>
            internal CssTuningInfoStructure(GenericStructureDriver driver) : base(driver, 19) { }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.Pantera_CssTuningStruct; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.Pantera_CssTuningStruct.ToString(); } }
            protected override string GetFieldName(int index) { return ((CssTuningInfoField)index).ToString(); }

            public short ExtendHigh { get { return GetFieldValue((short)CssTuningInfoField.ExtendHigh); } set { SetFieldValue((short)CssTuningInfoField.ExtendHigh, value); } }
            public short Default { get { return GetFieldValue((short)CssTuningInfoField.Default); } set { SetFieldValue((short)CssTuningInfoField.Default, value); } }
            public short IntrHz { get { return GetFieldValue((short)CssTuningInfoField.IntrHz); } set { SetFieldValue((short)CssTuningInfoField.IntrHz, value); } }
            public short LPCutoff { get { return GetFieldValue((short)CssTuningInfoField.LPCutoff); } set { SetFieldValue((short)CssTuningInfoField.LPCutoff, value); } }

            /// <summary>
            /// Valid slope indices are 0 to 14, one for each of the 15 slope fields. Anything
            /// outside that range throws before any field is touched.
            /// </summary>
            private void VerifySlopeIndex(int index)
            {
                if ((index < 0) || (index > 14))
                {
                    throw new ArgumentOutOfRangeException("index", index, "Invalid slope index.");
                }
            }

            public void SetSlope(int index, short value)
            {
                VerifySlopeIndex(index);
                // The slope's field index is its offset from CssTuningInfoField.Slopes. Slope 3 is
                // stored at Slopes + 3.
                SetFieldValue((short)(CssTuningInfoField.Slopes + index), value);
            }

            public short GetSlope(int index)
            {
                VerifySlopeIndex(index);
                return GetFieldValue((short)(CssTuningInfoField.Slopes + index));
            }
        }
        protected sealed class CssFecsIndicesStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The structure is indexed: the index goes to the base with two fields. Both
            /// StartBinIndex and BinsLim require stopped stimulation to change.
            /// </summary>
            internal CssFecsIndicesStructure(GenericStructureDriver driver, int index) : base(driver, index, 2)
            {
                for (short i = 0; i < Size; i++) SetFieldAsRequiringStoppedStimulationToChange(i);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.Pantera_FecsIndicesParams; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.Pantera_FecsIndicesParams.ToString(); } }
            protected override string GetFieldName(int index) { return ((CssFecsIndicesField)index).ToString(); }

            public short StartBinIndex { get { return GetFieldValue((short)CssFecsIndicesField.StartBinIndex); } set { SetFieldValue((short)CssFecsIndicesField.StartBinIndex, value); } }
            public short BinsLim { get { return GetFieldValue((short)CssFecsIndicesField.BinsLim); } set { SetFieldValue((short)CssFecsIndicesField.BinsLim, value); } }
        }
        protected sealed class CssFrontEndParamsStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The structure has five fields. ChansIn and AgcDec require stopped stimulation.
            /// FftToFreqEst, SamplesToFFT and HilbBinLimMax do not.
            /// </summary>
            internal CssFrontEndParamsStructure(GenericStructureDriver driver) : base(driver, 5) 
            {
                SetFieldAsRequiringStoppedStimulationToChange((short)CssFrontEndParamsField.ChansIn);
                SetFieldAsRequiringStoppedStimulationToChange((short)CssFrontEndParamsField.AgcDec);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.Pantera_AudioFrontEndParams; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.Pantera_AudioFrontEndParams.ToString(); } }
            protected override string GetFieldName(int index) { return ((CssFrontEndParamsField)index).ToString(); }

            public short ChansIn { get { return GetFieldValue((short)CssFrontEndParamsField.ChansIn); } set { SetFieldValue((short)CssFrontEndParamsField.ChansIn, value); } }
            public short FftToFreqEst { get { return GetFieldValue((short)CssFrontEndParamsField.FftToFreqEst); } set { SetFieldValue((short)CssFrontEndParamsField.FftToFreqEst, value); } }
            public short SamplesToFFT { get { return GetFieldValue((short)CssFrontEndParamsField.SamplesToFFT); } set { SetFieldValue((short)CssFrontEndParamsField.SamplesToFFT, value); } }
            public short HilbBinLimMax { get { return GetFieldValue((short)CssFrontEndParamsField.HilbBinLimMax); } set { SetFieldValue((short)CssFrontEndParamsField.HilbBinLimMax, value); } }
            public short AgcDec { get { return GetFieldValue((short)CssFrontEndParamsField.AgcDec); } set { SetFieldValue((short)CssFrontEndParamsField.AgcDec, value); } }
        }
        protected sealed class CssMapRecordTmpStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The structure is indexed and holds the three map record indices. All three require
            /// stopped stimulation to change.
            /// </summary>
            internal CssMapRecordTmpStructure(GenericStructureDriver driver, int index) : base(driver, index, 3)
            {
                for (short i = 0; i < Size; i++)
                    SetFieldAsRequiringStoppedStimulationToChange(i);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.Pantera_MapRecTmpStruct; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.Pantera_MapRecTmpStruct.ToString(); } }
            protected override string GetFieldName(int index) { return ((CssMapRecordTmpField)index).ToString(); }

            public short ChanOutIndex { get { return GetFieldValue((short)CssMapRecordTmpField.ChanOutIndex); } set { SetFieldValue((short)CssMapRecordTmpField.ChanOutIndex, value); } }
            public short ElParamsIndex { get { return GetFieldValue((short)CssMapRecordTmpField.ElParamsIndex); } set { SetFieldValue((short)CssMapRecordTmpField.ElParamsIndex, value); } }
            public short WeightIndex { get { return GetFieldValue((short)CssMapRecordTmpField.WeightIndex); } set { SetFieldValue((short)CssMapRecordTmpField.WeightIndex, value); } }
        }
        protected sealed class CssBinToLocStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// There are 128 entries, accessed by raw index, and every entry requires stopped
            /// stimulation to change.
            /// </summary>
            internal CssBinToLocStructure(GenericStructureDriver driver) : base(driver, 128/*size*/)
            {                                    
                for (short i = 0; i < Size; i++)
                    SetFieldAsRequiringStoppedStimulationToChange(i);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.Pantera_BinToLocParams; } }

            protected override string Name { get { return GenericStructureDriver.GenericStructureType.Pantera_BinToLocParams.ToString(); } }

            protected override string GetFieldName(int index) { return ((CssBinToLocField)index).ToString(); }

            /// <summary>
            /// The index goes straight to SetFieldValue with no range check in this class.
            /// GetBinToLocEntry reads the same way.
            /// </summary>
            public void SetBinToLocEntry(int index, short value) { SetFieldValue(index, value); }

            public short GetBinToLocEntry(int index) { return GetFieldValue(index); }
        }
        protected sealed class CssChanToStartMapStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// There are 15 entries, accessed by raw index, and every entry requires stopped
            /// stimulation to change.
            /// </summary>
            internal CssChanToStartMapStructure(GenericStructureDriver driver) : base(driver, 15/*size*/)
            {                                    
                for (short i = 0; i < Size; i++)
                    SetFieldAsRequiringStoppedStimulationToChange(i);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.Pantera_ChanToStartMapParams; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.Pantera_ChanToStartMapParams.ToString(); } }
            protected override string GetFieldName(int index) { return ((CssChanToStartMapField)index).ToString(); }

            public void SetMapEntry(int index, short value) { SetFieldValue(index, value); }

            public short GetMapEntry(int index) { return GetFieldValue(index); }
        }
        /*
            0: PulseTableEntry0
            1: ...
            PulseTableEntry511
            ...
            512: PulseTableLength
            513: GlobalStimRange
            514: UpdateInterval
            515: SkipMode
            516: StimLimit
            517: DacDischarge
            518: ShortZero
            519: IEConn
            520: HighComplianceMode
            521: CaseIE2
            522: IcsIDHigh
            523: IcsIDLow
        */
        protected sealed class IcsConfigDataStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The size runs through IcsIDLow, so the pulse table entries and every config field
            /// after them fit. The loop marks every field as requiring stopped stimulation.
            /// </summary>
            internal IcsConfigDataStructure(GenericStructureDriver driver) : base(driver, (int)IcsConfigDataField.IcsIDLow + 1)
            {
                for (short i = 0; i < Size; i++)
                    SetFieldAsRequiringStoppedStimulationToChange(i);
                SetFieldAsRequiringStoppedStimulationToChange((short)IcsConfigDataField.IEConn);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.PulseTable; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.PulseTable.ToString(); } }
            protected override string GetFieldName(int index) { return ((IcsConfigDataField)index).ToString(); }

            /// <summary>
            /// When the write starts inside the pulse table, the pulse table is treated as dirty if
            /// the write is synchronous with the system frame or any entry is dirty. In that case a
            /// zero PulseTableLength is written synchronously before the entries are sent. The
            /// check looks only at firstStructureField and scans every entry, not just the selected
            /// range.
            /// </summary>
            public override UserCommandResponse WriteSelectedFields(bool allowWhileStimulating, short firstStructureField, int fieldCount, GenericStructureDriver.WriteMode writeMode)
            {
                if (firstStructureField < (short)IcsConfigDataField.PulseTableLength)
                {   // reset the pulse table length, whenever updating pulse table
                    bool pulseTableDirty = false;
                    // The scan stops at the first dirty entry. One is enough to force the
                    // zero-length write.
                    for (int structureField = 0; structureField < (int)IcsConfigDataField.PulseTableLength; structureField++)
                        if (writeMode == GenericStructureDriver.WriteMode.SynchronousWithSystemFrame || IsFieldDirty(structureField))
                        {
                            pulseTableDirty = true;
                            break;
                        }
                    if (pulseTableDirty)
                    {
                        // The local length is saved so it can be put back after the zero is sent.
                        short savePulseTableLength = PulseTableLength;
                        PulseTableLength = 0;
                        WriteSelectedField((short)IcsConfigDataField.PulseTableLength,
                            GenericStructureDriver.WriteMode.SynchronousWithSystemFrame);
                        // Putting the saved value back keeps the structure holding the real length
                        // for this base write or a later one. Only the device saw the zero.
                        PulseTableLength = savePulseTableLength;
                    }
                }

                // Every call ends in the base write, whether or not the length was reset.
                return base.WriteSelectedFields(allowWhileStimulating, firstStructureField, fieldCount, writeMode);
            }

            /// <summary>
            /// Pulse table entries are fields 0 up to the one before PulseTableLength, reached by
            /// raw index with no range check here.
            /// </summary>
            public void SetPulseTableEntry(int index, short value) { SetFieldValue(index, value); }
            public short GetPulseTableEntry(int index) { return GetFieldValue(index); }

            public short PulseTableLength { get { return GetFieldValue((short)IcsConfigDataField.PulseTableLength); } set { SetFieldValue((short)IcsConfigDataField.PulseTableLength, value); } }
            public short GlobalStimRange { get { return GetFieldValue((short)IcsConfigDataField.GlobalStimRange); } set { SetFieldValue((short)IcsConfigDataField.GlobalStimRange, value); } }
            public short UpdateInterval { get { return GetFieldValue((short)IcsConfigDataField.UpdateInterval); } set { SetFieldValue((short)IcsConfigDataField.UpdateInterval, value); } }
            public short SkipMode { get { return GetFieldValue((short)IcsConfigDataField.SkipMode); } set { SetFieldValue((short)IcsConfigDataField.SkipMode, value); } }
            public short StimLimit { get { return GetFieldValue((short)IcsConfigDataField.StimLimit); } set { SetFieldValue((short)IcsConfigDataField.StimLimit, value); } }
            public short DacDischarge { get { return GetFieldValue((short)IcsConfigDataField.DacDischarge); } set { SetFieldValue((short)IcsConfigDataField.DacDischarge, value); } }
            public short ShortZero { get { return GetFieldValue((short)IcsConfigDataField.ShortZero); } set { SetFieldValue((short)IcsConfigDataField.ShortZero, value); } }
            public short IEConn { get { return GetFieldValue((short)IcsConfigDataField.IEConn); } set { SetFieldValue((short)IcsConfigDataField.IEConn, value); } }
            public short HighComplianceMode { get { return GetFieldValue((short)IcsConfigDataField.HighComplianceMode); } set { SetFieldValue((short)IcsConfigDataField.HighComplianceMode, value); } }
            public short CaseIE2 { get { return GetFieldValue((short)IcsConfigDataField.CaseIE2); } set { SetFieldValue((short)IcsConfigDataField.CaseIE2, value); } }
            public short IcsIDHigh { get { return GetFieldValue((short)IcsConfigDataField.IcsIDHigh); } set { SetFieldValue((short)IcsConfigDataField.IcsIDHigh, value); } }
            public short IcsIDLow { get { return GetFieldValue((short)IcsConfigDataField.IcsIDLow); } set { SetFieldValue((short)IcsConfigDataField.IcsIDLow, value); } }
        }
        protected sealed class CssLevelsStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// This indexed structure holds seven per-channel level fields. Only Mode requires
            /// stopped stimulation to change.
            /// </summary>
            internal CssLevelsStructure(GenericStructureDriver driver, int index) : base(driver, index, 7)
            {
                SetFieldAsRequiringStoppedStimulationToChange((short)CssLevelsField.Mode);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.ChannelLevels; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.ChannelLevels.ToString(); } }
            protected override string GetFieldName(int index) { return ((CssLevelsField)index).ToString(); }

            public short Mcl { get { return GetFieldValue((short)CssLevelsField.Mcl); } set { SetFieldValue((short)CssLevelsField.Mcl, value); } }
            public short Threshold { get { return GetFieldValue((short)CssLevelsField.Threshold); } set { SetFieldValue((short)CssLevelsField.Threshold, value); } }
            public short Idr { get { return GetFieldValue((short)CssLevelsField.Idr); } set { SetFieldValue((short)CssLevelsField.Idr, value); } }
            public short Ulcl { get { return GetFieldValue((short)CssLevelsField.Ulcl); } set { SetFieldValue((short)CssLevelsField.Ulcl, value); } }
            public short Gain { get { return GetFieldValue((short)CssLevelsField.Gain); } set { SetFieldValue((short)CssLevelsField.Gain, value); } }
            public short Mode { get { return GetFieldValue((short)CssLevelsField.Mode); } set { SetFieldValue((short)CssLevelsField.Mode, value); } }
            public short Clip { get { return GetFieldValue((short)CssLevelsField.Clip); } set { SetFieldValue((short)CssLevelsField.Clip, value); } }
        }
        protected sealed class CssOutputParamsStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The structure has 15 output fields. Only MapRecsLim and ChansOut require stopped
            /// stimulation to change.
            /// </summary>
            internal CssOutputParamsStructure(GenericStructureDriver driver) : base(driver, 15)
            {
                SetFieldAsRequiringStoppedStimulationToChange((short)CssOutputParamsField.MapRecsLim);
                SetFieldAsRequiringStoppedStimulationToChange((short)CssOutputParamsField.ChansOut);
            }

            protected override short Type { get { return (short)GenericStructureDriver.GenericStructureType.Pantera_OutputParams; } }
            protected override string Name { get { return GenericStructureDriver.GenericStructureType.Pantera_OutputParams.ToString(); } }
            protected override string GetFieldName(int index) { return ((CssOutputParamsField)index).ToString(); }

            public short ChansOut { get { return GetFieldValue((short)CssOutputParamsField.ChansOut); } set { SetFieldValue((short)CssOutputParamsField.ChansOut, value); } }
            public short LongRateHz { get { return GetFieldValue((short)CssOutputParamsField.LongRateHz); } set { SetFieldValue((short)CssOutputParamsField.LongRateHz, value); } }
            public short MapRecsLim { get { return GetFieldValue((short)CssOutputParamsField.MapRecsLim); } set { SetFieldValue((short)CssOutputParamsField.MapRecsLim, value); } }
            public short ChanMode { get { return GetFieldValue((short)CssOutputParamsField.ChanMode); } set { SetFieldValue((short)CssOutputParamsField.ChanMode, value); } }
            public short RateMult { get { return GetFieldValue((short)CssOutputParamsField.RateMult); } set { SetFieldValue((short)CssOutputParamsField.RateMult, value); } }
            public short Steer { get { return GetFieldValue((short)CssOutputParamsField.Steer); } set { SetFieldValue((short)CssOutputParamsField.Steer, value); } }
            public short TfsMode { get { return GetFieldValue((short)CssOutputParamsField.TfsMode); } set { SetFieldValue((short)CssOutputParamsField.TfsMode, value); } }
            public short PhaseScale { get { return GetFieldValue((short)CssOutputParamsField.PhaseScale); } set { SetFieldValue((short)CssOutputParamsField.PhaseScale, value); } }
            public short ModScale { get { return GetFieldValue((short)CssOutputParamsField.ModScale); } set { SetFieldValue((short)CssOutputParamsField.ModScale, value); } }
            public short WeightMask { get { return GetFieldValue((short)CssOutputParamsField.WeightMask); } set { SetFieldValue((short)CssOutputParamsField.WeightMask, value); } }
            public short WeightAdd { get { return GetFieldValue((short)CssOutputParamsField.WeightAdd); } set { SetFieldValue((short)CssOutputParamsField.WeightAdd, value); } }
            public short WeightBits { get { return GetFieldValue((short)CssOutputParamsField.WeightBits); } set { SetFieldValue((short)CssOutputParamsField.WeightBits, value); } }
            public short Paired { get { return GetFieldValue((short)CssOutputParamsField.Paired); } set { SetFieldValue((short)CssOutputParamsField.Paired, value); } }
            public short EnvSlower { get { return GetFieldValue((short)CssOutputParamsField.EnvSlower); } set { SetFieldValue((short)CssOutputParamsField.EnvSlower, value); } }
            public short Focus { get { return GetFieldValue((short)CssOutputParamsField.Focus); } set { SetFieldValue((short)CssOutputParamsField.Focus, value); } }
        }
        protected sealed class NRParamsStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The size runs through PostSnrShift. NREnabled requires stopped stimulation, and the
            /// two post-SNR offsets and PostSnrShift are read-only. The type id comes from
            /// NRStructureType, not from GenericStructureDriver.
            /// </summary>
            internal NRParamsStructure(GenericStructureDriver driver) : base(driver, (int)NRParamsField.PostSnrShift + 1)
            {
                SetFieldAsRequiringStoppedStimulationToChange((short)NRParamsField.NREnabled);
                SetFieldAsReadOnly((short)NRParamsField.PostSnrOffset0);
                SetFieldAsReadOnly((short)NRParamsField.PostSnrOffset1);
                SetFieldAsReadOnly((short)NRParamsField.PostSnrShift);
            }

            protected override short Type { get { return (short)NRStructureType.NrParams; } }
            protected override string Name { get { return NRStructureType.NrParams.ToString(); } }
            protected override string GetFieldName(int index) { return ((NRParamsField)index).ToString(); }

            public short NREnabled { get { return GetFieldValue((short)NRParamsField.NREnabled); } set { SetFieldValue((short)NRParamsField.NREnabled, value); } }
            public short AlphaEnergyEstShift { get { return GetFieldValue((short)NRParamsField.AlphaEnergyEstShift); } set { SetFieldValue((short)NRParamsField.AlphaEnergyEstShift, value); } }
            public short AlphaNoiseEstShift { get { return GetFieldValue((short)NRParamsField.AlphaNoiseEstShift); } set { SetFieldValue((short)NRParamsField.AlphaNoiseEstShift, value); } }
            public short HoldThrLog2Q10 { get { return GetFieldValue((short)NRParamsField.HoldThrLog2Q10); } set { SetFieldValue((short)NRParamsField.HoldThrLog2Q10, value); } }
            public short HoldTime { get { return GetFieldValue((short)NRParamsField.HoldTime); } set { SetFieldValue((short)NRParamsField.HoldTime, value); } }
            public short NToDrop { get { return GetFieldValue((short)NRParamsField.NToDrop); } set { SetFieldValue((short)NRParamsField.NToDrop, value); } }
            public short BinClipMult { get { return GetFieldValue((short)NRParamsField.BinClipMult); } set { SetFieldValue((short)NRParamsField.BinClipMult, value); } }
            public short PostSnrOffset0 { get { return GetFieldValue((short)NRParamsField.PostSnrOffset0); } set { SetFieldValue((short)NRParamsField.PostSnrOffset0, value); } }
            public short PostSnrOffset1 { get { return GetFieldValue((short)NRParamsField.PostSnrOffset1); } set { SetFieldValue((short)NRParamsField.PostSnrOffset1, value); } }
            public short PostSnrShift { get { return GetFieldValue((short)NRParamsField.PostSnrShift); } set { SetFieldValue((short)NRParamsField.PostSnrShift, value); } }
        }

        protected sealed partial class NRGainTableStructure : GenericStructureDriver.GenericStructure
        {
            /// <summary>
            /// The gain table has 65 fields, with type id NRStructureType.NrGainTable.
            /// </summary>
            internal NRGainTableStructure(GenericStructureDriver driver) : base(driver, 65) { }

            protected override short Type { get { return (short)NRStructureType.NrGainTable; } }
        }
    }
}
