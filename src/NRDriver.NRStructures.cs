/*
 * Declares the nested NRDriver types that map named short properties onto numbered fields of
 * device structures, together with the enums that give each structure's type id, field positions
 * and field count. The structure constructors pass a field count taken from a field enum to the
 * GenericStructure base. Each class names its fields by casting an index back to that enum. Every
 * getter and setter casts an enum member to a short index and calls GetFieldValue or
 * SetFieldValue, so the member order of a field enum is the structure layout. Array fields are
 * reached by adding an element offset to the array's first member.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;

using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
	public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
	{
		//----------------------------------------------------------------------------
		//
		//	FERecord, Structures ...:
		//
		
		// Structures ...:
		protected sealed partial class NRGainTableStructure : GenericStructureDriver.GenericStructure
		{	protected override string Name { get { return NRStructureType.NrGainTable.ToString(); } }
			/// <summary>
			/// Array elements after the first have no enum member of their own, so Enum.ToString
			/// returns their bare number instead of a name.
			/// </summary>
			protected override string GetFieldName(int index) { return ((NRGainTableFields) index).ToString(); }
			
			/// <summary>
			/// This is field 0 of the gain table; the map itself starts at field 1.
			/// </summary>
			public short NRMinGainDB
			{	get { return GetFieldValue((short) NRGainTableFields.NRMinGainDB); }
				set { SetFieldValue((short) NRGainTableFields.NRMinGainDB, value); }
			}
			
			/// <summary>
			/// The element offset is added to GainMap, which is field 1, so element 0 lands on
			/// field 1 and element k lands on field k+1.
			/// </summary>
			public void SetGainMap(int index, short value)
			{	SetFieldValue((short) (NRGainTableFields.GainMap + index), value); }
			
			public short GetGainMap(int index)
			{	return GetFieldValue((short) (NRGainTableFields.GainMap + index)); }
		}
		
		/// <summary>
		/// Mask parameters hold seven scalar fields at 0-6, then the EnhComp array from field 7,
		/// then the EnhFilt array right after it. The constructor sizes the structure to
		/// NRMaskParamsField.Size so that both arrays fit.
		/// </summary>
		protected sealed class NRMaskParamsStructure : GenericStructureDriver.GenericStructure
		{	internal NRMaskParamsStructure(GenericStructureDriver driver)
			:	base(driver, (short) NRMaskParamsField.Size) {}
			
			protected override short Type { get { return (short) NRStructureType.NrMaskParams; } }
			protected override string Name { get { return NRStructureType.NrMaskParams.ToString(); } }
			
			protected override string GetFieldName(int index) { return ((NRMaskParamsField) index).ToString(); }

			public short Enhance
			{	get { return GetFieldValue((short) NRMaskParamsField.Enhance); }
				set { SetFieldValue((short) NRMaskParamsField.Enhance, value); }
			}
			public short FiltDesc
			{	get { return GetFieldValue((short) NRMaskParamsField.FiltDesc); }
				set { SetFieldValue((short) NRMaskParamsField.FiltDesc, value); }
			}
			public short AlphaGainEstShift
			{	get { return GetFieldValue((short) NRMaskParamsField.AlphaGainEstShift); }
				set { SetFieldValue((short) NRMaskParamsField.AlphaGainEstShift, value); }
			}
			public short GMax
			{	get { return GetFieldValue((short) NRMaskParamsField.GMax); }
				set { SetFieldValue((short) NRMaskParamsField.GMax, value); }
			}
			public short MaxGain
			{	get { return GetFieldValue((short) NRMaskParamsField.MaxGain); }
				set { SetFieldValue((short) NRMaskParamsField.MaxGain, value); }
			}
			public short MinGain
			{	get { return GetFieldValue((short) NRMaskParamsField.MinGain); }
				set { SetFieldValue((short) NRMaskParamsField.MinGain, value); }
			}
			public short TapsLim
			{	get { return GetFieldValue((short) NRMaskParamsField.TapsLim); }
				set { SetFieldValue((short) NRMaskParamsField.TapsLim, value); }
			}
			
			/// <summary>
			/// Valid EnhComp offsets are 0 to NREnhCompArraySize - 1. Anything else throws
			/// ArgumentOutOfRangeException before the base is touched, so a bad offset cannot spill
			/// into the EnhFilt fields that follow.
			/// </summary>
			private void VerifyEnhCompIndex(int index)
			{	if ((index < 0) || (index >= NREnhCompArraySize))
					throw new ArgumentOutOfRangeException("index", index, "Invalid EnhComp index.");
			}
				
			public void SetEnhComp(int index, short value)
			{	VerifyEnhCompIndex(index);
				// EnhComp begins at field 7, so offset 2 reads and writes field 9.
				SetFieldValue((short) (NRMaskParamsField.EnhComp + index), value);
			}
			
			public short GetEnhComp(int index)
			{	VerifyEnhCompIndex(index);
				return GetFieldValue((short) (NRMaskParamsField.EnhComp + index));
			}
			
			/// <summary>
			/// EnhFilt holds 2 * NREnhFiltHalfArraySize + 1 taps, an odd count with one centre tap.
			/// With a half size of H, the valid offsets are 0 to 2H and the centre is at offset H.
			/// </summary>
			private void VerifyEnhFiltIndex(int index)
			{	if ((index < 0) || (index >= (2 * NREnhFiltHalfArraySize + 1)))
					throw new ArgumentOutOfRangeException("index", index, "Invalid EnhFilt index.");
			}
				
			public void SetEnhFilt(int index, short value)
			{	VerifyEnhFiltIndex(index);
				// The field index is EnhFilt (7 + NREnhCompArraySize) plus the offset, so the
				// highest valid offset reaches the last field before Size.
				SetFieldValue((short) (NRMaskParamsField.EnhFilt + index), value);
			}
			
			public short GetEnhFilt(int index)
			{	VerifyEnhFiltIndex(index);
				return GetFieldValue((short) (NRMaskParamsField.EnhFilt + index));
			}
		}
		
		/// <summary>
		/// Frequency-domain AGC parameters hold seven scalars at fields 0-6, then FreqCutoffHz
		/// entries from field 7 up to Size.
		/// </summary>
		protected sealed class NRFDAgcParamsStructure : GenericStructureDriver.GenericStructure
		{	internal NRFDAgcParamsStructure(GenericStructureDriver driver)
			:	base(driver, (short) NRFDAgcParamsField.Size) {}
			
			protected override short Type { get { return (short) NRStructureType.NrFDAgcParams; } }
			protected override string Name { get { return NRStructureType.NrFDAgcParams.ToString(); } }
			
			protected override string GetFieldName(int index) { return ((NRFDAgcParamsField) index).ToString(); }

			public short Snr4AgcOn
			{	get { return GetFieldValue((short) NRFDAgcParamsField.Snr4AgcOn); }
				set { SetFieldValue((short) NRFDAgcParamsField.Snr4AgcOn, value); }
			}
			public short NumAgcChan
			{	get { return GetFieldValue((short) NRFDAgcParamsField.NumAgcChan); }
				set { SetFieldValue((short) NRFDAgcParamsField.NumAgcChan, value); }
			}
			public short AlphaEnergyEstShift
			{	get { return GetFieldValue((short) NRFDAgcParamsField.AlphaEnergyEstShift); }
				set { SetFieldValue((short) NRFDAgcParamsField.AlphaEnergyEstShift, value); }
			}
			public short AlphaNoiseEstShift
			{	get { return GetFieldValue((short) NRFDAgcParamsField.AlphaNoiseEstShift); }
				set { SetFieldValue((short) NRFDAgcParamsField.AlphaNoiseEstShift, value); }
			}
			public short HoldThrLog2Q10
			{	get { return GetFieldValue((short) NRFDAgcParamsField.HoldThrLog2Q10); }
				set { SetFieldValue((short) NRFDAgcParamsField.HoldThrLog2Q10, value); }
			}
			public short HoldTime
			{	get { return GetFieldValue((short) NRFDAgcParamsField.HoldTime); }
				set { SetFieldValue((short) NRFDAgcParamsField.HoldTime, value); }
			}
			public short UseAllFreqs
			{	get { return GetFieldValue((short) NRFDAgcParamsField.UseAllFreqs); }
				set { SetFieldValue((short) NRFDAgcParamsField.UseAllFreqs, value); }
			}

			/// <summary>
			/// Offsets 0 to NRUsed3FreqCutoffHzArraySize - 1 are accepted; any other offset throws
			/// ArgumentOutOfRangeException carrying the offending value.
			/// </summary>
			private void VerifyFreqCutoffHzIndex(int index)
			{	if ((index < 0) || (index >= NRUsed3FreqCutoffHzArraySize))
					throw new ArgumentOutOfRangeException("index", index, "Invalid FreqCutoffHz index.");
			}
				
			public void SetFreqCutoffHz(int index, short value)
			{	VerifyFreqCutoffHzIndex(index);
				// FreqCutoffHz starts at field 7, so offset 1 maps to field 8.
				SetFieldValue((short) (NRFDAgcParamsField.FreqCutoffHz + index), value);
			}
			
			public short GetFreqCutoffHz(int index)
			{	VerifyFreqCutoffHzIndex(index);
				return GetFieldValue((short) (NRFDAgcParamsField.FreqCutoffHz + index));
			}
		}
		
		/// <summary>
		/// The constructor forwards an instance index to the base, so this class can stand for
		/// several numbered records sharing type id 46, each 15 fields long.
		/// </summary>
		protected sealed class NRAgcChannelStructure : GenericStructureDriver.GenericStructure
		{	internal NRAgcChannelStructure(GenericStructureDriver driver, int index)
			:	base(driver, index, (short) NRAgcChannelField.Size) {}
			
			protected override short Type { get { return (short) NRStructureType.NrAgcChannel; } }
			protected override string Name { get { return NRStructureType.NrAgcChannel.ToString(); } }
			
			protected override string GetFieldName(int index) { return ((NRAgcChannelField) index).ToString(); }

			/// <summary>
			/// Properties address fields by enum value, not by declaration order. Reordering these
			/// properties is harmless, but reordering NRAgcChannelField changes the layout.
			/// </summary>
			public short StartBinIndex
			{	get { return GetFieldValue((short) NRAgcChannelField.StartBinIndex); }
				set { SetFieldValue((short) NRAgcChannelField.StartBinIndex, value); }
			}
			public short BinsLim
			{	get { return GetFieldValue((short) NRAgcChannelField.BinsLim); }
				set { SetFieldValue((short) NRAgcChannelField.BinsLim, value); }
			}
			public short StartChan
			{	get { return GetFieldValue((short) NRAgcChannelField.StartChan); }
				set { SetFieldValue((short) NRAgcChannelField.StartChan, value); }
			}
			public short EndChan
			{	get { return GetFieldValue((short) NRAgcChannelField.EndChan); }
				set { SetFieldValue((short) NRAgcChannelField.EndChan, value); }
			}
			public short ExtraChan
			{	get { return GetFieldValue((short) NRAgcChannelField.ExtraChan); }
				set { SetFieldValue((short) NRAgcChannelField.ExtraChan, value); }
			}
			public short RelFast
			{	get { return GetFieldValue((short) NRAgcChannelField.RelFast); }
				set { SetFieldValue((short) NRAgcChannelField.RelFast, value); }
			}
			
			public short AtkFast
			{	get { return GetFieldValue((short) NRAgcChannelField.AtkFast); }
				set { SetFieldValue((short) NRAgcChannelField.AtkFast, value); }
			}
			public short RelSlow
			{	get { return GetFieldValue((short) NRAgcChannelField.RelSlow); }
				set { SetFieldValue((short) NRAgcChannelField.RelSlow, value); }
			}
			public short AtkSlow
			{	get { return GetFieldValue((short) NRAgcChannelField.AtkSlow); }
				set { SetFieldValue((short) NRAgcChannelField.AtkSlow, value); }
			}
			public short KneePt
			{	get { return GetFieldValue((short) NRAgcChannelField.KneePt); }
				set { SetFieldValue((short) NRAgcChannelField.KneePt, value); }
			}
			public short MaxGainTgt
			{	get { return GetFieldValue((short) NRAgcChannelField.MaxGainTgt); }
				set { SetFieldValue((short) NRAgcChannelField.MaxGainTgt, value); }
			}
			public short Slope
			{	get { return GetFieldValue((short) NRAgcChannelField.Slope); }
				set { SetFieldValue((short) NRAgcChannelField.Slope, value); }
			}
			
			public short KneePtOffset
			{	get { return GetFieldValue((short)NRAgcChannelField.KneePtOffset); }
				set { SetFieldValue((short)NRAgcChannelField.KneePtOffset, value); }
			}
		}
		
		/// <summary>
		/// Versions of the NRS "ExtChannel" structure.
		/// </summary>
		protected enum NrExtChannelStructureVersion
		{
			/// <summary>
			/// Unknown version - sized like the second version
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// First version of the structure - 12 fields
			/// </summary>
			Version1 = 1,

			/// <summary>
			/// Second version of the structure - 13 fields, including Shape
			/// </summary>
			Version2 = 2,
		}

		/// <summary>
		/// The record length depends on the structure version: 12 fields for Version1, and 13 for
		/// Version2, Unknown or an omitted version.
		/// </summary>
		protected sealed class NRExtChannelStructure : GenericStructureDriver.GenericStructure
		{	// Struct version determined via argument
			/// <summary>
			/// GetSize must be static because it runs in the constructor initializer, before the
			/// instance exists. After the base is built, the Mode field is registered through
			/// SetFieldAsRequiringStoppedStimulationToChange.
			/// </summary>
			internal NRExtChannelStructure(GenericStructureDriver driver, int index, NrExtChannelStructureVersion? nrExtChannelStructureVersion = null)
				:	base(driver, index, GetSize(nrExtChannelStructureVersion))
			{	SetFieldAsRequiringStoppedStimulationToChange((short) NRExtChannelField.Mode); }

			private static int GetSize(NrExtChannelStructureVersion? nrExtChannelStructureVersion)
			{
				// A null version falls back to the newest enum member, currently Version2, which
				// gives 13 fields.
				if (!nrExtChannelStructureVersion.HasValue)
					nrExtChannelStructureVersion = GetLatestNrExtChannelStructureVersion();

				// GetValueOrDefault cannot hit the default here because the null case was replaced
				// just above.
				switch (nrExtChannelStructureVersion.GetValueOrDefault())
				{
					case NrExtChannelStructureVersion.Version1:
						return (int) NRExtChannelField.Size;
					// Unknown is sized like Version2, so a record of unknown version is built with
					// room for Shape.
					case NrExtChannelStructureVersion.Unknown:
					case NrExtChannelStructureVersion.Version2:
						return (int) NRExtChannelField.Size2;
					// An integer cast to the enum outside 0-2, such as
					// (NrExtChannelStructureVersion)3, reaches this branch and throws
					// ArgumentException.
					default:
						throw new ArgumentException("Unsupported NrExtChannelStructureVersion.");
				}
			}

			/// <summary>
			/// Enum.GetValues sorts members by underlying value. Adding a Version3 = 3 member would
			/// make it the default for null versions, and GetSize would then throw until a matching
			/// case is added.
			/// </summary>
			internal static NrExtChannelStructureVersion GetLatestNrExtChannelStructureVersion()
			{
				// GetValues returns in the order of ascending version,
				// just extract the last one.
				var nrExtChannelStructureVersions =
					(NrExtChannelStructureVersion[])Enum.GetValues(typeof(NrExtChannelStructureVersion));

				return nrExtChannelStructureVersions[nrExtChannelStructureVersions.Length - 1];
			}
			
			protected override short Type { get { return (short) NRStructureType.NrExtChannel; } }
			protected override string Name { get { return NRStructureType.NrExtChannel.ToString(); } }
			
			protected override string GetFieldName(int index) { return ((NRExtChannelField) index).ToString(); }

			public short Threshold
			{	get { return GetFieldValue((short) NRExtChannelField.Threshold); }
				set { SetFieldValue((short) NRExtChannelField.Threshold, value); }
			}
			public short Mcl
			{	get { return GetFieldValue((short) NRExtChannelField.Mcl); }
				set { SetFieldValue((short) NRExtChannelField.Mcl, value); }
			}
			public short Idr
			{	get { return GetFieldValue((short) NRExtChannelField.Idr); }
				set { SetFieldValue((short) NRExtChannelField.Idr, value); }
			}

			public short Ulcl
			{	get { return GetFieldValue((short) NRExtChannelField.Ulcl); }
				set { SetFieldValue((short) NRExtChannelField.Ulcl, value); }
			}
			public short Gain
			{	get { return GetFieldValue((short) NRExtChannelField.Gain); }
				set { SetFieldValue((short) NRExtChannelField.Gain, value); }
			}
			/// <summary>
			/// The constructor registers this field as one that requires stopped stimulation to
			/// change.
			/// </summary>
			public short Mode
			{	get { return GetFieldValue((short) NRExtChannelField.Mode); }
				set { SetFieldValue((short) NRExtChannelField.Mode, value); }
			}
			public short Clip
			{	get { return GetFieldValue((short) NRExtChannelField.Clip); }
				set { SetFieldValue((short) NRExtChannelField.Clip, value); }
			}
			public short BinInd
			{	get { return GetFieldValue((short) NRExtChannelField.BinInd); }
				set { SetFieldValue((short) NRExtChannelField.BinInd, value); }
			}			
			public short BinsLim
			{	get { return GetFieldValue((short) NRExtChannelField.BinsLim); }
				set { SetFieldValue((short) NRExtChannelField.BinsLim, value); }
			}
			public short PWM
			{	get { return GetFieldValue((short) NRExtChannelField.PWM); }
				set { SetFieldValue((short) NRExtChannelField.PWM, value); }
			}
			public short Sigma
			{	get { return GetFieldValue((short) NRExtChannelField.Sigma); }
				set { SetFieldValue((short) NRExtChannelField.Sigma, value); }
			}
			public short Configuration
			{	get { return GetFieldValue((short) NRExtChannelField.Configuration); }
				set { SetFieldValue((short) NRExtChannelField.Configuration, value); }
			}
			/// <summary>
			/// Shape is field 12, one past the last field (index 11) of a Version1 record.
			/// IsShapeSupported tells whether this instance was sized to include it.
			/// </summary>
			public short Shape
			{	get { return GetFieldValue((short) NRExtChannelField.Shape); }
				set { SetFieldValue((short) NRExtChannelField.Shape, value); }
			}

			// Only the second structure version holds the Shape field.
			public bool IsShapeSupported()
			{
				// Size is the field count handed to the base. It equals Size2 (13) only when
				// GetSize chose the Version2 or Unknown length.
				return Size == (short)NRExtChannelField.Size2;
			}
		}
		
		/// <summary>
		/// This per-output-channel CSS record has three fields and takes an instance index like the
		/// AGC and ExtChannel records.
		/// </summary>
		protected sealed class NRCssOutChanStructure : GenericStructureDriver.GenericStructure
		{	internal NRCssOutChanStructure(GenericStructureDriver driver, int index)
			:	base(driver, index, (short) NRCssOutChanField.Size) {}
			
			protected override short Type { get { return (short) NRStructureType.NrCssOutChan; } }
			protected override string Name { get { return NRStructureType.NrCssOutChan.ToString(); } }
			
			protected override string GetFieldName(int index) { return ((NRCssOutChanField) index).ToString(); }

			public short WeightMult
			{	get { return GetFieldValue((short) NRCssOutChanField.WeightMult); }
				set { SetFieldValue((short) NRCssOutChanField.WeightMult, value); }
			}
			public short WeightAdd
			{	get { return GetFieldValue((short) NRCssOutChanField.WeightAdd); }
				set { SetFieldValue((short) NRCssOutChanField.WeightAdd, value); }
			}
			public short AMaxShift2
			{	get { return GetFieldValue((short) NRCssOutChanField.AMaxShift2); }
				set { SetFieldValue((short) NRCssOutChanField.AMaxShift2, value); }
			}
		}
		
		//----------------------------------------------------------------------------
		//
		//	FERecord, Field indices ...:
		//
		
		// Structures ...:
		protected enum NRStructureType : int
		{	NrParams = 43,
			/// <summary>
			/// Values 43 to 49 are the type ids that the structure classes above return from their
			/// Type properties.
			/// </summary>
			NrMaskParams = 44,
			NrFDAgcParams = 45,
			NrAgcChannel = 46,
			NrExtChannel = 47,
			NrCssOutChan = 48,
			NrGainTable = 49,
		}
		
		protected enum NRParamsField : int
		{	NREnabled,
			AlphaEnergyEstShift,
			AlphaNoiseEstShift,
			HoldThrLog2Q10,
			HoldTime,
			NToDrop,
			BinClipMult,
			PostSnrOffset0,
			PostSnrOffset1,
			PostSnrShift,
			/// <summary>
			/// Size counts the ten fields before it, 0-9.
			/// </summary>
			Size,
		}
		
		protected enum NRGainTableFields : int
		{	NRMinGainDB	= 0,
			GainMap		= 1,
			/// <summary>
			/// The gain map follows NRMinGainDB, so Size is 1 + NRGainMapArraySize.
			/// </summary>
			Size		= GainMap + NRGainMapArraySize,
		}
		
		protected enum NRMaskParamsField : int
		{
			Enhance = 0,
			FiltDesc,
			AlphaGainEstShift,
			GMax,
			MaxGain,
			MinGain,
			TapsLim,
			EnhComp,
			/// <summary>
			/// EnhFilt and Size are computed from the array constants. Changing NREnhCompArraySize
			/// shifts every EnhFilt field index as well as the structure length.
			/// </summary>
			EnhFilt = EnhComp + NREnhCompArraySize,
			Size = EnhFilt + 2 * NREnhFiltHalfArraySize + 1,
		}
		
		protected enum NRFDAgcParamsField : int
		{	Snr4AgcOn = 0,
			NumAgcChan,
			AlphaEnergyEstShift,
			AlphaNoiseEstShift,
			HoldThrLog2Q10,
			HoldTime,
			UseAllFreqs,
			FreqCutoffHz,						// NRUsed3FreqCutoffHzArraySize
			/// <summary>
			/// Size is 7 + NRUsed3FreqCutoffHzArraySize, the seven scalars plus the cutoff array.
			/// </summary>
			Size = FreqCutoffHz + NRUsed3FreqCutoffHzArraySize,
		}
		
		protected enum NRAgcChannelField : int
		{	StartBinIndex = 0,
			BinsLim,
			StartChan,
			EndChan,
			ExtraChan,
			RelFast,
			AtkFast,
			RelSlow,
			AtkSlow,
			KneePtCmptd,
			MaxGainCmptd,
			Slope,
			KneePt,
			MaxGainTgt,
			KneePtOffset,
			/// <summary>
			/// Size is 15, the count of fields 0-14. KneePtCmptd and MaxGainCmptd occupy 9 and 10
			/// and so push Slope to 11.
			/// </summary>
			Size,
		}
		
		protected enum NRExtChannelField : int
		{	Threshold = 0,
			Mcl,
			Idr,
			Ulcl,
			Gain,
			Mode,
			Clip,
			BinInd,
			BinsLim,
			PWM,
			Sigma,
			Configuration,
			/// <summary>
			/// Size is Configuration + 1 = 12, the Version1 length. Shape is pinned to 12 and Size2
			/// = 13 is the Version2 length, so Size and Shape share the value 12.
			/// </summary>
			Size = Configuration + 1,
			Shape = 12,
			Size2 = Shape + 1,
		}
		
		protected enum NRCssOutChanField : int
		{	WeightMult = 0,
			WeightAdd,
			AMaxShift2,
			Size,
		}
		
		//----------------------------------------------------------------------------
		//
		//	FERecord -- Device:
		//
		
		// Structures ...:
		protected enum IcsConfigDataField : int
		{	PulseTable = 0,
			/// <summary>
			/// PulseTable starts at 0 and the next field is at 512, so the pulse table spans fields
			/// 0-511 and Size comes out as 524.
			/// </summary>
			PulseTableLength = 512,
			GlobalStimRange = 513,
			UpdateInterval = 514,
			SkipMode = 515,
			StimLimit = 516,
			DacDischarge = 517,
			ShortZero = 518,
			IEConn = 519,
			HighComplianceMode = 520,
			CaseIE2 = 521,
			IcsIDHigh = 522,
			IcsIDLow = 523,
			Size,
		}
		
		//----------------------------------------------------------------------------
		//
		//	CSS Structures:
		//
		
		// Structures ...:
		protected enum CssTuningInfoField : int
		{	ExtendHigh = 0,
			Default,
			IntrHz,
			LPCutoff,
			Slopes,
			/// <summary>
			/// Slopes occupies 15 fields starting at 4, so Size is 19.
			/// </summary>
			Size = Slopes + 15,
		}

		protected enum CssFrontEndParamsField : int
		{	ChansIn = 0,
			FftToFreqEst,
			SamplesToFFT,
			HilbBinLimMax,			// Max acceptable value of BinsLim
			AgcDec,
			Size,
		}

		protected enum CssOutputParamsField : int
		{	ChansOut = 0,
			LongRateHz,
			MapRecsLim,
			ChanMode,
			RateMult,
			Steer,
			TfsMode,
			PhaseScale,
			ModScale,
			WeightMask,
			WeightAdd,
			WeightBits,
			Paired,
			EnvSlower,
			Focus,
			Size,
		}
		
		protected enum CssChanToStartMapField : int
		{	Map = 0,
			/// <summary>
			/// Map is a 15-entry array that fills the whole structure.
			/// </summary>
			Size = Map + 15,
		}
		
		protected enum CssFecsIndicesField : int
		{	StartBinIndex = 0,
			BinsLim,
			Size,
		}
	
		protected enum CssBinToLocField : int
		{	BinToLocTable = 0,
			/// <summary>
			/// This 128-entry table fills the whole structure.
			/// </summary>
			Size = BinToLocTable + 128,
		}

		protected enum CssMapRecordTmpField : int
		{	ChanOutIndex = 0,
			ElParamsIndex,
			WeightIndex,
			Size,
		}
		
		/// <summary>
		/// The fields repeat the first seven fields of NRExtChannelField, Threshold through Clip,
		/// in the same order.
		/// </summary>
		protected enum CssLevelsField : int
		{	Threshold = 0,
			Mcl,
			Idr,
			Ulcl,
			Gain,
			Mode,
			Clip,
			Size,
		}
		
		protected enum CssCommonField : int
		{	VolSens = 0,
			VolDefault,
			CWVolRange,
			CCWVolRange,
			SensDefault,
			MicMuxSel,
			MicMuxChanged,
			StimRF,
			RelockBuzzer,
			BattBuzzer,
			StatusLed,
			TargetTankV,
			EnableRFOptFlag,
			LockCheckInterval,
			Size,
		}
	}
}
