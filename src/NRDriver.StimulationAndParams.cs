/*
 * Turns NRS strategy parameters into DSP settings and commands. A nested calculator lays each
 * channel's frequency band out on FFT bins, choosing the anchor channel whose layout best matches
 * the nominal band centres, and then maps those bins to place locations between electrodes. A
 * nested tuning helper reads the layouts to locate channels and their electrode pairs.
 * SetPulsedStimulation fills per-channel M, T and clip values from a stimulus pulse, fits a tuning
 * helper, sends an NrsTest command describing the marked pairs, and then pushes the parameters.
 * The SetParams overloads keep a cloned cached copy and refresh the DSP only while online, and the
 * remaining members compute repetition rates, virtual channel counts, filter lists and map
 * addresses.
 */
using System;
using System.Threading;
using System.Collections.Specialized;
using MelneTia.Components.AuditoryHardware.Advanced;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
    /// <summary>
    /// NRS type driver.
    /// </summary>
    public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
    {
            /// <summary>
            /// Calculator for freq-FFT bins conversion.
            /// </summary>
            private class FreqToFFTBins
            {
                private const int NELECTRODES = 16;
                /// <summary>
                /// Per-channel first and last FFT bin, both inclusive, filled by
                /// ComputeFreqToFFTBins1. Both stay null until a fit succeeds, so ChanStart,
                /// ChanEnd, FCenter, ExtendLow, ExtendHighToBW and binToLocMapTarget throw
                /// NullReferenceException if called first.
                /// </summary>
                private long[ ] maStartArray;
                private long[ ] maEndArray;
                private double[ ] maFCenter;
                /// <summary>
                /// Split tables built by the constructor: maLowMP[g] is floor(g/2) and maHighMP[g]
                /// is ceil(g/2), so g spare bins between two neighbouring centre bins are divided
                /// into two parts that add up to g. With 51 entries, neighbouring centre bins may
                /// lie at most 51 bins apart; a wider spacing indexes past the end.
                /// </summary>
                private double[ ] maLowMP;
                private double[ ] maHighMP;
                /// <summary>Size in Hz base on sample rate 17400 fft 256 (else need to be recalculated).</summary>
                public double FFTSTEP;
                /// <summary>
                /// Only the lower half of the spectrum is used: binToLocMapTarget builds NFFT/2 + 1
                /// = 129 entries.
                /// </summary>
                public long NFFT;
                /// <summary>
                /// Offset added by ToInd and by binToLocMapTarget's own indexing. It starts at 0
                /// and binToLocMapTarget resets it to 0, which makes ToInd a plain 1-based to
                /// 0-based conversion.
                /// </summary>
                private long ml;

                public long ChanStart(long Index){
                    return maStartArray[Index];
                }

                public long ChanEnd(int Index){
                    return maEndArray[Index];
                } 

                public long[] StartArray(){
                    return maStartArray;
                }

                public long[] EndArray()
                {
                    return maEndArray;
                }

                /// <summary>
                /// Centre frequency of each band, taken as the geometric mean of its start and end
                /// bins times FFTSTEP; e.g. bins 10..12 give sqrt(120) ≈ 10.95 bins ≈ 745 Hz.
                /// Unlike maFCenter, this follows the final band edges, including any ExtendLow or
                /// ExtendHighToBW change.
                /// </summary>
                public double[] FCenter( )
                {
                    double[] d = new double[maStartArray.Length];
                    for(int i =0; i< maStartArray.Length; i++)
                        d[i] = FFTSTEP * Math.Sqrt(maStartArray[i]*maEndArray[i]);
                    return  d;
                }

                /// <summary>
                /// fL and fH are parallel arrays of nominal band edges in Hz, one entry per
                /// channel. Tries channel numbers 1 to n−1 as the anchor and scores each legal
                /// layout by the summed absolute log ratio between sqrt(fL·fH) and the band's
                /// geometric-mean bin frequency. The lowest score wins; ties keep the lower anchor
                /// because the comparison is strict.
                /// </summary>
                public void ComputeFreqToFFTBins( double[] fL, double[] fH )
                {
                    double dPenMin = 0, dPenCur;
                    long iPenMin = -1;
                    int iCh;
                    bool bFound = false;
                    long iCur;
                    double[] fc = new double[ fL.Length ];

                    for( int i = 0; i < fL.Length; i++ ) {
                        fc[ i ] = Math.Sqrt( fL[ i ] * fH[ i ] );
                    }
                    iCh = fL.Length;

                    // Channel n is never tried as anchor. With fewer than two channels the loop
                    // does not run and the method throws below.
                    for( iCur = 1; iCur < iCh; iCur++ ) {
                        if( ComputeFreqToFFTBins1( fL, fH, iCur ) ) {
                            dPenCur = 0;
                            for( int i = 0; i < fL.Length; i++ ) {
                                dPenCur += Math.Abs( Math.Log( fc[ i ] ) - Math.Log( Math.Sqrt( maStartArray[ i ] * maEndArray[ i ] ) * FFTSTEP ) );
                            }
                            if( !bFound ) {
                                iPenMin = iCur;
                                dPenMin = dPenCur;
                                bFound = true;
                            } else if( dPenCur < dPenMin ) {
                                dPenMin = dPenCur;
                                iPenMin = iCur;
                            }
                        }
                    }

                    // Each successful trial rebuilt the bin arrays, so the winning anchor is run
                    // again to leave its layout in place. Failed trials return before touching the
                    // arrays.
                    if( bFound ) {
                        ComputeFreqToFFTBins1( fL, fH, iPenMin );
                    } else {
                        throw new ApplicationException( "CFreqToFFTBins - Frequency-to-place alignment untenable." );
                    }
                }

                /// <summary>
                /// With ml at 0, channel 1 maps to index 0 and channel n to index n−1.
                /// </summary>
                private long ToInd( long i )
                {
                    return i - 1 + ml;
                }

                /// <summary>
                /// Builds one layout around channel iAnchor (1-based). The anchor gets the bin
                /// nearest its nominal centre, then neighbours are placed one at a time outward,
                /// each on the first bin beyond the previous one whose log frequency is closer to
                /// that channel's centre than the next bin further out. Centre bins therefore rise
                /// strictly with channel number. Returns false, leaving the bin arrays untouched,
                /// when the downward walk reaches bin 1 or below.
                /// </summary>
                private bool ComputeFreqToFFTBins1( double[] fL, double[] fH, long iAnchor )
                {
                    long iCh;
                    double[] fc = new double[ fL.Length ];
                    for( int i = 0; i < fL.Length; i++ ) {
                        fc[ i ] = Math.Sqrt( fL[ i ] * fH[ i ] );
                    }
                    iCh = fL.Length;
                    long[] vBi = new long[ fL.Length ];
                    //-- Start The Search
                    double bT, bC, bH, bF;
                    long b = ( long )Math.Round( fc[ ToInd( iAnchor ) ] / FFTSTEP );    // Start the anchor at a frequency bin whose frequency is closest to the nominal one
                    // Example: a 150 Hz centre gives round(2.2) = 2, which is raised to 3.
                    if( b < 3 ) {
                        b = 3; // Note that ChanStart is required to be > 2
                    }
                    bT = b;
                    vBi[ ToInd( iAnchor ) ] = ( long )bT;
                    bT--;  // For going toward the low frequency
                    // For low-frequency advance
                    for( long i = ( long )iAnchor - 1; i >= 1; i-- ) {
                        bF = Math.Log( fc[ ToInd( i ) ] );
                        bC = Math.Log( ( double )( bT * FFTSTEP ) );
                        bH = Math.Log( ( double )( ( bT - 1 ) * FFTSTEP ) );
                        // Steps down while the bin below is nearer in log frequency. Example: with
                        // bT = 10 (≈680 Hz) and a 600 Hz centre, bin 9 (≈612 Hz) is nearer, so bT
                        // becomes 9; bin 8 (≈544 Hz) is farther, so the walk stops at 9.
                        while( Math.Abs( bF - bC ) > Math.Abs( bF - bH ) ) {
                            bT--; // Advance down in frequency
                            if( bT <= 1 ) {
                                return false; // Failed due to impossible allocation
                            } else {
                                bC = Math.Log( ( double )( bT * FFTSTEP ) );
                                bH = Math.Log( ( double )( ( bT - 1 ) * FFTSTEP ) );
                            }
                        }
                        vBi[ ToInd( i ) ] = ( long )bT;
                        // The next lower channel must sit strictly below this bin. Because the
                        // check follows the decrement, every assigned low-side centre bin is at
                        // least 3 when the layout succeeds.
                        bT--;
                        if( bT <= 1 ) // Check for bin to dodge DC performance artifacts
                        {
                            return false; // Failed due to impossible allocation
                        }
                    }
                    bT = b + 1;                          // Start at a higher frequency
                    // For high-frequency advance
                    for( long i = iAnchor + 1; i <= iCh; i++ ) {
                        bF = Math.Log( fc[ ToInd( i ) ] );
                        bC = Math.Log( ( double )( bT * FFTSTEP ) );
                        bH = Math.Log( ( double )( ( bT + 1 ) * FFTSTEP ) );
                        // Mirror of the downward walk: steps up while bin bT + 1 is nearer in log
                        // frequency. This direction has no limit check.
                        while( Math.Abs( bF - bC ) > Math.Abs( bF - bH ) ) {
                            bT++; // Advance up in frequency
                            bC = Math.Log( bT * FFTSTEP );
                            bH = Math.Log( ( bT + 1 ) * FFTSTEP );
                        }
                        vBi[ ToInd( i ) ] = ( long )bT;
                        bT++;
                    }
                    // Frequency in Hz of each chosen centre bin, e.g. bin 10 gives about 679.7 Hz.
                    maFCenter = new double[ fL.Length ];
                    for( int i = 0; i < fL.Length; i++ ) {
                        maFCenter[ i ] = vBi[ i ] * FFTSTEP;
                    }
                    // Band edges come from the gaps between neighbouring centre bins, using the
                    // split tables. The loops below set only channels 2 to n−1. Channels 1 and n,
                    // and the start of the channel just above the anchor, are fixed afterwards.
                    maStartArray = new long[ fL.Length ];
                    maEndArray = new long[ fL.Length ];
                    // Up to and including the anchor, the lower band takes ceil(g/2) and the upper
                    // floor(g/2), so an odd bin goes to the channel farther from the anchor and
                    // the bands meet with no gap or overlap. Example: centres 10 and 14 leave g =
                    // 3, giving end 12 for the lower channel and start 13 for the upper.
                    for( long i = 2; i <= iAnchor; i++ ) {
                        maStartArray[ ToInd( i ) ] = ( long )Math.Round( ( double )( vBi[ ToInd( i ) ] - maLowMP[ ( long )vBi[ ToInd( i ) ] - ( long )vBi[ ToInd( i ) - 1 ] - 1 ] ) );
                        maEndArray[ ToInd( i ) ] = ( long )Math.Round( ( double )( vBi[ ToInd( i ) ] + maHighMP[ ( long )vBi[ ToInd( i ) + 1 ] - ( long )vBi[ ToInd( i ) ] - 1 ] ) );
                    }
                    // Above the anchor the halves swap, so the farther channel again gets the odd
                    // bin: centres 10 and 14 give end 11 and start 12.
                    for( long i = iAnchor + 1; i < iCh; i++ ) {
                        maStartArray[ ToInd( i ) ] = ( long )Math.Round( ( double )( vBi[ ToInd( i ) ] - maHighMP[ ( long )vBi[ ToInd( i ) ] - ( long )vBi[ ToInd( i ) - 1 ] - 1 ] ) );
                        maEndArray[ ToInd( i ) ] = ( long )Math.Round( ( double )( vBi[ ToInd( i ) ] + maLowMP[ ( long )vBi[ ToInd( i ) + 1 ] - ( long )vBi[ ToInd( i ) ] - 1 ] ) );
                    }
                    // Channel 1's own centre bin is not used. It becomes the single bin just below
                    // channel 2's start and is then widened down to the bin of fL[0], provided
                    // that bin is above 2 and not above the end. Example: fL[0] = 250 Hz gives
                    // round(3.68) = 4, so an end of 6 yields bins 4..6.
                    maEndArray[ ToInd( 1 ) ] = maStartArray[ ToInd( 2 ) ] - 1;
                    maStartArray[ ToInd( 1 ) ] = maEndArray[ ToInd( 1 ) ];
                    if( maStartArray[ ToInd( 1 ) ] >= Math.Round( fL[ ToInd( 1 ) ] / FFTSTEP ) && Math.Round( fL[ ToInd( 1 ) ] / FFTSTEP ) > 2 ) {
                        maStartArray[ ToInd( 1 ) ] = ( long )Math.Round( fL[ ToInd( 1 ) ] / FFTSTEP );
                    }
                    // The gap next to the anchor was sized with the larger half on both sides, so
                    // an odd gap makes the two bands share a bin: centres 10 and 14 give anchor
                    // end 12 and neighbour start 12. This moves the neighbour to start one past
                    // the anchor's end.
                    if( iAnchor < iCh ) {
                        maStartArray[ ToInd( iAnchor + 1 ) ] = maEndArray[ ToInd( iAnchor ) ] + 1;
                    }
                    // The top channel starts right after its neighbour and ends at the bin of its
                    // nominal high edge; e.g. fH = 8000 Hz gives round(117.7) = 118.
                    maStartArray[ ToInd( iCh ) ] = maEndArray[ ToInd( iCh ) - 1 ] + 1;
                    maEndArray[ ToInd( iCh ) ] = ( long )Math.Round( fH[ ToInd( iCh ) ] / FFTSTEP );
                    return true;
                }

                /// <summary>
                /// Fills the split tables and fixes NFFT at 256, so FFTSTEP is about 67.97 Hz. The
                /// bin arrays stay null until ComputeFreqToFFTBins succeeds.
                /// </summary>
                public FreqToFFTBins( )
                {

                    maLowMP = new double[ 51 ];
                    maHighMP = new double[ 51 ];
                    long i;
                    bool b1, b2;
                    long l1 = 0;
                    long l2 = 0;
                    b1 = false;
                    b2 = true;

                    // The two flags toggle out of step, so maLowMP runs 0,0,1,1,2,… and maHighMP
                    // runs 0,1,1,2,2,…
                    for( i = 0; i < maLowMP.Length; i++ ) {
                        maLowMP[ i ] = l1;
                        maHighMP[ i ] = l2;
                        if( b1 ) l1++;
                        if( b2 ) l2++;
                        b1 = !b1;
                        b2 = !b2;
                    }
                    NFFT = 256;
                    FFTSTEP = 17400.0 / NFFT;
                }

                /// <summary>
                /// Maps the bins to the respective "location" along the cochlea, in percent of the way between electrodes
                /// </summary>
                /// <param name="chanDests">Target location of each channel.</param>
                public int[] binToLocMapTarget( double[] chanDests )
                {
                    long i;
                    long iCh = maStartArray.Length;
                    // Each channel's destination t gets a place span bounded by the midpoints to
                    // its neighbours' destinations and clipped to [floor(t), ceil(t)]. That
                    // channel's bins then get evenly spaced locations across the span. chanDests
                    // needs at least one entry per channel, in the same order as the bin arrays.
                    ml = 0;
                    // Sentinels −1 below and 17 above let the first and last channels use the same
                    // midpoint formula as the others.
                    double[] bD = new double[ iCh + 2 ];
                    bD[ 0 ] = -1;
                    for( i = 0; i < iCh; i++ ) {
                        bD[ i + 1 ] = chanDests[ i ];
                    }
                    bD[ iCh + 1 ] = 17;
                    double[ , ] bE = new double[ iCh, 4 ];
                    long[ , ] bBoundViol = new long[ iCh, 3 ];
                    for( i = 0; i < iCh; i++ ) {
                        double t = chanDests[ i ];
                        double ta = ( bD[ i ] + t ) / 2;
                        double tb = ( bD[ i + 2 ] + t ) / 2;
                        // Example with destinations 1.0, 1.5, 2.0: for 1.0, tb = 1.25 exceeds
                        // ceil(1.0) = 1, so it is clipped to 1 and flagged. For 1.5 the span stays
                        // 1.25..1.75 and is not flagged.
                        if( ta < Math.Floor( t ) ) {
                            ta = Math.Floor( t );
                            bBoundViol[ i, 1 ] = 1;
                        }
                        if( tb > Math.Ceiling( t ) ) {
                            tb = Math.Ceiling( t );
                            bBoundViol[ i, 2 ] = 1;
                        }
                        bE[ i, 1 ] = t;
                        bE[ i, 2 ] = ta;
                        bE[ i, 3 ] = tb;
                    }
                    if( bE[ 0, 2 ] < 0 ) {
                        bE[ 0, 2 ] = 0;
                    }
                    // Neighbouring spans must meet. Where clipping made them differ, the clipped
                    // boundary wins, so in the example the 1.5 channel's span becomes 1..1.75. A
                    // difference with no clip on either side throws.
                    for( long i1 = 0; i1 < iCh - 1; i1++ ) {
                        double t = bE[ i1, 3 ];
                        double ta = bE[ i1 + 1, 2 ];
                        if( Math.Abs( ta - t ) > .0000000001 ) {
                            if( bBoundViol[ i1, 2 ] > 0 ) {
                                bE[ i1 + 1, 2 ] = bE[ i1, 3 ];
                            } else if( bBoundViol[ i1 + 1, 1 ] > 0 ) {
                                bE[ i1, 3 ] = bE[ i1 + 1, 2 ];
                            } else {
                                throw new ApplicationException( "FATAL ERROR binToLocMapTarget" );
                            }
                        }
                    }

                    // Bin k is stored at index k + 1. Bins below the first channel keep floor of
                    // the first destination, and index 0 of the returned array is left at 0.
                    double[] bLocC = new double[ NFFT / 2 + 1 ];
                    double D;

                    D = Math.Floor( chanDests[ 0 ] );
                    for( long i1 = 0; i1 < bLocC.Length; i1++ ) {
                        bLocC[ i1 ] = D;
                    }
                    D = 0;
                    double da = 0;
                    for( i = 1; i <= iCh; i++ ) {
                        double t = bE[ i - 1, 1 ];
                        double ta = bE[ i - 1, 2 ];
                        double tb = bE[ i - 1, 3 ];
                        // Example: span 1..1.75 over bins 10..12 gives a step of 0.25 and
                        // locations 1.125, 1.375 and 1.625, each bin placed at its own midpoint
                        // within the span.
                        D = ( tb - ta ) / ( maEndArray[ i - 1 + ml ] - maStartArray[ i - 1 + ml ] + 1 );
                        da = ta + D / 2;
                        for( long j1 = maStartArray[ i - 1 + ml ]; j1 <= maEndArray[ i - 1 + ml ]; j1++ ) {
                            // A band end of 128 or more falls outside the table and throws
                            // IndexOutOfRangeException.
                            bLocC[ j1 + 1 ] = da;
                            da = da + D;
                        }
                    }
                    // Converts locations to fixed point at 512 units per electrode step, rounded;
                    // e.g. 1.375 becomes 704.
                    for( long j1 = 1; j1 <= NFFT / 2; j1++ ) {
                        bLocC[ j1 ] = Math.Round( bLocC[ j1 ] * 512 );
                    }
                    // After the loop, da is one step past the last bin, so da − D is the top bin's
                    // location. Bins above the top channel get one unit below the next whole
                    // electrode; e.g. 14.875 gives 15·512 − 1 = 7679.
                    D = ( Math.Floor( da - D ) + 1 ) * 512 - 1;
                    long c;
                    c = maEndArray[ iCh - 1 + ml ];
                    for( long j1 = c + 1; j1 < NFFT / 2; j1++ ) {
                        bLocC[ j1 + 1 ] = D;
                    }
                    int[] dInts = new int[ NFFT / 2 + 1 ];
                    for( long j1 = 1; j1 <= NFFT / 2; j1++ ) {
                        dInts[ j1 ] = ( int )Math.Round( bLocC[ j1 ] );
                    }
                    return dInts;
                }

                /// <summary>
                /// Can only lower channel 0's start, to the bin nearest lpCutoffHz, and never to 2
                /// or below. Example: 250 Hz gives bin 4, which replaces a start of 6 but leaves a
                /// start of 3 as it is.
                /// </summary>
                public void ExtendLow( double lpCutoffHz )
                {
                    long i = ( long )Math.Round( lpCutoffHz / FFTSTEP );
                    if( i < 2 ) {
                        i = 3;
                    }
                    if( i < maStartArray[ 0 ] && i > 2 ) {
                        maStartArray[ 0 ] = i;
                    }
                }

                /// <summary>
                /// Can only raise the end bin of channel nChans − 1 to the bin nearest BWHW, and
                /// only while that bin stays below NFFT/2 − 2 = 126. That keeps it inside
                /// binToLocMapTarget's table; e.g. 8000 Hz gives 118.
                /// </summary>
                public void ExtendHighToBW( long nChans, double BWHW )
                {
                    long j = ( long )Math.Round( BWHW / FFTSTEP );
                    if( j > maEndArray[ nChans - 1 ] && j < ( NFFT / 2 ) - 2 ) {
                        maEndArray[ nChans - 1 ] = j;
                    }
                }
            }

            /// <summary>
            /// Tuning Assistant computations class.
            /// </summary>
            private partial class CSStratTunerAssistant
            {
                private const int FS = 17400;
                private const int BANDWIDTH = 8000;
                private const double DEFAULT_SLOPE = 3.5;
                private const int NELECTRODES = 16;
                private const int NFFT = 256;
                private const int FFTSTEP = 67; // in hz
                private const int MAXCHANS = 15;

                /// <summary>
                /// Each assistant owns its own calculator. ChannelLoc reads this calculator's band
                /// edges, so a fit must already have run on this instance.
                /// </summary>
                private NRDriver.FreqToFFTBins moFFB = new NRDriver.FreqToFFTBins( );

                public double DefSlope;
                public double DefInterc;

                private double[] mdInterpSlopes;
                public int nChans;          // Max of 15 if MAXCHANS = 15, Default of 15 for tuner use

                /// <summary>
                /// BinToLocMap and ChannelLoc read bin k at index k + 1, and ChannelLoc divides
                /// these values by 512 to get electrode steps. Both throw NullReferenceException
                /// while mdBinToLoc is unset.
                /// </summary>
                private int[ ] mdBinToLocTarget;
                private int[ ] mdBinToLoc;

                private long[] mChanToElLow = new long[15];  // number of low electrodes for each channel e.g. 0,1,2
                private long[] mChanToElHigh = new long[15]; // number of high electrodes for each channel e.g. 1,2,3

                private long[] mChanToTargetFL = new long[15]; // user target frequency, low
                private long[] mChanToTargetFH = new long[15]; // user target frequency, high
                private long[] mChanToTargetFC = new long[15]; // user target frequency, center

                private long[] mChanStartLoc = new long[15];   // fractional location of nominal low frequency for each channel

                /// <summary>
                /// Electrode pair per channel, which SetPulsedStimulation matches against the tone
                /// and masker channels.
                /// </summary>
                private long[] mChanToElLowVirtual = new long[15];
                private long[] mChanToElHighVirtual = new long[15];

                private long[] mwFiltStart = new long[15]; // start bin of filter for each channel
                private long[] mwFiltEnd = new long[15]; // end bin of filter for each channel
                private long[] mweightsInd = new long[15];
                private long[] mweightsArray = new long[1024];

                private OUTCHAN[] mOutChans = new OUTCHAN[15];

                public CSStratTunerAssistant( )
                {

                }

                public int BinToLocMap( int iBin )
                {
                    return mdBinToLoc[ iBin + 1 ];
                }

                public int ChanToElLowVirtual( int iPair )
                {
                    return ( int )mChanToElLowVirtual[ iPair ];
                }

                public int ChanToElHighVirtual( int iPair )
                {
                    return ( int )mChanToElHighVirtual[ iPair ];
                }

                public int ChanToElLow( int iPair )
                {
                    return ( int )mChanToElLow[ iPair ];
                }

                public int ChanToElHigh( int iPair )
                {
                    return ( int )mChanToElHigh[ iPair ];
                }

                public double[] InterpSlopes( )
                {
                    return mdInterpSlopes;
                }

                /// <summary>
                /// Returns a channel's position as a fractional electrode number between its low
                /// and high electrodes. The place value of the channel's mid bin is shifted by the
                /// channel's weight offset and scaled by its weight factor over 12, and the result
                /// is the interpolation fraction between the two electrodes. Needs moFFB's bin
                /// arrays and mdBinToLoc to be filled.
                /// </summary>
                public double ChannelLoc( int iChan )
                {
                    long[ ] iFStart;
                    long[ ] iFEnd;
                    double db;
                    double d;
                    int i1;
                    int i2;
                    long i3;
                    long i4;

                    iFStart = moFFB.StartArray( );
                    iFEnd = moFFB.EndArray( );
                    db = ( iFStart[ iChan ] + iFEnd[ iChan ] ) / 2.0;   // Average bin
                    // Math.Round uses banker's rounding, so a mid bin of 11.5 becomes 12 and 10.5
                    // becomes 10.
                    db = Math.Round( db );
                    i1 = ( int )Math.Floor( db );                     // Lower Integer near Average Freq
                    i2 = ( int )Math.Ceiling( db );                   // Higher Integer near Average Freq
                    if( i1 == i2 ) {
                        d = mdBinToLoc[ i1 + 1 ] / 512.0;
                    } else                                           // True if we have a non-Integer Average Freq
                    {
                        d = ( mdBinToLoc[ i1 + 1 ] * ( i2 - db ) + mdBinToLoc[ i2 + 1 ] * ( db - i1 ) ) / 512;
                    }
                    i3 = mChanToElLow[ iChan ];
                    i4 = mChanToElHigh[ iChan ];
                    d = ( d + ( mOutChans[iChan].mWeightAdd / 512.0 ) ) * mOutChans[iChan].mWeightMult / 12;
                    // Example: a fraction of 0.25 between electrodes 3 and 4 gives 3.25. Fractions
                    // outside 0..1 land beyond the pair.
                    return i3 * ( 1 - d ) + i4 * d;
                }

            }

        /// <summary>
        /// Pause applied after SetPulsedStimulation pushes parameters, but only while
        /// OptimizeGlobalStimRange is set.
        /// </summary>
        private static int SleepMsForOptimizeGlobalStimRange = 100;

        /// <summary>
        /// Configures the driver for pulsed stimulation.
        /// </summary>
        /// <param name="param">Strategy parameters for the stimulation.</param>
        /// <param name="stimConfig">Stimulation configuration such as whether
        /// the stimulation is tone, clicks, or noise, and values defining the
        /// stimulating channels, amplitude, loudness, scaling, durations, and
        /// delays.</param>
        /// <param name="stimPulse">Contains the M and T values for the given stimulus.</param>
        /// <param name="isPestCalibrationTableComplete">If true, then all PEST comfort and
        /// threshold tables have been filled with data.</param>
        /// <exception cref="System.ArgumentException">Thrown if both the IsToneMode
        /// and IsNoiseMode properties are false.</exception>
        protected override void SetPulsedStimulation( StrategyParams param, StimulationConfiguration stimConfig, StimPulse stimPulse, bool isPestCalibrationTableComplete )
        {
            const Int16 DEFAULT_CLIP = 12000;   // For spectral-filter mode only

            int i;
            Int16 w;
            Int16[] kk;
            Int16 i1;
            Int16 ii;

            Int16[] w_Par;

            // Check that the incoming stimulation configuration has either tones or noise
            // enabled.  It must, because there is no clicks mode for NRS.
            if( !stimConfig.IsToneMode && !stimConfig.IsNoiseMode ) {
                throw new ArgumentException( "StimulationConfiguration: IsToneMode or IsNoiseMode must be true when calling SetPulsedStimulation." );
            }

            // Every call turns RF optimisation off and fixes the stimulation RF level on the given
            // parameters before they are pushed.
            param.Common.EnableRFOptFlag = RFOptType.Off;
            param.Common.StimRFlevel = 15;

            // i is a one-bit mask shifted left once per channel, so channel ch is selected by bit
            // ch of stimPulse.ChannelMask; e.g. mask 0x0004 selects channel 2 only.
            i = 1;
            int iLastChanOn = -1, iMaskerChannel = -1;
            int iToneChannel = -1;
            for( int ch = 0; ch < param.Channels.Length; ch++ ) {
                NRStrategyChannel channel = ( NRStrategyChannel )param.Channel( ch );

                // Find the last channel that is enabled in the frame. This is
                // important so we can let the charge injector know the last valid
                // channfel, and stimulation above that should never occur properly.
                if( ch < NRStrategyChannel.OriginalChannelCount ) {
                    if( channel.Enabled ) {
                        iLastChanOn = ch;
                    }
                }

                // Until the PEST tables are complete, every channel's clip is zeroed and M and T
                // are left unchanged. The tone and masker indices then stay −1, so no pair is
                // marked below.
                if( !isPestCalibrationTableComplete ) {
                    channel.Clip = 0;
                } else if( ( stimPulse.ChannelMask & i ) != 0 ) {
                    channel.M = stimPulse.M;
                    channel.T = stimPulse.T;
                    channel.Clip = ( stimConfig.StimSweepPattern as StimSweepPattern ).ClipLevels[ ch ];

                    // When several mask bits are set, the highest selected channel becomes the
                    // tone or masker channel.
                    if( stimConfig.IsToneMode ) {
                        iToneChannel = ch;
                    } else {
                        iMaskerChannel = ch;
                    }
                } else {
                    channel.M = 0;
                    channel.T = 0;

                    // In noise mode, unselected channels keep their clip level.
                    if( stimConfig.IsToneMode ) {
                        channel.Clip = 0;
                    }
                }

                i <<= 1;
            }

            // A fresh tuner assistant is fitted from these parameters on each call, and its
            // channel pairs drive the command built below. nrsp is the same object as param, so
            // the two flags cleared here travel with the later SetParams.
            CSStratTunerAssistant TunerAssistHW = new CSStratTunerAssistant( );
            NRStrategyParams nrsp = ( NRStrategyParams )param;
            TunerAssistHW.Fit( new ALLPARAMS.TuningParamData( nrsp ), nrsp );
            nrsp.nrfp.LowPowerEnabled = false;
            nrsp.nrfp.bNREnabled = false;

            // Four header words, then one word per tuner channel, each preset to −1 to mean the
            // pair is not marked.
            w_Par = new Int16[ 4 + TunerAssistHW.nChans ];
            kk = new Int16[ TunerAssistHW.nChans ];

            for (w = 0; w < TunerAssistHW.nChans; w++)
                w_Par[ 4 + w ] = -1;

            _noiseModeGainsDb = new double[ param.Channels.Length ];
            for ( w = 0; w < TunerAssistHW.nChans; w++ ) {
                Int16 iLowChan = ( Int16 )TunerAssistHW.ChanToElLowVirtual( w );     // lower end of channel pair
                Int16 iHighChan = ( Int16 )TunerAssistHW.ChanToElHighVirtual( w );   // upper end of channel pair

                // Tone mode marks only a pair whose low or high electrode is the tone channel, and
                // the low end is checked first. Example: pair 3 gets 1536 when the tone is on its
                // low electrode and 2048 when it is on its high one.
                if ( stimConfig.IsToneMode ) {
                    if ( iLowChan == iToneChannel ) {
                        w_Par[ 4 + w ] = ( Int16 )( w * 512 );
                    } else if ( iHighChan == iToneChannel )
                    {
                        w_Par[ 4 + w ] = ( Int16 )( ( w + 1 ) * 512 );
                    }
                } else if ( stimConfig.IsNoiseMode ) {
                    // Noise mode marks every pair, adding one step of 512 when the masker is the
                    // last enabled channel.
                    if ( iMaskerChannel == iLastChanOn ) {
                        w_Par[ 4 + w ] = ( Int16 )( ( w * 512 ) + 512 );
                    } else {
                        w_Par[ 4 + w ] = ( Int16 )( w * 512 );
                    }

                    // Noise gains
                    double gainDb = -1.0 * Math.Log( TunerAssistHW.nBinLim( w ) + 1, 2 );
                    // gainDb is −log2(nBinLim + 1), e.g. −2 for a pair with 3. Because the array
                    // starts at zero, each electrode ends with the most negative gain of the pairs
                    // that use it, and electrodes in no pair keep 0.
                    _noiseModeGainsDb[ iLowChan ] = Math.Min( _noiseModeGainsDb[ iLowChan ], gainDb );
                    _noiseModeGainsDb[ iHighChan ] = Math.Min( _noiseModeGainsDb[ iHighChan ], gainDb );
                }
                kk[ w ] = DEFAULT_CLIP;  // For spectral-filter mode only
            }

            // Build frequency vector (place locations) (DSP load can be substantially reduced if we only do this if noise is active)
            if ( ProcessorInfo.IsPanteraLike( ConnectedProcessorType ) && stimConfig.IsNoiseMode ) {
                // Selects the FILT_CORR_LOG2 row by channel count. w_Par2 holds one table value
                // per channel, followed by one value per channel derived from the running bin
                // counts.
                int iWhichGain = TunerAssistHW.nChans - 3;

                Int16[] w_Par2 = new Int16[ TunerAssistHW.nChans * 2 ];
                for ( i = 0; i < TunerAssistHW.nChans; i++ ) {
                    w_Par2[ i ] = ( Int16 )FILT_CORR_LOG2[ iWhichGain, i ];
                }

                Int16[] w_CumuNbinLim = new Int16[ TunerAssistHW.nChans ];
                // Note that this PreCD "Base Line fragment" mimics the basespread except for the last channel 
                // so that it faithfully represents the intended centroid alignment from the viewpoint of the DSP
                w_CumuNbinLim[ 0 ] = ( Int16 )( +5 );
                // Running sum that starts at 5 and adds each channel's bin count from channel 1
                // on; e.g. counts 2, 3, 4 give 5, 8, 12.
                for ( i1 = 1; i1 < TunerAssistHW.nChans; i1++ ) {
                    w_CumuNbinLim[ i1 ] = ( Int16 )( w_CumuNbinLim[ i1 - 1 ] + TunerAssistHW.nBinLim( i1 ) );
                }
                for ( ii = 0; ii < TunerAssistHW.nChans; ii++ ) {
                    // Marked pairs get a value from their running sum plus half their width;
                    // unmarked pairs get the default clip.
                    if ( w_Par[ ii + 4 ] >= 0 ) {
                        w_Par2[ ii + TunerAssistHW.nChans ] = ( Int16 )( Math.Round( ( w_CumuNbinLim[ ii ] + ( ( TunerAssistHW.nBinLim( ii ) - 1 ) / 2 ) ) * 67.969 ) );
                    } else {
                        w_Par2[ ii + TunerAssistHW.nChans ] = ( Int16 )kk[ ii ];
                    }
                }
            }

            // Only these two processor types receive the clip array at the freqsIn map address.
            if ( ConnectedProcessorType == ProcessorType.Rainier || ConnectedProcessorType == ProcessorType.Everest ) {
                WriteMemory( GetMapAddress( "freqsIn" ), kk );
            }

            // Header words; word 3 is the number of pair words that follow.
            w_Par[ 0 ] = 42;
            w_Par[ 1 ] = 0;
            w_Par[ 2 ] = 0;
            w_Par[ 3 ] = ( Int16 )TunerAssistHW.nChans;

            // The command goes out before the parameters are pushed below.
            SendUserCommand( DspOpCode.NrsTest, w_Par );

            BeforeBurstStimulationSetParams( param );

            // The finally block clears ApplyNoiseModeGain, so the flag covers only this push even
            // if SetParams throws. The same block waits when OptimizeGlobalStimRange is set, which
            // SetupToneModeStim does.
            try
            {
                if ( stimConfig.IsNoiseMode ) {
                    ApplyNoiseModeGain = true;
                }

                ( ( StrategyDriver )this ).SetParams( param );
            }
            finally
            {
                if ( OptimizeGlobalStimRange ) {
                    Thread.Sleep( SleepMsForOptimizeGlobalStimRange );
                }

                ApplyNoiseModeGain = false;
            }
        }

        /// <summary>
        /// Holds the clone stored by the private SetParams. The properties below cast its parts and
        /// throw InvalidCastException if the stored objects are of other types.
        /// </summary>
        private NRStrategyParams DriverParameters
        {
            get { return moCachedParams; }
            set { moCachedParams = value; }
        }

        private StrategyCommon DriverCommon { get { return DriverParameters.Common; } }

        private HiResStimulation DriverStimulation
        { get { return ( HiResStimulation )DriverParameters.Stimulation; } }

        private CIIStrategyFilters DriverFilters
        { get { return ( CIIStrategyFilters )DriverParameters.Filters; } }

        private CIIStrategyIcsConfig DriverIcsConfig
        { get { return ( CIIStrategyIcsConfig )DriverParameters.IcsConfig; } }

        private StrategyChannel[] DriverChannels
        { get { return DriverParameters.Channels; } }

        /// <summary>
        /// Returns a fresh 16-channel parameter block through the out argument.
        /// </summary>
        internal static void InitializeToDefaults( out ALLPARAMS ap )
        {
            ap = new ALLPARAMS( 16 );
        }

        /// <summary>
        /// Re-sends the cached parameters in full by marking everything dirty. Any failure,
        /// including one the private overload has already wrapped, is wrapped again in
        /// DriverException.
        /// </summary>
        internal void SetParams( )
        {
            try
            {
                SetParams( DriverParameters, true );
            }
            catch( Exception e )
            {
                throw new DriverException( "Failed SetParams", e );
            }
        }

        /// <summary>
        /// Caches a clone of fp and, when online, writes only the dirty parts, so the caller can
        /// keep changing fp without affecting the driver.
        /// </summary>
        public virtual void SetParams( NRStrategyParams fp )
        {
            try
            {
                SetParams( ( NRStrategyParams )fp.Clone( ), false );
            }
            catch( Exception e )
            {
                throw new DriverException( "Failed SetParams", e );
            }
        }

        /// <summary>
        /// Stores a further clone so the cache never shares an object with its caller. While
        /// offline the parameters are only cached, and a later SetParams() pushes them in full.
        /// </summary>
        private void SetParams( NRStrategyParams fp, bool UpdateAll )
        {

            GenericStructureDriver.WriteMode eMode = UpdateAll ? GenericStructureDriver.WriteMode.UpdateAll : GenericStructureDriver.WriteMode.UpdateDirty;

            try
            {
                if( UpdateAll )
                {
                    AllDirty = true;
                }
                DriverParameters = ( NRStrategyParams )fp.Clone( );
                if( IsDriverOnline )
                {
                    RefreshDsp( eMode );
                }
            }
            catch( Exception e )
            {
                throw new DriverException( "Failed SetParams", e );
            }
        }

        /// <summary>
        /// Each call builds a new object through DefaultParams, so callers may change the result
        /// freely.
        /// </summary>
        public override StrategyParams GetDefaultParams( )
        {
            return DefaultParams;
        }

        /// <summary>
        /// Throws InvalidCastException for parameter objects that are not NRStrategyParams.
        /// </summary>
        public override int CalculateRepetitionRate(StrategyParams strategyParams)
        {
            return CalculateRepRate((NRStrategyParams) strategyParams);
        }

        public static NRStrategyParams DefaultParams
        {
            get { return new NRStrategyParams( 20, 255, true ); }
        }

        public override ChannelConfigurationVerifier GetChannelVerifier()
        {
            return new F120ChannelConfigurationVerifier();
        }

        /// <summary>
        /// Computes the maximum number of DSP periods that an individual channel may have as its pulse width.
        /// </summary>
        /// <param name="channelIndex">The channel index.</param>
        protected override int GetMaxPulseWidthInBaseUpdateIntervals(int channelIndex)
            {
            // Only the first channel past the original set, at index OriginalChannelCount, may use
            // four times the usual maximum pulse width.
            if (channelIndex == (NRStrategyChannel.OriginalChannelCount)) {
                return (MaxPulseWidthInBaseUpdateIntervals * 4);
            }

            return MaxPulseWidthInBaseUpdateIntervals;
        }

        /// <summary>
        /// The tone, noise and speech setups write a mode word to dbgMODE on Rainier and Everest
        /// processors only. Each also sets OptimizeGlobalStimRange, which SetPulsedStimulation
        /// checks before pausing, and only tone mode turns it on.
        /// </summary>
        public override void SetupToneModeStim()
        {
            if (ConnectedProcessorType == ProcessorType.Rainier || ConnectedProcessorType == ProcessorType.Everest)
            {
                WriteMemory(GetMapAddress("dbgMODE"), new short[]{ 8063 });
            }
            OptimizeGlobalStimRange = true;
        }

        public override void SetupNoiseModeStim()
        {
            if (ConnectedProcessorType == ProcessorType.Rainier || ConnectedProcessorType == ProcessorType.Everest)
            {
                WriteMemory(GetMapAddress("dbgMODE"), new short[] { 8191 });
            }
            OptimizeGlobalStimRange = false;
        }

        public override void SetupSpeechModeStim()
        {
            if (ConnectedProcessorType == ProcessorType.Rainier || ConnectedProcessorType == ProcessorType.Everest)
            {
                WriteMemory(GetMapAddress("dbgMODE"), new short[] { 8191 });
            }
            OptimizeGlobalStimRange = false;
        }

        /// <summary>
        /// Calculates the repetition rate for the specified parameters.
        /// </summary>
        public static int CalculateRepRate(NRStrategyParams nrParams)
        {
            // Initialze the frame time with the base frame time in seconds.
            double frameTimeInSeconds = CalculateFrameTimeInSeconds(nrParams);

            // Add in the pulse time for each extended channel. Calculate in seconds for easy
            // comparison with the base frame time in seconds.
            for (int i = 0; i < nrParams.extendedChannels.Length; i++)
            {
                // Each enabled extended channel adds one pulse pair, 2 × UpdateInterval ×
                // PulseWidth, converted to seconds by the scale below.
                if (nrParams.Channel(NRStrategyChannel.OriginalChannelCount + i).Enabled)
                {
                    int pulsePairTimeInNanoSeconds = 2 * nrParams.IcsConfig.UpdateInterval * nrParams.Channel(NRStrategyChannel.OriginalChannelCount + i).PulseWidth;
                    double pulsePairTimeInSeconds = pulsePairTimeInNanoSeconds * 0.8979591836734694 / 1.0e6;
                    frameTimeInSeconds += pulsePairTimeInSeconds;
                }
            }
            // Convert.ToInt32 rounds to nearest with halves to even; e.g. a 0.8 ms frame gives 2 /
            // 0.0008 = 2500. A zero frame time would give infinity and throw OverflowException.
            return Convert.ToInt32(2.0 / frameTimeInSeconds);
            }

        /// <summary>
        /// Calculates the number of virtual channels created by the specified common
        /// and nucleus parameters.
        /// </summary>
        public static int CalculateVirtualChannelCount(NRStrategyParams nrParams)
        {
            // For each active pair of primary channels, add 8 virtual channels
            int cntVirtualChannels = 0;

            // Counts adjacent enabled pairs among the first 16 channels, each worth 8 virtual
            // channels, then adds one per enabled extended channel. Example: channels 0–3 enabled
            // gives 3 pairs = 24, plus 1 for an enabled extended channel = 25. Channels must hold
            // at least 16 entries.
            for ( int i = 0; i < 15; i++ )
            {
                if ( nrParams.Channels[ i ].Enabled && nrParams.Channels[ i + 1 ].Enabled ) {
                    cntVirtualChannels++;
                }
            }
            cntVirtualChannels *= 8;

            // For each extended channel
            int numExtendedChannels = nrParams.extendedChannels.Length;
            for ( int i = 0; i < numExtendedChannels; i++ )
            {
                if ( nrParams.Channels[ i + NRStrategyChannel.OriginalChannelCount ].Enabled ) {
                    cntVirtualChannels++;
                }
            }
            return cntVirtualChannels;
        }

        /// <summary>
        /// Calculate the filter centers for the nucleus.
        /// </summary>
        public static FilterInfo[] GetFilters(NRStrategyParams fp)
        {
            // With the phantom channel on, the base list is copied into an array one longer than
            // the original channel count, and the last slot is filled from LowPassCutoff. CopyTo
            // throws ArgumentException if the base list does not fit. The casts to StrategyParams
            // select the other overload, so this method does not call itself.
            if (fp.IsPhantomChannelEnabled())
            {
                FilterInfo[] filters = GetFilters((StrategyParams)fp);
                FilterInfo[] filterCenters = new FilterInfo[NRStrategyChannel.OriginalChannelCount + 1];
                filters.CopyTo(filterCenters, 0);

                filterCenters[NRStrategyChannel.OriginalChannelCount] = new FilterInfo(60,
                    ((CIIStrategyFilters) fp.Filters).LowPassCutoff, true);

                return filterCenters;
            }

            return GetFilters((StrategyParams) fp);
        }

        /// <summary>
        /// Enabled outranks SpanDisabledChannel, so a channel with both flags set reads as Enabled.
        /// </summary>
        private static ModeType GetMode(StrategyChannel channel)
        {
            if (channel.Enabled)
            {
                return ModeType.Enabled;
            }
            else if(channel.SpanDisabledChannel)
            {
                return ModeType.SpanDisabled;
            }
            else
            {
                return ModeType.Disabled;
            }
        }

        /// <summary>
        /// Enabled leaves SpanDisabledChannel as it was. For each of the three modes, GetMode on
        /// the result returns the mode that was set.
        /// </summary>
        private static void SetMode(StrategyChannel channel, ModeType mode)
        {
            switch (mode)
            {
                case ModeType.Enabled:
                    channel.Enabled = true;
                    break;
                case ModeType.SpanDisabled:
                    channel.Enabled = false;
                    channel.SpanDisabledChannel = true;
                    break;
                default:
                    channel.Enabled = false;
                    channel.SpanDisabledChannel = false;
                    break;
            }
        }

        private NrExtChannelStructureVersion GetNrExtChannelStructureVersion()
        {
                // Uses the manifest of an active capture port if there is one, otherwise asks the
                // driver. A missing manifest or record gives Unknown, record sizes 12 and 13
                // select the two versions, and any other size throws ArgumentException.
                StructureCapturePort capturePort = ActivePort as StructureCapturePort;
                DspStructureManifest manifest = capturePort != null
                                                                ? capturePort.Manifest
                                                                : GetDspStructureManifest();
                if (manifest == null)
                {
                    return NrExtChannelStructureVersion.Unknown;
                }

                DspStructureManifestRecord manifestRecord =
                    manifest.FindStructureManifestById((int)NRStructureType.NrExtChannel);
                if (manifestRecord == null)
                {
                    return NrExtChannelStructureVersion.Unknown;
                }

                switch (manifestRecord.RecordSize)
                {
                    case 12:
                        return NrExtChannelStructureVersion.Version1;

                    case 13:
                        return NrExtChannelStructureVersion.Version2;

                    default:
                        throw new ArgumentException("Unexpected RecordSize for NRStructureType.NrExtChannel.");
                }
        }

        protected override string GetWolverineImageFileName(ProcessorInfo processorInfo)
        {
            return "nrsWolverine_" + GetDefaultDspFileNameProcessorSuffix(processorInfo.Type);
        }

        public override NameValueCollection[] GetWolverineMapDataX()
        {
            // Both map getters return null while offline.
            if(IsOnline)
            {
                return mapDataX;
            }
            return null;
        }

        public override NameValueCollection[] GetWolverineMapDataY()
        {
            if (IsOnline)
            {
                return mapDataY;
            }
            return null;
        }
        /// <summary>
        /// Looks up symbol by exact, case-sensitive key in the X map for DSP DspIndex, then in the
        /// Y map, and parses the first value of the first match as a base-10 integer;
        /// INVALID_ADDRESS means not found. The Y map is also searched when the X value itself
        /// equals INVALID_ADDRESS. A non-numeric value makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public override int GetWolverineMapAddress(string symbol, int DspIndex)
        {
            int idx = INVALID_ADDRESS;
            for (int i = 0; i < mapDataX[DspIndex].Count; i++)
            {
                if(symbol == mapDataX[DspIndex].GetKey(i).ToString())
                {
                    idx = Convert.ToInt32(mapDataX[DspIndex].GetValues(i)[0], 10);
                    break;
                }
            }
            if (INVALID_ADDRESS == idx)
            {
                for (int i = 0; i < mapDataY[DspIndex].Count; i++)
                {
                    if(symbol == mapDataY[DspIndex].GetKey(i).ToString())
                    {
                        idx = Convert.ToInt32(mapDataY[DspIndex].GetValues(i)[0], 10);
                        break;
                    }
                }
            }
            return idx;
        }

        /// <summary>
        /// Gets a <see cref="System.Boolean" /> indicating if driver supports the
        /// <see cref="StrategyChannel.AlternateIcsId" /> property. This overriden property
        /// indicates if the ConnectedProcessorType is the Pantera processor.
        /// </summary>
        public override bool AlternateIcsIdEnabled
        {
            get { return ProcessorInfo.IsPanteraLike( ConnectedProcessorType ); }
        }

        /// <summary>
        /// Retrieves the dynamic attenuation value for the current stimulation amplitude.
        /// If the processor was recently attached to a COM port, this method can be used
        /// to determine if a ComPilot is linked to the processor and is controlling stimulation.
        /// </summary>
        /// <returns><c>true</c> if linked; <c>false</c> if not.</returns>
        /// <exception cref="AuditoryHardwareException">Thrown if the dynamic attenuation could not be read.</exception>
        public virtual bool IsComPilotLinked( )
        {
            // Sends the read with no arguments. Linked is bit 0 of the first response word, so
            // 0x0003 reads as linked and 0x0002 as not linked.
            UserCommandResponse response = SendUserCommand( DspOpCode.PalioRead, new short[ 0 ] );
            if( !response.HasValidResult( true, true ) )
            {
                throw new AuditoryHardwareException( "Palio read failed (" + response.ResultCode + ")." );
            }
            return ( ( response[ 0 ] & 0x01 ) > 0 );
        }
    }
}
