/*
 * Creates NRS drivers through the same factory call that production code uses and connects them to
 * a simulated processor, so each test starts from a connected driver or from its default program.
 */
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.Nrs;

namespace AuditoryHardware.NRDriver.Tests
{
    /// <summary>A driver as the factory creates it, connected to a simulated processor.</summary>
    internal static class Connected
    {
        public static MelneTia.Components.AuditoryHardware.Nrs.NRDriver Driver(SimulatedProcessor processor)
        {
            // A null driver thread makes the factory return the concrete driver instead of a
            // proxy, so this cast holds.
            var driver = (MelneTia.Components.AuditoryHardware.Nrs.NRDriver)new NRDriverFactory().CreateDspDriver("NRS", null);
            driver.Connect(processor);
            return driver;
        }

        public static MelneTia.Components.AuditoryHardware.Nrs.NRDriver Driver(ProcessorType processorType)
        {
            return Driver(new SimulatedProcessor(processorType));
        }

        public static NRStrategyParams Defaults(MelneTia.Components.AuditoryHardware.Nrs.NRDriver driver)
        {
            return (NRStrategyParams)driver.GetDefaultParams();
        }
    }
}
