/*
 * Fits a per-channel frequency layout for a tuner and exposes the results to the rest of the
 * driver. Fit first pairs adjacent active contacts into channels bounded by the nearest MCS-mode
 * contacts, which sets nChans. It then takes per-channel slopes from a table keyed by channel
 * count, or from tuner values with the gaps filled in linearly, and turns them into geometric band
 * edges that start at an intercept frequency and are handed to the filter-bank object moFFB. From
 * moFFB's bin ranges it builds the bin-to-location map, skirt weights around each channel and
 * fixed-point location terms, and then checks the layout with Validate. The getters and the
 * frequency helpers read this shared state, so they are meaningful only after Fit has run. The
 * ALLPARAMS nested classes carry default parameter data, and NRDspParameters groups the tuner
 * assistant with a set of named parameter structures.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using MelneTia.Components.AuditoryHardware;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
    #region CSStratTunerAssistant Implementation
    public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
    {
        private partial class CSStratTunerAssistant
        {
            /// <summary>
            /// First FFT bin of the channel's widened filter, including the low skirt that
            /// ExtendToHiResFilters adds below the core bins.
            /// </summary>
            public Int64 WChanBinStart(int Index)
            { return mwFiltStart[Index]; }

            /// <summary>
            /// mwFiltEnd is inclusive, so this is one less than the number of weights stored for
            /// the channel. For example, start 10 and end 14 return 4, while five weights are
            /// packed for that channel.
            /// </summary>
            public Int64 WChanNBinLim(int Index)
            { return (mwFiltEnd[Index] - mwFiltStart[Index]); }

            /// <summary>
            /// Offset in mweightsArray where this channel's packed weights begin. The weights for
            /// one channel are contiguous and follow the previous channel's weights.
            /// </summary>
            public int WChanWeightIndex(int Index)
            { return (int)mweightsInd[Index]; }

            /// <summary>
            /// A single packed weight in Q14, where 16384 stands for a linear weight of 1.0.
            /// </summary>
            public Int64 weightsArray(int Index)
            { return mweightsArray[Index]; }

            /// <summary>
            /// Start and limit of the channel's core band as held by moFFB, without the skirts
            /// added by ExtendToHiResFilters.
            /// </summary>
            public int BinStart(int Index)
            { return (int)moFFB.ChanStart(Index); }
            public int nBinLim(int Index)
            { return (int)((moFFB.ChanEnd(Index) - moFFB.ChanStart(Index))); }

            /// <summary>
            /// Returns the field's own array, not a copy, so any change a caller makes to it alters
            /// the stored target map.
            /// </summary>
            public int[] BinToLocTarget()
            { return mdBinToLocTarget; }

            #region Private helper functions

            /// <summary>
            /// Builds one channel for each adjacent pair (i, i+1) among contacts 0 to 15 in which
            /// neither contact is Off. The channel's outer ends are the nearest MCS-mode contacts
            /// at or below i and at or above i+1, and i and i+1 themselves are kept as the virtual
            /// ends. For example, with contacts 0 and 2 in MCS and contact 1 in another active
            /// mode, both pairs (0,1) and (1,2) become channels spanning contacts 0 to 2.
            /// </summary>
            private void DetermineChanToElMap(ref NRStrategyParams Params)
            {
                #region Local Variables

                int i, j;

                #endregion

                // Only the low and high ends are reset here, to a span of 0 to 1. Slots that no
                // channel fills later keep this span of one contact.
                for (int k = 0; k <= 14; k++)
                {
                    mChanToElLow[k] = 0;
                    mChanToElHigh[k] = 1;
                }
                // nChans is a running count that grows once per accepted pair, so it has to start
                // again at zero.
                nChans = 0;
                for (i = 0; i <= 14; i++)
                {
                    j = i + 1;
                    if ((GetMode(Params.Channel(i)) != ModeType.Off) && (GetMode(Params.Channel(j)) != ModeType.Off))
                    {
                        int a;
                        // If no MCS contact exists at or below i, the loop ends with a at -1.
                        for (a = i; a >= 0; a--)
                        {
                            if (GetMode(Params.Channel(a)) == ModeType.MCS) { break; }
                        }

                        int b;
                        // If no MCS contact exists at or above j, the loop ends with b at 16.
                        for (b = j; b <= 15; b++)
                        {
                            if (GetMode(Params.Channel(b)) == ModeType.MCS) { break; }
                        }

                        // Pairs are kept only when an MCS contact was found on both sides.
                        // Otherwise the pair is dropped and takes no slot.
                        if ((a >= 0) && (b <= 15) &&
                            (GetMode(Params.Channel(a)) == ModeType.MCS) &&
                            (GetMode(Params.Channel(b)) == ModeType.MCS))
                        {
                            // Because the search starts at i and at j, a and b equal i and j
                            // whenever those contacts are MCS themselves, which gives a span of
                            // one.
                            mChanToElLow[nChans] = a;
                            mChanToElHigh[nChans] = b;
                            mChanToElLowVirtual[nChans] = i;
                            mChanToElHighVirtual[nChans] = j;
                            nChans++;
                        }
                    }
                }
            }

            #endregion

            /// <summary>
            /// The order of the steps matters. The contact map sets nChans, the slopes give the
            /// band edges, the edges set moFFB's bins, the bins feed the location maps and skirts,
            /// and ComputeOutChans needs the final nChans. DetermineChanTargetFreqs may lower
            /// nChans, and every later step works with the reduced count.
            /// </summary>
            public void Fit(NRDriver.ALLPARAMS.TuningParamData sTuningInfo,
                NRStrategyParams parameters)
            {

                // This call must come first, since the default-alignment table, nChanNew and every
                // loop below depend on nChans.
                DetermineChanToElMap(ref parameters);

                #region Local Variables

                // One slope per possible channel, 15 in all. Each slope is read as channels per
                // octave by Slope2FreqMultiples.
                double[] dChangeSlope = new double[15];
                int nTunerSlopes = 0;
                int nFLowBase = 0;
                int FLowBase = 0;
                // By default nChanNew - 1 equals nChans, so a recomputed slope would cover every
                // channel.
                int nChanNew = nChans + 1;
                int FUpCorner = 0;
                int i, j;
                double newSlope;

                #endregion

                // On the default path the table supplies the slope and the intercept. When the
                // low-pass cutoff is above 350, the slope is refitted so that the channels reach
                // an upper corner starting from fIntrHz.
                if (sTuningInfo.bDefault)
                {
                    // Fills DefInterc and DefSlope from the table for nChans + 1, and throws for
                    // channel counts outside 2 to 15.
                    DetermineDefAlignment();
                    for (i = 0; i <= 14; i++)
                    {
                        dChangeSlope[i] = DefSlope;
                    }
                    nFLowBase = (int)System.Math.Round(DefInterc);
                    FLowBase = sTuningInfo.fLPCutoff;
                    // A preliminary layout is built from the table values only so that its channel
                    // upper edges can be compared with the upper corner.
                    if (FLowBase > 350)
                    {
                        FLowBase = 350;
                        // These two calls fill mChanToTargetFH for the preliminary layout, and
                        // they may already lower nChans.
                        DetermineInterpSlopes(dChangeSlope);
                        DetermineChanTargetFreqs(nFLowBase);
                        FLowBase = sTuningInfo.fLPCutoff;
                        nFLowBase = sTuningInfo.fIntrHz;
                        // A negative fUpperCorner, as set by TuningParamData's defaults, means
                        // that the top edge of the last preliminary channel is used as the corner.
                        FUpCorner = sTuningInfo.fUpperCorner < 0 ? (int)mChanToTargetFH[nChans - 1] : sTuningInfo.fUpperCorner;
                        // Finds the first channel, counted from 1, whose upper edge exceeds the
                        // corner. The corner then moves down to the previous channel's upper edge,
                        // so the refitted slope places whole channels below it. If no channel
                        // exceeds the corner, nChanNew stays at nChans + 1.
                        for (i = 2; i <= nChans; i++)
                        {
                            if (mChanToTargetFH[i - 1] > FUpCorner)
                            {
                                nChanNew = i;
                                FUpCorner = (int)mChanToTargetFH[i - 2];
                                break;
                            }
                        }
                        // The slope is the number of channels divided by the number of octaves
                        // they span. For example, with nChanNew 9, intercept 380 and corner 3040,
                        // the ratio is 8, which is 3 octaves, so the slope is 8 / 3 ≈ 2.667, and 8
                        // steps of 2^(3/8) lead from 380 to 3040.
                        newSlope = (nChanNew - 1) / System.Math.Log((double)FUpCorner / (double)nFLowBase, 2.0);
                        // Only the first nChanNew - 1 entries are replaced. Any higher channels
                        // keep DefSlope.
                        for (j = 0; j < (nChanNew - 1); j++)
                        {
                            dChangeSlope[j] = newSlope;
                        }
                    }
                }
                else
                {
                    // Tuner slopes arrive in hundredths, so 250 becomes 2.5. Zero or negative
                    // entries become -1.0, which InterpLinear treats as not given and fills in
                    // from its neighbours.
                    nTunerSlopes = 0;
                    while (nTunerSlopes <= 14)
                    {
                        if (sTuningInfo.sSlopes[nTunerSlopes] > 0)
                        {
                            dChangeSlope[nTunerSlopes] = sTuningInfo.sSlopes[nTunerSlopes] / 100D;
                        }
                        else
                        {
                            dChangeSlope[nTunerSlopes] = -1.0D;
                        }
                        nTunerSlopes = nTunerSlopes + 1;
                    }
                    nFLowBase = sTuningInfo.fIntrHz;
                    FLowBase = sTuningInfo.fLPCutoff;
                }
                // On the refitted default path this recomputes with the new slopes and the new
                // intercept, replacing the preliminary edges.
                DetermineInterpSlopes(dChangeSlope);
                DetermineChanTargetFreqs(nFLowBase);
                // The edges of the surviving nChans channels go to moFFB here. The bin ranges read
                // afterwards by ChanStart, StartArray and EndArray are the ones moFFB holds after
                // this call.
                DetermineFrontChans(FLowBase);
                DetermineBinToLocMapTarget();
                DetermineBinToLocMap();
                // Each channel's start location is taken from BinToLocMap at its first core bin.
                // Slots at or beyond nChans are set to 0.
                for (i = 0; i < mChanStartLoc.Length; i++)
                {
                    mChanStartLoc[i] = i < nChans ? BinToLocMap(BinStart(i)) : 0;
                }
                // The start locations above are computed before these moFFB extensions, while
                // ExtendToHiResFilters runs after them and builds its skirts around whatever edges
                // moFFB holds at that point.
                moFFB.ExtendLow(FLowBase);
                if (sTuningInfo.bExtendHigh)
                {
                    moFFB.ExtendHighToBW(nChans, BANDWIDTH);
                }
                ExtendToHiResFilters();
                // The low-power flag selects the narrower virtual range in ComputeOutChans.
                ComputeOutChans(parameters.nrfp.LowPowerEnabled);

                // The fit stops with an exception whenever Validate reports a non-contiguous
                // layout or a bin that maps outside its channel's location range.
                if (Validate(null) == false)
                {
                    throw new ApplicationException("TMP HACK");
                }
            }

            #region Private helper functions

            /// <summary>
            /// Each channel's ideal center is k + 0.5 in channel units, which places channel 0 at
            /// 0.5 and channel 1 at 1.5. Validate and ComputeFreqLoc read the resulting locations
            /// on a scale of 512 per channel.
            /// </summary>
            private void DetermineBinToLocMapTarget()
            {
                #region Local Variables

                double[] targetFCenter = new double[nChans];

                #endregion

                // These are the ideal frequencies of each channel
                for (Int64 k = 0; k <= nChans - 1; k++)
                {
                    targetFCenter[k] = k + +0.5;
                }

                mdBinToLocTarget = moFFB.binToLocMapTarget(targetFCenter);
            }

            /// <summary>
            /// Picks the default intercept and slope from a fixed table keyed by nChans + 1, the
            /// number of band edges for nChans channels.
            /// </summary>
            private void DetermineDefAlignment()
            {
                int TotalNumberOfChannels = nChans + 1;
                switch (TotalNumberOfChannels)
                {
                    case 3:
                        DefInterc = 554;
                        DefSlope = 0.75;
                        break;
                    case 4:
                        DefInterc = 494;
                        DefSlope = 1.01;
                        break;
                    case 5:
                        DefInterc = 461;
                        DefSlope = 1.26;
                        break;
                    case 6:
                        DefInterc = 440;
                        DefSlope = 1.51;
                        break;
                    case 7:
                        DefInterc = 426;
                        DefSlope = 1.76;
                        break;
                    case 8:
                        DefInterc = 416;
                        DefSlope = 2.01;
                        break;
                    case 9:
                        DefInterc = 408;
                        DefSlope = 2.26;
                        break;
                    case 10:
                        DefInterc = 402;
                        DefSlope = 2.52;
                        break;
                    case 11:
                        DefInterc = 397;
                        DefSlope = 2.77;
                        break;
                    case 12:
                        DefInterc = 393;
                        DefSlope = 3.02;
                        break;
                    case 13:
                        DefInterc = 389;
                        DefSlope = 3.27;
                        break;
                    case 14:
                        DefInterc = 386;
                        DefSlope = 3.52;
                        break;
                    case 15:
                        DefInterc = 384;
                        DefSlope = 3.77;
                        break;
                    case 16:
                        DefInterc = 381;
                        DefSlope = 4.03;
                        break;
                    default:
                        // Any channel count that has no table row aborts the fit here.
                        throw new DriverException(
                            "Alignment not supported for extent of " + (nChans + 1));
                }
            }

            /// <summary>
            /// Stores the gap-filled slope curve that DetermineChanTargetFreqs reads.
            /// </summary>
            private void DetermineInterpSlopes(double[] slopes)
            {
                mdInterpSlopes = InterpLinear(ref slopes);
            }

            /// <summary>
            /// Converts the interpolated slopes into band edges. Edge n is XInt times the product
            /// of 2^(1/slope) over the first n channels. With slope 2 and XInt 380, channel 0 runs
            /// from 380 to 537, and its center is round(sqrt(380 × 537.4)) = 452.
            /// </summary>
            private void DetermineChanTargetFreqs(int XInt)
            {
                #region Local Variables

                double[] FreqMultiples = null;
                FreqMultiples = Slope2FreqMultiples(mdInterpSlopes);
                double[] Fequiv = Scale2XInt(FreqMultiples, XInt);

                #endregion

                for (Int64 i = 0; i < nChans; i++)
                {
                    // Target bin edges
                    mChanToTargetFL[i] = (Int64)System.Math.Round(Fequiv[i]);
                    mChanToTargetFH[i] = (Int64)System.Math.Round(Fequiv[i + 1]);
                    // The center is the geometric mean of the two edges, not their arithmetic
                    // mean.
                    mChanToTargetFC[i] = (Int64)System.Math.Round(System.Math.Sqrt(Fequiv[i] * Fequiv[i + 1]));
                }

                // nChans is lowered once for every channel whose center lies above BANDWIDTH. When
                // the slopes are positive the centers rise with the index, so the top channels are
                // the ones dropped.
                for (Int64 k = (nChans - 1); k >= 0; k--)
                {
                    if (mChanToTargetFC[k] > BANDWIDTH)
                    {
                        nChans--;
                    }
                }
            }

            /// <summary>
            /// Copies the low and high edges of each remaining channel into double arrays for
            /// moFFB, which maps them onto FFT bin ranges.
            /// </summary>
            private void DetermineFrontChans(int LowFreq)
            {
                try
                {
                    int i;
                    double[] Fl = new double[nChans];
                    double[] Fh = new double[nChans];

                    for (i = 0; i <= (nChans - 1); i++)
                    {
                        Fl[i] = mChanToTargetFL[i];
                        Fh[i] = mChanToTargetFH[i];
                    }
                    moFFB.ComputeFreqToFFTBins(Fl, Fh);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Returns one more value than there are slopes. Results[0] is 1, and each next value
            /// is multiplied by 2^(1/slope). For example, slopes of 2 and 4 give 1, 1.414 and
            /// 1.682.
            /// </summary>
            private double[] Slope2FreqMultiples(double[] slopes)
            {
                #region Local Variables

                int i = 0;
                int Lower = 0;
                int Upper = 0;

                #endregion

                Lower = slopes.GetLowerBound(0);
                Upper = slopes.GetUpperBound(0);
                double[] Results = new double[(slopes.Length + 1)];
                Results[0] = 1D;
                for (i = Lower; i <= Upper; ++i)
                {
                    Results[i + 1] = Results[i] * System.Math.Pow(2.0, (1D / slopes[i]));
                }
                return Results;
            }

            /// <summary>
            /// Scales every multiple by XInt to give the edges in Hz, so the first edge equals
            /// XInt.
            /// </summary>
            private double[] Scale2XInt(double[] FreqMult, int XInt)
            {
                #region Local Variables

                int i = 0;
                int Lower = 0;
                int Upper = 0;

                #endregion

                Lower = FreqMult.GetLowerBound(0);
                Upper = FreqMult.GetUpperBound(0);
                double[] Results = new double[FreqMult.Length];
                for (i = Lower; i <= Upper; ++i)
                {
                    Results[i] = (Convert.ToDouble(XInt) * FreqMult[i]);
                }
                return Results;
            }

            /// <summary>
            /// Fills the entries marked -1 in a slope array. If no entry is valid, every entry
            /// becomes DEFAULT_SLOPE. If one entry is valid, its value is copied everywhere.
            /// Otherwise, entries before the first valid index take the first value, entries after
            /// the last valid index take the last value, and entries in between are interpolated
            /// linearly.
            /// </summary>
            private double[] InterpLinear(ref double[] dTuningSlope)
            {
                #region Local Variation

                int i = 0;
                int Lower = 0;
                int Upper = 0;
                Lower = dTuningSlope.GetLowerBound(0);
                Upper = dTuningSlope.GetUpperBound(0);
                double[] Results = new double[(dTuningSlope.Length)];
                int[] validIndexes = new int[(dTuningSlope.Length)];
                int validIndexMax = 0;
                validIndexMax = -1;
                int curValidIndex = 0;
                double[] RefCurveSlope = new double[dTuningSlope.Length];
                double curSlope = 0;

                #endregion

                // Packs the valid values into the front of Results and records their original
                // indexes in validIndexes. validIndexMax ends as the index of the last packed
                // value, or -1 if nothing was valid.
                for (i = Lower; i <= Upper; ++i)
                {
                    if (dTuningSlope[i] != -1)
                    {
                        ++validIndexMax;
                        Results[validIndexMax] = dTuningSlope[i];
                        validIndexes[validIndexMax] = i;
                    }
                }

                if (validIndexMax == -1)
                {
                    for (i = Lower; i <= Upper; ++i)
                    {
                        RefCurveSlope[i] = DEFAULT_SLOPE;
                    }
                }
                else if (validIndexMax == 0)
                {
                    for (i = Lower; i <= Upper; ++i)
                    {
                        RefCurveSlope[i] = Results[0];
                    }
                }
                else if (validIndexMax > 0)
                {
                    for (i = Lower; i <= Upper; ++i)
                    {
                        curValidIndex = 0;

                        // Advances to the first valid index at or above i, stopping at the last
                        // one. For example, with valid indexes 2 and 6 and i = 4, curValidIndex
                        // ends at 1.
                        while ((i > validIndexes[curValidIndex]) && (curValidIndex < validIndexMax))
                        { ++curValidIndex; }

                        if (i <= validIndexes[0])
                        {
                            RefCurveSlope[i] = Results[0];
                        }
                        else if (i < validIndexes[validIndexMax])
                        { // slope = (y2-y1)/(x2-x1), y = slope(x-x1) + y1
                            // Continuing that example, with value 2.0 at index 2 and 3.0 at index
                            // 6, the slope is (3 - 2) / (6 - 2) = 0.25, and index 4 gets 0.25 × 2
                            // + 2.0 = 2.5.
                            curSlope = (Results[curValidIndex] - Results[curValidIndex - 1]) /
                                (validIndexes[curValidIndex] - validIndexes[curValidIndex - 1]);
                            RefCurveSlope[i] = curSlope * (i - validIndexes[curValidIndex - 1]) + Results[curValidIndex - 1];
                        }
                        else
                        {
                            RefCurveSlope[i] = Results[validIndexMax];
                        }
                    }
                }

                return RefCurveSlope;
            }

            /// <summary>
            /// Reads moFFB's center frequencies each time it is called. An index at or past the end
            /// of that array gives 0 instead of throwing, but a negative index still throws.
            /// </summary>
            public double ChannelFCenter(int iChan)
            {
                // Note: The old CS3 Driver mulitplied this value by 100 and added 0.5
                // to round this double to an int. I don't think that this nrec-code 
                // should be multiplying by 100 in any case, so it has been removed
                // here.
                #region Local Variables

                double[] fCenters = moFFB.FCenter();

                #endregion

                if (iChan >= fCenters.Length)
                {
                    return 0;
                }

                return fCenters[iChan];
            }

            /// <summary>
            /// Determines if the Frequency information that was calculated previously within the
            /// Tuner Assistant was valid
            /// </summary>
            /// <param name="sHelpString"></param>
            /// <returns></returns>
            public bool Validate(string sHelpString)
            {
                #region Local Variables

                // Two checks are made. First, each channel except the last must start no later
                // than it ends and must end exactly one bin before the next channel starts.
                // Second, every core bin of channel i must map to a location between i × 512 and
                // (i + 1) × 512.
                bool isValid = false;
                int i = 0;
                Int64[] EndArray = null;
                Int64[] StartArray = null;
                EndArray = moFFB.EndArray();
                StartArray = moFFB.StartArray();
                isValid = true;

                #endregion

                for (i = 0; i <= (nChans - 2); i++)
                {
                    if (((EndArray[i] + 1) != StartArray[i + 1]) || (StartArray[i] > EndArray[i]))
                    {
                        sHelpString = "Invalid ComputeFreqToFFTBins: chan = " + i;
                        isValid = false;
                    }
                }

                Int64 j = 0;
                Int64 locInd = 0;
                for (i = 0; i <= (nChans - 1); i++)
                {
                    for (j = StartArray[i]; j <= EndArray[i]; j++)
                    {
                        // The map is read at bin + 1, the same offset that ComputeFreqLoc and
                        // ComputeFreqToWeight use.
                        locInd = mdBinToLoc[j + 1];
                        if ((locInd < (i) * (512)) || (locInd > (i + 1) * (512)))
                        {
                            sHelpString = "Invalid bin-to-loc map (iChan=" + i + ", j=" + j + ")";
                            isValid = false;
                            // The break leaves only the current channel's bin loop, so the
                            // remaining channels are still checked.
                            break;
                        }
                    }
                }
                return isValid;
            }

            /// <summary>
            /// Makes mdBinToLoc a separate array holding the same values as the target map, so
            /// later writes to one array do not change the other.
            /// </summary>
            private void DetermineBinToLocMap()
            /*
             * Ported from NRIDriver.CSStratTunerAssistant
             * 
             * DetermineBinToLocMap:  Figure out which FFT bins are allocated to
             * each front-channel.  These will be the bins that eventually get mixed
             * together (thru some weighting) to form the front-channel output.
             */
            {
                mdBinToLoc = new int[mdBinToLocTarget.Length];

                for (int k = 0; k < mdBinToLocTarget.Length; k++)
                {
                    mdBinToLoc[k] = mdBinToLocTarget[k];
                }
            }

            /// <summary>
            /// Copies the map into the caller's array starting at index 0. Array.CopyTo throws if
            /// the destination is shorter than the map.
            /// </summary>
            public void GetBinToLocMap(int[] map)
            {
                mdBinToLoc.CopyTo(map, 0);
            }

            /// <summary>
            /// Reads the value stored by Fit. Channels at or beyond nChans hold 0.
            /// </summary>
            public int GetChanStartMap(int iChan)
            {
                return (int)(mChanStartLoc[iChan]);
            }

            /// <summary>
            /// Maps a frequency in Hz to a fractional contact number. The frequency is first
            /// converted to a fractional FFT bin and assigned to a channel. The location is
            /// interpolated between the two neighbouring bins, shifted and scaled by the channel's
            /// fixed-point terms into a 0 to 1 fraction, and used to blend the channel's low and
            /// high contacts.
            /// </summary>
            public double ComputeFreqLoc(double freq)
            {
                #region Local Vari(s)

                double k = 0;
                int chanO = 0;

                #endregion

                /* Compute the frequency bin */
                k = freq / FFTSTEP;

                // Frequencies below the first channel use channel 0 with their bin unchanged.
                // Frequencies above the last channel are clamped to the bin just past its end and
                // use the last channel.
                if (k < moFFB.ChanStart(0))
                {
                    chanO = 0;
                }
                else if (k > moFFB.ChanEnd(nChans - 1))
                {
                    k = moFFB.ChanEnd(nChans - 1) + 1;
                    chanO = nChans - 1;
                }
                else
                {
                    for (chanO = 0; chanO <= (nChans - 1); chanO++)
                    {
                        // Each channel's range is widened by half a bin on both sides, and the
                        // first channel that contains k wins. This covers fractional bins that
                        // fall between one channel's end and the next channel's start.
                        if ((k >= (moFFB.ChanStart(chanO) - 0.5)) && (k <= (moFFB.ChanEnd(chanO) + 0.5)))
                        {
                            break;
                        }
                    }
                }

                // For k = 12.4, bin1 is 12 and bin2 is 13, weighted 0.6 and 0.4. A whole-number k
                // uses a single bin.
                int bin1 = (int)(Math.Floor(k));
                int bin2 = (int)(Math.Ceiling(k));
                double binLoc;

                /* Compute the location of that frequency bin in the other map. */
                if (bin1 == bin2)
                {
                    binLoc = mdBinToLoc[bin1 + 1] / 512D;
                }
                else
                {
                    binLoc = (mdBinToLoc[bin1 + 1] * (bin2 - k) + mdBinToLoc[bin2 + 1] * (k - bin1)) / 512D;
                }

                double im;
                int cLo = 0;
                int cHi = 0;

                cLo = (int)mChanToElLow[chanO];
                cHi = (int)mChanToElHigh[chanO];

                /* Scale that location so that it is between 0 and 1 indicating which location
                * between the high and low (and hence virtual channels) that it is using. */
                binLoc = (binLoc + mOutChans[chanO].mWeightAdd / 512.0D) * mOutChans[chanO].mWeightMult / 12;
                // A fraction of 0 gives the low contact and 1 gives the high contact. For example,
                // cLo 3, cHi 5 and a fraction of 0.25 give 3.5.
                im = cLo * (1 - binLoc) + cHi * binLoc;

                return im;
            }


            /**
             * ExtendToHiResFilters: 
             * Methods that extend filter out to
             * frequencies outside the scope of front-channels (i.e., in the low &
             * high-res filter weights.
             */
            private void ExtendToHiResFilters()
            {
                #region Local Variables

                // For each channel, adds skirts below and above its core bins whose weights fall
                // by 70 dB per octave from the edge frequency. Each skirt stops once a weight
                // would be 0.001 or less, or at the spectrum limits. The skirts are stored in the
                // mwFiltStart and mwFiltEnd bounds and in packed Q14 weights.
                Int64 curOutWeight = 0;
                Int64[] StartArray = null;
                Int64[] EndArray = null;
                // 0.001 is -60 dB, so a skirt ends once its attenuation reaches 60 dB.
                double minWMult = 0.001;
                Int64 locInd = 0;
                double curWeight = 0;
                double dbdS = 70;
                curOutWeight = 0;
                StartArray = moFFB.StartArray();
                EndArray = moFFB.EndArray();
                // These buffers are shared across channels and never cleared. Each channel reads
                // only the bins it wrote during its own pass, so values left by earlier channels
                // are never used.
                double[] towardLowWeights = new double[512];
                double[] towardHighWeights = new double[512];

                #endregion

                for (Int64 chan = 0; chan < nChans; chan++)
                {
                    #region Determining correct lower frequency bound for low/high-res filters

                    double curCenterFre = 0;
                    Int64 nextFilterBin = 0;

                    curCenterFre = StartArray[chan] * moFFB.FFTSTEP;
                    nextFilterBin = StartArray[chan] - 1;

                    // For an edge at bin 10, bin 9 lies log2(10/9) ≈ 0.152 octaves lower, which
                    // gives about 10.6 dB of attenuation and a weight of about 0.294, stored as
                    // roughly 4814 in Q14.
                    curWeight = dbToLin(-dbdS * (Math.Log(curCenterFre / (nextFilterBin * moFFB.FFTSTEP)) / Math.Log(2)));

                    // The loop stops without writing bin 1 or below. On exit, nextFilterBin is the
                    // first bin left unwritten.
                    while ((curWeight > minWMult) & (nextFilterBin > 1))
                    {
                        towardLowWeights[nextFilterBin] = curWeight;
                        nextFilterBin--;
                        curWeight = dbToLin(-dbdS * (Math.Log(curCenterFre / (nextFilterBin * moFFB.FFTSTEP)) / Math.Log(2)));
                    }

                    // If even the first skirt weight fails the threshold, this equals the core
                    // start and the channel has no low skirt.
                    mwFiltStart[chan] = nextFilterBin + 1;
                    #endregion

                    #region Determining correct upper frequency bound for low/high-res filters

                    curCenterFre = EndArray[chan] * moFFB.FFTSTEP;
                    nextFilterBin = EndArray[chan] + 1;

                    curWeight = dbToLin(-dbdS * (Math.Log((nextFilterBin * moFFB.FFTSTEP) / curCenterFre) / Math.Log(2)));

                    // The upper skirt stops below NFFT / 2 - 2 as well as at the weight threshold.
                    while ((curWeight > minWMult) & (nextFilterBin < ((moFFB.NFFT / 2) - 2)))
                    {
                        towardHighWeights[nextFilterBin] = curWeight;
                        nextFilterBin++;
                        curWeight = dbToLin(-dbdS * (Math.Log((nextFilterBin * moFFB.FFTSTEP) / curCenterFre) / Math.Log(2)));
                    }

                    // This is inclusive and is the last bin written. It equals the core end when
                    // no upper skirt was added.
                    mwFiltEnd[chan] = nextFilterBin - 1;
                    #endregion

                    #region Calculating curWieghts for weightsArray

                    // The packed layout per channel is the low skirt, then the core bins at full
                    // weight 16384, then the high skirt. That is mwFiltEnd - mwFiltStart + 1
                    // entries, and curOutWeight carries on across channels.
                    mweightsInd[chan] = curOutWeight;
                    for (locInd = mwFiltStart[chan]; locInd < StartArray[chan]; locInd++)
                    {
                        mweightsArray[curOutWeight] = (Int64)Math.Round(towardLowWeights[locInd] * 16384);
                        curOutWeight++;
                    }

                    for (locInd = StartArray[chan]; locInd <= EndArray[chan]; locInd++)
                    {
                        mweightsArray[curOutWeight] = 16384;
                        curOutWeight++;
                    }

                    for (locInd = EndArray[chan] + 1; locInd <= mwFiltEnd[chan]; locInd++)
                    {
                        mweightsArray[curOutWeight] = (Int64)Math.Round(towardHighWeights[locInd] * 16384);
                        curOutWeight++;
                    }
                    #endregion
                }
            }

            /// <summary>
            /// For example, -60 dB gives 0.001 and -20 dB gives 0.1.
            /// </summary>
            private double dbToLin(double db)
            {
                // Converts decibel value to linear.
                return Math.Pow(10.0, db / 20);
            }

            /*
             * Ported from:  Fidelity120Driver.CSStratTunerAssistant.ComputeFreqLoc
             * 
             * Used by GainLossAnalysis functions
             */
            private Int64 ComputeFreqToChan(double freq)
            /*
             * Approximates channel number where freq is located.
             */
            {
                #region Local Variable(s)

                double k = 0;
                int chanO = 0;

                #endregion
                // Chooses the channel with the same rules as ComputeFreqLoc. Clamping k does not
                // change the channel returned.
                k = freq / FFTSTEP;

                if (k < moFFB.ChanStart(0))
                {
                    chanO = 0;
                }
                else if (k > moFFB.ChanEnd(nChans - 1))
                {
                    k = moFFB.ChanEnd(nChans - 1) + 1;
                    chanO = nChans - 1;
                }
                else
                {
                    for (chanO = 0; chanO <= (nChans - 1); chanO++)
                    {
                        if ((k >= (moFFB.ChanStart(chanO) - 0.5)) && (k <= (moFFB.ChanEnd(chanO) + 0.5)))
                        {
                            break;
                        }
                    }
                }

                return chanO;
            }

            /*
             * Moved directly from convert_css_ttf.m. See convert_css_ttf.m section 1.4
             * for further details.
             */
            private double ComputeFreqToWeight(double freq)
            // calculates the scaled weightage based on the calculated frequency and derives 
            // the channel number of the frequency value
            {

                #region Local Variable(s)

                // Follows ComputeFreqLoc as far as the scaled 0 to 1 fraction and returns that
                // fraction without blending contact numbers.
                double k = 0;
                int chanO = 0;
                Int64 bin1 = 0;
                Int64 bin2 = 0;
                double binLoc = 0;

                #endregion

                k = freq / FFTSTEP;

                if (k < moFFB.ChanStart(0))
                {
                    chanO = 0;
                }
                else if (k > moFFB.ChanEnd(nChans - 1))
                {
                    k = moFFB.ChanEnd(nChans - 1) + 1;
                    chanO = nChans - 1;
                }
                else
                {
                    bin1 = (long)(Math.Floor(k));
                    for (chanO = 0; chanO < nChans; chanO++)
                    {
                        if ((k >= (moFFB.ChanStart(chanO) - 0.5)) && (k <= (moFFB.ChanEnd(chanO) + 0.5)))
                        {
                            break;
                        }
                    }
                }

                bin1 = (long)(Math.Floor(k));
                bin2 = (long)(Math.Ceiling(k));

                /* Compute the location of that frequency bin in the other map. */
                if (bin1 == bin2)
                {
                    binLoc = mdBinToLoc[bin1 + 1] / 512D;
                }
                else
                {
                    binLoc = (mdBinToLoc[bin1 + 1] * (bin2 - k) + mdBinToLoc[bin2 + 1] * (k - bin1)) / 512D;
                }

                binLoc = (binLoc + mOutChans[chanO].mWeightAdd / 512.0D) * mOutChans[chanO].mWeightMult / 12;
                return binLoc;
            }

            /// <summary>
            /// Fixed-point location terms for one channel: mWeightAdd is scaled by 2^9 and
            /// mWeightMult by 2^14.
            /// </summary>
            class OUTCHAN
            {
                public Int16 mWeightMult; //Weight Multiplier.  Could be channel specific
                public Int16 mWeightAdd;  //Weight Addition (default to 0).  Could be channel specific.
                public Int16 mAmaxShift2; //Used during the processing of converting location to electrode time.

            }

            /// <summary>
            /// Calculate the OutChanWeightMult, OutChanWeightAdd, and OutAmaxShift2.
            /// <remarks>
            /// which are used to calculate the location
            /// </remarks>
            /// </summary>
            /// <param name="lowPowerEnabled"></param>
            private void ComputeOutChans(bool lowPowerEnabled)
            {
                // Only slots below nChans are assigned, so slots past nChans are not set here. The
                // span b - a is at least 1, because a ≤ i < j ≤ b, so the divisions below never
                // divide by zero.
                for (int i = 0; i < nChans; i++)
                {

                    // Relative location of virtual channel in the range [0, 1].
                    double ok = (double)(mChanToElLowVirtual[i] - mChanToElLow[i]) / (double)(mChanToElHigh[i] - mChanToElLow[i]);
                    // Because the virtual ends are adjacent, oHigh - ok is 1 / span. The Q14
                    // mWeightMult is therefore at most 16384 and fits in a short.
                    double oHigh = (double)(mChanToElHighVirtual[i] - mChanToElLow[i]) / (double)(mChanToElHigh[i] - mChanToElLow[i]);
                    double WeightMult;
                    double WeightAdd;
                    if (!lowPowerEnabled)
                    {
                        WeightMult = oHigh - ok;
                        // ok / WeightMult reduces to the virtual low end minus the outer low end.
                        // For example, with outer ends 0 and 2 and virtual low end 1 in channel 1,
                        // WeightMult is 0.5 and WeightAdd is 1 - 0 - 1 = 0.
                        WeightAdd = (ok / WeightMult) - i; // This is the "actual" range (complement)
                    }
                    else
                    {
                        // Expand to use 4 lowpower electrodes?
                        double sXt = 0.5;
                        // The range narrows to the middle half of the virtual interval. With a
                        // span of 2 and the virtual range 0.5 to 1, the new range is 0.625 to
                        // 0.875, WeightMult is 0.25, and WeightAdd is 2.5 - i.
                        double sX1 = (oHigh - ok) * (0.5 - (sXt / 2.0D)) + ok;
                        double sX2 = (oHigh - ok) * (0.5 + (sXt / 2.0D)) + ok;
                        ok = sX1;
                        oHigh = sX2;
                        WeightMult = oHigh - ok;
                        WeightAdd = (ok / WeightMult) - i;
                    }

                    mOutChans[i] = new OUTCHAN();
                    // The conversions to short drop any fraction, so these values are truncated
                    // toward zero.
                    mOutChans[i].mWeightAdd = (short)(WeightAdd * Math.Pow(2, 9));
                    mOutChans[i].mWeightMult = (short)((WeightMult) * Math.Pow(2, 14));

                    // Precompute some shift terms for the location-to-electrode-time
                    // conversion.  Taken from SpecResAssist::ComputeOutChans().
                    Int64 numElectrodes = mChanToElHigh[i] - mChanToElLow[i];

                    // The constant used here is chosen by span. Spans of 1 to 4 contacts are the
                    // only ones accepted, and any wider span between MCS contacts aborts the fit.
                    switch (numElectrodes)
                    {
                        case 1:
                            mOutChans[i].mAmaxShift2 = 0;
                            break;
                        case 2:
                            mOutChans[i].mAmaxShift2 = 3932;
                            break;
                        case 3:
                            mOutChans[i].mAmaxShift2 = 6553;
                            break;
                        case 4:
                            mOutChans[i].mAmaxShift2 = 9830;
                            break;

                        default:
                            throw new Exception("CS3_driver:CSStratTunerAssistant: Span region is too great.");
                    }
                }

            }

            /// <summary>
            /// These getters read slots filled by ComputeOutChans, so they need Fit to have run and
            /// an index below nChans.
            /// </summary>
            public short GetOutChanWeightMult(int iChan)
            {
                return mOutChans[iChan].mWeightMult;
            }

            public short GetOutChanWeightAdd(int iChan)
            {
                return mOutChans[iChan].mWeightAdd;
            }

            public short GetOutChanAMaxShift2(int iChan)
            {
                return mOutChans[iChan].mAmaxShift2;
            }

            #endregion
        }
        #endregion

        #region CssTypesStructure

        /// <summary>
        /// Container for the nested parameter data types. The constructor stores nothing, so
        /// instances carry no state of their own.
        /// </summary>
        internal class ALLPARAMS : ICloneable
        {

            public ALLPARAMS(int nelecs)
            {
            }

            /// <summary>
            /// MemberwiseClone makes a shallow copy, so any reference-typed fields are shared with
            /// the clone.
            /// </summary>
            public object Clone()
            {
                return MemberwiseClone();

            }

            #region SpeechSpectrum Clas
            //*---------------------------------------------------*
            //'Speech Spectrum Class
            //*---------------------------------------------------*
            public class SpeechSpectrum
            {
                public double[] Spectrum = new double[]{7.089208,
        30.651926,
        91.515041,
        139.454681,
        163.880946,
        179.263255,
        214.325225,
        201.280092,
        179.790806,
        149.272193,
        117.665283,
        97.89307,
        87.559835,
        85.636821,
        94.549573,
        95.64313,
        88.687882,
        77.699059,
        74.460727,
        74.347659,
        72.285633,
        66.734107,
        64.861984,
        63.930713,
        64.359134,
        65.692002,
        64.108902,
        60.112945,
        55.637676,
        51.336828,
        47.132969,
        47.800669,
        49.744603,
        50.808167,
        51.876138,
        54.057199,
        55.342719,
        52.811304,
        51.464504,
        49.040145,
        48.332373,
        49.712306,
        53.034474,
        55.791698,
        55.013073,
        52.666959,
        50.656248,
        46.340284,
        41.136595,
        36.466062,
        32.401774,
        29.653988,
        28.820282,
        28.605416,
        27.702964,
        28.462513,
        28.553831,
        28.908755,
        30.255252,
        30.643414,
        30.551696,
        30.19696,
        29.436049,
        28.530711,
        26.627266,
        24.778002,
        23.5094,
        22.397663,
        22.22419,
        21.460226,
        20.70205,
        19.518903,
        17.694032,
        16.303362,
        15.771922,
        15.341175,
        14.796383,
        14.510177,
        14.53228,
        15.295946,
        16.091227,
        16.315257,
        16.608854,
        16.494429,
        16.312848,
        16.704522,
        16.69427,
        17.471142,
        17.351485,
        16.760979,
        16.663666,
        17.558071,
        18.186907,
        18.159417,
        17.707753,
        17.016992,
        16.816899,
        16.495874,
        17.249161,
        17.86207,
        17.661911,
        17.314499,
        17.469055,
        17.09637,
        17.183696,
        17.44176,
        17.548922,
        16.709047,
        15.853674,
        15.466711,
        15.645405,
        15.629129,
        15.343526,
        15.09775,
        14.939428,
        14.919968,
        15.539112,
        15.746002,
        16.487611,
        17.655821,
        18.042764,
        17.925008,
        17.607857,
        17.175729,
        17.418642,
        17.641331,
        17.371806,
        16.024454};

                /// <summary>
                /// Returns the root-mean-square of Spectrum over iStart to iEnd inclusive. For two
                /// entries a and b this is sqrt((a² + b²) / 2). Indexes outside the table throw.
                /// </summary>
                public double ComputeSpectrumEnergy(int iStart, int iEnd)
                {

                    #region Local Variables

                    double energy = 0;

                    #endregion

                    for (int iFreq = iStart; iFreq <= iEnd; iFreq++)
                    {
                        energy += Math.Pow(Spectrum[iFreq], 2);
                    }
                    // When iEnd is iStart - 1 the loop does not run and the result is 0 / 0, which
                    // is NaN.
                    energy = Math.Sqrt(energy / (iEnd - iStart + 1));
                    return energy;
                }
            }
            #endregion
            #region OutputParamData Class
            public class OutputParamData
            {
                public Int16 nChansOut;
                public Int16 ftLongRateHz;
                public Int16 nMapRecsLim;
                public Int16 eChanMode;
                public Int16 fRateMult;
                public Int16 bSteer;
                public Int16 TFSMode;
                public Int16 hrPhaseScale;
                public Int16 hrModScale;
                public Int16 weightMask;
                public Int16 weightAdd;
                public Int16 nWeightBits;
                public Int16 bPaired;
                public Int16 bEnvSlower;
                public Int16 gFocus;

                /// <summary>
                /// Only these fields get non-zero defaults. All other Int16 fields start at 0.
                /// </summary>
                public OutputParamData()
                {
                    bSteer = 1;
                    fRateMult = 128;
                    TFSMode = 2;
                    nWeightBits = 3;
                    bPaired = 0;
                    eChanMode = 1;
                    gFocus = 0;
                }
            }
            #endregion
            #region TuningParamData Class
            /// <summary>
            /// Input to CSStratTunerAssistant.Fit. When bDefault is true, Fit reads fIntrHz and
            /// fUpperCorner only when fLPCutoff exceeds 350. When bDefault is false, Fit reads
            /// sSlopes in hundredths and uses fIntrHz directly.
            /// </summary>
            public class TuningParamData
            {
                public bool bDefault;
                public bool bExtendHigh;
                public Int16 fIntrHz;
                public Int16 fLPCutoff;
                public Int16 fUpperCorner;
                public Int16[] sSlopes;

                public TuningParamData()
                {
                    bDefault = true;
                    fIntrHz = 380;
                    fLPCutoff = 350;
                    bExtendHigh = true;
                    // Fit treats a negative corner as the top edge of the last channel.
                    fUpperCorner = -1; //default: no upper limit
                    // Fit turns every entry of -1 into its not-given marker, so a new instance
                    // supplies no tuner slopes.
                    sSlopes = new Int16[15];

                    for (int i = 0; i <= 14; i++)
                    {
                        sSlopes[i] = -1;
                    }
                }

                /// <summary>
                /// Fills the fields from the strategy filters. parameters.Filters must be castable
                /// to CIIStrategyFilters, and also to NRStrategyFilters when the Nrt design is
                /// chosen, otherwise an InvalidCastException is thrown.
                /// </summary>
                public TuningParamData(NRStrategyParams parameters)
                {
                    bDefault = true;
                    bExtendHigh = true;
                    sSlopes = new Int16[15];

                    for (int i = 0; i <= 14; i++)
                    {
                        sSlopes[i] = -1;
                    }

                    if (((CIIStrategyFilters)(parameters.Filters)).FilterDesign ==
                        FilterDesignType.Nrt)
                    {
                        // For the Nrt design the intercept lies one FFTBIN_BW above the low-pass
                        // cutoff. Convert.ToInt16 throws OverflowException for values outside the
                        // Int16 range.
                        fIntrHz = Convert.ToInt16(((NRStrategyFilters)(parameters.Filters)).LowPassCutoff +
                            FFTBIN_BW);
                        fLPCutoff = Convert.ToInt16(((NRStrategyFilters)(parameters.Filters)).LowPassCutoff);
                        fUpperCorner = (Int16)((NRStrategyFilters)(parameters.Filters)).EasUpperSpecFrequency;
                    }
                    else
                    {
                        // Other designs keep the fixed intercept 380 and no upper corner, the same
                        // values the default constructor uses.
                        fLPCutoff = (Int16)((CIIStrategyFilters)(parameters.Filters)).LowPassCutoff;
                        fIntrHz = 380;
                        fUpperCorner = -1; //default: no upper limit
                    }
                }
            }
            #endregion
            #region FrontEndParamData Class
            public class FrontEndParamData
            {
                public Int16 nFFTsToFreqEst;
                public Int16 nSamplesToFFT;
                public Int16 nHilbBinLimMax;

                /// <summary>
                /// Fixed front-end defaults; the meaning of each count lies with the code that
                /// reads them.
                /// </summary>
                public FrontEndParamData()
                {
                    nSamplesToFFT = 20;
                    nFFTsToFreqEst = 3;
                    nHilbBinLimMax = 3;
                }
            }
            #endregion
            #region NRParamData Struct
            /// <summary>
            /// Value type, so assignment copies the scalar fields, while the SNRtoGainMap reference
            /// is shared and starts as null.
            /// </summary>
            public struct NRParamData
            {
                public bool bNREnabled;
                public Int16 alphaEnergyEstShift;
                public Int16 alphaNoiseEstShift;
                public Int16 holdThrLog2Q10;
                public Int16 holdTime;
                public Int16 NToDrop;
                public Int16 NRMinGainDB;
                public Int16 binClipMult;
                public Int16[] SNRtoGainMap;
                /// <summary>
                /// These static fields belong to the type, so there is one copy shared by every
                /// NRParamData value, and any change is seen everywhere.
                /// </summary>
                public static Int32 SNR_TO_GAIN_MAP_SIZE = 64;
                public static Int64 postSNROffset = -696659;
                public static Int16 postSNRShift = 18;
            }
            #endregion
            #region NREnhanceData Class
            public class NREnhanceData
            {
                /// <summary>
                /// Both arrays start as null until code outside this class assigns them.
                /// </summary>
                public Int16 nTapsLim;
                public Int16[] enhComp;
                public Int16[] enhFilt;

            }
            #endregion
        }

        private partial class NRDspParameters : GenericStructureDriver.DspParameters
        {
            /// <summary>
            /// Holds the tuner assistant whose Fit results supply the per-channel values.
            /// </summary>
            public CSStratTunerAssistant TunerAssistant { get; set; }

            /// <summary>
            /// The private setters can be used from any part of this partial class, but from
            /// nowhere else.
            /// </summary>
            public CssCommonStructure Common { get; private set; }

            public CssTuningInfoStructure TuningInfo { get; private set; }

            public List<CssFecsIndicesStructure> FecsIndices { get; private set; }

            public CssFrontEndParamsStructure FrontEndParams { get; private set; }

            public List<CssMapRecordTmpStructure> MapRecordTmp { get; private set; }

            public CssBinToLocStructure BinToLoc { get; private set; }

            public CssChanToStartMapStructure ChanToStartMap { get; private set; }

            public IcsConfigDataStructure IcsConfigData { get; private set; }

            public List<CssLevelsStructure> Levels { get; private set; }

            public CssOutputParamsStructure OutputParams { get; private set; }

            public NRParamsStructure NRParams { get; private set; }

            public NRGainTableStructure NRGainTable { get; private set; }

            public NRMaskParamsStructure MaskParams { get; private set; }

            public NRFDAgcParamsStructure FDAgcParams { get; private set; }

            public List<NRAgcChannelStructure> AgcChannels { get; private set; }

            public List<NRExtChannelStructure> ExtChannels { get; private set; }

            public List<NRCssOutChanStructure> CssOutChannels { get; private set; }

            /// <summary>
            /// Unlike the properties above, these are public fields, so any code that can reach the
            /// instance may replace them.
            /// </summary>
            public GenericStructureDriver.PalioParamsStructure PalioParams;

            public GenericStructureDriver.PalioGainParamsStructure[] PalioGainParams;

            public GenericStructureDriver.PalioSoundParamsStructure PalioSoundParams;

            public GenericStructureDriver.PalioAudioParamsStructure PalioAudioParams;

            public List<GenericStructureDriver.InternalAlarmsStructure> InternalAlarmsParams;

            public GenericStructureDriver.FrameDescrParamsStructure FrameDescrParams;

            public GenericStructureDriver.FrameDescriptorsStructure FrameDescriptors;

            public GenericStructureDriver.SpanChansParamsStructure SpanChans;

            public GenericStructureDriver.DacRangeParamsStructure DacRangeParams;

            public GenericStructureDriver.SlotParamsStructure SlotParams;

            /// <summary>
            /// MaxAgcChans is public, while the other constants and arrays below are private to
            /// this class.
            /// </summary>
            public const int MaxAgcChans = 4;
            private const int POEM_PULSEWIDTH_CSS = 20;
            private const int PHANTOM_POEM_PULSEWIDTH_CSS = 20;
            private const int NChannels = 30;

            private MAPRECORD[] MapRecords = null;
            private int[] frameTimeToChan1 = null;
            private int[] frameTimeToChan2 = null;

            private GenericStructureDriver Driver { get; set; }


        }
    }
    #endregion
}
