/*
 * Holds the parameter set for a stimulation strategy with noise reduction: fit and enhancement
 * settings, two extended-channel entries, a frequency-domain AGC block, and 18 channels whose last
 * two start disabled. The constructor fills every block with fixed defaults. DerivedClone replaces
 * each nested object with its own copy, so a clone can be edited without changing the original.
 * The charge limit per channel depends on whether channel 16 is enabled and, if so, on which
 * channel is the first enabled one.
 */
using System;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
    [System.Serializable]
    public class NRStrategyParams : CIIStrategyParams
    {
        /// <summary>
        /// Channel 16 is the index that IsPhantomChannelEnabled and GetMaxChargeLimit test; channel
        /// 17 gets the same defaults in the constructor.
        /// </summary>
        private const int PhantomChannelIndex = 16;
        /// <summary>
        /// Half of the 216 returned for all other channels.
        /// </summary>
        private const double MaxChargeLimitUCoulPerCM2ForPhantom = 108;

        public NRFitParams nrfp;
        public NRFitEnhParams nrfep;
        public ExtendedChannel[] extendedChannels;
        public FDAGCParams agcParams;

        internal NRStrategyParams(short minimumUpdateInterval, short maximumUpdateInterval,
            bool allowDisabledChannelSpanning)
            : base(minimumUpdateInterval, maximumUpdateInterval, allowDisabledChannelSpanning)
        {
            // Filters are replaced with an FIR forward design before any other defaults are set.
            this.Filters = new NRStrategyFilters(FilterDesignType.FIRForwardFilter);

            nrfp = new NRFitParams();
            nrfp.bNREnabled = false;
            nrfp.alphaEnergyEstShift = 3;
            nrfp.alphaNoiseEstShift = 6;
            nrfp.holdThrLog2Q10 = 1020;
            nrfp.holdTime = 465;
            nrfp.NToDrop = 0;
            nrfp.NRMinGainDB = -3072;
            nrfp.binClipMult = 0;
            nrfp.LowPowerEnabled = false;

            nrfep = new NRFitEnhParams();
            nrfep.bEnhance = false;
            // Fixed-point scaling by 2^12: 0.25 * 4096 = 1024.
            nrfep.filtDesc = (short)(0.25 * Math.Pow(2, 12));
            // Fixed-point scaling by 2^11: 3.0 * 2048 = 6144.
            nrfep.gMax = (short)(3.0 * Math.Pow(2, 11));
            nrfep.alphaGainEstShift = 0;
            nrfep.minGain = -6803;
            nrfep.maxGain = 2041;

            // Both extra channels start disabled with pulse width 4, so IsPhantomChannelEnabled
            // returns false until channel 16 is turned on.
            this.Channel(17).Enabled = false;

            this.Channel(PhantomChannelIndex).Enabled = false;
            this.Channel(PhantomChannelIndex).PulseWidth = 4;
            this.Channel(17).PulseWidth = 4;

            extendedChannels = new ExtendedChannel[2];
            for (int i = 0; i < 2; i++)
            {
                extendedChannels[i] = new ExtendedChannel();
                extendedChannels[i].sigma = 4;
                extendedChannels[i].configuration = 1;
                extendedChannels[i].shape = ExtendedChannel.ExtendedChannelsShapes.AC1;
            } // default: [4 1 1]

            // The AGC constructor fills in its own defaults, including MAXAGCChans channel
            // entries.
            agcParams = new FDAGCParams();
        }

        public override bool IsPhantomChannelEnabled()
        {
            // Reads the channel array directly by index 16, so the array must hold at least 17
            // entries, which ChannelCount (18) covers.
            return Channels[PhantomChannelIndex].Enabled;
        }

        [System.Serializable]
        public class NRFitParams : ICloneable
        {
            /// <summary>
            /// Noise Reduction
            /// </summary>
            public bool bNREnabled;
            /// <summary>
            /// Energy Estimation Time Constant
            /// </summary>
            public short alphaEnergyEstShift;
            /// <summary>
            /// Noise Estimation Time Constant
            /// </summary>
            public short alphaNoiseEstShift;
            /// <summary>
            /// Hold Signal Level
            /// </summary>
            public short holdThrLog2Q10;
            /// <summary>
            /// Hold Time Constant
            /// </summary>
            public short holdTime;
            /// <summary>
            /// Number of Smallest Neighbors to Drop
            /// </summary>
            public short NToDrop;
            /// <summary>
            /// Minimum Gain
            /// </summary>
            public short NRMinGainDB;
            public short binClipMult;

            public bool LowPowerEnabled { get; set; }

            public object Clone()
            {
                // All fields are value types, so a memberwise copy shares nothing with the source.
                return MemberwiseClone();
            }
        }

        [System.Serializable]
        public class NRFitEnhParams : ICloneable
        {
            /// <summary>
            /// Noise Reduction Enhance
            /// </summary>
            public bool bEnhance;
            /// <summary>
            /// Noise Reduction Filter Descriptor
            /// </summary>
            public short filtDesc;
            /// <summary>
            /// max spectral Gain
            /// </summary>
            public short gMax;
            /// <summary>
            /// Gain Estimation Time Constant
            /// </summary>
            public short alphaGainEstShift;
            /// <summary>
            /// Enhance Maximum Gain
            /// </summary>
            public short maxGain;
            /// <summary>
            /// Enhance Minimum Gain
            /// </summary>
            public short minGain;

            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        [System.Serializable]
        public class ExtendedChannel : ICloneable
        {
            public enum ExtendedChannelsShapes
            {
                /// <summary>
                /// The values are explicit and not consecutive, so a stored integer maps to a shape
                /// only if it equals one of these exact numbers.
                /// </summary>
                CA4 = 12,
                CA2 = 14,
                CA1 = 15,
                AC1 = 1,
                AC2 = 2,
                AC4 = 4,
                ZAC1Z = 273,
                AC1ZZ = 33,
                ZZAC1ZZ = 545,
                AC1ZZZZ = 65,
                ZZZAC1ZZZ = 817,
                AC1ZZZZZZ = 97,

            }

            public short sigma;
            public short configuration;
            public ExtendedChannelsShapes shape;

            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        [System.Serializable]
        public class FDAGCChannel : ICloneable
        {
            public short AtkFast;
            public short RelFast;
            public short AtkSlow;
            public short RelSlow;
            public short MaxGainTgt;
            public short KneePt;
            public short Slope;

            public FDAGCChannel()
            {
                // Each alpha is scaled by 32768; 0.0312 * 32768 = 1022.36, which the cast
                // truncates to 1022.
                AtkFast = FDAGCParams.DigitizeAlpha(0.0312); //alpha =0.0312=dcmfilt_energy_avg_fast;
                RelFast = FDAGCParams.DigitizeAlpha(0.9754); //alpha =0.9754=dcmfilt_energy_avg_slow;
                AtkSlow = FDAGCParams.DigitizeAlpha(0.9869); //alpha =0.9869=agcc_ctrl_fast;
                // 0.999115 * 32768 = 32739.0, giving 32739.
                RelSlow = FDAGCParams.DigitizeAlpha(0.999115); //alpha =0.999115=agcc_ctrl_slow;
                MaxGainTgt = 1287; // 30dB
                KneePt = 0;
                Slope = 2730; // 5/3 (1 - 1/lr); lr=3.0
            }

            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        [System.Serializable]
        public class FDAGCParams : ICloneable
        {
            private const double SamplingRateHz = 870.0;//66.7 kHz decimated by 76.67

            public static short MAXAGCChans = 4;

            public FDAGCParams()
            {
                // All MAXAGCChans channel entries are built even though only one is marked in use.
                NumAgcChan = 1;
                bUseAllFrequencies = true;
                fCutoffsHz = new short[] { 200, 5500, 5500 };

                // Clone copies exactly MAXAGCChans entries, so this array must hold at least that
                // many when Clone runs.
                channels = new FDAGCChannel[MAXAGCChans];
                for (int i = 0; i < MAXAGCChans; i++)
                    channels[i] = new FDAGCChannel();
            }

            public static short DigitizeAlpha(double alpha)
            {
                // The cast truncates toward zero, and alpha must stay below 1.0 so the product
                // fits a short (at most 32767).
                return (short)(alpha * 32768);
            }

            public static double AlphaToTCms(short alpha)
            {
                // Inverts the one-pole decay: the time constant in ms is -1000 / (ln(alpha/32768)
                // * 870). For alpha 32000, ln(0.97656) = -0.02372, giving about 48.5 ms. An alpha
                // of 32768 makes the logarithm zero.
                return -1000.0 / Math.Log(alpha / 32768.0) / SamplingRateHz;
            }

            public static short TCmsToAlpha(double tcMs)
            {
                // Inverse of AlphaToTCms: 48.5 ms gives exp(-1 / (0.0485 * 870)) = 0.97656, which
                // digitizes to about 32000. The truncation means a round trip can come back one
                // count lower.
                double alpha = Math.Exp((-1 / (tcMs / 1000.0)) / SamplingRateHz);
                return DigitizeAlpha(alpha);

            }

            public short NumAgcChan;

            /// <summary>
            /// Vector length is one per channel - Size is Asserted to be >= NumChan
            /// </summary>
            public FDAGCChannel[] channels;

            public bool bUseAllFrequencies;

            public short[] fCutoffsHz;

            public object Clone()
            {
                // The memberwise copy would share the cutoff array and channel objects, so both
                // are replaced with copies.
                var p = (FDAGCParams)MemberwiseClone();
                p.fCutoffsHz = (short[])fCutoffsHz.Clone();
                p.channels = new FDAGCChannel[MAXAGCChans];
                for (int i = 0; i < MAXAGCChans; i++)
                    p.channels[i] = (FDAGCChannel)channels[i].Clone();
                return p;
            }

        }

        protected override object DerivedClone()
        {
            // The base copy runs first; each reference it carries over is then replaced so no
            // nested object or array is shared with this instance.
            var clone = (NRStrategyParams)base.DerivedClone();
            clone.Channels = new StrategyChannel[this.Channels.Length];
            for (int idx = 0; idx < Channels.Length; idx++)
            {
                // Each channel is copied through its own Clone; an NRStrategyChannel's Clone is a
                // memberwise copy.
                clone.Channels[idx] = (StrategyChannel)this.Channels[idx].Clone();
            }
            clone.agcParams = (FDAGCParams)agcParams.Clone();
            clone.nrfep = (NRFitEnhParams)nrfep.Clone();
            clone.nrfp = (NRFitParams)nrfp.Clone();
            // The copy takes the source array's length rather than assuming the two entries set in
            // the constructor.
            clone.extendedChannels = new ExtendedChannel[extendedChannels.Length];
            for (int idx = 0; idx < extendedChannels.Length; ++idx)
            {
                clone.extendedChannels[idx] = (ExtendedChannel)extendedChannels[idx].Clone();
            }
            return clone;
        }
        protected override int ChannelCount
        {
            get
            {
                // The 16 regular channels plus indices 16 and 17.
                return 18;//16 + dual phantom
            }
        }

        protected override StrategyChannel NewChannel(int numberOfChannels, short channelNumber, bool allowDisabledChannelSpanning)
        {
            return new NRStrategyChannel(numberOfChannels, channelNumber, allowDisabledChannelSpanning);
        }

        protected override double GetMaxChargeLimit(int channelNumber)
        {
            // While channel 16 is disabled, every channel gets 216.
            if (IsPhantomChannelEnabled())
            {
                var firstEnabledChannel = 0;
                // Channel 16 is enabled here, so this loop always stops at an index no higher than
                // 16.
                for (var i = 0; i < Channels.Length; i++)
                {
                    if (Channels[i].Enabled)
                    {
                        firstEnabledChannel = i;
                        break;
                    }
                }

                // Example: channel 0 disabled, channels 1 and 16 enabled; channels 1 and 16 get
                // 108 and the rest get 216. If channel 0 is enabled, it gets 108 instead of
                // channel 1.
                if (channelNumber == firstEnabledChannel || channelNumber == PhantomChannelIndex)
                    return MaxChargeLimitUCoulPerCM2ForPhantom;
            }

            return 216;
        }

    }

    [System.Serializable]
    public class NRStrategyChannel : StrategyChannel, ICloneable
    {
        public NRStrategyChannel(int channelCount, short channelIndex, bool allowDisabledChannelSpanning)
            : base(channelCount, channelIndex, allowDisabledChannelSpanning)
        {
        }

        protected override int MaximumPulseWidth
        {
            // The 4 set on channels 16 and 17 in the constructor lies within this bound.
            get { return 20; }
        }

        public object Clone()
        {
            // Any reference fields held by the base channel are shared between the copy and the
            // original.
            return this.MemberwiseClone();
        }
    }
}
