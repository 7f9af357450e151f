// Stand-in for the fitting program's data model: value types of MelneTia.Cochlear.
namespace MelneTia.Cochlear
{
    public enum AgcType { }

    public enum AudioStreamMixSelType { }
}
