// Stand-in for the fitting program's driver framework: the base of a driver's DSP parameter set and its word encoders,
// each the exact inverse of the decoder the driver applies when it reads a program back.
using System;
using System.Linq;

namespace MelneTia.Components.AuditoryHardware
{
    public abstract partial class GenericStructureDriver
    {
        public abstract class DspParameters
        {
            protected DspParameters(int numberOfChannels)
            {
            }

            /// <summary>Fills the parameters from the structures last read.</summary>
            public abstract void Extract(StrategyParams parameters, DriverSectionData driverSectionData, ProcessorType processorType);

            public abstract void Read();

            /// <summary>Fills the structures from the parameters.</summary>
            public abstract void Update(GenericStructureDriver driver, StrategyParams parameters, ProcessorType processorType);

            public abstract void Write(WriteMode writeMode, ProcessorType processorType);

            public abstract bool WriteRequiresStopStim(WriteMode writeMode);

            public abstract bool IsSetToMonitorLock(ProcessorType processorType);

            protected const int CommonMicMuxSelTeleCoilBitPostion = 3;

            protected static short GetVolumeRangeWord(int volumeRangePercent)
            {
                return (short)Math.Round(volumeRangePercent * 511 / 100.0);
            }

            protected static int GetVolumeRangeValue(short word)
            {
                return (int)Math.Round(word * 100 / 511.0);
            }

            /// <summary>Neptune keeps the lock sensitivity in the high byte of the sensitivity word.</summary>
            protected static short GetSensDefaultWord(StrategyParams parameters, ProcessorType processorType)
            {
                if (processorType != ProcessorType.Neptune)
                    return parameters.Common.SensDefault;
                var features = (NeptuneProcessorFeatures)parameters.ProcessorFeaturesSet.Get(ProcessorType.Neptune);
                return (short)((parameters.Common.SensDefault & 0xFF) | ((int)features.LockSensitivity << 8));
            }

            protected static short GetSensDefaultValue(short word)
            {
                return (short)(word & 0xFF);
            }

            protected static LockSensitivityType GetLockSensitivityValue(short sensDefaultWord)
            {
                return (LockSensitivityType)((sensDefaultWord >> 8) & 0xFF);
            }

            /// <summary>Bits 0-2 microphone mix, bit 3 telecoil; on the Naida family bits 4-6 the ComPilot stream mix.</summary>
            protected static short GetMicMuxWord(StrategyCommon common, ProcessorType processorType)
            {
                var word = ((int)common.MicMuxSel & 7) | (common.TeleCoil == ProcessorFeature.Enabled ? 1 << CommonMicMuxSelTeleCoilBitPostion : 0);
                if (processorType.IsPanteraLike())
                    word |= ((int)common.ComPilotStreamMix & 7) << 4;
                return (short)word;
            }

            private static NeptuneProcessorFeatures NeptuneFeatures(StrategyParams parameters)
            {
                return (NeptuneProcessorFeatures)parameters.ProcessorFeaturesSet.Get(ProcessorType.Neptune);
            }

            private static ProcessorAlarmFeature[] NeptuneAlarms(NeptuneProcessorFeatures f)
            {
                return new[] { f.UnlockedAlarm, f.UnassociatedImplantAlarm, f.LowBatteryAlarm, f.SleepModeAlarm, f.SystemErrorAlarm };
            }

            /// <summary>Bit n: the first bit of alarm n (unlocked, unassociated implant, low battery, sleep, system error).</summary>
            protected static short GetNeptuneBuzzerWord(StrategyParams parameters)
            {
                var alarms = NeptuneAlarms(NeptuneFeatures(parameters));
                return (short)Enumerable.Range(0, alarms.Length).Sum(n => ((int)alarms[n] & 1) << n);
            }

            /// <summary>Bit n: the second bit of alarm n; bit 5: the AGC-in-compression LED.</summary>
            protected static short GetNeptuneLedWord(StrategyParams parameters)
            {
                var features = NeptuneFeatures(parameters);
                var alarms = NeptuneAlarms(features);
                return (short)(Enumerable.Range(0, alarms.Length).Sum(n => (((int)alarms[n] >> 1) & 1) << n)
                    | (features.AgcInCompressionLed == ProcessorFeature.Enabled ? 32 : 0));
            }

            /// <summary>Bits 0-5: unlocked, unassociated implant, low battery, sleep, system error and AGC-in-compression LEDs.</summary>
            protected static short GetPanteraLedWord(StrategyParams parameters)
            {
                var f = (NaidaBaseProcessorFeatures)parameters.ProcessorFeaturesSet.Get(ProcessorType.Pantera);
                var leds = new[] { f.UnlockedLED, f.UnassociatedImplantLED, f.LowBatteryLED, f.SleepModeLED, f.SystemErrorLED, f.AgcInCompressionLED };
                return (short)Enumerable.Range(0, leds.Length).Sum(n => leds[n] == ProcessorFeature.Enabled ? 1 << n : 0);
            }

            protected static short GetNaidaQ90LedWord(StrategyParams parameters)
            {
                return GetPanteraLedWord(parameters);
            }

            protected static short GetNaidaQ30LedWord(StrategyParams parameters)
            {
                return GetPanteraLedWord(parameters);
            }

            /// <summary>Target tank voltage in millivolts.</summary>
            protected static short GetTankVoltageWord(double targetTankV)
            {
                return (short)Math.Round(targetTankV * 1000);
            }

            protected static double GetTankVoltageValue(short word)
            {
                return word / 1000.0;
            }

            protected static short GetEnableRFOptFlagWord(StrategyCommon common, ProcessorType processorType)
            {
                return GetEnableRFOptFlagWord(common.EnableRFOptFlag, common.PowerMode, processorType);
            }

            /// <summary>Low nibble: RF optimisation; bit 0x10: synchronous power mode, on the platforms that have one.</summary>
            protected static short GetEnableRFOptFlagWord(RFOptType rfOpt, PowerModeType powerMode, ProcessorType processorType)
            {
                var platform = GetProcessorPlatform(processorType);
                var hasPowerMode = platform == DSPPlatformType.DspDsc || platform == DSPPlatformType.IosDsc;
                return (short)(((int)rfOpt & 0xF) | (hasPowerMode && powerMode == PowerModeType.Synchronous ? 0x10 : 0));
            }

            protected static DSPPlatformType GetProcessorPlatform(ProcessorType processorType)
            {
                return ProcessorInfo.FindByType(processorType).Platform;
            }

            protected void UpdateFrameDescrParams(CIIStrategyIcsConfig icsConfig, FrameDescrParamsStructure frameDescrParams)
            {
                frameDescrParams.UpdateInterval = icsConfig.UpdateInterval;
                frameDescrParams.DacDischarge = (short)icsConfig.DACdischarge;
                frameDescrParams.ShortZero = icsConfig.ShortZero;
            }

            protected void UpdateFrameDescriptors(CIIStrategyIcsConfig icsConfig, FrameDescriptorsStructure frameDescriptors)
            {
                frameDescriptors.IcsIDHigh = icsConfig.ICSID_High;
                frameDescriptors.IcsIDLow = icsConfig.ICSID_Low;
            }

            protected void UpdateSpanChansParamsStructure(StrategyParams parameters, SpanChansParamsStructure spanChans)
            {
                for (var i = 0; i < StrategyChannel.OriginalChannelCount; i++)
                    spanChans.SetMode(i, parameters.Channel(i).Mode);
            }
        }
    }
}
