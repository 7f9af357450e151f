// Stand-in for the fitting program's driver framework: the small types a driver plug-in exchanges with its host.
using System;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    public enum PalioHiSide
    {
        Unknown,
        None,
        Left,
        Right,
    }

    /// <summary>User commands of the DSP firmware.</summary>
    public enum DspOpCode : short
    {
        GetPeaks = 0x21,
        GetTankVoltage = 0x22,
        GetIdleStats = 0x23,
        CsWriteIcsReg = 0x24,
        CsReadIcsReg = 0x25,
        NrsTest = 0x42,
        PalioRead = 0x50,
    }

    /// <summary>The processor's answer to a user command.</summary>
    public class UserCommandResponse
    {
        public UserCommandResponse(int resultCode, short[] returnData)
        {
            ResultCode = resultCode;
            ReturnData = returnData;
        }

        /// <summary>0 when the command succeeded.</summary>
        public int ResultCode { get; private set; }
        public short[] ReturnData { get; private set; }

        public short this[int index] { get { return ReturnData[index]; } }

        public bool HasValidResult(bool checkStatus, bool checkLength)
        {
            return (!checkStatus || ResultCode == 0) && (!checkLength || ReturnData != null);
        }
    }

    [Serializable]
    public class AuditoryHardwareException : Exception
    {
        public AuditoryHardwareException(string message) : base(message) { }
    }

    [Serializable]
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message) { }
        public DriverException(string message, Exception inner) : base(message, inner) { }
    }

    public class DriverInfo
    {
        public DriverInfo(string dspId, int major, int minor, int build, string name, string description)
        {
            DspId = dspId;
            Version = new Version(major, minor, build);
            Name = name;
            Description = description;
        }

        public string DspId { get; private set; }
        public Version Version { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    public class DspProgramInfo
    {
        public DspProgramInfo(Version version) { Version = version; }

        public Version Version { get; private set; }
    }

    /// <summary>Peaks read from the processor: per electrode (input) and per output stage, both in DAC units.</summary>
    public class StimulationPeakData
    {
        internal StimulationPeakData(int count, short[] electrodePeaks, short[] outputPeaks)
        {
            Count = count;
            ElectrodePeaks = electrodePeaks;
            OutputPeaks = outputPeaks;
        }

        public int Count { get; private set; }
        public short[] ElectrodePeaks { get; private set; }
        public short[] OutputPeaks { get; private set; }
    }

    public abstract class ChannelConfigurationVerifier { }

    public class F120ChannelConfigurationVerifier : ChannelConfigurationVerifier { }

    public class DriverSectionData { }

    public interface IPanteraConnectionStateProvider { }

    public interface IPalioSideAssignment
    {
        PalioHiSide AssignedHiSide { get; set; }
    }

    /// <summary>What the host loads from a driver plug-in.</summary>
    public interface IDspDriverFactory
    {
        DspDriverBase CreateDspDriver(DspProgramInfo programInfo, InvokeQueueThread driverThread);
        DspDriverBase CreateDspDriver(string driverType, InvokeQueueThread driverThread);
        DspDriverBase CreateDspDriver(Type driverType, InvokeQueueThread driverThread);
    }
}
