// Stand-in for the CAD host's Rhino.Render.TextureMapping (a texture mapping of an object).
namespace Rhino.Render
{
    public partial class TextureMapping
    {
    }
}
