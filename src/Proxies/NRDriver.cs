using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware.Nrs.Proxies
{
    /// <summary>
    /// The NRS driver as the host uses it with a driver thread: each [Proxy] method runs on that thread.
    /// </summary>
    public class NRDriver : Nrs.NRDriver
    {
        public NRDriver(InvokeQueueThread driverThread, PalioHiSide assignedHiSide)
            : base(driverThread, assignedHiSide)
        {
        }

        protected override void ThreadSafeInitialize()
        {
            DriverThread.Invoke(() => base.ThreadSafeInitialize());
        }

        protected override void Write_ICS_Reg(short addr, short data)
        {
            DriverThread.Invoke(() => base.Write_ICS_Reg(addr, data));
        }

        protected override void Read_ICS_Reg(short addr, out short ICSdata)
        {
            short value = 0;
            DriverThread.Invoke(() => base.Read_ICS_Reg(addr, out value));
            ICSdata = value;
        }
    }
}
