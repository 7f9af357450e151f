// Stand-in for the fitting program's driver framework: drivers that program the DSP through generic structures.
// A GenericStructure is the host-side copy of one DSP structure record (16-bit fields with dirty flags);
// DspParameters turns a program's parameters into structures and back.
using System;
using System.IO;
using System.Linq;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    public abstract partial class GenericStructureDriver : DspDriverBase
    {
        protected GenericStructureDriver(DriverInfo driverInfo, InvokeQueueThread driverThread)
            : base(driverInfo, driverThread)
        {
        }

        public enum WriteMode
        {
            /// <summary>Only the fields changed since the last write or read.</summary>
            UpdateDirty,
            UpdateAll,
            Full,
            WriteDefaultStructures,
            SynchronousWithSystemFrame,
        }

        public enum GenericStructureType
        {
            CssCommonParams = 1,
            PulseTable = 2,
            OtherChannelData = PulseTable,
            ChannelLevels = 3,
            Pantera_CssTuningStruct = 10,
            Pantera_FecsIndicesParams = 11,
            Pantera_AudioFrontEndParams = 12,
            Pantera_MapRecTmpStruct = 13,
            Pantera_BinToLocParams = 14,
            Pantera_ChanToStartMapParams = 15,
            Pantera_OutputParams = 16,
            PalioParams = 20,
            PalioGainParams = 21,
            PalioSoundParams = 22,
            InternalAlarms = 23,
            FrameDescrParams = 24,
            FrameDescriptors = 25,
            DacRangeParams = 26,
            SlotParams = 27,
            PalioAudioParams = 28,
            ExtChanLevels = 29,
            SpanChansParams = 30,
        }

        public bool SupportsStructuresAfterSoundWave22() { return IsOnline && ActivePort.SupportsStructuresAfterSoundWave22; }

        public bool SupportsExtChanLevelsStructure() { return IsOnline && ActivePort.SupportsExtChanLevelsStructure; }

        public bool SupportsFrameDescriptorsStructure() { return IsOnline && ActivePort.SupportsFrameDescriptorsStructure; }

        public bool SupportsSpanChansParamsStructure() { return IsOnline && ActivePort.SupportsSpanChansParamsStructure; }

        public bool IsMonitorLockActive() { return IsOnline && ActivePort.MonitorLockActive; }

        public virtual string GetGenericStructureName(int id)
        {
            return Enum.IsDefined(typeof(GenericStructureType), id) ? ((GenericStructureType)id).ToString() : "Structure" + id;
        }

        protected short[] GetGenericStructureFields(GenericStructureType type, int firstField, int fieldCount)
        {
            return Port.ReadStructure((int)type, 0, firstField, fieldCount);
        }

        protected void SetGenericStructureFields(GenericStructureType type, bool allowWhileStimulating, int firstField, short[] data)
        {
            if (!allowWhileStimulating && IsDspStimulating)
                throw new AuditoryHardwareException(type + " cannot be written while the processor is stimulating.");
            Port.WriteStructure((int)type, 0, firstField, data);
        }

        protected abstract void RefreshDsp(WriteMode writeMode);

        protected abstract void RefreshDsp(StrategyParams parameters, DspParameters dspParameters, WriteMode writeMode);

        protected abstract void BeforeRefreshDsp(ref WriteMode writeMode);

        protected abstract void AfterRefreshDsp(StrategyParams parameters);

        protected abstract void RefreshFromDsp();

        protected abstract void ValidateDspParameters();

        /// <summary>Host-side copy of one record of a DSP structure.</summary>
        public abstract class GenericStructure
        {
            private readonly GenericStructureDriver driver;
            private readonly int index;
            private readonly short[] fields;
            private readonly bool[] dirty;
            private readonly bool[] readOnly;
            private readonly bool[] stopStimulation;

            protected GenericStructure(GenericStructureDriver driver, int size)
                : this(driver, 0, size)
            {
            }

            /// <summary>A new copy is all dirty: its first write sends every field.</summary>
            protected GenericStructure(GenericStructureDriver driver, int index, int size)
            {
                this.driver = driver;
                this.index = index;
                fields = new short[size];
                dirty = Enumerable.Repeat(true, size).ToArray();
                readOnly = new bool[size];
                stopStimulation = new bool[size];
            }

            protected abstract short Type { get; }

            protected abstract string Name { get; }

            protected virtual string GetFieldName(int index)
            {
                return "Field" + index;
            }

            public int Size { get { return fields.Length; } }

            public short[] Data { get { return fields; } }

            public int DirtyFieldCount { get { return dirty.Count(d => d); } }

            protected short GetFieldValue(int field)
            {
                return fields[field];
            }

            protected void SetFieldValue(int field, short value)
            {
                if (fields[field] != value)
                {
                    fields[field] = value;
                    dirty[field] = true;
                }
            }

            protected bool IsFieldDirty(int field)
            {
                return dirty[field];
            }

            protected void SetFieldAsRequiringStoppedStimulationToChange(short field)
            {
                stopStimulation[field] = true;
            }

            protected void SetFieldAsReadOnly(short field)
            {
                readOnly[field] = true;
            }

            public void Read()
            {
                ReadFields(0, Size);
            }

            public void ReadFields(short firstField, int fieldCount)
            {
                Array.Copy(driver.Port.ReadStructure(Type, index, firstField, fieldCount), 0, fields, firstField, fieldCount);
                for (var i = firstField; i < firstField + fieldCount; i++)
                    dirty[i] = false;
            }

            public bool WriteRequiresStopStim()
            {
                return Enumerable.Range(0, Size).Any(i => dirty[i] && stopStimulation[i] && !readOnly[i]);
            }

            /// <summary>Writes the dirty fields (UpdateDirty) or all fields (any other mode); read-only fields never.</summary>
            public void Write(WriteMode writeMode)
            {
                Func<int, bool> toWrite = i => !readOnly[i] && (dirty[i] || writeMode != WriteMode.UpdateDirty);
                for (var first = 0; first < Size; first++)
                {
                    if (!toWrite(first))
                        continue;
                    var count = 1;
                    while (first + count < Size && toWrite(first + count))
                        count++;
                    WriteSelectedFields(false, (short)first, count, writeMode);
                    first += count - 1;
                }
            }

            public UserCommandResponse WriteField(bool allowWhileStimulating, short field)
            {
                return WriteSelectedFields(allowWhileStimulating, field, 1, WriteMode.UpdateAll);
            }

            public UserCommandResponse WriteSelectedField(short field, WriteMode writeMode)
            {
                return WriteSelectedFields(false, field, 1, writeMode);
            }

            public virtual UserCommandResponse WriteSelectedFields(bool allowWhileStimulating, short firstStructureField, int fieldCount, WriteMode writeMode)
            {
                var range = Enumerable.Range(firstStructureField, fieldCount).ToArray();
                if (!allowWhileStimulating && driver.IsDspStimulating && range.Any(i => stopStimulation[i]))
                    throw new AuditoryHardwareException(Name + " cannot be changed while the processor is stimulating.");
                driver.Port.WriteStructure(Type, index, firstStructureField, range.Select(i => fields[i]).ToArray());
                foreach (var i in range)
                    dirty[i] = false;
                if (driver.IsSpiLoggingEnabled)
                    File.AppendAllLines(driver.SpiLogFileName, range.Select(i => Name + "[" + index + "]." + GetFieldName(i) + " = " + fields[i]));
                return new UserCommandResponse(0, new short[0]);
            }
        }
    }
}
