using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriviRo.AiRender.Core.Generation;

namespace PriviRo.AiRender.Core.Configuration
{
    public static class AiRenderSettingsMigration
    {
        /// <summary>
        /// Version the settings schema is migrated up to; raise it whenever the stored shape
        /// changes.
        /// </summary>
        public const int CurrentSchemaVersion = 9;
    }
}
