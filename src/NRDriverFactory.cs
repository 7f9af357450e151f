/*
 * Builds an NR driver only when asked for the type name "NRS" and returns null for the other
 * lookup forms; the assigned hi side is passed to each driver built.
 */
#pragma warning disable 1591

using System;
using System.Globalization;


using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware.Nrs
{
	public class NRDriverFactory : IDspDriverFactory, IPalioSideAssignment
	{
		public DspDriverBase CreateDspDriver(DspProgramInfo programInfo, InvokeQueueThread driverThread)
		{	return null; }
		
		public DspDriverBase CreateDspDriver(string driverType, InvokeQueueThread driverThread)
		{	// handle when device name does not match driver type.
			// Trimming and invariant upper-casing make " nrs " match too.
			if (driverType.Trim().ToUpper(CultureInfo.InvariantCulture) != "NRS")
				return null;
			
			// Without a thread the driver is built directly; with one, a proxy type named by its
			// assembly-qualified name is created through Reflector.
			return (driverThread == null) 
				? (DspDriverBase) new NRDriver(null, AssignedHiSide) 
				: (DspDriverBase) Reflector.CreateInstance("MelneTia.Components.AuditoryHardware.Nrs.Proxies.NRDriver,AuditoryHardware.NRDriver.Proxies", typeof(NRDriver), driverThread, AssignedHiSide);
		}

		public DspDriverBase CreateDspDriver(Type driverType, InvokeQueueThread driverThread)
		{	return null; }
		
		public NRDriverFactory()
		{	AssignedHiSide = PalioHiSide.Unknown; }

		public PalioHiSide AssignedHiSide { get; set; }
	}
}
