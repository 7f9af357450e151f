using System;
using System.Collections.Generic;
using System.Linq;
using static MelneTia.Components.AuditoryHardware.DspDriverBase;
using static MelneTia.Components.AuditoryHardware.GenericStructureDriver;
using MelneTia.Components.AuditoryHardware;
using System.Diagnostics;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
    /// <summary>
    /// Base driver class for the NR autoprocessor
    /// </summary>
    public partial class NRDriver : Fidelity120DriverBase, IPanteraConnectionStateProvider
    {
        private partial class NRDspParameters : DspParameters
        {
            // Pantera structures.
            public List<ExtChanLevelsStructure> ExtChanLvls { get; private set; }

            #region DSP Code
            /// <summary>
            /// Lays out one 15-tick cycle. Ticks 0 to 7 fill frame 0 (16 words) and ticks 8 to 14
            /// fill frame 1 (14 words). si is the highest free word index in the current frame and
            /// counts down as pulses are queued.
            /// </summary>
            private void BuildPulseTable(PTABLE pt, CSStratTunerAssistant tunerAssistant, bool isPaired, int inputChannels, NRStrategyParams parameters)
            {
                // precompute these variables
                int resistanceBits = 2;

                // make sure nothing was ready to send from the previous interrupt
                pt.InitPT();

                // by default initialize chan to src to 0 and chan to frame index to 0
                // this initializes unused entries to the first entry for now
                // this covers us well at least until adaptive stimulation mode is implemented
                int chan;
                // Channels that are never scheduled keep slot 0 of frame 0 as their source.
                for (chan = 0; chan < NChannels; chan++)
                {
                    chanToSrc[chan] = 0;
                    chanToFrameIndex[chan] = 0;
                }

                // Start with MIDI frame
                int frameIndex = 0;

                // initialize the packing from frames to channels based on inputChannels and paired state
                ComputeFrameTimeToChan(isPaired, inputChannels);

                // MIDI frame  has 16 data words and the remaining frames have 14 data words.
                frameSizes[0] = 16;
                frameSizes[1] = 14;
                frameOffsets[0] = 0; // MIDI frame starts at index zero
                // Frame 1 starts right after frame 0, so this must equal frameSizes[0].
                frameOffsets[1] = 16;

                //  initialize "send" parameters based on MIDI frame
                var si = 15;  // MIDI frame starts at si = 15
                // Must cover exactly the 15 entries of the frameTimeToChan arrays. The frame
                // switch below happens after tick 7 is handled.
                for (int rate = 0; rate <= 14; rate++)
                {
                    // rate loop from 0:14 sets MIDI timing with fast loop starting at 984 pps, 
                    // so make a frame (24 samples) every 0..14 loops, 24 samples every 984/15 pps
                    //Queue Power Checks
                    if (frameTimeToChan1[rate] < 0 && frameTimeToChan2[rate] < 0)
                    {
                        /* CIN RTS 003484 N3.2 fix - NO push required of power check for 40 MHz design.
                         * The following function calls (NO-OPs) are left here
                         * for code structure similarity to the speech processor and
                         * due to problems with DEBUG FAST loop compilation using
                         * the macro. */
                        pt.Zero(0, 0, 1);
                        pt.Zero(0, 0, 1);

                        // for a tick with no electrode stimulation we want to only access the max bank if a frame 
                        // ends on this tick (frames end every 8 ticks in the 40MHz NR. v quantum time is too long 
                        // also, remember that power check is queued twice due to profiler bug). However, even when 
                        // frames don't end on the tick we access the max bank each tick, which causes the hardware to 
                        // penalize us by lengthening the interrupt. Profiling has shown repeated max accessing during
                        // frames to be allowable while remaining quantum safe. The key here is that we do not access 
                        // the max bank during the remainder of frames if there are no pulses requested.
                        if (rate == 7 || rate == 14)
                        {
                            // Ticks 7 and 14 are the last ticks of the two frames, and every
                            // branch sets the hold on them.
                            pt.SetHold();
                        }
                    }
                    else if (frameTimeToChan2[rate] < 0)
                    {													/* no c2 value */
                        var realChannel1 = frameTimeToChan1[rate];  // the inputChannel
                        int lowEl = tunerAssistant.ChanToElLow(realChannel1);
                        int highEl = tunerAssistant.ChanToElHigh(realChannel1);
                        chanToRelTime[realChannel1] = rate / 15;   /* timeslots per frame */

                        //Queue Pulses
                        if (si < 1)
                        {
                            // A single channel writes at si and si - 1, so si must be at least 1.
                            // With all 8 ticks of frame 0 used, si runs 15, 13, ..., 1, using all
                            // 16 words.
                            if (Debugger.IsAttached)
                                Debugger.Break();
                            throw new DriverException("Whoa! This is really bad.");
                        }
                        // Low electrode at si, high electrode at si - 1. The third argument is 1
                        // only on the last pulse queued in this tick.
                        pt.Pos(si, lowEl, 0, resistanceBits);
                        pt.Pos(si - 1, highEl, 1, resistanceBits);
                        pt.Neg(si, lowEl, 0, resistanceBits);
                        pt.Neg(si - 1, highEl, 1, resistanceBits);

                        // mark each tick where we need to access the max bank (in order to reduce it for the next tick)
                        // a frame ends every 8 ticks in the 40MHz NR
                        if (rate == 7 || rate == 14)
                        {
                            pt.SetHold();
                        }

                        //Zero Registers
                        pt.Zero(0, lowEl, 0);
                        pt.Zero(0, highEl, 0);

                        //Note mapping from input channel to external channel
                        chanToSrc[realChannel1] = si;
                        chanToFrameIndex[realChannel1] = frameIndex;

                        // Two words are used per single-channel tick.
                        si -= 2;
                    }
                    else
                    {	// dual frame update, happens at 492 pps
                        // inputChannel1 outputs from si-1 to si and
                        // inputChannel2 outputs from si-3 to si-2

                        // transmit inputChannel1
                        var realChannel1 = frameTimeToChan1[rate];
                        var lowEl1 = tunerAssistant.ChanToElLow(realChannel1);
                        var highEl1 = tunerAssistant.ChanToElHigh(realChannel1);
                        chanToRelTime[realChannel1] = rate / 15;

                        // transmit inputChannel2
                        var realChannel2 = frameTimeToChan2[rate];
                        var lowEl2 = tunerAssistant.ChanToElLow(realChannel2);
                        var highEl2 = tunerAssistant.ChanToElHigh(realChannel2);
                        chanToRelTime[realChannel2] = rate / 15;

                        // The second channel writes down to si - 3, so si must be at least 3.
                        if (si < 3)
                        {
                            if (Debugger.IsAttached)
                                Debugger.Break();
                            throw new DriverException("Whoa! This is really bad.");
                        }
                        //Queue Pulses
                        int index = si;
                        // The first channel takes si and si - 1, and the second takes si - 2 and
                        // si - 3.
                        int index2 = si - 2;
                        pt.Pos(index, lowEl1, 0, resistanceBits);
                        pt.Pos(index - 1, highEl1, 0, resistanceBits);
                        pt.Pos(index2, lowEl2, 0, resistanceBits);
                        pt.Pos(index2 - 1, highEl2, 1, resistanceBits);
                        pt.Neg(index, lowEl1, 0, resistanceBits);
                        pt.Neg(index - 1, highEl1, 0, resistanceBits);
                        pt.Neg(index2, lowEl2, 0, resistanceBits);
                        pt.Neg(index2 - 1, highEl2, 1, resistanceBits);

                        // mark each tick where we need to access the max bank (in order to reduce it for the next tick)
                        // a frame ends every 8 ticks in the 40MHz NR
                        if (rate == 7 || rate == 14)
                        {
                            pt.SetHold();
                        }

                        //Zero Registers
                        pt.Zero(0, lowEl1, 0);
                        pt.Zero(0, highEl1, 0);
                        pt.Zero(0, lowEl2, 0);
                        pt.Zero(0, highEl2, 0);

                        //Note mapping from input channels to external channels
                        chanToSrc[realChannel1] = index;
                        chanToFrameIndex[realChannel1] = frameIndex;

                        chanToSrc[realChannel2] = index2;
                        chanToFrameIndex[realChannel2] = frameIndex;

                        // Four words are used per paired tick.
                        si -= 4;
                    }

                    // set send parameters for MODIFIED frames
                    if (rate == 7)
                    {
                        // Frame 1 holds 14 words, so its highest index is 13, just as 15 is for
                        // the 16-word frame 0.
                        si = 13;
                        frameIndex = 1;
                    }
                }

                /* If needed, queue phantom electrode pulses */
                BuildPhantomPulseTable(pt, tunerAssistant, parameters, resistanceBits);
            }


            /// <summary>
            /// Queues pulses for the two extended channels (channels 16 and 17) after the main
            /// table. n counts only the enabled ones and is packed into each pushed address word.
            /// </summary>
            private void BuildPhantomPulseTable(PTABLE pt, CSStratTunerAssistant tunerAssistant, NRStrategyParams parameters, int LocalRange)
            {
                int n = 0, e;
                short channelsQueued = 0; // Counts channels with a main electrode enabled

                // Counted first so the hold can be placed after the last phantom actually queued.
                for (e = 0; e < 2; e++)
                {
                    if (parameters.Channel(e + 16).Enabled)
                        channelsQueued++;
                }

                for (e = 0; e < 2; e++)
                {
                    /* Get sigma and make sure it isn't 8,in actuality it would be 9,because it was designed like that,but because gui expects it to be between 0 and 8 we need to write around it, so changing 8 to a 9*/
                    short sigma = parameters.extendedChannels[e].sigma;
                    if (sigma == 8) sigma = 9;
                    // Shapes above 4 are cathodic first and are folded back by subtracting 16: 17
                    // gives 1 and 20 gives 4. Encoded multiphasic values stay at 5 or above after
                    // folding.
                    bool cathodicFirst = (int)parameters.extendedChannels[e].shape > 4;	// Cathodic first shapes. (0-4,5-19) 
                    int shape = ((int)parameters.extendedChannels[e].shape > 4 ? Math.Abs((int)parameters.extendedChannels[e].shape - 16) : Math.Abs((int)parameters.extendedChannels[e].shape));
                    int phase = 0;
                    int pulses = 0;
                    /* trailingasym calculation equals trailingasym * length */
                    /* Because Trailing asym is calculated as a current,the peak current during trailing asym and NR must be balanced. To do this the length of trailing aym is some factor of the length of the main peak of the waveform and calculated as current = initialpeak*length in both directions (as a charge balanced biphasic pulse)*/
                    int trailingasym = 1;

                    // Only 1, 2 and 4 are valid after folding. 0 and 3 throw, so a shape of 0 or
                    // 16 is rejected.
                    if (shape < 5)
                    {
                        switch (shape)
                        {
                            case 1:
                            case 2:
                            case 4:
                                {
                                    // The second phase is this many times longer than the first:
                                    // shape 4 gives a second phase of 4 * PulseWidth samples.
                                    trailingasym = shape;
                                    break;
                                }
                            default:
                                throw new Exception("Invalid shape encountered.");
                        }
                    }
                    else
                    {
                        // (+-) multi-phasic square 
                        int parameter = (int)parameters.extendedChannels[e].shape;
                        // Example: shape 848 (0x350) gives a leading delay of 3 samples and 5
                        // trailing pause samples. For these shapes the second phase length stays
                        // at 1 * PulseWidth.
                        phase = (parameter & 3840) >> 8;	// Bits 8-11 
                        pulses = (parameter & 240) >> 4;	// Bits 4-7 
                    }

                    /* First queue high-rate commands. Accepting the main electrode has already been validated in BuildPhantomPset(),all its remaining responsibility is to manage the sending block required for phantom electrodes */
                    if (parameters.Channel(e + 16).Enabled)
                    {
                        short PhantomMain, PhantomComp;

                        if (e == 0)
                        {
                            // The first phantom takes its electrodes from tuner channel 0. Only a
                            // compensation electrode more than 2 above the main one is rejected,
                            // and a lower one passes.
                            PhantomMain = (short)tunerAssistant.ChanToElLow(0);
                            PhantomComp = (short)tunerAssistant.ChanToElHigh(0);
                            if (PhantomComp - PhantomMain > 2)
                                throw new AuditoryHardwareException("For phantom electrode, compensation electrode has to be within 2 of main electrode.");
                        }
                        else				// 2nd phantom 
                        {
                            // The second phantom always uses electrode 15 as main. configuration
                            // gives how far below it the compensation electrode lies.
                            PhantomMain = 15;
                            PhantomComp = (short)(PhantomMain - parameters.extendedChannels[e].configuration);
                        }

                        /* Queue delay */
                        for (int i = 0; i < phase; ++i)			// queue delay 
                            pt.Zero(0, 0, 1);

                        /* Queue First Pulse */
                        for (int i = 0; i < parameters.Channel(e + 16).PulseWidth; ++i)
                        {
                            // Each sample of a phase queues one command, two data words and a
                            // pause.
                            if (cathodicFirst)
                                pt.Pos(n, PhantomMain, 0, LocalRange);
                            else
                                pt.Neg(n, PhantomMain, 0, LocalRange);

                            /* [A] Maximum sigma value is correctly 8,however,we want to write between 0 and 9. Min sigma value becomes 0:0 and maximum sigma value becomes 9:0 
                             * [B] The only way a user is able to get a window of 9:1,is through dragging,from 8:0 to 9:1.
                             * To account for stranger behaviors (8:0 to 9:0),we need to write this part of code*/
                            if (cathodicFirst)
                                pt.push((short)((LocalRange * 128) + (sigma << 2)));
                            else
                                pt.push((short)((LocalRange * 128) + (sigma << 2) + 64)); /* [A] */
                            // n goes in the upper nibble and the compensation electrode in the
                            // lower: n 1 with electrode 13 gives 29.
                            pt.push((short)((byte)n * 16 + PhantomComp));
                            /* Set pause to ensure sending of the next command in the fast loop */
                            pt.SetPause();
                        }


                        /* Queue Second Pulse */
                        for (int i = 0; i < parameters.Channel(e + 16).PulseWidth * trailingasym; ++i)
                        {
                            if (cathodicFirst)
                                pt.Neg(n, PhantomMain, 0, LocalRange);
                            else
                                pt.Pos(n, PhantomMain, 0, LocalRange);

                            if (cathodicFirst)
                                pt.push((short)(LocalRange * 128 + (sigma << 2) + 64)); /* [A] */
                            else
                                pt.push((short)((LocalRange * 128) + (sigma << 2)));


                            /* [B] */
                            pt.push((short)((byte)n * 16 + PhantomComp));
                            /* Set pause to ensure sending of the next command in the fast loop */
                            pt.SetPause();
                        }


                        // With no trailing pause, the hold goes right after the last queued
                        // phantom. Otherwise it is placed after the pause below.
                        if (n + 1 == channelsQueued && pulses == 0)
                            pt.SetHold();


                        /* Zero sinks */
                        pt.Zero(n, PhantomMain, 0);
                        pt.Zero(n, PhantomComp, 0);

                        /* Queue delay */
                        for (int i = 0; i < pulses; ++i)		/* Multi-phasics */
                            pt.Zero(0, 0, 1);							/* 1 sample of pause */

                        if (pulses > 0 && n + 1 == channelsQueued)
                            pt.SetHold();

                        // Disabled phantoms use no index, so an enabled second phantom gets n 0
                        // when the first is off.
                        n++;
                    }
                }

            }

            /// <summary>
            /// Per tick, the channel fired (-1 means none). When paired, the second array gives the
            /// channel fired in the same tick. Each channel 0 to inputChannels - 1 appears exactly
            /// once across both arrays. Counts outside 3 to 15 leave the arrays unchanged.
            /// </summary>
            private void ComputeFrameTimeToChan(bool isPaired, int inputChannels)
            {
                if (isPaired)
                {
                    switch (inputChannels)
                    {
                        case 3:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, -1, -1, -1, -1, 1, -1, -1, -1, -1, -1, -1 };
                            frameTimeToChan2 = new int[] { 2, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
                            break;
                        case 4:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, -1, -1, -1, -1, 1, -1, -1, -1, -1, -1, -1 };
                            frameTimeToChan2 = new int[] { 2, -1, -1, -1, -1, -1, -1, -1, 3, -1, -1, -1, -1, -1, -1 };
                            break;
                        case 5:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, -1, 2, -1, -1, -1, -1, 1, -1, -1, -1, -1 };
                            frameTimeToChan2 = new int[] { 3, -1, -1, -1, -1, -1, -1, -1, -1, -1, 4, -1, -1, -1, -1 };
                            break;
                        case 6:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, -1, 2, -1, -1, -1, -1, 1, -1, -1, -1, -1 };
                            frameTimeToChan2 = new int[] { 3, -1, -1, -1, -1, 5, -1, -1, -1, -1, 4, -1, -1, -1, -1 };
                            break;
                        case 7:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, 2, -1, -1, -1, 1, -1, -1, -1, 3, -1, -1 };
                            frameTimeToChan2 = new int[] { 4, -1, -1, -1, 6, -1, -1, -1, 5, -1, -1, -1 , -1, -1, -1};
                            break;
                        case 8:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, 2, -1, -1, -1, 1, -1, -1, -1, 3, -1, -1 };
                            frameTimeToChan2 = new int[] { 4, -1, -1, -1, 6, -1, -1, -1 , 5, -1, -1, -1, 7, -1, -1 };
                            break;
                        case 9:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, -1, 1, -1, -1, 4, -1, -1, 2, -1, -1 };
                            frameTimeToChan2 = new int[] { 5, -1, -1, 8, -1, -1, 6, -1, -1 , -1, -1, -1 , 7, -1, -1};
                            break;
                        case 10:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, -1, 1, -1, -1, 4, -1, -1, 2, -1, -1 };
                            frameTimeToChan2 = new int[] { 5, -1, -1, 8, -1, -1, 6, -1, -1, 9, -1, -1 , 7, -1, -1 };
                            break;
                        case 11:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, 1, -1, -1, 4, -1, 2, -1, -1, 5, -1 };
                            frameTimeToChan2 = new int[] { 6, -1, -1, 9, -1, 7, -1, -1, 10, -1, 8, -1, -1, -1, -1 };
                            break;
                        case 12:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, 1, -1, -1, 4, -1, 2, -1, -1, 5, -1 };
                            frameTimeToChan2 = new int[] { 6, -1, -1, 9, -1, 7, -1, -1, 10, -1, 8, -1, -1, 11, -1 };
                            break;
                        case 13:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, 6, -1, 1, -1, 4, -1, 2, -1, 5, -1 };
                            frameTimeToChan2 = new int[] { 7, -1, -1, 10, -1, -1, -1, 8, -1, 11, -1, 9, -1, 12, -1 };
                            break;
                        case 14:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, 6, -1, 1, -1, 4, -1, 2, -1, 5, -1 };
                            frameTimeToChan2 = new int[] { 7, -1, -1, 10, -1, 13, -1, 8, -1, 11, -1, 9, -1, 12, -1 };
                            break;
                        case 15:
                            frameTimeToChan1 = new int[] { 0, -1, 3, -1, 6, -1, 1, -1, 4, -1, 7, -1, 2, -1, 5 };
                            frameTimeToChan2 = new int[] { 8, -1, 11, -1, 14, -1, 9, -1, 12, -1, -1, -1, 10, -1, 13 };
                            break;
                    }
                }
                else
                {
                    // Unpaired layouts never use the second array, so BuildPulseTable only takes
                    // the single-channel branch.
                    frameTimeToChan2 = new int[] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
                    switch (inputChannels)
                    {
                        case 3:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, -1, 2, -1, -1, -1, -1, 1, -1, -1, -1, -1 };
                            break;
                        case 4:
                            frameTimeToChan1 = new int[] { 0, -1, -1, -1, 2, -1, -1, -1, 1, -1, -1, -1, 3, -1, -1 };
                            break;
                        case 5:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, -1, 1, -1, -1, 4, -1, -1, 2, -1, -1 };
                            break;
                        case 6:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, 1, -1, -1, 4, -1, 2, -1, -1, 5, -1 };
                            break;
                        case 7:
                            frameTimeToChan1 = new int[] { 0, -1, -1, 3, -1, 6, -1, 1, -1, 4, -1, 2, -1, 5, -1 };
                            break;
                        case 8:
                            frameTimeToChan1 = new int[] { 0, -1, 3, -1, 6, -1, 1, -1, 4, -1, 7, -1, 2, -1, 5 };
                            break;
                        case 9:
                            frameTimeToChan1 = new int[] { 0, -1, 3, -1, 6, -1, 1, 4, -1, 7, 2, -1, 5, -1, 8 };
                            break;
                        case 10:
                            frameTimeToChan1 = new int[] { 0, -1, 4, 8, -1, 1, 5, -1, 9, 2, -1, 6, 3, -1, 7 };
                            break;
                        case 11:
                            frameTimeToChan1 = new int[] { 0, -1, 4, 8, -1, 1, 5, 9, -1, 2, 6, 10, -1, 3, 7 };
                            break;
                        case 12:
                            frameTimeToChan1 = new int[] { 0, -1, 4, 8, 1, 5, -1, 9, 2, 6, 10, -1, 3, 7, 11 };
                            break;
                        case 13:
                            frameTimeToChan1 = new int[] { 0, -1, 4, 8, 12, 1, 5, 9, -1, 2, 6, 10, 3, 7, 11 };
                            break;
                        case 14:
                            frameTimeToChan1 = new int[] { 0, -1, 4, 8, 12, 1, 5, 9, 13, 2, 6, 10, 3, 7, 11 };
                            break;
                        case 15:
                            frameTimeToChan1 = new int[] { 0, 4, 8, 12, 1, 5, 9, 13, 2, 6, 10, 14, 3, 7, 11 };
                            break;
                    }
                }
            }
            #endregion

            #region Pantera


            // Pantera stuff

            private ALLPARAMS.NREnhanceData ComputeEnhDspParams(NRStrategyParams parameters, short nChansIn)
            {
                var data = new ALLPARAMS.NREnhanceData();
                // Example: 16 input channels give 7 taps, and the count is capped at 15.
                data.nTapsLim = (short)(nChansIn / 2 - 1);
                if (data.nTapsLim > 15)
                    data.nTapsLim = 15;  // 15 is the maximum number of filter taps that are available.
                // filtDesc is Q12 scaled by the tap count: 2048 with 7 taps gives 3.5.
                double beta = parameters.nrfep.filtDesc / Math.Pow(2, 12) * data.nTapsLim;

                // Compute the filter parameters.
                double[] enhFiltSigma = NREnhanceAssistant.ComputeEnhFiltSigma(beta, data.nTapsLim);

                // Make sure that it does not exceed the maximum gain, modify the filter accordingly.
                NREnhanceAssistant.AdjustToMaxGain(ref enhFiltSigma, parameters.nrfep.gMax / Math.Pow(2, 11), 1, data.nTapsLim);

                // Compute the gain compensation parameters. This is not dependent on gMax.
                double[] enhComp = NREnhanceAssistant.ComputeEnhComp(enhFiltSigma, data.nTapsLim);

                // Convert to Q11.

                data.enhFilt = new short[enhFiltSigma.Length];
                for (int i = 0; i < enhFiltSigma.Length; i++)
                {
                    // The cast truncates toward zero: 0.75 becomes 1536.
                    data.enhFilt[i] = (short)(enhFiltSigma[i] * (1 << 11));
                }

                // Convert to Q11 log2 values.
                data.enhComp = new short[enhComp.Length];
                for (int i = 0; i < enhComp.Length; i++)
                {
                    // Log2 in Q11: a compensation of 2 stores 2048 and 0.5 stores -2048.
                    data.enhComp[i] = (short)(Math.Log(enhComp[i], 2) * (1 << 11));
                }

                return data;
            }

            private void RecreateExtChannelsForUploadIfNecessary()
            {
                var extChannelVersionRequiredByDriver = ((NRDriver)Driver).GetNrExtChannelStructureVersion();
                // When the driver needs the latest version, the existing structures are kept as
                // they are.
                if (extChannelVersionRequiredByDriver == NRExtChannelStructure.GetLatestNrExtChannelStructureVersion())
                    return;

                // we need to recreate the structures with the correct version
                ExtChannels = new List<NRExtChannelStructure>(2);
                // Exactly two extended channel structures, matching the two extended channels used
                // throughout.
                for (int ch = 0; ch < 2; ch++)
                    ExtChannels.Add(new NRExtChannelStructure(Driver, ch, extChannelVersionRequiredByDriver));
            }
            /**
             * Pantera Structures
             */

            private void PanteraPartOfConstructor(GenericStructureDriver driver)
            {
                PalioParams = new PalioParamsStructure(driver);

                // These counts (15 gain blocks, 7 alarms, 2 extended level sets) must match the
                // loops in PanteraWrite and PanteraRead.
                PalioGainParams = new PalioGainParamsStructure[15];
                for (int n = 0; n < 15; n++)
                {
                    PalioGainParams[n] = new PalioGainParamsStructure(driver, n);
                }

                PalioSoundParams = new PalioSoundParamsStructure(driver);

                InternalAlarmsParams = new List<InternalAlarmsStructure>(7);
                for (int n = 0; n < 7; n++)
                {
                    InternalAlarmsParams.Add(new InternalAlarmsStructure(driver, n));
                }

                FrameDescrParams = new FrameDescrParamsStructure(driver);

                FrameDescriptors = new FrameDescriptorsStructure(driver);

                DacRangeParams = new DacRangeParamsStructure(driver);

                SlotParams = new SlotParamsStructure(driver);

                PalioAudioParams = new PalioAudioParamsStructure(driver);

                ExtChanLvls = new List<ExtChanLevelsStructure>(2);
                for (int n = 0; n < 2; n++)
                {
                    ExtChanLvls.Add(new ExtChanLevelsStructure(Driver, n));
                }

                SpanChans = new SpanChansParamsStructure(driver);
            }

            /// <summary>
            /// Picks the narrow DAC range only when the highest current on every real and extended
            /// channel stays at or below 1024. With no levels at all, the maximum stays 0 and the
            /// narrow range is chosen.
            /// </summary>
            private void UpdateDacRange(StrategyParams parameters, NRStrategyParams nrparameters)
            {
                double maxCurrent = 0.0, current;

                foreach (var levels in Levels) // For all real channels
                {
                    // Only real channels get the low-power correction. Extended channels are
                    // compared uncorrected.
                    current = getMaxElectrodeCurrent(getMaxChannelCurrent(levels, parameters),
                        parameters, nrparameters);
                    // A NaN current never compares greater, so it is skipped.
                    if (maxCurrent < current)
                        maxCurrent = current;
                }

                foreach (var levels in ExtChanLvls) // For all extended channels
                {
                    current = getMaxExtChannelCurrent(levels, parameters);
                    if (maxCurrent < current)
                        maxCurrent = current;
                }

                //Set DAC range to lower value where possible, increasing power supply efficiency
                DacRangeParams.DacRange = maxCurrent <= 1024 ? S2_GLOBAL_STIM_RANGE_1024 : S2_GLOBAL_STIM_RANGE_2048;
            }

            private double getMaxChannelCurrent(CssLevelsStructure levels, StrategyParams parameters)
            {
                // Example: Mcl 3200, Threshold 320, Idr 6000, Gain 0 and CWvolRange 0 give 200,
                // 20, 60 and 0. loc_cl is 200 and the result is 3 * 72 + 20 = 236. An Idr of 0
                // divides by zero.
                double mcl = (double)levels.Mcl / 16;
                double thr = (double)levels.Threshold / 16;
                double idr = (double)levels.Idr / 100;
                double gain = (double)levels.Gain / 512;

                double cw_offset = (parameters.Common.CWvolRange / 100.0) * 511;  // 100 is used signifying PERCENT.
                // CWvolRange 100 makes this 1023, almost doubling the step above threshold: 20 +
                // 180 * 1023 / 512 ≈ 379.6.
                double loudness_growth = cw_offset + 512;
                double loc_cl = thr + (((mcl - thr) * loudness_growth) / 512);
                double loc_max_cl = (((loc_cl - thr) / idr) * (idr + gain + 12)) + thr;
                return loc_max_cl;
            }

            private double getMaxExtChannelCurrent(ExtChanLevelsStructure levels, StrategyParams parameters)
            {
                // Same formula as for real channels, applied to the extended channel levels.
                double mcl = (double)levels.Mcl / 16;
                double thr = (double)levels.Threshold / 16;
                double idr = (double)levels.Idr / 100;
                double gain = (double)levels.Gain / 512;

                double cw_offset =
                    (parameters.Common.CWvolRange / (double)100) *
                    511;  // 100 is used signifying PERCENT.
                double loudness_growth = cw_offset + 512;
                double loc_cl = thr + (((mcl - thr) * loudness_growth) / 512);
                double loc_max_cl = (((loc_cl - thr) / idr) *
                    (idr + gain + 12)) + thr;
                return loc_max_cl;
            }

            private double getMaxElectrodeCurrent(
            double mChannelCurrent,
            StrategyParams parameters,
            NRStrategyParams nrparameters)
            {
                // Low power scales the current by three quarters: 236 becomes 177.
                double deviceRangeCorrection = nrparameters.nrfp.LowPowerEnabled ? 3.0 / 4.0 : 1;
                return deviceRangeCorrection * mChannelCurrent;
            }

            private void UpdatePantera(StrategyParams parameters, ProcessorType processorType)
            {
                UpdatePalioParams(parameters.Common);

                UpdatePalioGainParams(parameters.Common, processorType);

                UpdatePalioSoundParams(parameters.Common);

                UpdateInternalAlarms(parameters.Common);

                UpdateFrameDescrParams((CIIStrategyIcsConfig)parameters.IcsConfig, FrameDescrParams);

                UpdateFrameDescriptors((CIIStrategyIcsConfig)parameters.IcsConfig, FrameDescriptors);

                // When unsupported, this throws after the earlier structures were already updated,
                // and those keep their new values.
                if (Driver.SupportsStructuresAfterSoundWave22())
                {
                    UpdateSlotParams(parameters.Common);

                    UpdatePalioAudioParams(parameters.Common);
                }
                else
                {
                    throw new Exception("Cannot update Pantera generic structures");
                }
                // parameters must be NRStrategyParams, or this cast throws.
                UpdateExtChanLevels((NRStrategyParams)parameters);

                UpdateSpanChansParamsStructure(parameters, SpanChans);
            }

            private void ExtractFromPantera(StrategyParams parameters)
            {
                if (Driver.SupportsExtChanLevelsStructure())
                {
                    ExtractFromExtChanLvlsStructures(parameters);
                }
            }

            private void PanteraWrite(WriteMode writeMode)
            {

                PalioParams.Write(writeMode);

                // All 15 gain blocks are written regardless of how many the program uses.
                for (int n = 0; n < 15; n++)
                {
                    PalioGainParams[n].Write(writeMode);
                }

                PalioSoundParams.Write(writeMode);

                for (int n = 0; n < 7; n++)
                {
                    InternalAlarmsParams[n].Write(writeMode);
                }

                FrameDescrParams.Write(writeMode);

                DacRangeParams.Write(writeMode);

                FrameDescriptors.Write(writeMode);

                if (Driver.SupportsStructuresAfterSoundWave22())
                {
                    SlotParams.Write(writeMode);

                    PalioAudioParams.Write(writeMode);
                }
                else
                {
                    // Everything written above this point has already been sent when this throws.
                    throw new Exception("Cannot write Pantera generic structures");
                }

                for (int n = 0; n < 2; n++)
                {
                    ExtChanLvls[n].Write(writeMode);
                }

                SpanChans.Write(writeMode);
            }

            private void PanteraRead()
            {
                try
                {
                    // Pantera structures
                    PalioParams.Read();

                    // the following code fixes the problem where reading from NHS3 where the gain block
                    // version 0 structures are in data. N3.5 re-arranges these into the right place with
                    // version 1.

                    for (int n = 0; n < 15; n++)
                    {
                        PalioGainParams[n].Read();
                    }
                    // Only block 4's version is checked, and it decides the layout for all
                    // fifteen. Blocks 4 to 6 move to 2 to 4, and the old 2 and 3 move to 5 and 6.
                    if (PalioGainParams[4].CommandVersion == 0)
                    {
                        var temp0 = PalioGainParams[2];
                        var temp1 = PalioGainParams[3];
                        PalioGainParams[2] = PalioGainParams[4];
                        PalioGainParams[3] = PalioGainParams[5];
                        PalioGainParams[4] = PalioGainParams[6];
                        PalioGainParams[5] = temp0;
                        PalioGainParams[6] = temp1;

                        for (int n = 0; n < 15; n++)
                        {
                            PalioGainParams[n].CommandVersion = 1;
                        }
                    }
                    PalioSoundParams.Read();

                    for (int n = 0; n < 7; n++)
                    {
                        InternalAlarmsParams[n].Read();
                    }

                    FrameDescrParams.Read();

                    DacRangeParams.Read();

                    // Unlike writing, reading skips unsupported structures instead of throwing.
                    if (Driver.SupportsFrameDescriptorsStructure())
                    {
                        FrameDescriptors.Read();
                    }

                    if (Driver.SupportsStructuresAfterSoundWave22())
                    {
                        SlotParams.Read();
                        PalioAudioParams.Read();
                    }
                    if (Driver.SupportsExtChanLevelsStructure())
                    {
                        for (int n = 0; n < 2; n++)
                        {
                            ExtChanLvls[n].Read();
                        }
                    }
                    if (Driver.SupportsSpanChansParamsStructure())
                    {
                        SpanChans.Read();
                    }
                }
                catch (AuditoryHardwareException ex)
                {
                    // Only hardware exceptions are wrapped. Anything else propagates unchanged.
                    throw new DriverException("Failed reading Pantera structures", ex);
                }
            }
            

            public short UpdatePalioParams(StrategyCommon common)
            {
                // Exactly five icon slots, filled in order from the five program icon fields.
                short[] programIconsIndex = new short[5];
                programIconsIndex[0] = common.ProgramIconIndex1;
                programIconsIndex[1] = common.ProgramIconIndex2;
                programIconsIndex[2] = common.ProgramIconIndex3;
                programIconsIndex[3] = common.ProgramIconIndex4;
                programIconsIndex[4] = common.ProgramIconIndex5;

                PalioParams.Version = common.PalioVersion;
                PalioParams.PairingID = common.PalioPairingID;
                PalioParams.SyncFlags = common.PalioSyncFlags;
                PalioParams.CommFlags = common.PalioCommFlags;
                PalioParams.PalioConfig = common.PalioConfig;
                PalioParams.ZoomControlSlot = common.ZoomControlSlot;
                PalioParams.DeviceID = common.DeviceID;

                PalioParams.SetProgramIconIndex(programIconsIndex);

                // Always returns 1.
                return 1;
            }

            #endregion
        }
    }
}
