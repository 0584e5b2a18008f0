// Stand-in for the CAD host's Rhino.UI.LocalizeStringPair: an English text with its translation.
namespace Rhino.UI
{
    public partial class LocalizeStringPair
    {
        public LocalizeStringPair(string english, string local)
        {
            English = english;
            Local = local;
        }

        public string English { get; }
        public string Local { get; }
    }
}
