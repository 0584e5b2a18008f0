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

        /// <summary>
        /// Brings loaded settings to the current schema: missing sections get their defaults, so
        /// callers can read every section without null checks. Stored values are kept as they are.
        /// </summary>
        public static AiRenderSettings Upgrade(AiRenderSettings? settings)
        {
            settings ??= new AiRenderSettings();
            settings.VolcengineArk ??= ProviderConnectionSettings.CreateVolcengineDefault();
            settings.ImageWorkspace ??= new ImageWorkspaceSettings();
            settings.VideoWorkspace ??= new VideoWorkspaceSettings();
            settings.PromptTemplateVariables ??= new System.Collections.Generic.Dictionary<string, string>();
            settings.SchemaVersion = CurrentSchemaVersion;
            return settings;
        }
    }
}
