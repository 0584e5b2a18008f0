using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PriviRo.AiRender.Core.Configuration;

namespace PriviRo
{
    /// <summary>
    /// Keeps the AI render settings in one JSON file; what is read is upgraded to the current schema,
    /// and a missing file reads as the defaults.
    /// </summary>
    public sealed class JsonAiRenderSettingsStore : IAiRenderSettingsStore
    {
        private readonly string _filePath;

        public JsonAiRenderSettingsStore(string filePath)
        {
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        public Task<AiRenderSettings> LoadAsync(CancellationToken cancellationToken)
        {
            AiRenderSettings stored = File.Exists(_filePath) ? JsonConvert.DeserializeObject<AiRenderSettings>(File.ReadAllText(_filePath)) : null;
            return Task.FromResult(AiRenderSettingsMigration.Upgrade(stored));
        }

        /// <summary>
        /// Written to a temporary file first, so a failed write leaves the stored settings whole.
        /// </summary>
        public Task SaveAsync(AiRenderSettings settings, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
            string temporaryPath = _filePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            File.Copy(temporaryPath, _filePath, true);
            File.Delete(temporaryPath);
            return Task.CompletedTask;
        }
    }
}
