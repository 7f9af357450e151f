// Stand-in for the fitting program's driver framework: the root of every DSP driver.
// It connects a driver to a processor port, loads the driver's DSP image onto it, and passes user commands,
// RAM and memory access through; PTABLE builds implant pulse tables.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Resources;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    public abstract class DspDriverBase
    {
        /// <summary>Symbol maps of the loaded Wolverine image, one per DSP, for X and Y memory.</summary>
        protected NameValueCollection[] mapDataX;
        protected NameValueCollection[] mapDataY;

        private ProcessorType connectedProcessorType;

        protected DspDriverBase(DriverInfo driverInfo, InvokeQueueThread driverThread)
        {
            DriverInfo = driverInfo;
            DriverThread = driverThread;
            DspImageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DspImages");
        }

        public DriverInfo DriverInfo { get; private set; }

        /// <summary>The thread the driver's [Proxy] methods run on; null when the host gave none.</summary>
        protected InvokeQueueThread DriverThread { get; private set; }

        public PalioHiSide AssignedHiSide { get; set; }

        /// <summary>Where the Wolverine DSP image files are read from.</summary>
        public string DspImageFolder { get; set; }

        protected DspPort ActivePort { get; private set; }

        internal DspPort Port
        {
            get { return ActivePort ?? throw new AuditoryHardwareException("The driver is not connected to a processor."); }
        }

        public bool IsOnline { get { return ActivePort != null; } }

        protected bool IsDriverOnline { get { return IsOnline; } }

        public ProcessorType ConnectedProcessorType { get { return connectedProcessorType; } }

        protected bool IsDspStimulating { get { return IsOnline && ActivePort.IsStimulating; } }

        /// <summary>Connects the driver to a processor and loads the driver's DSP image onto it.</summary>
        public void Connect(DspPort port)
        {
            var info = ProcessorInfo.FindByType(port.ProcessorType);
            if (port.ProcessorType == ProcessorType.Rainier || port.ProcessorType == ProcessorType.Everest)
            {
                short[] program;
                NameValueCollection x, y;
                var version = ReadImage(Path.Combine(DspImageFolder, GetWolverineImageFileName(info) + ImageExtension), out program, out x, out y);
                mapDataX = new[] { x };
                mapDataY = new[] { y };
                var map = new NameValueCollection(x);
                map.Add(y);
                port.LoadProgram(program, map, version.ToString());
            }
            else if (GetImageFileName(info).Length > 0)
            {
                var resources = GetDriverResourceManager(info);
                var image = resources.GetString("IMAGE_" + port.ProcessorType);
                port.LoadProgram((short[])resources.GetObject(image), (NameValueCollection)resources.GetObject(image + "_MAP"), resources.GetString(image + "_VERSION"));
            }
            connectedProcessorType = port.ProcessorType;
            ActivePort = port;
        }

        public void Disconnect()
        {
            ActivePort = null;
            mapDataX = mapDataY = null;
        }

        protected DspStructureManifest GetDspStructureManifest()
        {
            return Port.ReadManifest();
        }

        protected UserCommandResponse SendUserCommand(DspOpCode opCode, params short[] data)
        {
            return Port.SendUserCommand(opCode, data);
        }

        protected void ReadRam(int address, int count, out short[] data)
        {
            data = Port.ReadRam(address, count);
        }

        protected void WriteMemory(int address, short[] data)
        {
            Port.WriteMemory(address, data);
        }

        protected short ICSreg(int register)
        {
            return Port.ReadIcsRegister(register);
        }

        /// <summary>DSP address of a symbol of the loaded image; int.MaxValue when it has none.</summary>
        protected int GetMapAddress(string symbol)
        {
            if (ConnectedProcessorType == ProcessorType.Rainier || ConnectedProcessorType == ProcessorType.Everest)
                return GetWolverineMapAddress(symbol, 0);
            var address = Port.ProgramMap == null ? null : Port.ProgramMap[symbol];
            return address == null ? int.MaxValue : Convert.ToInt32(address, 10);
        }

        protected abstract string GetImageFileName(ProcessorInfo processorInfo);

        protected abstract string GetWolverineImageFileName(ProcessorInfo processorInfo);

        protected string GetDefaultDspFileNameProcessorSuffix(ProcessorType processorType)
        {
            switch (processorType)
            {
                case ProcessorType.Harmony: return "tkl";
                case ProcessorType.Neptune: return "nep";
                case ProcessorType.Rainier: return "rai";
                case ProcessorType.Everest: return "eve";
                default: return processorType.ToString().ToLowerInvariant();
            }
        }

        private const string ImageExtension = ".dsp";

        /// <summary>Reads the driver's DSP image for the processor from a folder: program words, symbol map and file name.</summary>
        protected DspProgramInfo GetImageFromFile(string fileNamePath, ProcessorInfo processorInfo, ref short[] program, ref NameValueCollection itemMap, ref string fileName)
        {
            fileName = GetImageFileName(processorInfo) + ImageExtension;
            NameValueCollection x, y;
            var version = ReadImage(Path.Combine(fileNamePath, fileName), out program, out x, out y);
            itemMap = x;
            itemMap.Add(y);
            return new DspProgramInfo(version);
        }

        // An image file holds lines "version <v>", "X <symbol> <address>", "Y <symbol> <address>" and "program <word> ...";
        // lines starting with '#' are comments.
        private static Version ReadImage(string path, out short[] program, out NameValueCollection x, out NameValueCollection y)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("DSP image not found: " + path, path);
            Version version = null;
            var words = new List<short>();
            x = new NameValueCollection();
            y = new NameValueCollection();
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "version": version = new Version(parts[1]); break;
                    case "X": x.Add(parts[1], parts[2]); break;
                    case "Y": y.Add(parts[1], parts[2]); break;
                    case "program": words.AddRange(parts.Skip(1).Select(w => (short)Convert.ToUInt16(w, 16))); break;
                    default: throw new InvalidDataException("Unknown line in DSP image " + path + ": " + line);
                }
            }
            if (version == null)
                throw new InvalidDataException("DSP image without version: " + path);
            program = words.ToArray();
            return version;
        }

        protected abstract ResourceManager GetDriverResourceManager(ProcessorInfo processorInfo);

        protected abstract string DriverResourceRootName { get; }

        protected abstract string DriverResourceFullName { get; }

        public abstract string GetProgramDspType(ProcessorType processorType);

        public abstract short[] GetDriverSectionData();

        public abstract void SetDriverSectionData(short[] driverData);

        public abstract NameValueCollection[] GetWolverineMapDataX();

        public abstract NameValueCollection[] GetWolverineMapDataY();

        public abstract int GetWolverineMapAddress(string symbol, int dspIndex);

        protected bool IsSpiLoggingEnabled { get; set; }

        protected abstract string SpiLogFileName { get; }

        /// <summary>Logs every field of the next write to the driver's SPI log file.</summary>
        public void StartSpiLogging()
        {
            IsSpiLoggingEnabled = true;
        }

        /// <summary>Builds an implant pulse table: one 16-bit word per command, raw words pushed as they are.</summary>
        public class PTABLE
        {
            // Command word: op << 13 | bank << 12 | resistanceBits << 10 | slot << 4 | electrode; op 0 is a raw word.
            internal const int OpPos = 1, OpNeg = 2, OpZero = 3, OpHold = 4, OpPause = 5;

            private readonly List<short> words = new List<short>();

            public short[] Words { get { return words.ToArray(); } }

            public void InitPT()
            {
                words.Clear();
            }

            public void Pos(int slot, int electrode, int bank, int resistanceBits)
            {
                Add(OpPos, slot, electrode, bank, resistanceBits);
            }

            public void Neg(int slot, int electrode, int bank, int resistanceBits)
            {
                Add(OpNeg, slot, electrode, bank, resistanceBits);
            }

            /// <summary>Zeroes an electrode register; with flag 1 it queues one empty sample.</summary>
            public void Zero(int slot, int electrode, int flag)
            {
                Add(OpZero, slot, electrode, flag, 0);
            }

            public void SetHold()
            {
                Add(OpHold, 0, 0, 0, 0);
            }

            public void SetPause()
            {
                Add(OpPause, 0, 0, 0, 0);
            }

            public void push(short word)
            {
                words.Add(word);
            }

            private void Add(int op, int slot, int electrode, int bank, int resistanceBits)
            {
                words.Add(unchecked((short)((op << 13) | ((bank & 1) << 12) | ((resistanceBits & 3) << 10) | ((slot & 0xF) << 4) | (electrode & 0xF))));
            }
        }
    }
}
