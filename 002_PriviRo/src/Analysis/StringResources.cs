using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace Analysis
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCode]
    internal class StringResources
    {
        private static ResourceManager resourceManager;

        private static CultureInfo resourceCulture;

        internal StringResources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager Manager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("Analysis.StringResources", typeof(StringResources).Assembly);
                }
                return resourceManager;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
    }
}
