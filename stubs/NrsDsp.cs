// Stand-in for the NRS DSP images: marks the assembly that embeds the NrsDspResources resource set
// (made from the stand-in images in DspImages/ by `NrsHost pack`).
namespace MelneTia.Components.AuditoryHardware.Nrs
{
    public static class NrsDsp
    {
    }
}
