using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Analysis;
using PriviRo.AiRender.Core.Abstractions;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using PriviRo.AiRender.Providers.Ark;

namespace PriviRo
{
    /// <summary>
    /// Creates the AI render window's services in one place; pAiRender opens the window with them.
    /// Everything lives under one root folder: settings.json, the API key store, the task history
    /// tasks.json, the task folders and the capture cache.
    /// </summary>
    public sealed class AiRenderServices
    {
        /// <summary>
        /// Shared by every history repository of this process, so two open windows never write the
        /// history file at once.
        /// </summary>
        private static readonly object TaskHistoryGate = new object();

        public static string DefaultRootFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviRo", "AiRender");

        /// <summary>
        /// The service addresses come from the stored connection settings (BaseUrl); the key is read
        /// from the credential store on every request, so a key saved later takes effect at once.
        /// </summary>
        public AiRenderServices(string rootFolder)
        {
            // Each caller sets its own timeout (image generation waits up to fifteen minutes), so the
            // client's own limit is switched off.
            HttpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            SettingsStore = new JsonAiRenderSettingsStore(Path.Combine(rootFolder, "settings.json"));
            CredentialStore = new ProtectedCredentialStore(Path.Combine(rootFolder, "Credentials"));
            ProviderConnectionSettings connection = SettingsStore.LoadAsync(CancellationToken.None).GetAwaiter().GetResult().VolcengineArk;
            Uri baseUri = new Uri(connection.BaseUrl.Trim());
            Uri modelListUri = new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/models");
            Func<string> apiKey = () => CredentialStore.ReadSecret(connection.CredentialReferenceId);

            CaptureService = new RhinoViewportCaptureService(Path.Combine(rootFolder, "Cache", "Captures"));
            Workspace = new TaskWorkspace(Path.Combine(rootFolder, "Tasks"), HttpClient);
            TaskRepository = new JsonTaskRepository(Path.Combine(rootFolder, "tasks.json"), TaskHistoryGate);
            ImageProvider = new VolcengineArkImageProvider(HttpClient, baseUri, apiKey);
            VideoProvider = new VolcengineArkVideoProvider(HttpClient, baseUri, apiKey);
            ImageModelCatalog = new VolcengineArkModelCatalog(HttpClient, modelListUri, apiKey);
            VideoModelCatalog = new VolcengineArkVideoModelCatalog(HttpClient, modelListUri, apiKey);
            ConnectionTester = new VolcengineArkConnectionTester(HttpClient);
            ImageCoordinator = new GenerationTaskCoordinator(ImageProvider, new ImageRequestValidator(), TaskRepository, Workspace);
            VideoCoordinator = new VideoGenerationTaskCoordinator(VideoProvider, TaskRepository, Workspace);
        }

        public HttpClient HttpClient { get; }
        public IViewportCaptureService CaptureService { get; }
        public ITaskWorkspace Workspace { get; }
        public IAiRenderSettingsStore SettingsStore { get; }
        public ICredentialStore CredentialStore { get; }
        public ITaskRepository TaskRepository { get; }
        public VolcengineArkImageProvider ImageProvider { get; }
        public VolcengineArkVideoProvider VideoProvider { get; }
        public IProviderImageModelCatalog ImageModelCatalog { get; }
        public IProviderVideoModelCatalog VideoModelCatalog { get; }
        public IProviderConnectionTester ConnectionTester { get; }
        public GenerationTaskCoordinator ImageCoordinator { get; }
        public VideoGenerationTaskCoordinator VideoCoordinator { get; }
    }
}
