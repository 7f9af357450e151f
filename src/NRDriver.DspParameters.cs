/*
 * Holds the structure objects that mirror the NR strategy's DSP memory, and converts between them
 * and NRStrategyParams in both directions. Update turns strategy settings into structure contents,
 * building the map records and pulse table from a TunerAssistant fit. Write then pushes every
 * structure, and WriteRequiresStopStim tells the caller beforehand whether stimulation must pause.
 * In the other direction, Read pulls the structures from the device and Extract converts them back
 * into strategy parameters, refitting the TunerAssistant at the end. The processor type chooses
 * Neptune or Pantera-like variants at each stage, and Pantera-like processors get extra read,
 * write and update steps.
 */
using System;
using System.Collections.Generic;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
    public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
    {
        private partial class NRDspParameters : GenericStructureDriver.DspParameters
        {
            /// <summary>
            /// Size and starting record offset for each of the two frames. Update reverses a
            /// channel's source index within its frame's size, then adds the frame's offset to find
            /// the channel's map records.
            /// </summary>
            private int[] frameSizes = new int[2];
            private int[] frameOffsets = new int[2];
            /// <summary>
            /// Per-output-channel source index and frame index, read by Update to place each
            /// channel's pair of map records. Both arrays start as zeros.
            /// </summary>
            private int[] chanToSrc = new int[30];
            private int[] chanToFrameIndex = new int[30];
            private double[] chanToRelTime = new double[15];

            /// <summary>
            /// Creates one structure object per DSP structure, each bound to the driver. The
            /// per-index lists are sized NChannels for FECS indices, twice NChannels for map-record
            /// temps, NElectrodes for levels, MaxAgcChans for AGC channels, two for extended
            /// channels and NChannels / 2 for CSS output channels. With NChannels 16 that gives 16,
            /// 32, 16, MaxAgcChans, 2 and 8 entries. MapRecords has 60 slots whatever the channel
            /// count.
            /// </summary>
            public NRDspParameters(GenericStructureDriver driver, int numberOfChannels)
                : base(numberOfChannels)
            {
                // Driver is assigned first because every structure below is constructed with it,
                // and PanteraPartOfConstructor at the end also runs after it is set.
                Driver = driver;

                TunerAssistant = new CSStratTunerAssistant();
                MapRecords = new MAPRECORD[60];

                // Initialize structures
                Common = new CssCommonStructure(Driver);
                TuningInfo = new CssTuningInfoStructure(Driver);
                FecsIndices = new List<CssFecsIndicesStructure>(NChannels);
                for (var i = 0; i < NChannels; i++)
                    FecsIndices.Add(new CssFecsIndicesStructure(Driver, i));
                FrontEndParams = new CssFrontEndParamsStructure(Driver);
                MapRecordTmp = new List<CssMapRecordTmpStructure>(NChannels*2);
                for (var i = 0; i < NChannels*2; i++)
                    MapRecordTmp.Add(new CssMapRecordTmpStructure(Driver, i));
                BinToLoc = new CssBinToLocStructure(Driver);
                ChanToStartMap = new CssChanToStartMapStructure(Driver);
                IcsConfigData = new IcsConfigDataStructure(Driver);
                Levels = new List<CssLevelsStructure>(NElectrodes);
                for (var i = 0; i < NElectrodes; i++)
                    Levels.Add(new CssLevelsStructure(Driver, i));
                OutputParams = new CssOutputParamsStructure(Driver);

                NRParams = new NRParamsStructure(Driver);
                NRGainTable = new NRGainTableStructure(Driver);
                MaskParams = new NRMaskParamsStructure(Driver);
                FDAgcParams = new NRFDAgcParamsStructure(Driver);
                AgcChannels = new List<NRAgcChannelStructure>(MaxAgcChans);
                for (var i = 0; i < MaxAgcChans; i++)
                    AgcChannels.Add(new NRAgcChannelStructure(Driver, i));
                ExtChannels = new List<NRExtChannelStructure>(2);
                for (var i = 0; i < 2; i++)
                    ExtChannels.Add(new NRExtChannelStructure(Driver, i));
                CssOutChannels = new List<NRCssOutChanStructure>(NChannels/2);
                for (var i = 0; i < NChannels/2; i++)
                    CssOutChannels.Add(new NRCssOutChanStructure(Driver, i));

                PanteraPartOfConstructor(driver);
            }

            /// <summary>
            /// Expects Read to have filled the structures, and requires parameters to be an
            /// NRStrategyParams because it is cast without a check. Non-Neptune types use the
            /// shared Common decoder, and Pantera-like types then add their own Common and Pantera
            /// fields. ExtractLPS runs after the Common decoding, so the low-power flag comes from
            /// bit 0x40 of the same EnableRFOptFlag word the decoders read.
            /// </summary>
            public override void Extract(StrategyParams parameters, DriverSectionData driverSectionData, ProcessorType processorType)
            {
                var nrParameters = (NRStrategyParams)parameters;

                if (processorType == ProcessorType.Neptune)         // Neptune has a different Common structure than Pantera
                    ExtractFromNeptuneCommonStructure(nrParameters);
                else
                    ExtractFromCommonStructure(parameters.Common, processorType);

                if (processorType.IsPanteraLike())
                {
                    ExtractFromPanteraCommonStructure(nrParameters, processorType);
                    ExtractFromPantera(nrParameters);
                }

                ExtractLPSFromCommonStructure(nrParameters);
                ExtractFromFrontEndParamsStructure(parameters.Common);
                ExtractFromTuningInfoStructure(nrParameters);
                ExtractFromOutputParamsStructure(nrParameters);
                ExtractFromLevelsStructures(nrParameters);
                ExtractFromIcsConfigDataStructure((CIIStrategyIcsConfig)parameters.IcsConfig);
                ExtractFromNRParamsStructure(nrParameters.nrfp);
                ExtractFromMaskParamsStructure(nrParameters.nrfep);
                ExtractFromFDAGCParamsStructure(nrParameters.agcParams);
                ExtractFromAgcChannelsStructure(nrParameters.agcParams);
                ExtractFromExtChannelsStructure(nrParameters, processorType);

                // Refitting from the extracted values rebuilds the channel-to-electrode and bin
                // mapping that the peaks and filter-corner code in the driver reads from
                // TunerAssistant.
                TunerAssistant.Fit(new ALLPARAMS.TuningParamData(nrParameters), nrParameters);
            }

            /// <summary>
            /// This read function is necessary for the IPanteraConnectionStateProvider interface
            /// which requires the processorType parameter
            /// </summary>
            /// <param name="processorType">The Implant Processor type from the driver</param>
            public void Read(ProcessorType processorType)
            {
                // The generic read runs first; Pantera-like processors then read their extra
                // structures.
                Read();

                if (processorType.IsPanteraLike())
                    PanteraRead();
            }


            /// <summary>
            /// Reads the device structures into the structure objects.
            /// RecreateExtChannelsForUploadIfNecessary runs before the two extended-channel reads,
            /// so those reads fill whatever objects it leaves in ExtChannels.
            /// </summary>
            public override void Read()
            {
                Common.Read();
                FrontEndParams.Read();
                for (var i = 0; i < NElectrodes; i++)
                    Levels[i].Read();
                RecreateExtChannelsForUploadIfNecessary();
                ExtChannels[0].Read();
                ExtChannels[1].Read();
                NRParams.Read();
                NRGainTable.Read();
                FDAgcParams.Read();
                for (var i = 0; i < MaxAgcChans; i++)
                    AgcChannels[i].Read();
                TuningInfo.Read();
                OutputParams.Read();
                // Only IcsConfigData fields from PulseTableLength, with a count of 12, are read,
                // not the whole structure.
                IcsConfigData.ReadFields((short)IcsConfigDataField.PulseTableLength, 12);
                MaskParams.Read();
            }

            /// <summary>
            /// Must run before Write, since it fills every structure from parameters, which is cast
            /// to NRStrategyParams without a check. TunerAssistant.Fit must come before the
            /// map-record and pulse-table steps, which read nChans and the virtual-electrode
            /// mapping. UpdateLPS must follow UpdateCommonStructure, which assigns EnableRFOptFlag
            /// afresh before the low-power bit is ORed in.
            /// </summary>
            public override void Update(GenericStructureDriver driver, StrategyParams parameters, ProcessorType processorType)
            {
                var nrParameters = (NRStrategyParams)parameters;

                // These settings are for Neptune/Titan, etc.
                short ElParamsIndexOffset = 0;
                short ElParamsGroupOffset = PeaksArraySize;
                short ChanOutGroupOffset = NChannels;
                short WeightIndexToUse = 59;

                // Pantera-like values: EL_PARAMS indices shift by 17, phantom and extended weights
                // use NChannels, high-virtual weights sit 15 above the channel, and untouched
                // records use weight 31.
                if (processorType.IsPanteraLike())
                {
                    ElParamsIndexOffset = 17; // Pantera has bigger PEAKS structure, so EL_PARAMS indices must be offset
                    ElParamsGroupOffset = NChannels;
                    ChanOutGroupOffset = 15;
                    WeightIndexToUse = 31;
                }

                // Upper frequencies are recomputed for expansion filters before the fit, which
                // receives the same nrParameters and so sees the new values.
                if (((CIIStrategyFilters)nrParameters.Filters).FilterDesign == FilterDesignType.ExpansionFilter) //Expansion filters
                    ((NRStrategyFilters)nrParameters.Filters).UpdateUpperFrequencies();

                // Compile a table of mapping information for the DSP. This consists of lookup tables and
                // a structure indicating which input streams to use for each electrode (CSS start map records)
                TunerAssistant.Fit(new ALLPARAMS.TuningParamData(nrParameters), nrParameters);
                // Now TunerAssistant contains the mapping information, so copy it into the driver's structures.
                // Start by obtaining the number of output channels.
                var numberOfOutputChannels = (short)TunerAssistant.nChans;

                // Set all pulse stream settings to 'dummy' stream, to be overridden by active streams
                for (var i = 0; i < MapRecords.Length; i++)
                {
                    // Every one of the 60 records starts on output index 29 with the platform's
                    // base EL_PARAMS index and default weight. Later steps overwrite only the
                    // records that active channels use.
                    MapRecords[i].ChanOutIndex = 29;
                    MapRecords[i].elParamsIndex = ElParamsIndexOffset;
                    MapRecords[i].weightIndex = WeightIndexToUse;
                }

                var pulseTableBuilder = new DspDriverBase.PTABLE();

                var paired = ((HiResStimulation)nrParameters.Stimulation).Paired;
                // Phantom and extended-channel records are placed after the first NChannels
                // records (from 16 when NChannels is 16), with curFrameOffset counting how far
                // past that point they go.
                int curFrameOffsetToUse = NChannels;

                int curFrameOffset = 0;

                // Add phantom channel if enabled
                if (nrParameters.Channel(PhantomChannelIndex).Enabled)
                {
                    // The phantom channel takes output index nChans, one past the regular
                    // channels, with EL_PARAMS index 16 and the platform's group weight.
                    int framePosition = curFrameOffsetToUse + curFrameOffset;
                    MapRecords[framePosition].ChanOutIndex = (short)TunerAssistant.nChans;
                    MapRecords[framePosition].elParamsIndex = 16;
                    MapRecords[framePosition].weightIndex = ElParamsGroupOffset;
                }

                // Create the pulse table accounting for pairing and virtual channels
                BuildPulseTable(pulseTableBuilder, TunerAssistant, paired, numberOfOutputChannels, nrParameters);

                // Create mappings for each stim site
                for (short channel = 0; channel < numberOfOutputChannels; channel++)
                {
                    // Each stim site is processed in two systems. Hence, we set a physical channel and a virtual channel
                    int src = chanToSrc[channel];
                    int frameIndex = chanToFrameIndex[channel];
                    // Source indices are counted from the end of the frame. With frameSizes[0] = 8
                    // and chanToSrc = 2, src becomes 8 - 1 - 2 = 5, and with frameOffsets[0] = 0
                    // the channel writes records 5 and 6.
                    src = frameSizes[frameIndex] - 1 - src;

                    // Virtual channels
                    short lowVirtualChannel = (short)TunerAssistant.ChanToElLowVirtual(channel);
                    short highVirtualChannel = (short)TunerAssistant.ChanToElHighVirtual(channel);
                    int framePosition = src + frameOffsets[frameIndex];

                    // Each channel owns two adjacent records: the first drives its low virtual
                    // electrode with weight index channel, the second its high virtual electrode
                    // with weight channel + ChanOutGroupOffset. So channel 3 on a Pantera-like
                    // processor uses weights 3 and 18.
                    MapRecords[framePosition].ChanOutIndex = channel;
                    MapRecords[framePosition].elParamsIndex = lowVirtualChannel;
                    MapRecords[framePosition].weightIndex = channel;

                    MapRecords[framePosition + 1].ChanOutIndex = channel;
                    MapRecords[framePosition + 1].elParamsIndex = highVirtualChannel;
                    MapRecords[framePosition + 1].weightIndex = (short)(channel + ChanOutGroupOffset);
                }

                // Add any extended channels
                for (var ech = (short)(nrParameters.extendedChannels.Length - 1); ech >= 0; ech--)
                {
                    // Extended channels are walked from last to first. Each one whose channel slot
                    // ech + 16 is enabled takes the next record past NChannels, with output index
                    // nChans + ech and EL_PARAMS index 16 + ech.
                    if (nrParameters.Channel(ech + 16).Enabled)
                    {
                        int framePosition = curFrameOffsetToUse + curFrameOffset++;
                        MapRecords[framePosition].ChanOutIndex = (short)(TunerAssistant.nChans + ech);
                        MapRecords[framePosition].elParamsIndex = (short)(16 + ech);
                        MapRecords[framePosition].weightIndex = ElParamsGroupOffset;
                    }
                }

                // Update NRParams structure
                UpdateNRParams(nrParameters);

                // Update AGC channel structures
                UpdateAgcChannels(nrParameters);

                // Update CssChanOut structure, used to configure the CSS
                UpdateCssChanOut(TunerAssistant);

                // Update other non-NR strategy settings for all processor types
                UpdateCommonStructure(parameters, processorType);
                UpdateLPS(nrParameters);
                UpdateTuningInfoStructure(parameters);
                UpdateFrontEndParams(parameters.Common);

                // Update settings that are unique to CIS (CSS) and non-CIS (FECS, SPR)
                UpdateFecs(TunerAssistant);
                UpdateExtChannels(nrParameters, TunerAssistant, processorType);
                UpdateFDAgcParams(nrParameters, TunerAssistant);
                UpdateMaskParams(nrParameters, TunerAssistant);

                UpdateMapRecordTmpStructure();
                UpdateBinToLocMapStructure();
                UpdateChanToStartMapStructure();

                // Output parameter settings
                UpdateLevels(nrParameters, parameters, processorType);
                HiResStimulation stimulation = (HiResStimulation)parameters.Stimulation;

                UpdateOutputParamsStructure(nrParameters, (CIIStrategyIcsConfig)parameters.IcsConfig, stimulation.Paired, processorType);

                // The pulse table built above is handed to the ICS config update. If that update
                // leaves any field dirty, the table is checked for balance and dumped with the
                // stimulation name.
                UpdateIcsConfigDataStructure((CIIStrategyIcsConfig)parameters.IcsConfig, pulseTableBuilder);
                if (IcsConfigData.DirtyFieldCount > 0)
                {
                    // The first PulseTableLength * 2 words of the ICS config data are taken as the
                    // pulse table; a length of 20 copies 40 words. Array.Copy throws if Data is
                    // shorter than that.
                    var pulseTable = new short[IcsConfigData.PulseTableLength * 2];
                    Array.Copy(IcsConfigData.Data, pulseTable, pulseTable.Length);
                    StrategyDriver.VerifyPulseTableBalance(pulseTable, 16);
                    StrategyDriver.DumpPulseTableAndRelatedInfo(GetStimName(nrParameters), stimulation.Paired, pulseTable);
                }
                if (processorType.IsPanteraLike())
                    UpdatePantera(parameters, processorType);

                // This runs last, so when monitor lock is active its StimRF and RF-option values
                // replace those set by UpdateCommonStructure and UpdateLPS.
                UpdateToMonitorLock(processorType);
            }

            /// <summary>
            /// Gives the label used in the pulse-table dump. With low power off the result is
            /// "Fidelity 120" whatever the phantom state; with low power on it is "Optima" without
            /// the phantom channel and "Phantom" with it.
            /// </summary>
            private string GetStimName(NRStrategyParams nrParameters)
            {
                if (nrParameters.nrfp.LowPowerEnabled == false)
                {
                    return "Fidelity 120";
                }

                if (nrParameters.IsPhantomChannelEnabled() == false)
                {
                    return "Optima";
                }

                return "Phantom";
            }

            /// <summary>
            /// Only acts when the driver reports monitor lock active. It then sets StimRF to 15 and
            /// replaces the whole EnableRFOptFlag word with one built for disabled RF optimisation
            /// and synchronous power mode.
            /// </summary>
            private void UpdateToMonitorLock(ProcessorType processorType)
            {
                if (Driver.IsMonitorLockActive())
                {
                    Common.StimRF = 15;
                    Common.EnableRFOptFlag = GetEnableRFOptFlagWord(RFOptType.Disable, PowerModeType.Synchronous, processorType);
                }
            }

            /// <summary>
            /// Checks for the values UpdateToMonitorLock writes: StimRF 15, and the low five bits
            /// of EnableRFOptFlag equal to 0, or 0x10 on DspDsc and IosDsc platforms. Higher bits
            /// such as 0x40 are ignored, so on a DspDsc platform 0x50 masks to 0x10 and matches,
            /// while 0x11 does not.
            /// </summary>
            public override bool IsSetToMonitorLock(ProcessorType processorType)
            {
                int nonTankMode = 0;
                if (GetProcessorPlatform(processorType) == DSPPlatformType.DspDsc || GetProcessorPlatform(processorType) == DSPPlatformType.IosDsc)
                {
                    nonTankMode = 0x10;
                }

                return (this.Common.StimRF == 15 && (this.Common.EnableRFOptFlag & 0x1F) == nonTankMode);
            }

            /// <summary>
            /// Pushes every structure object with the given mode in a fixed order, then the
            /// Pantera-only structures for Pantera-like processors. Update is expected to have run
            /// first so the objects hold current values.
            /// </summary>
            public override void Write(GenericStructureDriver.WriteMode writeMode, ProcessorType processorType)
            {
                Common.Write(writeMode);
                TuningInfo.Write(writeMode);
                FrontEndParams.Write(writeMode);
                foreach (var fecs in FecsIndices)
                    fecs.Write(writeMode);
                foreach (var mapRecordTmp in MapRecordTmp)
                    mapRecordTmp.Write(writeMode);
                BinToLoc.Write(writeMode);
                ChanToStartMap.Write(writeMode);
                foreach (var level in Levels)
                    level.Write(writeMode);
                OutputParams.Write(writeMode);
                FDAgcParams.Write(writeMode);
                NRParams.Write(writeMode);
                NRGainTable.Write(writeMode);
                MaskParams.Write(writeMode);
                foreach (var agcCh in AgcChannels)
                    agcCh.Write(writeMode);
                foreach (var extCh in ExtChannels)
                    extCh.Write(writeMode);
                foreach (var cssOutCh in CssOutChannels)
                    cssOutCh.Write(writeMode);
                IcsConfigData.Write(writeMode);

                if (processorType.IsPanteraLike())
                    PanteraWrite(writeMode);
            }

            /// <summary>
            /// Returns true as soon as any structure reports that its pending write needs
            /// stimulation stopped, and writing default structures always does. It visits
            /// structures in a different order from Write, which is harmless because only whether
            /// any of them answers true is used.
            /// </summary>
            public override bool WriteRequiresStopStim(GenericStructureDriver.WriteMode writeMode)
            {
                if (writeMode == WriteMode.WriteDefaultStructures)
                {
                    return true;
                }

                if (Common.WriteRequiresStopStim())
                {
                    return true;
                }

                if (TuningInfo.WriteRequiresStopStim())
                {
                    return true;
                }

                foreach (var fecs in FecsIndices)
                {
                    if (fecs.WriteRequiresStopStim())
                        return true;
                }

                if (FrontEndParams.WriteRequiresStopStim())
                {
                    return true;
                }

                foreach (var mapRecordTmp in MapRecordTmp)
                {
                    if (mapRecordTmp.WriteRequiresStopStim())
                        return true;
                }

                if (BinToLoc.WriteRequiresStopStim())
                {
                    return true;
                }

                if (ChanToStartMap.WriteRequiresStopStim())
                {
                    return true;
                }

                if (IcsConfigData.WriteRequiresStopStim())
                {
                    return true;
                }

                foreach (var level in Levels)
                {
                    if (level.WriteRequiresStopStim())
                        return true;
                }

                if (OutputParams.WriteRequiresStopStim())
                {
                    return true;
                }

                if (NRParams.WriteRequiresStopStim())
                {
                    return true;
                }

                if (MaskParams.WriteRequiresStopStim())
                {
                    return true;
                }

                if (FDAgcParams.WriteRequiresStopStim())
                {
                    return true;
                }

                foreach (var agcCh in AgcChannels)
                {
                    if (agcCh.WriteRequiresStopStim())
                        return true;
                }

                foreach (var extCh in ExtChannels)
                {
                    if (extCh.WriteRequiresStopStim())
                        return true;
                }

                foreach (var cssOutCh in CssOutChannels)
                {
                    if (cssOutCh.WriteRequiresStopStim())
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Only sets bit 0x40 and never clears it, so it relies on UpdateCommonStructure having
            /// just rebuilt EnableRFOptFlag. With low power enabled, a rebuilt flag of 0x13 becomes
            /// 0x53.
            /// </summary>
            internal void UpdateLPS(NRStrategyParams nrParameters)
            {
                if (nrParameters.nrfp.LowPowerEnabled)
                    Common.EnableRFOptFlag |= 0x40;
            }

            /// <summary>
            /// Inverse of UpdateLPS: a flag of 0x53 gives true and 0x13 gives false.
            /// </summary>
            internal void ExtractLPSFromCommonStructure(NRStrategyParams nrParameters)
            {
                nrParameters.nrfp.LowPowerEnabled = (Common.EnableRFOptFlag & 0x40) != 0;
            }

            /// <summary>
            /// Copies StrategyCommon into the Common structure, converting values through the word
            /// helpers, and always resets MicMuxChanged to 0. RelockBuzzer and StatusLed are
            /// encoded per processor type. Neptune and NaidaNonQ90 build both from the whole
            /// parameter set; Pantera, NaidaQ90 and NaidaQ30 have their own LED encoders; other
            /// types take the raw values.
            /// </summary>
            internal void UpdateCommonStructure(StrategyParams parameters,ProcessorType processorType)
            {
                StrategyCommon common = parameters.Common;

                Common.VolSens = (short)common.VolSens;
                Common.VolDefault = common.VolDefault;
                Common.CWVolRange = GetVolumeRangeWord(common.CWvolRange);
                Common.CCWVolRange = GetVolumeRangeWord(common.CCWvolRange);
                Common.SensDefault = GetSensDefaultWord(parameters, processorType);
                Common.MicMuxSel = GetMicMuxWord(common, processorType);
                Common.MicMuxChanged = 0;
                Common.StimRF = common.StimRFlevel;
                if (processorType == ProcessorType.Neptune || processorType == ProcessorType.NaidaNonQ90)
                    Common.RelockBuzzer = GetNeptuneBuzzerWord(parameters);
                else
                    Common.RelockBuzzer = (short)common.RelockBuzzer;
                Common.BattBuzzer = (short)common.BattBuzzer;
                if (processorType == ProcessorType.Neptune || processorType == ProcessorType.NaidaNonQ90)
                    Common.StatusLed = GetNeptuneLedWord(parameters);
                else if (processorType == ProcessorType.Pantera)
                    Common.StatusLed = GetPanteraLedWord(parameters);
                else if (processorType == ProcessorType.NaidaQ90)
                    Common.StatusLed = GetNaidaQ90LedWord(parameters);
                else if (processorType == ProcessorType.NaidaQ30)
                    Common.StatusLed = GetNaidaQ30LedWord(parameters);
                else
                    Common.StatusLed = (short)common.StatusLed;

                Common.TargetTankV = GetTankVoltageWord(common.TargetTankV);
                Common.EnableRFOptFlag = GetEnableRFOptFlagWord(common, processorType);
                Common.LockCheckInterval = common.LockCheckInterval;
            }

            /// <summary>
            /// Reverse of UpdateCommonStructure for non-Neptune processors. SensDefault is copied
            /// raw, and StatusLed is left as it was for Pantera-like types. For EnableRFOptFlag,
            /// 0x53 gives RF option 3 and synchronous power because bit 0x10 is set; bit 0x40 is
            /// left to ExtractLPSFromCommonStructure.
            /// </summary>
            internal void ExtractFromCommonStructure(StrategyCommon strategyCommon, ProcessorType processorType)
            {
                strategyCommon.VolSens = (VolSensType)Common.VolSens;
                strategyCommon.VolDefault = Common.VolDefault;
                strategyCommon.CWvolRange = GetVolumeRangeValue(Common.CWVolRange);
                strategyCommon.CCWvolRange = GetVolumeRangeValue(Common.CCWVolRange);
                strategyCommon.SensDefault = Common.SensDefault;
                StrategyDriver.ExtractFromMicMuxWord(Common.MicMuxSel, processorType, strategyCommon, Driver.SupportsStructuresAfterSoundWave22());
                strategyCommon.StimRFlevel = Common.StimRF;
                strategyCommon.RelockBuzzer = (ProcessorFeature)Common.RelockBuzzer;
                strategyCommon.BattBuzzer = (ProcessorFeature)Common.BattBuzzer;
                if (!processorType.IsPanteraLike())
                {
                       strategyCommon.StatusLed = (ProcessorFeature)Common.StatusLed;
                }
                strategyCommon.TargetTankV = GetTankVoltageValue(Common.TargetTankV);
                short indicatorFlag = Common.EnableRFOptFlag;
                strategyCommon.EnableRFOptFlag = (RFOptType)(indicatorFlag & 0xF);
                strategyCommon.PowerMode = ((indicatorFlag & 0x10) != 0) ? PowerModeType.Synchronous : PowerModeType.Asynchronous;
                strategyCommon.LockCheckInterval = Common.LockCheckInterval;
            }

            /// <summary>
            /// Neptune decoding differs from the shared path in three ways. SensDefault goes
            /// through GetSensDefaultValue. MicMuxSel splits into a three-bit selector (0x05 gives
            /// selector 5) and a telecoil bit at CommonMicMuxSelTeleCoilBitPostion. The
            /// RelockBuzzer, StatusLed and SensDefault words are decoded into Neptune alarm
            /// features instead of plain fields.
            /// </summary>
            internal void ExtractFromNeptuneCommonStructure(StrategyParams parameters)
            {
                StrategyCommon strategyCommon = parameters.Common;
                strategyCommon.VolSens = (VolSensType)Common.VolSens;
                strategyCommon.VolDefault = Common.VolDefault;
                strategyCommon.CWvolRange = GetVolumeRangeValue(Common.CWVolRange);
                strategyCommon.CCWvolRange = GetVolumeRangeValue(Common.CCWVolRange);
                strategyCommon.SensDefault = GetSensDefaultValue(Common.SensDefault);

                var micMuxSel = Common.MicMuxSel;
                strategyCommon.MicMuxSel = (MicMuxSelType)(micMuxSel & 0x7);
                strategyCommon.TeleCoil = (micMuxSel & (1 << CommonMicMuxSelTeleCoilBitPostion)) != 0 ? ProcessorFeature.Enabled : ProcessorFeature.Disabled;
                strategyCommon.StimRFlevel = Common.StimRF;
                ExtractNeptuneAlarmFeatures(Common.RelockBuzzer, Common.StatusLed, Common.SensDefault, parameters);
                strategyCommon.TargetTankV = GetTankVoltageValue(Common.TargetTankV);
                short indicatorFlag = Common.EnableRFOptFlag;
                strategyCommon.EnableRFOptFlag = (RFOptType)(indicatorFlag & 0xF);
                strategyCommon.PowerMode = ((indicatorFlag & 0x10) != 0) ? PowerModeType.Synchronous : PowerModeType.Asynchronous;
                strategyCommon.LockCheckInterval = Common.LockCheckInterval;
            }

            /// <summary>
            /// Each alarm takes one bit from each word at the same position. The first word's bit
            /// is the low bit and the second word's the high bit of a value 0..3, mapped to
            /// Disabled, Led1Only, BuzzerOnly or LedAndBuzzer. Bits 0 to 4 give the unlocked,
            /// unassociated-implant, low-battery, sleep-mode and system-error alarms. For example,
            /// words 0b00101 and 0b00100 give unlocked 1 (Led1Only), unassociated 0 and low battery
            /// 3 (LedAndBuzzer).
            /// </summary>
            private static void ExtractNeptuneAlarmFeatures(short relockBuzzerWord, short battBuzzerWord, short sensDefaultWord, StrategyParams parameters)
            {
                var neptuneFeatures = (NeptuneProcessorFeatures)parameters.ProcessorFeaturesSet.Get(ProcessorType.Neptune);

                var ulVal = (relockBuzzerWord & 1) | ((battBuzzerWord & 1) << 1);
                switch (ulVal)
                {
                    case 0:
                        neptuneFeatures.UnlockedAlarm = ProcessorAlarmFeature.Disabled;
                        break;
                    case 1:
                        neptuneFeatures.UnlockedAlarm = ProcessorAlarmFeature.Led1Only;
                        break;
                    case 2:
                        neptuneFeatures.UnlockedAlarm = ProcessorAlarmFeature.BuzzerOnly;
                        break;
                    case 3:
                        neptuneFeatures.UnlockedAlarm = ProcessorAlarmFeature.LedAndBuzzer;
                        break;
                }

                ulVal = ((relockBuzzerWord & 2) >> 1) | (battBuzzerWord & 2);
                switch (ulVal)
                {
                    case 0:
                        neptuneFeatures.UnassociatedImplantAlarm = ProcessorAlarmFeature.Disabled;
                        break;
                    case 1:
                        neptuneFeatures.UnassociatedImplantAlarm = ProcessorAlarmFeature.Led1Only;
                        break;
                    case 2:
                        neptuneFeatures.UnassociatedImplantAlarm = ProcessorAlarmFeature.BuzzerOnly;
                        break;
                    case 3:
                        neptuneFeatures.UnassociatedImplantAlarm = ProcessorAlarmFeature.LedAndBuzzer;
                        break;
                }

                ulVal = ((relockBuzzerWord & 4) >> 2) | ((battBuzzerWord & 4) >> 1);
                switch (ulVal)
                {
                    case 0:
                        neptuneFeatures.LowBatteryAlarm = ProcessorAlarmFeature.Disabled;
                        break;
                    case 1:
                        neptuneFeatures.LowBatteryAlarm = ProcessorAlarmFeature.Led1Only;
                        break;
                    case 2:
                        neptuneFeatures.LowBatteryAlarm = ProcessorAlarmFeature.BuzzerOnly;
                        break;
                    case 3:
                        neptuneFeatures.LowBatteryAlarm = ProcessorAlarmFeature.LedAndBuzzer;
                        break;
                }

                ulVal = ((relockBuzzerWord & 8) >> 3) | ((battBuzzerWord & 8) >> 2);
                switch (ulVal)
                {
                    case 0:
                        neptuneFeatures.SleepModeAlarm = ProcessorAlarmFeature.Disabled;
                        break;
                    case 1:
                        neptuneFeatures.SleepModeAlarm = ProcessorAlarmFeature.Led1Only;
                        break;
                    case 2:
                        neptuneFeatures.SleepModeAlarm = ProcessorAlarmFeature.BuzzerOnly;
                        break;
                    case 3:
                        neptuneFeatures.SleepModeAlarm = ProcessorAlarmFeature.LedAndBuzzer;
                        break;
                }

                ulVal = ((relockBuzzerWord & 16) >> 4) | ((battBuzzerWord & 16) >> 3);
                switch (ulVal)
                {
                    case 0:
                        neptuneFeatures.SystemErrorAlarm = ProcessorAlarmFeature.Disabled;
                        break;
                    case 1:
                        neptuneFeatures.SystemErrorAlarm = ProcessorAlarmFeature.Led1Only;
                        break;
                    case 2:
                        neptuneFeatures.SystemErrorAlarm = ProcessorAlarmFeature.BuzzerOnly;
                        break;
                    case 3:
                        neptuneFeatures.SystemErrorAlarm = ProcessorAlarmFeature.LedAndBuzzer;
                        break;
                }

                // Bit 5 of the second word alone sets the AGC-in-compression LED.
                if ((battBuzzerWord & 32) != 0)
                {
                    neptuneFeatures.AgcInCompressionLed = ProcessorFeature.Enabled;
                }
                else
                {
                    neptuneFeatures.AgcInCompressionLed = ProcessorFeature.Disabled;
                }

                // Lock sensitivity is decoded from the SensDefault word, and the modified features
                // object is then stored back with Set.
                neptuneFeatures.LockSensitivity = GetLockSensitivityValue(sensDefaultWord);
                parameters.ProcessorFeaturesSet.Set(neptuneFeatures);
            }
        }
    }
}
