/*
 * Checks how the driver packs DSP program images into resources and loads them into processors.
 * One test rebuilds the resource file from the DspImages folder and compares it, entry by entry,
 * with the resources embedded in the driver assembly. Another expects a missing image to be
 * reported by its full path. Connecting a simulated Harmony must load its image, and an Everest
 * must resolve symbol names to addresses through maps that exist only while it is connected.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Resources;
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.Nrs;
using Xunit;

namespace AuditoryHardware.NRDriver.Tests
{
    public class DspImageTests
    {
        /// <summary>
        /// This is the DspImages folder under the test run's base directory, and WriteResourceFile
        /// reads the images from it.
        /// </summary>
        private static readonly string Images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DspImages");

        /// <summary>
        /// Copies every resource of a reader into a table keyed by resource name, then closes the
        /// reader so the temp file and the embedded stream are released before the comparison.
        /// </summary>
        private static Hashtable Entries(IResourceReader reader)
        {
            var entries = new Hashtable();
            foreach (DictionaryEntry entry in reader)
                entries[entry.Key] = entry.Value;
            reader.Close();
            return entries;
        }

        [Fact]
        public void TheImagesArePackedAsTheCommittedResourcesHoldThem()
        {
            var file = Path.GetTempFileName();
            MelneTia.Components.AuditoryHardware.Nrs.NRDriver.WriteResourceFile(Images, new ResourceWriter(file));

            var written = Entries(new ResourceReader(file));
            var committed = Entries(new ResourceReader(typeof(NrsDsp).Assembly.GetManifestResourceStream(
                "MelneTia.Components.AuditoryHardware.Nrs.NrsDspResources.resources")));

            Assert.Equal("NRS_TKL", written["IMAGE_Harmony"]);
            Assert.Equal("NRS_NEP", written["IMAGE_Neptune"]);
            Assert.Equal("nrs_tkl.dsp", written["NRS_TKL_SOURCE_FILE"]);
            Assert.Equal("3.1.4.0", written["NRS_NEP_VERSION"]);
            Assert.Equal("4096", ((NameValueCollection)written["NRS_TKL_MAP"])["freqsIn"]);
            Assert.Equal(64, ((short[])written["NRS_NEP"]).Length);
            // Both sides must hold exactly the same names, and sorting them makes the check
            // independent of each table's enumeration order.
            Assert.Equal(committed.Keys.Cast<string>().OrderBy(k => k), written.Keys.Cast<string>().OrderBy(k => k));
            foreach (string key in written.Keys)
            {
                var value = written[key];
                var map = value as NameValueCollection;
                var committedMap = committed[key] as NameValueCollection;
                // NameValueCollection has no value equality, so maps are compared as ordered
                // key=value strings, while strings and arrays go through Assert.Equal's plain or
                // element-wise comparison.
                if (map != null)
                    Assert.Equal(map.AllKeys.Select(k => k + "=" + map[k]), committedMap.AllKeys.Select(k => k + "=" + committedMap[k]));
                else
                    Assert.Equal(value, committed[key]);
            }
        }

        [Fact]
        public void AFolderWithoutTheImagesIsRefused()
        {
            var empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

            var error = Assert.Throws<FileNotFoundException>(() =>
                MelneTia.Components.AuditoryHardware.Nrs.NRDriver.WriteResourceFile(empty, new ResourceWriter(new MemoryStream())));
            // The error must name nrs_tkl.dsp with its full path inside the empty folder.
            Assert.Equal(Path.Combine(empty, "nrs_tkl.dsp"), error.FileName);
        }

        [Fact]
        public void ConnectingAHarmonyLoadsTheImageIntoTheProcessor()
        {
            var processor = new SimulatedProcessor(ProcessorType.Harmony);
            var driver = Connected.Driver(processor);

            Assert.Equal("3.0.12.0", processor.ProgramVersion);
            Assert.Equal(64, processor.Program.Length);
            Assert.Equal("2048", processor.ProgramMap["dbgMODE"]);
            Assert.Equal("nrs", driver.GetProgramDspType(ProcessorType.Harmony));
        }

        [Fact]
        public void AnEverestResolvesSymbolsThroughTheWolverineMaps()
        {
            var driver = (MelneTia.Components.AuditoryHardware.Nrs.NRDriver)new NRDriverFactory().CreateDspDriver("NRS", null);
            // Before Connect there are no Wolverine maps, so the X data is null.
            Assert.Null(driver.GetWolverineMapDataX());

            driver.Connect(new SimulatedProcessor(ProcessorType.Everest));

            Assert.Equal(7168, driver.GetWolverineMapAddress("dbgMODE", 0));
            Assert.Equal(14336, driver.GetWolverineMapAddress("freqsIn", 0));
            // A symbol that is in no map yields int.MaxValue instead of an exception.
            Assert.Equal(int.MaxValue, driver.GetWolverineMapAddress("noSuchSymbol", 0));
            Assert.Equal("7168", driver.GetWolverineMapDataX()[0]["dbgMODE"]);
            // Disconnect drops the maps again, as the null Y data shows.
            driver.Disconnect();
            Assert.Null(driver.GetWolverineMapDataY());
        }
    }
}
