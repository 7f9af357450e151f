/*
 * Copies fitting data in both directions between the strategy-parameter objects and this class's
 * DSP structure fields, such as Levels, ExtChannels, FecsIndices, NRParams, AgcChannels and
 * TuningInfo. The Extract methods read the structures into NRStrategyParams, StrategyCommon or
 * channel objects, and the Update methods fill the structures from those objects and from a
 * CSStratTunerAssistant. Levels are stored in fixed point: thresholds and comfort levels scaled to
 * 32767 over a DAC maximum, gains divided by 10 and kept with 9 fractional bits. UpdateExtChannels
 * reads and then shortens the top FecsIndices entry, so UpdateFecs has to refill FecsIndices
 * before each call to it.
 */
using System;
using System.Linq;

using MelneTia.Cochlear;
using MelneTia.Components;
using MelneTia.Components.AuditoryHardware;
using static MelneTia.Components.AuditoryHardware.GenericStructureDriver;
using MelneTia.Components.AuditoryHardware.Palio;

using NRParam = MelneTia.Components.AuditoryHardware.Nrs.NRDriver.ALLPARAMS.NRParamData;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
	public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
	{
		private partial class NRDspParameters : DspParameters
		{		
			#region Extract Data From DSP Methods

			/// <summary>
			/// Decodes the six low bits of the status word, one bit per LED feature: a set bit
			/// gives Enabled and a clear bit gives Disabled, and higher bits are ignored. For
			/// example, 0x05 enables UnlockedLED and LowBatteryLED and disables the other four. The
			/// features are stored back with Set at the end, so the change is kept whether Get
			/// returned the stored object or a copy.
			/// </summary>
			static private void ExtractPanteraLEDfeatures(NRStrategyParams parameters, short LEDcombinedWord, ProcessorType processorType)
			{
				// The cast throws InvalidCastException if the features stored for this processor
				// type are of a different class.
				NaidaBaseProcessorFeatures panteraLedFeatures = (NaidaBaseProcessorFeatures)parameters.ProcessorFeaturesSet.Get(processorType);

				if ((LEDcombinedWord & 0x01) != 0)
				{
					panteraLedFeatures.UnlockedLED = ProcessorFeature.Enabled;
				}
				else
				{
					panteraLedFeatures.UnlockedLED = ProcessorFeature.Disabled;
				}

				if ((LEDcombinedWord & 0x02) != 0)
				{
					panteraLedFeatures.UnassociatedImplantLED = ProcessorFeature.Enabled;
				}
				else
				{
					panteraLedFeatures.UnassociatedImplantLED = ProcessorFeature.Disabled;
				}

				if ((LEDcombinedWord & 0x04) != 0)
				{
					panteraLedFeatures.LowBatteryLED = ProcessorFeature.Enabled;
				}
				else
				{
					panteraLedFeatures.LowBatteryLED = ProcessorFeature.Disabled;
				}

				if ((LEDcombinedWord & 0x08) != 0)
				{
					panteraLedFeatures.SleepModeLED = ProcessorFeature.Enabled;
				}
				else
				{
					panteraLedFeatures.SleepModeLED = ProcessorFeature.Disabled;
				}

				if ((LEDcombinedWord & 0x10) != 0)
				{
					panteraLedFeatures.SystemErrorLED = ProcessorFeature.Enabled;
				}
				else
				{
					panteraLedFeatures.SystemErrorLED = ProcessorFeature.Disabled;
				}


				if ((LEDcombinedWord & 0x20) != 0)
				{
					panteraLedFeatures.AgcInCompressionLED = ProcessorFeature.Enabled;
				}
				else
				{
					panteraLedFeatures.AgcInCompressionLED = ProcessorFeature.Disabled;
				}

				parameters.ProcessorFeaturesSet.Set(panteraLedFeatures);
			}

			#region ToProgram

			/// <summary>
			/// Extracts all the data from the Pantera Common ~C structure.
			/// </summary>
			/// <param name="nrParameters"></param>
			/// <param name="processorType"></param>
			internal void ExtractFromPanteraCommonStructure(NRStrategyParams nrParameters, ProcessorType processorType)
			{
				StrategyCommon common = nrParameters.Common;

				common.DeviceID = PalioParams.DeviceID;
				common.PalioVersion	= PalioParams.Version;
				common.PalioSyncFlags = PalioParams.SyncFlags;
				common.PalioCommFlags = PalioParams.CommFlags;
				common.PalioPairingID = PalioParams.PairingID;
				// HiSide is converted through its integer value, so the two enums are matched by
				// number, not by name.
				common.PalioHiSide = (PalioHiSide)((int)PalioParams.HiSide);
				common.PalioConfig = PalioParams.PalioConfig;
				common.ZoomControlSlot = PalioParams.ZoomControlSlot;

				// At least five icon indices are needed here, or the indexing below throws
				// IndexOutOfRangeException.
				byte[] icons = PalioParams.GetProgramIconIndex();

				common.ProgramIconIndex1 = icons[0];
				common.ProgramIconIndex2 = icons[1];
				common.ProgramIconIndex3 = icons[2];
				common.ProgramIconIndex4 = icons[3];
				common.ProgramIconIndex5 = icons[4];

				// 15 programs with 5 bands each are read from flat gain-parameter lists. For band
				// j: quiet is at 2+j, soft at 7+j, mid at 12+j, loud at 17+j, the MPO byte pair at
				// 22+2j and 23+2j, EkSoft at 32+j, EkMid at 37+j and GMax at 42+j. For j=4 these
				// are 6, 11, 16, 21, 30/31, 36, 41 and 46. Indices 47 to 49 hold per-program
				// values.
				for (int i = 0; i < 15; i++)
				{
					for (int j = 0; j < 5; j++)
					{
						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkQuiet =
							(GcEkGainDb)(byte)PalioGainParams[i].GetGainParameter(2 + j);

						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkSoft =
							(GcEkGainDb)(byte)PalioGainParams[i].GetGainParameter(7 + j);

						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkMid =
							(GcEkGainDb)(byte)PalioGainParams[i].GetGainParameter(12 + j);

						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkLoud =
							(GcEkGainDb)(byte)PalioGainParams[i].GetGainParameter(17 + j);

						// MPO is the only band value that takes two bytes. For one processor type,
						// the per-band compensation is removed so that the program holds the
						// uncompensated level.
						byte[] raw = new byte[] { (byte)PalioGainParams[i].GetGainParameter(22 + (j * 2)), (byte)PalioGainParams[i].GetGainParameter(23 + (j * 2)) };
						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].Mpo = (processorType == ProcessorType.Esprit3GS) ? MpoCompensation.RemoveCompensation((MpoLevelDb)raw, processorType, j) : (MpoLevelDb)raw;

						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].EkSoft =
							(EkSoftLevelDb)(byte)PalioGainParams[i].GetGainParameter(32 + j);

						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].EkMid =
							(EkMidLevelDb)(byte)PalioGainParams[i].GetGainParameter(37 + j);

						common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GMax =
							(GcEkGainDb)(byte)PalioGainParams[i].GetGainParameter(42 + j);
					}

					// End band and both input gains are per program, so they sit outside the band
					// loop at fixed indices 47, 48 and 49.
					common.PalioGainParameters.HiProgramGains[i].EndBand =
						(EndBand)PalioGainParams[i].GetGainParameter(47);

					common.PalioGainParameters.HiProgramGains[i].InputGain1 =
						(Palio.InputGain)PalioGainParams[i].GetGainParameter(48);

					common.PalioGainParameters.HiProgramGains[i].InputGain2 =
						(Palio.InputGain)PalioGainParams[i].GetGainParameter(49);
				}

				common.PalioCleanParamStaticBF = PalioSoundParams.StaticBF;
				common.PalioCleanParamAdaptBF = PalioSoundParams.AdaptBF;
				common.PalioCleanParamNoise = PalioSoundParams.Noise;
				common.PalioCleanParamWindNoise = PalioSoundParams.WindNoise;
				common.PalioCleanParamReverb = PalioSoundParams.Reverb;

				/* internal alarms params */
				common.POption = InternalAlarmsParams[0].Option;
				// InternalAlarmsParams entries 0 through 6 map in order to the P, L, VMax, VMin,
				// VMid, VUp and VDwn field groups, so the array needs at least seven entries.
				common.PToneDuration = InternalAlarmsParams[0].ToneDuration;
				common.PToneFreq = InternalAlarmsParams[0].ToneFreq;
				common.PDbSnr = InternalAlarmsParams[0].DbSnr;
				common.PToneNum = InternalAlarmsParams[0].ToneNum;

				common.LOption = InternalAlarmsParams[1].Option;
				common.LToneDuration = InternalAlarmsParams[1].ToneDuration;
				common.LToneFreq = InternalAlarmsParams[1].ToneFreq;
				common.LDbSnr = InternalAlarmsParams[1].DbSnr;
				common.LToneNum = InternalAlarmsParams[1].ToneNum;

				common.VOption = InternalAlarmsParams[2].Option;
				common.VMaxToneDuration = InternalAlarmsParams[2].ToneDuration;
				common.VMaxToneFreq = InternalAlarmsParams[2].ToneFreq;
				common.VMaxDbSnr = InternalAlarmsParams[2].DbSnr;
				common.VMaxToneNum = InternalAlarmsParams[2].ToneNum;

				common.VMinOption = InternalAlarmsParams[3].Option;
				common.VMinToneFreq = InternalAlarmsParams[3].ToneFreq;
				common.VMinToneDuration = InternalAlarmsParams[3].ToneDuration;
				common.VMinDbSnr = InternalAlarmsParams[3].DbSnr;
				common.VminToneNum = InternalAlarmsParams[3].ToneNum;

				common.VMidOption = InternalAlarmsParams[4].Option;
				common.VMidToneFreq = InternalAlarmsParams[4].ToneFreq;
				common.VMidToneDuration = InternalAlarmsParams[4].ToneDuration;
				common.VMidDbSnr = InternalAlarmsParams[4].DbSnr;
				common.VmidToneNum = InternalAlarmsParams[4].ToneNum;

				common.VUpOption = InternalAlarmsParams[5].Option;
				common.VUpToneFreq = InternalAlarmsParams[5].ToneFreq;
				common.VUpToneDuration = InternalAlarmsParams[5].ToneDuration;
				common.VUpDbSnr = InternalAlarmsParams[5].DbSnr;
				common.VupToneNum = InternalAlarmsParams[5].ToneNum;

				common.VDwnOption = InternalAlarmsParams[6].Option;
				common.VDwnToneFreq = InternalAlarmsParams[6].ToneFreq;
				common.VDwnToneDuration = InternalAlarmsParams[6].ToneDuration;
				common.VDwnDbSnr = InternalAlarmsParams[6].DbSnr;
				common.VdwnToneNum = InternalAlarmsParams[6].ToneNum;

				// Common.StatusLed is the DSP structure's field, not the local common, which
				// belongs to nrParameters; the two names differ only in case.
				ExtractPanteraLEDfeatures(nrParameters, Common.StatusLed, processorType);

				// When the driver supports the later structure set, the audio configuration words
				// and the classifier and beamformer parameters are copied. Otherwise only the
				// stream-mix selection is read, from PalioParams.
				if (Driver.SupportsStructuresAfterSoundWave22())
				{
					common.AudioConfig.DataWord1 = SlotParams.AudioConfig1;
					common.AudioConfig.DataWord2 = SlotParams.AudioConfig2;

					common.PalioAudio.CountEnterBF = PalioAudioParams.CountEnterBF;
					common.PalioAudio.CountExitBF = PalioAudioParams.CountExitBF;

					common.PalioAudio.NfeThreshold = PalioAudioParams.NfeThreshold;

					common.PalioAudio.SpNEnterThreshold = PalioAudioParams.SpNEnterThreshold;
					common.PalioAudio.SpNExitThreshold = PalioAudioParams.SpNExitThreshold;

					common.PalioAudio.CountDebounceSpn = PalioAudioParams.CountDebounceSpn;
					common.PalioAudio.CheckClasPropPeriod = PalioAudioParams.CheckClasPropPeriod;

					common.PalioAudio.Flags = PalioAudioParams.Flags;

					common.PalioAudio.AcousticVolMin = PalioAudioParams.AcousticVolMin;
					common.PalioAudio.AcousticVolMax = PalioAudioParams.AcousticVolMax;
				}
				else
				{
					common.ComPilotStreamMix = (AudioStreamMixSelType)((int)PalioParams.ComPilotMixV22);
				}
			}

			/// <summary>
			/// Extracts all the data from the CoreTuningInfo ~N structure.
			/// </summary>
			/// <param name="parameters"></param>
			internal void UpdateTuningInfoStructure(StrategyParams parameters)
			{
				// The cast throws InvalidCastException if parameters is not an NRStrategyParams.
				// TuningParamData is built from the strategy and then written field by field into
				// TuningInfo.
				ALLPARAMS.TuningParamData tuningParams = new ALLPARAMS.TuningParamData((NRStrategyParams)parameters);

				// Flags are stored as -1 for true and 0 for false. The extractor treats any
				// nonzero value as true, so both values round-trip.
				if (tuningParams.bExtendHigh)
				{
					TuningInfo.ExtendHigh = -1;
				}
				else
				{
					TuningInfo.ExtendHigh = 0;
				}
				if (tuningParams.bDefault)
				{
					TuningInfo.Default = -1;
				}
				else
				{
					TuningInfo.Default = 0;
				}

				TuningInfo.IntrHz = tuningParams.fIntrHz;
				TuningInfo.LPCutoff = tuningParams.fLPCutoff;
				// All 15 channel slopes are written first, so that the override below can replace
				// slope 0.
				for (int i = 0; i < 15; i++)
				{
					TuningInfo.SetSlope(i, tuningParams.sSlopes[i]);
				}

				// Update the Channel 1 Slope with the uppercorner
				if (Array.IndexOf(CIIStrategyFilters.EasCutoffFrequencies, (int)tuningParams.fLPCutoff) >= 0)
				{
					// The cutoff is truncated to int for the lookup, so only an exact integer
					// match in EasCutoffFrequencies stores the upper corner in place of channel
					// 1's slope.
					TuningInfo.SetSlope(0, tuningParams.fUpperCorner);
				}
			}

			/// <summary>
			/// Extracts all the data from the CoreTuningInfo ~N structure.
			/// </summary>
			/// <param name="parameters"></param>
			internal void ExtractFromTuningInfoStructure(NRStrategyParams parameters)
			{
				// Only the filter set reaches parameters; it is rebuilt from the stored low-pass
				// cutoff.
				ALLPARAMS.TuningParamData tuningParams = new ALLPARAMS.TuningParamData();

				tuningParams.bDefault = (TuningInfo.Default == 0) ? false : true;
				tuningParams.bExtendHigh = (TuningInfo.ExtendHigh == 0) ? false : true;
				tuningParams.fIntrHz = TuningInfo.IntrHz;

				short filterCutoffFreq = TuningInfo.LPCutoff;

				tuningParams.fLPCutoff = filterCutoffFreq;

				NRStrategyFilters filters = new Nrs.NRStrategyFilters(FilterDesignType.Legacy);
				filters.SetFromLowPassCutoff(filterCutoffFreq);

				// SetFromLowPassCutoff can switch the design away from Legacy. For the Eas design,
				// slope 0 is read as the upper spec frequency, mirroring the override in
				// UpdateTuningInfoStructure.
				if (filters.FilterDesign == FilterDesignType.Eas)
				{
					int index = Array.IndexOf(NRStrategyFilters.ExtendedSpecFrequencies, (int)TuningInfo.GetSlope(0));
					// The upper frequency is applied only when slope 0 matches an entry of
					// ExtendedSpecFrequencies exactly. Otherwise the filters keep what
					// SetFromLowPassCutoff chose.
					if (index >= 0)
					{
						filters.SetEasUpperSpecFrequency(NRStrategyFilters.ExtendedSpecFrequencies[index]);
					}
				}

				parameters.Filters = filters;
			}
			#endregion
			#region ToCore

			/// <summary>
			/// Updates the FECS indices.
			/// </summary>
			/// <param name="index">The index.</param>
			/// <param name="binStart">The bin start.</param>
			/// <param name="binLim">The bin lim.</param>
			internal void UpdateFecsIndices(int index, short binStart, short binLim)
			{
				// index must be valid for FecsIndices. UpdateFecs passes 0 through nChans-1.
				FecsIndices[index].StartBinIndex = binStart;
				FecsIndices[index].BinsLim = binLim;
			}


			/// <summary>
			/// Update the Front end params structure values 
			/// </summary>
			/// <param name="common"></param>
			private void UpdateFrontEndParams(StrategyCommon common)
			{
				// A freshly constructed FrontEndParamData supplies the FFT and Hilbert values, so
				// those come from its defaults and not from the strategy. Only the channel count
				// and the AGC type come from outside.
				ALLPARAMS.FrontEndParamData frontEndParams = new ALLPARAMS.FrontEndParamData();

				FrontEndParams.ChansIn = (short)TunerAssistant.nChans;
				FrontEndParams.FftToFreqEst = frontEndParams.nFFTsToFreqEst;
				FrontEndParams.SamplesToFFT = frontEndParams.nSamplesToFFT;
				FrontEndParams.HilbBinLimMax = frontEndParams.nHilbBinLimMax;
				FrontEndParams.AgcDec = (short)common.AGCdec;
			}

			/// <summary>
			/// Extracts the front end params from structure.
			/// </summary>
			/// <param name="common"></param>
			private void ExtractFromFrontEndParamsStructure(StrategyCommon common)
			{
				ALLPARAMS.FrontEndParamData frontEndParams = new ALLPARAMS.FrontEndParamData();

				frontEndParams.nFFTsToFreqEst = FrontEndParams.FftToFreqEst;
				frontEndParams.nSamplesToFFT = FrontEndParams.SamplesToFFT;
				frontEndParams.nHilbBinLimMax = FrontEndParams.HilbBinLimMax;
				// The stored short is cast straight to AgcType, so a number with no named member
				// becomes an unnamed enum value.
				common.AGCdec = (AgcType)FrontEndParams.AgcDec;
			}

			/// <summary>
			/// Updates the map structures.
			/// </summary>
			private void UpdateMapRecordTmpStructure()
			{
				// Copies 60 records, so both MapRecords and MapRecordTmp need at least 60 entries.
				// The source fields differ only in case from the target fields.
				for (int i = 0; i < 60; i++)
				{
					MapRecordTmp[i].ChanOutIndex = MapRecords[i].ChanOutIndex;
					MapRecordTmp[i].ElParamsIndex = MapRecords[i].elParamsIndex;
					MapRecordTmp[i].WeightIndex = MapRecords[i].weightIndex;
				}
			}


			/// <summary>
			/// Updates the bin to location map.
			/// </summary>
			private void UpdateBinToLocMapStructure()
			{
				// One entry per FFT bin, 128 in all, each truncated to short.
				for (int i = 0; i < 128; i++)
				{
					BinToLoc.SetBinToLocEntry(i, (short)TunerAssistant.BinToLocMap(i));
				}
			}

			/// <summary>
			/// Updates the chan to start map.
			/// </summary>
			private void UpdateChanToStartMapStructure()
			{
				// One start entry for each of the 15 channels.
				for (int i = 0; i < 15; i++)
				{
					ChanToStartMap.SetMapEntry(i, (short)TunerAssistant.GetChanStartMap(i));
				}
			}


			/// <summary>
			/// Updates the NR params.
			/// </summary>
			private void UpdateNRParams(NRStrategyParams parameters)
			{
				// Copies the fitting fields and rebuilds the 64-entry SNR-to-gain table from
				// NRMinGainDB alone.
				NRParam nrParams = new NRParam();

				nrParams.alphaEnergyEstShift = parameters.nrfp.alphaEnergyEstShift;
				nrParams.alphaNoiseEstShift = parameters.nrfp.alphaNoiseEstShift;
				nrParams.bNREnabled = parameters.nrfp.bNREnabled;
				nrParams.holdTime = parameters.nrfp.holdTime;
				nrParams.holdThrLog2Q10 = parameters.nrfp.holdThrLog2Q10;
				nrParams.NToDrop = parameters.nrfp.NToDrop;
				nrParams.binClipMult = parameters.nrfp.binClipMult;
				nrParams.NRMinGainDB = parameters.nrfp.NRMinGainDB;
				nrParams.SNRtoGainMap = new short[NRParam.SNR_TO_GAIN_MAP_SIZE];

				double[] SNR = new double[NRParam.SNR_TO_GAIN_MAP_SIZE];

				for (int i = 0; i < NRParam.SNR_TO_GAIN_MAP_SIZE; ++i)
				{
					// Each table index i becomes (i·2^postSNRShift + postSNROffset)/2^10. Dividing
					// by 2^11 and multiplying by 20·log10(2) then turns that log2 value into
					// decibels.
					double SNRdB = ((i * Math.Pow(2.0, NRParam.postSNRShift) + NRParam.postSNROffset) / Math.Pow(2.0, 10.0));
					SNR[i] = SNRdB / (Math.Pow(2.0, 11.0)) * Math.Log10(2.0) * 20.0;
				}

				double S0 = SNR[0];

				// The gain follows a logistic curve in SNR with slope c=0.2 and midpoint S1=6.5
				// dB. A is the minimum gain as a linear factor: NRMinGainDB counts 1/256 dB, so
				// -2560 gives -10 dB and A≈0.316.
				double c = 0.2, S1 = 6.50;
				double A = Math.Pow(10.0, ((nrParams.NRMinGainDB / (double)(1 << 8)) / 20.0));

				double tmp = (1.0 + Math.Exp(-c * (S0 - S1)));
				// x0 is solved from x0 + (1-x0)/tmp = A, so the curve equals the minimum gain A at
				// the lowest table SNR and rises toward 1 at high SNR. tmp-1 is an exponential and
				// stays above zero.
				double x0 = (A * tmp - 1.0) / (tmp - 1.0);

				for (int i = 0; i < NRParam.SNR_TO_GAIN_MAP_SIZE; i++)
				{
					double NRGain = x0 + (1.0 - x0) / (1.0 + Math.Exp(-c * (SNR[i] - S1)));
					// Each gain is stored as log2 with 11 fractional bits: a gain of 1 gives 0,
					// and a gain of 0.5 gives -2048.
					nrParams.SNRtoGainMap[i] = (short)Math.Round(Math.Log(NRGain, 2.0) * (1 << 11));
				}

				NRParams.NREnabled = (nrParams.bNREnabled == true) ? (short)(-1) : (short)0;
				NRParams.AlphaEnergyEstShift = nrParams.alphaEnergyEstShift;
				NRParams.AlphaNoiseEstShift = nrParams.alphaNoiseEstShift;

				NRParams.HoldThrLog2Q10 = nrParams.holdThrLog2Q10;
				NRParams.HoldTime = nrParams.holdTime;
				NRParams.NToDrop = nrParams.NToDrop;
				NRParams.BinClipMult = nrParams.binClipMult;
				NRGainTable.NRMinGainDB = nrParams.NRMinGainDB;

				// Only 64 entries are written, so SNR_TO_GAIN_MAP_SIZE must be at least 64.
				for (int i = 0; i < 64; ++i)
				{
					NRGainTable.SetGainMap(i, nrParams.SNRtoGainMap[i]);
				}
			}

			/// <summary>
			/// Extracts from NR params structure.
			/// </summary>
			/// <param name="nrfp">The nrfp.</param>
			public void ExtractFromNRParamsStructure(NRStrategyParams.NRFitParams nrfp)
			{
				// The gain map is not read back; UpdateNRParams rebuilds it from NRMinGainDB. Any
				// nonzero enable word counts as enabled.
				nrfp.bNREnabled = (NRParams.NREnabled == 0) ? false : true;
				nrfp.alphaEnergyEstShift = NRParams.AlphaEnergyEstShift;
				nrfp.alphaNoiseEstShift = NRParams.AlphaNoiseEstShift;
				nrfp.binClipMult = NRParams.BinClipMult;

				nrfp.holdThrLog2Q10 = NRParams.HoldThrLog2Q10;
				nrfp.holdTime = NRParams.HoldTime;
				nrfp.NToDrop = NRParams.NToDrop;

				nrfp.NRMinGainDB = NRGainTable.NRMinGainDB;
			}

			/// <summary>
			/// Update the Agc Channels.
			/// </summary>
			/// <param name="parameters"></param>
			private void UpdateAgcChannels(NRStrategyParams parameters)
			{
				// Copies MaxAgcChans channels. The strategy's KneePt goes to the structure's
				// KneePtOffset field.
				for (int chanIndex = 0; chanIndex < MaxAgcChans; chanIndex++)
				{
					AgcChannels[chanIndex].RelFast = parameters.agcParams.channels[chanIndex].RelFast;
					AgcChannels[chanIndex].AtkFast = parameters.agcParams.channels[chanIndex].AtkFast;
					AgcChannels[chanIndex].RelSlow = parameters.agcParams.channels[chanIndex].RelSlow;
					AgcChannels[chanIndex].AtkSlow = parameters.agcParams.channels[chanIndex].AtkSlow;
					AgcChannels[chanIndex].KneePtOffset = parameters.agcParams.channels[chanIndex].KneePt;
					AgcChannels[chanIndex].MaxGainTgt = parameters.agcParams.channels[chanIndex].MaxGainTgt;
					AgcChannels[chanIndex].Slope = parameters.agcParams.channels[chanIndex].Slope;
				}
			}

			/// <summary>
			/// Extracts from agc channels structure.
			/// </summary>
			/// <param name="agcParams">The agc params.</param>
			private void ExtractFromAgcChannelsStructure(NRStrategyParams.FDAGCParams agcParams)
			{
				// Inverse of UpdateAgcChannels, with the same MaxAgcChans bound and the same
				// KneePt-to-KneePtOffset pairing.
				for (int chanIndex = 0; chanIndex < MaxAgcChans; chanIndex++)
				{
					agcParams.channels[chanIndex].AtkFast = AgcChannels[chanIndex].AtkFast;
					agcParams.channels[chanIndex].AtkSlow = AgcChannels[chanIndex].AtkSlow;
					agcParams.channels[chanIndex].RelFast = AgcChannels[chanIndex].RelFast;
					agcParams.channels[chanIndex].RelSlow = AgcChannels[chanIndex].RelSlow;
					agcParams.channels[chanIndex].MaxGainTgt = AgcChannels[chanIndex].MaxGainTgt;
					agcParams.channels[chanIndex].Slope = AgcChannels[chanIndex].Slope;
					agcParams.channels[chanIndex].KneePt = AgcChannels[chanIndex].KneePtOffset;
				}
			}
			#endregion


			/// <summary>
			/// Updates the CSS chan out.
			/// </summary>	
			/// <param name="tunerAssistant"></param>
			private void UpdateCssChanOut(CSStratTunerAssistant tunerAssistant)
			{
				// Writes one output-channel entry per tuner channel, taking the multiplier, addend
				// and shift from the tuner.
				for (int outChanIndex = 0; outChanIndex < tunerAssistant.nChans; ++outChanIndex)
				{
					CssOutChannels[outChanIndex].WeightMult = tunerAssistant.GetOutChanWeightMult(outChanIndex);
					CssOutChannels[outChanIndex].WeightAdd = tunerAssistant.GetOutChanWeightAdd(outChanIndex);
					CssOutChannels[outChanIndex].AMaxShift2 = tunerAssistant.GetOutChanAMaxShift2(outChanIndex);
				}
			}


			/// <summary>
			/// Update the extended channels in the structure.		
			/// </summary>
			/// <param name="parameters">The strategy parameters</param>
			/// <param name="tunerAssistant"></param>
			/// <param name="processorType"></param>
			private void UpdateExtChannels(NRStrategyParams parameters, CSStratTunerAssistant tunerAssistant, ProcessorType processorType)
			{
				// Fills the two extended structure entries from strategy channels 16 and 17, which
				// the local names call channels 17 and 18. It reads FecsIndices, so UpdateFecs has
				// to run first.
				int chansIn = tunerAssistant.nChans;

				bool ch17enabled = parameters.Channel(16).Enabled;
				bool ch18enabled = parameters.Channel(17).Enabled;

				ExtChannels[0].BinInd = 2;
				// When enabled, extended channel 0 starts at bin 2 and ends 2 bins below the first
				// FEC channel's start. When disabled it gets the fixed 2/3 placeholder, which a
				// disabled extended channel 1 also gets.
				ExtChannels[0].BinsLim = (short)(ch17enabled ? FecsIndices[0].StartBinIndex - 2 : 3);

				short ExtChan2BinInd;
				short ExtChan2BinsLim;

				if (ch18enabled)
				{
					// Rounds to 81. The top FEC channel is cut so that it ends at this bin, and
					// extended channel 1 takes the bins after it.
					int Ch2Fr = (int)Math.Round(80.91954022988506);
					int upperFecsStart = FecsIndices[chansIn - 1].StartBinIndex;
					int upperFecsLength = FecsIndices[chansIn - 1].BinsLim;

					// Example: top start 70 and length 20 give a top BinsLim of 81-70=11, an
					// extended BinsLim of 70+20-81-1=8, and a BinInd of 164. A second call without
					// refilling FecsIndices would start from the shortened length of 11.
					FecsIndices[chansIn - 1].BinsLim = (short)(Ch2Fr - upperFecsStart);
					ExtChan2BinsLim = (short)(upperFecsStart + upperFecsLength - Ch2Fr - 1);
					ExtChan2BinInd = (short)((Ch2Fr + 1) * 2);
				}
				else
				{
					ExtChan2BinInd = 2;
					ExtChan2BinsLim = 3;
				}

				ExtChannels[1].BinInd = ExtChan2BinInd;
				ExtChannels[1].BinsLim = ExtChan2BinsLim;


				// ExtChannels needs at least as many entries as extendedChannels. Pulse width is
				// taken from strategy channel i+16.
				for (int i = 0; i < parameters.extendedChannels.Length; ++i)
				{
					ExtChannels[i].PWM = parameters.Channel(i + 16).PulseWidth;
					ExtChannels[i].Sigma = parameters.extendedChannels[i].sigma;
					ExtChannels[i].Configuration = parameters.extendedChannels[i].configuration;
					ExtChannels[i].Shape = (short)parameters.extendedChannels[i].shape;
				}

				// The level scale is the computed DAC maximum when OptimizeGlobalStimRange is set,
				// and 2048 otherwise.
				short dacMaxLevel = ((NRDriver)Driver).OptimizeGlobalStimRange ? parameters.GetCalculatedDacMaxLevel() : (short)2048;
				// ExtChannels is indexed by chan-16, so it must cover PeaksArraySize-16 entries.
				for (int chan = 16; chan < NRDriver.PeaksArraySize; chan++)
				{
					StrategyChannel sc = parameters.Channel(chan);

					// Levels of the extended channels are written only when IsPanteraLike is
					// false; the mode is written in every case.
					if (!ProcessorInfo.IsPanteraLike(processorType))
					{
						// Scaling example: T=1024 with a scale of 2048 gives 16383.5, which
						// Math.Round's default round-half-to-even makes 16384.
						ExtChannels[chan - 16].Threshold = (short)Math.Round(sc.T * 32767.0 / dacMaxLevel);
						ExtChannels[chan - 16].Mcl = (short)Math.Round(sc.M * 32767.0 / dacMaxLevel);
						ExtChannels[chan - 16].Idr = (short)(sc.IDR * 100);
						ExtChannels[chan - 16].Ulcl = (short)Math.Round(sc.Clip * 255.0 / dacMaxLevel);
						// Gain is divided by 10 and kept with 9 fractional bits: 30 becomes 1536.
						ExtChannels[chan - 16].Gain = (short)Math.Round(sc.Gain * Math.Pow(2, 9) / 10.0);
						ExtChannels[chan - 16].Clip = sc.Clip;
					}

					ExtChannels[chan - 16].Mode = (short)(GetMode(sc));
				}
			}

			/// <summary>
			/// Extracts the ext channels from structure.
			/// </summary>
			/// <param name="parameters">The strategy parameters.</param>
			/// <param name="processorType"></param>
			private void ExtractFromExtChannelsStructure(NRStrategyParams parameters, ProcessorType processorType)
			{
				// Inverse of UpdateExtChannels for the two extended channels, using StimRangeRead
				// in place of the DAC maximum.
				for (int i = 0; i < 2; ++i)
				{
					if (!ProcessorInfo.IsPanteraLike(processorType))
					{
						parameters.Channel(i + 16).T = (short)Math.Round(ExtChannels[i].Threshold * StimRangeRead / 32767, 0);
						parameters.Channel(i + 16).M = (short)Math.Round(ExtChannels[i].Mcl * StimRangeRead / 32767, 0);
						parameters.Channel(i + 16).IDR = (short)Math.Round(ExtChannels[i].Idr / 100.0, 1);
						parameters.Channel(i + 16).Gain = (short)Math.Round(ExtChannels[i].Gain / Math.Pow(2, 9) * 10);
						parameters.Channel(i + 16).Clip = ExtChannels[i].Clip;
					}

					SetMode(parameters.Channel(i + 16), (ModeType)ExtChannels[i].Mode);
					parameters.extendedChannels[i].sigma = ExtChannels[i].Sigma;
					parameters.extendedChannels[i].configuration = ExtChannels[i].Configuration;

					// When the shape is not supported, the strategy keeps its previous shape
					// value.
					if (ExtChannels[i].IsShapeSupported())
					{
						parameters.extendedChannels[i].shape = (NRStrategyParams.ExtendedChannel.ExtendedChannelsShapes)ExtChannels[i].Shape;
					}
					parameters.Channel(i + 16).PulseWidth = ExtChannels[i].PWM;
				}
			}

			#region FEC SET

			/// <summary>
			/// Updates the fecs.
			/// </summary>
			/// <param name="tunerAssistant">The tuner assistant.</param>
			private void UpdateFecs(CSStratTunerAssistant tunerAssistant)
			{
				// Fills FecsIndices entries 0 through nChans-1 with each channel's start bin and
				// bin limit from the tuner.
				for (int index = 0; index < tunerAssistant.nChans; index++)
				{
					UpdateFecsIndices(index,
						  (short)tunerAssistant.BinStart(index),
						  (short)tunerAssistant.nBinLim(index));
				}
			}
			#endregion


			/// <summary>
			/// Calculates the nops gap bits.
			/// </summary>
			/// <param name="updateInterval">The update interval.</param>
			/// <param name="GapBits">The gap bits.</param>
			/// <param name="GapBits1">The gap bits1.</param>
			/// <param name="nopWords">The nop words.</param>
			/// <param name="nopWords1">The nop words1.</param>
			private void CalculateNopsGapBits(int updateInterval, ref int GapBits, ref int GapBits1, ref int nopWords, ref int nopWords1)
			{
				// Splits the interval into whole words and leftover bits. (4u-42)/3 gives nopWords
				// with 4 bits per remainder unit, and (7u-96)/6 gives nopWords1 with 2 bits per
				// remainder unit. Both numerators are non-negative only from u=14. Below that,
				// truncation toward zero and C#'s % give negative values.
				double tmp = (4.0 * updateInterval - 42.0) / 3.0;

				GapBits = 4 * ((4 * updateInterval - 42) % 3);

				double tmp2 = ((7.0 * updateInterval - 96.0) / 6.0);

				GapBits1 = 2 * ((7 * updateInterval - 96) % 6);

				nopWords = (int)tmp;
				nopWords1 = (int)tmp2;
				// All leftover bits are pooled on the second count, and each full 12 bits become
				// one more nopWords1. For u=31: words 27 and 20, bits 4+2=6, so GapBits1=6. For
				// u=32: bits 8+4=12, so nopWords1 goes from 21 to 22 and GapBits1=0.
				int tmp1 = GapBits + GapBits1;
				nopWords1 += (tmp1 / 12);
				GapBits = 0;
				GapBits1 = tmp1 % 12;
			}


			#region Update & Extract Parameters

			/// <summary>
			/// Updates the levels structure.
			/// </summary>
			/// <param name="nrparameters"></param>
			/// <param name="parameters"></param>
			/// <param name="processorType"></param>
			private void UpdateLevels(NRStrategyParams nrparameters, StrategyParams parameters, ProcessorType processorType)
			{
				// Writes every electrode's fixed-point levels with the same scaling as the
				// extended channels. Unlike there, levels are written for every processor type.
				NRDriver driver = (Nrs.NRDriver)Driver;

				short dacMaxLevel = driver.OptimizeGlobalStimRange ? nrparameters.GetCalculatedDacMaxLevel() : (short)2048;

				for (int chan = 0; chan < NElectrodes; chan++)
				{
					StrategyChannel sc = parameters.Channels[chan];

					double gain = sc.Gain;
					double noiseModeGainDB = 0;

					// The noise-mode gain is multiplied by 10 to match the strategy gain units,
					// then rounded half to even and added. For example, 20 plus 1.25 gives
					// 20+12=32, which is stored as round(32·512/10)=1638.
					if (driver.ApplyNoiseModeGain == true)
					{
						noiseModeGainDB = driver.NoiseModeGainDb(chan);
						gain += Math.Round(noiseModeGainDB * 10);
					}

					Levels[chan].Mcl = (short)Math.Round(sc.M * 32767.0 / dacMaxLevel);
					Levels[chan].Threshold = (short)Math.Round(sc.T * 32767.0 / dacMaxLevel);
					Levels[chan].Idr = (short)(sc.IDR * 100);
					Levels[chan].Ulcl = (short)Math.Round(sc.Clip * 255.0 / dacMaxLevel);
					Levels[chan].Gain = (short)Math.Round(gain * Math.Pow(2, 9) / 10);
					// Mode is stored as its raw number here, whereas the extended channels go
					// through GetMode.
					Levels[chan].Mode = (short)sc.Mode;
					Levels[chan].Clip = sc.Clip;
				}

				// The DAC range is updated only after all levels are written.
				if (ProcessorInfo.IsPanteraLike(processorType) == true)
				{
					UpdateDacRange(parameters, nrparameters);
				}
			}

			/// <summary>
			/// Extracts the levels structures.
			/// </summary>
			/// <param name="parameters">The parameters.</param>
			private void ExtractFromLevelsStructures(StrategyParams parameters)
			{
				// Inverse of UpdateLevels, using StimRangeRead as the full scale. Noise-mode gain
				// is not subtracted, so any gain added on update stays in the value read back.
				for (int i = 0; i < NElectrodes; i++)
				{
					StrategyChannel sc = parameters.Channels[i];

					sc.M = (short)Math.Round(Levels[i].Mcl * StimRangeRead / 32767, 0);
					sc.T = (short)Math.Round(Levels[i].Threshold * StimRangeRead / 32767, 0);
					sc.IDR = (short)Math.Round(Levels[i].Idr / 100.0, 1);
					sc.Gain = (short)Math.Round(Levels[i].Gain / Math.Pow(2, 9) * 10);
					SetMode(sc, (ModeType)Levels[i].Mode);
					sc.Clip = Levels[i].Clip;
				}
			}


			#endregion
			#endregion
		}
	}
}
