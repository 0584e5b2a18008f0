// Stand-in for the CAD host's Rhino.PlugIns.PlugIn: the class a plug-in assembly derives from
// once; the host creates it when it loads the assembly.
namespace Rhino.PlugIns
{
    public partial class PlugIn
    {
    }
}
