/*
 * Copies fitting parameters into the DSP structures of the NRS driver's parameter set and reads
 * part of them back. Each Update method fills one structure from NRStrategyParams, the ICS config
 * or the tuner assistant: IcsConfigData, OutputParams, FDAgcParams or MaskParams. Each Extract
 * method copies a subset of the same fields back, so values that are derived, such as pulse
 * tables, bin placements and enhancement filters, are not restored. Booleans are stored as -1 for
 * true and 0 for false, and any nonzero value reads back as true. The AGC placement and the output
 * counts both depend on which extended channels are enabled and on their bin indexes in
 * ExtChannels.
 */
using System;
using System.Linq;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
    public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
    {
        /// <summary>
        /// These sizes bound the copy loops below: 3 AGC cutoffs, 16 enhancement compensation
        /// values and a 2*15+1 = 31 tap enhancement filter.
        /// </summary>
        private const int NRGainMapArraySize = SNR_TO_GAIN_MAP_SIZE;
        private const int NREnhCompArraySize = 16;
        private const int NREnhFiltHalfArraySize = 15;
        private const int NRUsed3FreqCutoffHzArraySize = 3;

        private partial class NRDspParameters : GenericStructureDriver.DspParameters
        {
            /// <summary>
            /// Updates the ICS configuration: pulse table, update interval, DAC discharge, shorting zeros, ICS id and stimulation range.
            /// </summary>
            private void UpdateIcsConfigDataStructure(CIIStrategyIcsConfig icsConfig, DspDriverBase.PTABLE pulseTable)
            {
                short[] words = pulseTable.Words;
                // Every pulse-table slot is written, with zeros past the built words; words beyond
                // the field's capacity are dropped.
                for (int i = 0; i < (int)IcsConfigDataField.PulseTableLength; i++)
                    IcsConfigData.SetPulseTableEntry(i, i < words.Length ? words[i] : (short)0);
                // The length is stored in word pairs, rounded up: 5 words give 3.
                IcsConfigData.PulseTableLength = (short)((words.Length + 1) / 2);

                IcsConfigData.UpdateInterval = icsConfig.UpdateInterval;
                IcsConfigData.DacDischarge = (short)icsConfig.DACdischarge;
                IcsConfigData.ShortZero = icsConfig.ShortZero;
                IcsConfigData.IcsIDHigh = icsConfig.ICSID_High;
                IcsConfigData.IcsIDLow = icsConfig.ICSID_Low;

                NRDriver driver = (NRDriver)Driver;
                // A level of 900 selects the 1024 range and 1500 selects 2048. Without
                // OptimizeGlobalStimRange the level is fixed at 2048, so the range is always 2048.
                short dacMaxLevel = driver.OptimizeGlobalStimRange ? driver.DriverParameters.GetCalculatedDacMaxLevel() : (short)2048;
                IcsConfigData.GlobalStimRange = dacMaxLevel <= 1024 ? S2_GLOBAL_STIM_RANGE_1024 : S2_GLOBAL_STIM_RANGE_2048;
            }

            /// <summary>
            /// The DAC maximum level that the levels read from the processor were scaled with.
            /// </summary>
            private double StimRangeRead
            {
                // Any stored value other than the 1024 constant reads as 2048.
                get { return IcsConfigData.GlobalStimRange == S2_GLOBAL_STIM_RANGE_1024 ? 1024.0 : 2048.0; }
            }

            /// <summary>
            /// Only the five scalar fields come back; the pulse table and the stimulation range are
            /// not restored.
            /// </summary>
            private void ExtractFromIcsConfigDataStructure(CIIStrategyIcsConfig icsConfig)
            {
                icsConfig.UpdateInterval = IcsConfigData.UpdateInterval;
                icsConfig.DACdischarge = (DacDischargeType)IcsConfigData.DacDischarge;
                icsConfig.ShortZero = IcsConfigData.ShortZero;
                icsConfig.ICSID_High = IcsConfigData.IcsIDHigh;
                icsConfig.ICSID_Low = IcsConfigData.IcsIDLow;
            }

            /// <summary>
            /// Updates the output parameters: output channels, frame rate, map records in use and pairing.
            /// </summary>
            private void UpdateOutputParamsStructure(NRStrategyParams parameters, CIIStrategyIcsConfig icsConfig, bool paired, ProcessorType processorType)
            {
                int extendedChannelsOn = ExtendedChannelsOn(parameters);
                // This gives the 1-based position of the highest enabled extended channel, or 0
                // when none is enabled. With extended channels 1 and 3 of 4 enabled,
                // extendedChannelsOn is 2 and extendedOutputs is 3. ChansOut therefore counts up
                // to the last enabled channel, gaps included, while MapRecsLim counts only the
                // enabled ones.
                int extendedOutputs = Enumerable.Range(1, parameters.extendedChannels.Length)
                    .LastOrDefault(n => parameters.Channel(NRStrategyChannel.OriginalChannelCount + n - 1).Enabled);

                ALLPARAMS.OutputParamData data = new ALLPARAMS.OutputParamData();
                data.nChansOut = (short)(TunerAssistant.nChans + extendedOutputs);
                // The repetition rate is truncated to short.
                data.ftLongRateHz = (short)CalculateRepRate(parameters);
                data.nMapRecsLim = (short)(NChannels + extendedChannelsOn);
                data.bPaired = paired ? (short)(-1) : (short)0;

                OutputParams.ChansOut = data.nChansOut;
                OutputParams.LongRateHz = data.ftLongRateHz;
                OutputParams.MapRecsLim = data.nMapRecsLim;
                // Fields other than these four are copied from a freshly constructed
                // OutputParamData, so they take its defaults.
                OutputParams.ChanMode = data.eChanMode;
                OutputParams.RateMult = data.fRateMult;
                OutputParams.Steer = data.bSteer;
                OutputParams.TfsMode = data.TFSMode;
                OutputParams.PhaseScale = data.hrPhaseScale;
                OutputParams.ModScale = data.hrModScale;
                OutputParams.WeightMask = data.weightMask;
                OutputParams.WeightAdd = data.weightAdd;
                OutputParams.WeightBits = data.nWeightBits;
                OutputParams.Paired = data.bPaired;
                OutputParams.EnvSlower = data.bEnvSlower;
                OutputParams.Focus = data.gFocus;
            }

            private void ExtractFromOutputParamsStructure(NRStrategyParams parameters)
            {
                ((HiResStimulation)parameters.Stimulation).Paired = OutputParams.Paired != 0;
            }

            /// <summary>The enabled extended channels whose bin lies from fromBin up to (not including) toBin.</summary>
            private int ExtendedChannelsOn(NRStrategyParams parameters, int fromBin = 0, int toBin = int.MaxValue)
            {
                // The extended channel's BinInd is halved before the range test, so a BinInd of 10
                // counts in a range that holds bin 5. With the default bounds, every enabled
                // extended channel is counted.
                return Enumerable.Range(0, parameters.extendedChannels.Length)
                    .Count(i => parameters.Channel(NRStrategyChannel.OriginalChannelCount + i).Enabled
                        && ExtChannels[i].BinInd / 2 >= fromBin && ExtChannels[i].BinInd / 2 < toBin);
            }

            /// <summary>
            /// Updates the FDAGC parameters and places the AGC channels on FFT bins and tuner channels:
            /// the cutoffs are the crossovers, AGC channel k runs from cutoff k-1 (bin 0 for the first) to cutoff k
            /// (the top bin for the last). Each enabled extended channel goes with the AGC channel whose band holds its bin.
            /// </summary>
            private void UpdateFDAgcParams(NRStrategyParams parameters, CSStratTunerAssistant tunerAssistant)
            {
                NRStrategyParams.FDAGCParams agcParams = parameters.agcParams;

                FDAgcParams.Snr4AgcOn = parameters.nrfp.bNREnabled ? (short)(-1) : (short)0;
                FDAgcParams.NumAgcChan = agcParams.NumAgcChan;
                FDAgcParams.AlphaEnergyEstShift = parameters.nrfp.alphaEnergyEstShift;
                FDAgcParams.AlphaNoiseEstShift = parameters.nrfp.alphaNoiseEstShift;
                FDAgcParams.HoldThrLog2Q10 = parameters.nrfp.holdThrLog2Q10;
                FDAgcParams.HoldTime = parameters.nrfp.holdTime;
                FDAgcParams.UseAllFreqs = agcParams.bUseAllFrequencies ? (short)(-1) : (short)0;
                for (int i = 0; i < NRUsed3FreqCutoffHzArraySize; i++)
                    FDAgcParams.SetFreqCutoffHz(i, agcParams.fCutoffsHz[i]);

                int topBin = NFFT / 2;
                // Converts a cutoff in Hz to the nearest bin; for example, a 1000 Hz cutoff with a
                // 125 Hz bin width gives bin 8. Math.Round rounds a .5 quotient to the even bin.
                Func<int, int> edge = j => (int)Math.Round(agcParams.fCutoffsHz[j] / FFTBIN_BW);
                for (int k = 0; k < MaxAgcChans; k++)
                {
                    NRAgcChannelStructure agcChannel = AgcChannels[k];
                    // Slots past NumAgcChan are zeroed so that values from an earlier, larger
                    // configuration do not remain.
                    if (k >= agcParams.NumAgcChan)
                    {
                        agcChannel.StartBinIndex = agcChannel.BinsLim = agcChannel.StartChan = agcChannel.EndChan = agcChannel.ExtraChan = 0;
                        continue;
                    }

                    bool last = k == agcParams.NumAgcChan - 1;
                    // Only cutoffs 0 to NumAgcChan-2 set band edges. With three AGC channels and
                    // cutoffs at bins 8 and 20, the bands are 0–8, 8–20 and 20 to the top bin.
                    int startBin = k == 0 ? 0 : edge(k - 1);
                    int endBin = last ? topBin : edge(k);

                    int startChan = 0, endChan = -1;
                    // startChan ends one past the last tuner channel centred below the band, and
                    // endChan ends at the last channel centred inside it. With channels in rising
                    // order these bound the band's channels. A band that holds no channel centre
                    // leaves endChan at -1.
                    for (int ch = 0; ch < tunerAssistant.nChans; ch++)
                    {
                        int centerBin = tunerAssistant.BinStart(ch) + tunerAssistant.nBinLim(ch) / 2;
                        if (centerBin < startBin)
                            startChan = ch + 1;
                        else if (centerBin < endBin)
                            endChan = ch;
                    }

                    agcChannel.StartBinIndex = (short)startBin;
                    // A cutoff below the previous one would make the band negative; the result is
                    // clamped to 0 bins.
                    agcChannel.BinsLim = (short)Math.Max(0, endBin - startBin);
                    agcChannel.StartChan = (short)startChan;
                    agcChannel.EndChan = (short)endChan;
                    // The last band has no upper limit, so enabled extended channels at or above
                    // the top bin still count toward it.
                    agcChannel.ExtraChan = (short)ExtendedChannelsOn(parameters, startBin, last ? int.MaxValue : endBin);
                }
            }

            /// <summary>
            /// Only the channel count, the all-frequencies flag and the three cutoffs return; the
            /// bin and channel placement and the noise-reduction fields written with them do not.
            /// </summary>
            private void ExtractFromFDAGCParamsStructure(NRStrategyParams.FDAGCParams agcParams)
            {
                agcParams.NumAgcChan = FDAgcParams.NumAgcChan;
                agcParams.bUseAllFrequencies = FDAgcParams.UseAllFreqs != 0;
                for (int i = 0; i < NRUsed3FreqCutoffHzArraySize; i++)
                    agcParams.fCutoffsHz[i] = FDAgcParams.GetFreqCutoffHz(i);
            }

            /// <summary>
            /// Updates the spectral enhancement (mask) parameters and its filter, computed for the tuner's channels.
            /// </summary>
            private void UpdateMaskParams(NRStrategyParams parameters, CSStratTunerAssistant tunerAssistant)
            {
                MaskParams.Enhance = parameters.nrfep.bEnhance ? (short)(-1) : (short)0;
                MaskParams.FiltDesc = parameters.nrfep.filtDesc;
                MaskParams.AlphaGainEstShift = parameters.nrfep.alphaGainEstShift;
                MaskParams.GMax = parameters.nrfep.gMax;
                MaskParams.MaxGain = parameters.nrfep.maxGain;
                MaskParams.MinGain = parameters.nrfep.minGain;

                // The enhancement data is computed for the tuner's channel count.
                ALLPARAMS.NREnhanceData data = ComputeEnhDspParams(parameters, (short)tunerAssistant.nChans);
                MaskParams.TapsLim = data.nTapsLim;
                for (int i = 0; i < NREnhCompArraySize; i++)
                    MaskParams.SetEnhComp(i, i < data.enhComp.Length ? data.enhComp[i] : (short)0);
                for (int i = 0; i < 2 * NREnhFiltHalfArraySize + 1; i++)
                    MaskParams.SetEnhFilt(i, i < data.enhFilt.Length ? data.enhFilt[i] : (short)0);
            }

            /// <summary>
            /// Only the six scalar settings return; the tap count, the compensation and the filter
            /// are not read back.
            /// </summary>
            private void ExtractFromMaskParamsStructure(NRStrategyParams.NRFitEnhParams nrfep)
            {
                nrfep.bEnhance = MaskParams.Enhance != 0;
                nrfep.filtDesc = MaskParams.FiltDesc;
                nrfep.alphaGainEstShift = MaskParams.AlphaGainEstShift;
                nrfep.gMax = MaskParams.GMax;
                nrfep.maxGain = MaskParams.MaxGain;
                nrfep.minGain = MaskParams.MinGain;
            }
        }
    }
}
