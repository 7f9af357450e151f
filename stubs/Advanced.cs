// Stand-in for the fitting program's driver framework (MelneTia.Components.AuditoryHardware.Advanced):
// psychophysics stimulation settings, a structure-capturing port and the DSP structure manifest.
using System.Collections.Generic;

namespace MelneTia.Components.AuditoryHardware.Advanced
{
    public class StimulationConfiguration
    {
        public bool IsToneMode { get; set; }
        public bool IsNoiseMode { get; set; }
        public object StimSweepPattern { get; set; }
    }

    public class StimSweepPattern
    {
        public StimSweepPattern(short[] clipLevels) { ClipLevels = clipLevels; }

        /// <summary>Clip level per channel.</summary>
        public short[] ClipLevels { get; private set; }
    }

    public class StimPulse
    {
        /// <summary>Bit n set: channel n is stimulated.</summary>
        public int ChannelMask { get; set; }
        public short M { get; set; }
        public short T { get; set; }
    }

    /// <summary>A port that only captures the structures written to it, for the manifest it was given.</summary>
    public class StructureCapturePort : DspPort
    {
        public StructureCapturePort(ProcessorType processorType, DspStructureManifest manifest)
            : base(processorType)
        {
            Manifest = manifest;
        }

        public DspStructureManifest Manifest { get; private set; }
    }

    /// <summary>The record sizes of the generic structures a DSP program holds.</summary>
    public class DspStructureManifest
    {
        private readonly Dictionary<int, DspStructureManifestRecord> records = new Dictionary<int, DspStructureManifestRecord>();

        public DspStructureManifest(IDictionary<int, int> recordSizes)
        {
            foreach (var entry in recordSizes)
                records[entry.Key] = new DspStructureManifestRecord(entry.Value);
        }

        public DspStructureManifestRecord FindStructureManifestById(int id)
        {
            DspStructureManifestRecord record;
            return records.TryGetValue(id, out record) ? record : null;
        }
    }

    public class DspStructureManifestRecord
    {
        public DspStructureManifestRecord(int recordSize) { RecordSize = recordSize; }

        /// <summary>Fields in one record of the structure.</summary>
        public int RecordSize { get; private set; }
    }
}
