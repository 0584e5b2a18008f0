using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace PriviRo.SketchUpLiveSync
{
    /// <summary>
    /// This process's identity on the link and its log folder.
    /// </summary>
    public static class SyncRuntime
    {
        public static readonly int ProcessId = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Set from the registry entry when the link starts, so replies carry the id peers read
        /// there.
        /// </summary>
        public static string InstanceId { get; internal set; }

        public static string LogDir { get; set; } = Path.Combine(IpcConstants.RootPath, "Logs");
    }

    public static class IpcConstants
    {
        /// <summary>
        /// The folder under LocalApplicationData shared with the other applications of the link.
        /// </summary>
        public static readonly string RootDirectory = Path.Combine("PriviRo", "LiveSync");

        internal static string RootPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RootDirectory); }
        }
    }

    /// <summary>
    /// Live sync settings, kept as settings.json in the link's folder; a missing or unreadable
    /// file gives the defaults.
    /// </summary>
    public sealed class SyncSettings
    {
        public bool ReturnRenderScreenshot { get; set; }

        public static SyncSettings Load()
        {
            return SettingsFile.Load<SyncSettings>(Path.Combine(IpcConstants.RootPath, "settings.json"));
        }
    }

    internal static class SettingsFile
    {
        /// <summary>
        /// The settings stored as JSON in the file; a missing or unreadable file gives the defaults.
        /// </summary>
        internal static T Load<T>(string path) where T : new()
        {
            try
            {
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                return new T();
            }
        }
    }
}
