/*
 * Drives the NR strategy on a processor's DSP. It keeps cached strategy parameters and one
 * NRDspParameters instance created at initialisation, and implements the base driver's hooks.
 * RefreshDsp checks stimulation-sensitive settings, has NRDspParameters update its structures,
 * pauses stimulation if the write needs it, writes, and restores stimulation. It then derives
 * filter corners, phantom corners and steering limits from the TunerAssistant and raises
 * RefreshDSPcompleted. RefreshFromDsp runs the reverse path, reading the structures and extracting
 * them into default parameters, while other members query the device for peaks, tank voltage, ICS
 * registers and idle counts, or package DSP images into resources.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Diagnostics;

using MelneTia.Components.Core;
using MelneTia.Components.AuditoryHardware;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
	public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
	{
		#region Fields

		/// <summary>
		/// FFT sample rate and size. FFTBIN_BW is the width of one bin, 17400 / 256 = 67.96875 in
		/// the units of FS, and is used to turn bin indices into frequencies.
		/// </summary>
		private const int FS = 17400;
		private const int NFFT = 256;
		public const double FFTBIN_BW = (double)FS / (double)NFFT;

		private const string DspID = "nrs";
		private const string DriverID = DspID;
		private const string DriverName = "NRDriver";
		private const string DriverDescription = "NR Stimulation";

		private const short MIN_UI = 20;
		private const short MAX_UI = 255;
		private const short MAX_NUM_CHANS = 16;
		private const short DEFAULT_RF = 7;

		/// <summary>
		/// The phantom channel sits in driver channel slot 16, one past the 16 electrodes.
		/// PeaksArraySize 18 leaves room for it and slot 17.
		/// </summary>
		private const int PhantomChannelIndex = 16;

		private const int PeaksArraySize = 18;
		private const int NElectrodes = 16;
		private const int NElectrodesMinusOne = NElectrodes - 1;
		private const int MaxFrames = 2;

		/// <summary>
		/// MAXCHANSNR, and MaxMask through it, is 15, one less than NElectrodes.
		/// </summary>
		private const int MAXCHANSNR = NElectrodes - 1;
		private const int SNR_TO_GAIN_MAP_SIZE = 64;
		public const int GainMapSize = SNR_TO_GAIN_MAP_SIZE;
		public const int MaxMask = MAXCHANSNR;

		private const int INVALID_ADDRESS = Int32.MaxValue;
		private const short S2_GLOBAL_STIM_RANGE_2048 = 15;
		private const short S2_GLOBAL_STIM_RANGE_1024 = 7;


		public event EventHandler RefreshDSPcompleted;

		/// <summary>
		/// Created in ThreadSafeInitialize and used by every refresh, read and peak query.
		/// </summary>
		private NRDspParameters dspParameters;
		private double[] _noiseModeGainsDb;
		private int icsID;
		/// <summary>
		/// Set to the defaults at initialisation and exposed through CachedParameters.
		/// </summary>
		private NRStrategyParams moCachedParams;

		/// <summary>
		/// Set true at initialisation, and by RefreshDsp according to whether the write mode is
		/// Full.
		/// </summary>
		private bool AllDirty = true;

		private double[,] FILT_CORR_LOG2 = new double[,]
		{
			{ 16384, 15703, 13156, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384 },
			{ 16384, 16030, 15022, 12703, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384 },
			{ 16383, 16384, 15702, 14701, 12469, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384 },
			{ 16035, 16384, 15290, 14720, 14047, 11771, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384 },
			{ 16384, 16384, 16039, 15289, 14722, 14049, 11851, 16384, 16384, 16384, 16384, 16384, 16384, 16384, 16384 },
			{ 15869, 16384, 15872, 15528, 14772, 14208, 13669, 11370, 16384, 16384, 16384, 16384, 16384, 16384, 16384 },
			{ 16384, 16378, 16383, 15870, 15097, 14773, 14208, 13669, 11429, 16384, 16384, 16384, 16384, 16384, 16384 },
			{ 15571, 16384, 15571, 15573, 14715, 14281, 13964, 13397, 13054, 10643, 16384, 16384, 16384, 16384, 16384 },
			{ 15559, 16372, 16384, 15560, 15049, 15042, 14269, 13708, 13599, 13040, 10683, 16384, 16384, 16384, 16384 },
			{ 13911, 14723, 16384, 13910, 13907, 13398, 13045, 12625, 12300, 11950, 11389, 9074, 16384, 16384, 16384 },
			{ 13924, 16384, 14744, 14741, 13925, 13929, 13407, 13057, 12637, 12313, 11965, 11559, 9117, 16384, 16384 },
			{ 14744, 14738, 16384, 14748, 13924, 13926, 13923, 13404, 13058, 12637, 12316, 11964, 11747, 9142, 16384 },
			{ 14744, 14738, 16384, 14748, 14746, 14741, 13928, 13406, 13402, 13063, 12634, 12318, 12075, 11747, 9153 }
		};

		#endregion

		#region Constructors

		/// <summary>
		/// The two constructors differ only in AssignedHiSide. Both end with ThreadSafeInitialize,
		/// so the cached parameters and DSP structures exist before any other call.
		/// </summary>
		public NRDriver(InvokeQueueThread driverThread)
			: base(
				new DriverInfo(DspID, 3, 0, 0, DriverName, DriverDescription),
				driverThread)
		{
			base.AssignedHiSide = PalioHiSide.None;

			this.ThreadSafeInitialize();
		}

		public NRDriver(InvokeQueueThread driverThread, PalioHiSide assignedHiSide)
			: base(
				new DriverInfo(DspID, 3, 0, 0, DriverName, DriverDescription),
				driverThread)
		{
			base.AssignedHiSide = assignedHiSide;

			this.ThreadSafeInitialize();
		}

		[Proxy]
		protected virtual void ThreadSafeInitialize()
		{
			// The defaults are cached first; NRDspParameters is then built for NElectrodes (16)
			// channels, which sizes its structure lists.
			this.moCachedParams = (NRStrategyParams)this.GetDefaultParams();
			this.dspParameters = new NRDspParameters(this, NElectrodes);
			this.AllDirty = true;
		}

		#endregion

		#region Stimulation Range and Noise Mode

		public bool OptimizeGlobalStimRange { get; private set; }

		internal bool ApplyNoiseModeGain { get; private set; }

		/// <summary>
		/// Guards run in order: noise-mode gain must be on, the gain array must exist, and iEl must
		/// index it. Only then is the stored dB value returned.
		/// </summary>
		internal double NoiseModeGainDb(int iEl)
		{
			if (!this.ApplyNoiseModeGain)
			{
				throw new InvalidOperationException(
					"NoiseModeGainDb must only be called when ApplyNoiseModeGain is true.");
			}
			if (this._noiseModeGainsDb == null)
			{
				throw new InvalidOperationException(
					"NoiseModeGainDb must only be called when _noiseModeGainsDb is not null.");
			}
			if (iEl < 0 || iEl >= this._noiseModeGainsDb.Length)
			{
				throw new ArgumentOutOfRangeException("iEl");
			}
			return this._noiseModeGainsDb[iEl];
		}

		#endregion

		#region NO2 Stuff

		protected override StrategyParams CachedParameters
		{
			// The getter returns the result of Clone, not the cached object itself. The setter
			// stores the value given and requires an NRStrategyParams, otherwise the cast throws
			// InvalidCastException.
			get { return (StrategyParams)this.moCachedParams.Clone(); }
			set { this.moCachedParams = (NRStrategyParams)value; }
		}

		protected override string GetImageFileName(ProcessorInfo processorInfo)
		{
			// Only Harmony and Neptune have image names, "nrs_" followed by the processor suffix;
			// any other processor type gets an empty string.
			switch (processorInfo.Type)
			{
				case ProcessorType.Harmony:
				case ProcessorType.Neptune:
					return DriverID + "_" + GetDefaultDspFileNameProcessorSuffix(processorInfo.Type);
				default:
					return String.Empty;
			}
		}

		public override string GetProgramDspType(ProcessorType processorType)
		{
			return DriverID;
		}

		protected override string DriverResourceRootName
		{
			get { return NRDriver.DriverName; }
		}

		protected override string DriverResourceFullName
		{
			get { return "MelneTia.Components.AuditoryHardware.Nrs." + this.DriverResourceRootName; }
		}

		protected override string SpiLogFileName
		{
			get { return "CSParams_NET.txt"; }
		}

		protected override int MinPulseWidthInBaseUpdateIntervals
		{
			get { return MIN_UI; }
		}

		public bool IsPhantomChannelEnabled
		{
			get { return this.moCachedParams.IsPhantomChannelEnabled(); }
		}

		public override Int16[] GetDriverSectionData()
		{
			// The old NRDriver Parameters section (with these comments) is deprecated and defunct.
			// Clients should call NRDriver::IcsID to get the new NRDriver Parameters
			return null;
		}

		public override void SetDriverSectionData(Int16[] driverData)
		{
			// The old NRDriver Parameters section (with these comments) is deprecated and defunct.
			// Clients should call NRDriver::IcsID to set the new NRDriver Parameters
			return;
		}

		public override string GetGenericStructureName(int id)
		{
			// Ids defined in NRStructureType are named by that enum; any other id falls back to
			// the base naming.
			if (Enum.IsDefined(typeof(NRStructureType), id))
			{
				return ((NRStructureType)id).ToString();
			}

			return base.GetGenericStructureName(id);
		}

		/// <summary>
		/// When online, the value is read from two OtherChannelData fields at 0x020A and packed;
		/// offline, the value last set is returned. The setter writes the same two fields when
		/// online and always updates DriverIcsConfig and the cached value, so an offline set is
		/// kept. Any failure in either direction is wrapped in DriverException.
		/// </summary>
		protected override int IcsID
		{
			get
			{
				try
				{
					if (this.IsDriverOnline)
					{
						Int16[] ics = base.GetGenericStructureFields(
							GenericStructureType.OtherChannelData, 0x020A, 2);
						// ics[0] is passed as the high half and ics[1] as the low half, the same
						// order the setter writes.
						return base.PackIcsID(ics[0], ics[1]);
					}
					return this.icsID;
				}
				catch (Exception ex)
				{
					throw new DriverException("Failed getting IcsID", ex);
				}
			}
			set
			{
				try
				{
					Int16 lowID, highID;
					base.UnpackIcsID(value, out highID, out lowID);
					if (this.IsDriverOnline)
					{
						Int16[] dat = new Int16[] { highID, lowID };
						base.SetGenericStructureFields(
							GenericStructureType.OtherChannelData,
							true,
							0x020A,
							dat);
					}
					this.DriverIcsConfig.ICSID_High = highID;
					this.DriverIcsConfig.ICSID_Low = lowID;
					this.icsID = value;
				}
				catch (Exception ex)
				{
					throw new DriverException("Failed setting IcsID", ex);
				}
			}
		}

		protected override bool SupportsEasFilters
		{
			get { return true; }
		}

		public override FilterInfo[] GetFilterList()
		{
			return GetFilters(this.DriverParameters as NRStrategyParams);
		}

		protected override void ForceRelock()
		{
			// A relock is forced by rewriting just the UpdateInterval field of the ICS config
			// data.
			dspParameters.IcsConfigData.WriteField(true, (short)IcsConfigDataField.UpdateInterval);
		}

		public override bool IsSetToMonitorLock()
		{
			return dspParameters.IsSetToMonitorLock(
				this.ConnectedProcessorType);
		}

		/// <summary>
		/// GET_PEAKS must return four words: the RAM address and count of the output peaks, then
		/// the address and count of the input peaks. Each count must be 1..18, and each RAM read
		/// must return exactly that many values. Any of these failures raises
		/// AuditoryHardwareException, which is rewrapped as DriverException.
		/// </summary>
		public override StimulationPeakData Peaks
		{
			get
			{
				try
				{
					int ramAddress, ramCount;

					// Package the Peak results into this array
					Int16[] peaks = new Int16[PeaksArraySize];
					Int16[] peaks2 = new Int16[PeaksArraySize];

					UserCommandResponse result = this.SendUserCommand(
						DspOpCode.GetPeaks);

					// Validate response packet details

					if (!result.HasValidResult(true, true))
					{
						throw new AuditoryHardwareException(
							"GET_PEAKS command failed");
					}
					if (result.ReturnData == null ||
						result.ReturnData.Length != 4)
					{
						throw new AuditoryHardwareException(
							"Return data for GET_PEAKS did not have the expected size.");
					}

					// The first frames returned are the output peaks
					// start RAM address:
					ramAddress = result.ReturnData[0];
					// number of peaks that follows
					ramCount = result.ReturnData[1];
					if (ramCount <= 0 || ramCount > PeaksArraySize)
					{
						throw new AuditoryHardwareException(
							string.Format("Invalid count for output peaks: {0}", ramCount));
					}

					// get RAM content
					Int16[] data;
					base.ReadRam(ramAddress, ramCount, out data);

					// if returned data failed
					string s;
					if (data == null ||
						data.Length != ramCount)
					{
						s = string.Format("Data returned for output peaks did not have the expected size (expected: {0}, actual: {1}).",
							ramCount,
							(data == null ? 0 : data.Length));
						throw new AuditoryHardwareException(s);
					}

					// get dac max level and scale the peaks into current
					Int16 dacMaxLevel =
						OptimizeGlobalStimRange ?
						this.DriverParameters.GetCalculatedDacMaxLevel() :
						(short)2048;
					for (int i = 0; i < ramCount; i++)
					{
						// Output peaks are scaled from 0..255 to current. The scale uses the
						// calculated DAC maximum when the global stimulation range is optimised,
						// otherwise 2048; for example 128 / 255 * 2048 = 1028.01 is stored as
						// 1028.
						peaks2[i] = (short)(data[i] / 255.0 * dacMaxLevel);
					}

					// Report the input peaks back
					// start RAM address:
					ramAddress = result.ReturnData[2];
					// number of peaks that follows
					ramCount = result.ReturnData[3];
					if (ramCount <= 0 || ramCount > PeaksArraySize)
					{
						throw new AuditoryHardwareException(
							string.Format("Invalid count for input peaks: {0}", ramCount));
					}

					// get RAM content
					base.ReadRam(ramAddress, ramCount, out data);

					if (data == null ||
						data.Length != ramCount)
					{
						s = string.Format("Data returned for input peaks did not have the expected size (expected: {0}, actual: {1}).",
							ramCount,
							(data == null ? 0 : data.Length));
						throw new AuditoryHardwareException(s);
					}

					CSStratTunerAssistant ta = this.dspParameters.TunerAssistant;

					for (int i = 0; i < ramCount; i++)
					{
						// Input peaks arrive as log2 values with 11 fractional bits and are
						// converted to linear: 4096 gives 2^2 = 4 and 6144 gives 2^3 = 8. A raw 0
						// stays 0 rather than becoming 2^0 = 1.
						double lp2 = data[i] / Math.Pow(2, 11);
						Int16 linPeaks;
						if (lp2 == 0)
						{
							linPeaks = 0;
						}
						else
						{
							linPeaks = (Int16)Math.Pow(2, lp2);
						}
						data[i] = linPeaks;
					}

					// intialize the arrays
					for (int i = 0; i < peaks.Length; i++)
					{
						// -1 marks an electrode no channel has touched yet, so the loop below can
						// tell a first assignment from one to average.
						peaks[i] = -1;
					}

					if (ramCount < ta.nChans)
					{
						s = string.Format("Length of data returned for input peaks ({0}) should have been at least {1}.",
							ramCount,
							ta.nChans);
						throw new AuditoryHardwareException(s);
					}
					int lo, hi;
					// Each channel's input peak goes to both its low and its high electrode, and
					// an electrode shared by channels gets a running average. Channel 0 with 100
					// and channel 1 with 200, both on electrode 2, give (100 + 200) / 2 = 150. A
					// third channel's value is averaged equally with that 150.
					for (int i = 0; i < ta.nChans; i++)
					{
						lo = ta.ChanToElLow(i);
						hi = ta.ChanToElHigh(i);
						if (peaks[lo] >= 0)
							peaks[lo] = (short)((peaks[lo] + data[i]) / 2);
						else
							peaks[lo] = data[i];

						if (peaks[hi] >= 0)
							peaks[hi] = (short)((peaks[hi] + data[i]) / 2);
						else
							peaks[hi] = data[i];
					}

					// For all the electrodes not assigned above, initialize them to 0
					for (int i = 0; i < peaks.Length; i++)
					{
						if (peaks[i] < 0)
						{
							peaks[i] = 0;
						}
					}
					// Values past the first nChans fill slots 16 and 17 in order; any beyond slot
					// 17 are dropped.
					short j = NElectrodes;

					for (int i = ta.nChans; i < ramCount; i++)
					{
						if (j < (PeaksArraySize))
						{
							peaks[j++] = data[i]; // expand the input window, if possible
						}
					}

					// Slots 16 and 17 are zeroed when their driver channels are disabled.
					if (!this.DriverChannels[PhantomChannelIndex].Enabled)
					{
						peaks[PhantomChannelIndex] = 0;
					}
					if (!this.DriverChannels[PhantomChannelIndex + 1].Enabled)
					{
						peaks[PhantomChannelIndex + 1] = 0;
					}

					for (int i = 0; i < NElectrodes; ++i)
					{
						if (!this.DriverChannels[i].Enabled)
						{
							if ((peaks[i] < 0) || (peaks2[i] < 0))
							{
								// Only breaks into an attached debugger; the returned data is not
								// changed.
								if (System.Diagnostics.Debugger.IsAttached)
								{
									System.Diagnostics.Debugger.Break();
								}
							}
						}
					}

					return base.CreateNewInstanceOfStimulationPeakData(
						PeaksArraySize,
						peaks,
						peaks2);
				}
				catch (AuditoryHardwareException ex)
				{
					throw new DriverException("Failed getting Peaks", ex);
				}
			}
		}

		public override double GetTankVoltage()
		{
			try
			{
				this.SendUserCommand(DspOpCode.GetTankVoltage);
				short res = this.ICSreg(0x20);

				if (res < 0)
				{
					throw new DriverException("Failed Getting Tank Voltage");
				}

				// The register's 0..255 maps linearly onto 3 to 20.5: 0 gives 3, 255 gives 20.5,
				// and 128 gives 128 / 255 * 17.5 + 3 ≈ 11.78. A negative register value is treated
				// as failure.
				return res / 255.0 * (20.5 - 3) + 3;
			}
			catch (Exception ex)
			{
				throw new DriverException("Failed Getting Tank Voltage", ex);
			}
		}

		public virtual void GetIdleStats(out long IdleCnt, out long busycount)
		{
			UserCommandResponse idleTime;
			idleTime = base.SendUserCommand(
				DspOpCode.GetIdleStats,
				null);
			// The idle and busy counts are the first two words returned by GET_IDLE_STATS, widened
			// to long.
			IdleCnt = idleTime.ReturnData[0];
			busycount = idleTime.ReturnData[1];
		}

		[Proxy]
		protected internal virtual void Write_ICS_Reg(short addr, short data)
		{
			// The command payload is the register address followed by the value.
			short[] dat = { addr, data };
			base.SendUserCommand(
				DspOpCode.CsWriteIcsReg,
				dat);
		}

		[Proxy]
		protected internal virtual void Read_ICS_Reg(short addr, out short ICSdata)
		{
			UserCommandResponse i;
			short[] args = { addr };
			i = base.SendUserCommand(DspOpCode.CsReadIcsReg,
				args);
			ICSdata = i.ReturnData[0];
		}

		#endregion

		#region Resource Reading Functions

		/// <summary>
		/// Builds a threadless NRDriver only to load the Harmony and Neptune images from
		/// fileNamePath. For each processor it stores the image, item map, source file name and
		/// version under NRS_TKL or NRS_NEP keys, plus an IMAGE_ entry naming that key. The writer
		/// is closed at the end and cannot be reused after this call.
		/// </summary>
		public static void WriteResourceFile(
			string fileNamePath,
			IResourceWriter imageResourceWriter)
		{
			Int16[] prog = null;
			string fileName = string.Empty;
			System.Collections.Specialized.NameValueCollection itemMap = null;

			NRDriver drv = new NRDriver(null);
			DspProgramInfo dspProgInfo = drv.GetImageFromFile(
				fileNamePath,
				ProcessorInfo.FindByType(ProcessorType.Harmony),
				ref prog,
				ref itemMap,
				ref fileName);
			imageResourceWriter.AddResource("IMAGE_Harmony", "NRS_TKL");
			imageResourceWriter.AddResource("NRS_TKL_SOURCE_FILE", fileName);
			imageResourceWriter.AddResource("NRS_TKL", prog);
			imageResourceWriter.AddResource("NRS_TKL_MAP", itemMap);
			imageResourceWriter.AddResource("NRS_TKL_VERSION", dspProgInfo.Version.ToString());

			dspProgInfo = drv.GetImageFromFile(
				fileNamePath,
				ProcessorInfo.FindByType(ProcessorType.Neptune),
				ref prog,
				ref itemMap,
				ref fileName);
			imageResourceWriter.AddResource("IMAGE_Neptune", "NRS_NEP");
			imageResourceWriter.AddResource("NRS_NEP_SOURCE_FILE", fileName);
			imageResourceWriter.AddResource("NRS_NEP", prog);
			imageResourceWriter.AddResource("NRS_NEP_MAP", itemMap);
			imageResourceWriter.AddResource("NRS_NEP_VERSION", dspProgInfo.Version.ToString());

			imageResourceWriter.Close();
		}

		protected override ResourceManager GetDriverResourceManager(ProcessorInfo processorInfo)
		{
			return new ResourceManager(
				"MelneTia.Components.AuditoryHardware.Nrs.NrsDspResources",
				Assembly.GetAssembly(typeof(NrsDsp)));
		}

		#endregion

		#region Dsp Read/Write/Extract/Validate Stuff

		protected override void RefreshDsp(
			StrategyParams parameters,
			GenericStructureDriver.DspParameters dspParameters,
			WriteMode writeMode)
		{
			// AllDirty follows whether the write mode is Full; the refresh below then uses the
			// driver's current parameters.
			this.AllDirty = (writeMode == WriteMode.Full);
			this.RefreshDsp(writeMode);
		}

		protected override void BeforeRefreshDsp(
			ref GenericStructureDriver.WriteMode writeMode)
		{
			// With SPI logging on, opening and closing a StreamWriter creates the log file or
			// truncates it to empty. The mode is also forced to Full for this refresh.
			if (this.IsSpiLoggingEnabled)
			{
				StreamWriter classicLogFileStream =
					new StreamWriter(this.SpiLogFileName);
				classicLogFileStream.Close();
				writeMode = GenericStructureDriver.WriteMode.Full;
			}
		}

		protected override void AfterRefreshDsp(
			StrategyParams parameters)
		{
			// Logging is switched off after one refresh. The frequency data is then recomputed
			// from the TunerAssistant fit made during Update, with phantom corners only when the
			// phantom channel is enabled.
			this.IsSpiLoggingEnabled = false;
			this.DetermineFilterCorners();
			this.DetermineSteeringLimits();
			if (this.IsPhantomChannelEnabled)
			{
				this.DeterminePhantomFilterCorners();
			}
			if (this.RefreshDSPcompleted != null)
			{
				this.RefreshDSPcompleted(this, new EventArgs());
			}
		}

		#region Filter Corners

		public int[] FilterCorners { get; private set; }
		public int[] FilterCenters { get; private set; }
		public int[] FilterBandwidths { get; private set; }
		/// <summary>
		/// Each channel's band runs from half a bin below its start bin to half a bin above start +
		/// nBinLim. For example, start 5 and nBinLim 2 give a left edge of 4.5 * 67.96875 ≈ 306, a
		/// right edge of 7.5 * 67.96875 ≈ 510, a geometric-mean center near 395 and a bandwidth of
		/// 3 * 67.96875 ≈ 204. FilterCorners holds each channel's left edge and, at index nChans,
		/// the last right edge; with no channels that entry is -1.
		/// </summary>
		private void DetermineFilterCorners()
		{
			int nChans = this.dspParameters.TunerAssistant.nChans;
			this.FilterCorners = new int[nChans + 1];
			this.FilterCenters = new int[nChans];
			this.FilterBandwidths = new int[nChans];
			double start, bw, left;
			double lastCorner = -1;
			for (int er = 0; er < nChans; ++er)
			{
				start = this.dspParameters.TunerAssistant.BinStart(er);
				bw = this.dspParameters.TunerAssistant.nBinLim(er);
				left = (start - 0.5) * FFTBIN_BW;
				lastCorner = (start + bw + 0.5) * FFTBIN_BW;
				this.FilterCorners[er] = (int)Math.Round(left);
				this.FilterCenters[er] = (int)Math.Round(Math.Sqrt(left * lastCorner));
				this.FilterBandwidths[er] = (int)Math.Round((bw + 1) * FFTBIN_BW);
			}
			this.FilterCorners[nChans] = (int)Math.Round(lastCorner);
		}

		public int[] PhantomFilterCorners { get; private set; }
		public int[] PhantomFilterCenters { get; private set; }
		public int[] PhantomFilterBandwidths { get; private set; }
		private void DeterminePhantomFilterCorners()
		{
			this.PhantomFilterCorners = new int[2];
			this.PhantomFilterCenters = new int[1];
			this.PhantomFilterBandwidths = new int[1];
			double ind, bw, left, right;
			// Same arithmetic for the phantom band, using half of the first extended channel's
			// BinInd as the start and its BinsLim as the width.
			ind = this.dspParameters.ExtChannels[0].BinInd / 2;
			bw = this.dspParameters.ExtChannels[0].BinsLim;
			left = (ind - 0.5) * FFTBIN_BW;
			right = (ind + bw + 0.5) * FFTBIN_BW;
			this.PhantomFilterCorners[0] = (int)Math.Round(left);
			this.PhantomFilterCorners[1] = (int)Math.Round(right);
			this.PhantomFilterCenters[0] = (int)Math.Round(Math.Sqrt(left * right));
			this.PhantomFilterBandwidths[0] = (int)Math.Round((bw + 1) * FFTBIN_BW);
		}
		#endregion

		#region Steering Limits

		public Tuple<int, int> SteeringLimits { get; private set; }
		/// <summary>
		/// minSteer is the lower edge of the first bin (searching 1..128) mapped to a location
		/// above bin 0's. maxSteer is the upper edge of the last bin (searching 126 down to 0)
		/// mapped below bin 127's. A crossover at bin 3 gives 2.5 * 67.96875 ≈ 170, and one at bin
		/// 120 gives 120.5 * 67.96875 ≈ 8190. If no crossover is found, k stays -1, giving -102 and
		/// -34.
		/// </summary>
		private void DetermineSteeringLimits()
		{
			int minSteer;
			int maxSteer;

			//The low end steering limit is
			int firstEl = this.dspParameters.TunerAssistant.BinToLocMap(0);
			int firstElCrossover = -1;
			for (int k = 1; k < 129; ++k)
			{
				if (this.dspParameters.TunerAssistant.BinToLocMap(k) > firstEl)
				{
					firstElCrossover = k;
					break;
				}
			}
			minSteer = (int)Math.Round((firstElCrossover - 0.5) * FFTBIN_BW);

			//The high end steering limit is
			int lastEl = this.dspParameters.TunerAssistant.BinToLocMap(127);
			int lastElCrossover = -1;
			for (int k = 126; k >= 0; --k)
			{
				if (this.dspParameters.TunerAssistant.BinToLocMap(k) < lastEl)
				{
					lastElCrossover = k;
					break;
				}
			}
			maxSteer = (int)Math.Round((lastElCrossover + 0.5) * FFTBIN_BW);

			this.SteeringLimits = new Tuple<int, int>(minSteer, maxSteer);
		}
		#endregion

		/// <summary>
		/// While stimulating, the DAC discharge and shorting-zero settings in parameters must equal
		/// those held in the ICS config structure, otherwise DriverException is thrown. It runs
		/// before Update, so the comparison is against the values from before this refresh.
		/// </summary>
		private void VerifyStimOffOnlyParameters(
			StrategyParams parameters,
			NRDspParameters dspParameters)
		{
			if (base.IsDspStimulating)
			{
				if (dspParameters.IcsConfigData.DacDischarge !=
					(short)((CIIStrategyIcsConfig)(parameters.IcsConfig)).DACdischarge)
				{
					throw new DriverException(
						"DAC Discharge Resistor value cannot be changed when stimulation is on.");
				}
				if (dspParameters.IcsConfigData.ShortZero !=
					((CIIStrategyIcsConfig)(parameters.IcsConfig)).ShortZero)
				{
					throw new DriverException(
						"Shorting zeros cannot be changed when stimulation is on.");
				}
			}
		}

		/// <summary>
		/// Both checks run before Update, so if either throws, no structure is changed.
		/// WriteRequiresStopStim is asked after Update so it judges the new values.
		/// RestoreStimulation sits in finally with a 1300 ms TimeSpan, so it runs even if Write
		/// throws; AfterRefreshDsp is reached only when Write succeeds.
		/// </summary>
		protected override void RefreshDsp(WriteMode writeMode)
		{
			this.BeforeRefreshDsp(ref writeMode);
			StrategyDriver.StimulationManager stimulationManager = new StrategyDriver.StimulationManager(this);

			this.VerifyProcessorFeatureSupport(this.DriverParameters);
			this.VerifyStimOffOnlyParameters(this.DriverParameters, this.dspParameters);
			this.dspParameters.Update(this, this.DriverParameters, this.ConnectedProcessorType);

			if (this.dspParameters.WriteRequiresStopStim(writeMode))
			{
				stimulationManager.PauseStimulation();
			}

			try
			{
				this.dspParameters.Write(writeMode, this.ConnectedProcessorType);
			}
			finally
			{
				stimulationManager.RestoreStimulation(new TimeSpan(0, 0, 0, 0, 1300));
			}

			this.AfterRefreshDsp(this.DriverParameters);
		}


		// This implementation assumes the following two conditions:
		// 1) NO read mode implies restore to defaults
		// 2) Restore to defaults means don't read anything from the Dsps
		// If either of those conditions changes this implementation will
		// need to be revised
		// Now, only stim related parameters are extracted. EasCategory is not.
		protected override void RefreshFromDsp()
		{
			// Starting from defaults means anything Extract does not set keeps its default value.
			// Read must come before Extract, and the result replaces DriverParameters.
			NRStrategyParams parameters = (NRStrategyParams)this.GetDefaultParams();
			dspParameters.Read(this.ConnectedProcessorType);
			// No driver section data is passed, and Extract does not read that argument.
			dspParameters.Extract(parameters, null, this.ConnectedProcessorType);
			this.DriverParameters = parameters;
		}

		protected override void ValidateDspParameters()
		{
		}

		#endregion
	}
}
