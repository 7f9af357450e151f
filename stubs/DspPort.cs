// Stand-in for the fitting program's driver framework: a port to a sound processor.
// The port holds what the processor stores (generic structures by id and record, a loaded DSP program)
// and its state flags; a port with no processor behind it answers no user commands.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using MelneTia.Components.AuditoryHardware.Advanced;

namespace MelneTia.Components.AuditoryHardware
{
    public abstract class DspPort
    {
        private readonly Dictionary<Tuple<int, int>, short[]> structures = new Dictionary<Tuple<int, int>, short[]>();

        protected DspPort(ProcessorType processorType)
        {
            ProcessorType = processorType;
            WriteLog = new List<Tuple<int, int, int, int>>();
        }

        public ProcessorType ProcessorType { get; private set; }

        /// <summary>Every structure write: (structure id, record index, first field, field count).</summary>
        public List<Tuple<int, int, int, int>> WriteLog { get; private set; }

        public bool IsStimulating { get; set; }
        public bool MonitorLockActive { get; set; }

        public bool SupportsStructuresAfterSoundWave22 { get; set; }
        public bool SupportsExtChanLevelsStructure { get; set; }
        public bool SupportsFrameDescriptorsStructure { get; set; }
        public bool SupportsSpanChansParamsStructure { get; set; }

        public short[] Program { get; private set; }
        public NameValueCollection ProgramMap { get; private set; }
        public string ProgramVersion { get; private set; }

        public void LoadProgram(short[] program, NameValueCollection map, string version)
        {
            Program = program;
            ProgramMap = map;
            ProgramVersion = version;
        }

        /// <summary>Fields of one structure record; fields the processor never stored read as 0.</summary>
        public short[] ReadStructure(int type, int index, int firstField, int count)
        {
            short[] stored;
            structures.TryGetValue(Tuple.Create(type, index), out stored);
            var data = new short[count];
            for (var i = 0; i < count; i++)
                data[i] = stored != null && firstField + i < stored.Length ? stored[firstField + i] : (short)0;
            return data;
        }

        public void WriteStructure(int type, int index, int firstField, short[] data)
        {
            var key = Tuple.Create(type, index);
            short[] stored;
            if (!structures.TryGetValue(key, out stored) || stored.Length < firstField + data.Length)
            {
                var grown = new short[firstField + data.Length];
                if (stored != null)
                    Array.Copy(stored, grown, Math.Min(stored.Length, grown.Length));
                structures[key] = stored = grown;
            }
            Array.Copy(data, 0, stored, firstField, data.Length);
            WriteLog.Add(Tuple.Create(type, index, firstField, data.Length));
        }

        public virtual DspStructureManifest ReadManifest()
        {
            return null;
        }

        public virtual UserCommandResponse SendUserCommand(DspOpCode opCode, short[] data)
        {
            return new UserCommandResponse(-1, null);
        }

        public virtual short[] ReadRam(int address, int count)
        {
            return null;
        }

        public virtual void WriteMemory(int address, short[] data)
        {
            throw new AuditoryHardwareException("No processor memory behind this port.");
        }

        public virtual short ReadIcsRegister(int register)
        {
            return -1;
        }
    }
}
