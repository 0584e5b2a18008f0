using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriviRo.AiRender.Core.Capture;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace PriviRo.Tests;

/// <summary>Starts the Ark service stand-in (stubs/ArkService) unless one already answers; stops it if it started it.</summary>
public sealed class ArkServiceFixture : IDisposable
{
    /// <summary>
    /// Holds the service process only when Start launched it. When the service was already running
    /// it stays null, so Dispose leaves that process alone.
    /// </summary>
    readonly Process? started;
    /// <summary>
    /// ARK_PORT picks the port for both the URL and the started service, with 8443 when unset; the
    /// URL uses https, which the connection tester requires.
    /// </summary>
    public string BaseUrl { get; } = $"https://localhost:{Environment.GetEnvironmentVariable("ARK_PORT") ?? "8443"}/api/v3";
    /// <summary>
    /// A fresh folder per fixture under the temp path; each Wiring call makes its own subfolder in
    /// it, and Dispose deletes it all.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "priviro-ai-tests-" + Guid.NewGuid().ToString("N"));

    public ArkServiceFixture() { started = Start(Environment.GetEnvironmentVariable("ARK_PORT") ?? "8443"); }

    public static Process? Start(string port)
    {
        // Walks up from the test binaries to the folder holding PriviRo.sln, because start.sh is
        // run by a path relative to that folder.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PriviRo.sln"))) dir = Path.GetDirectoryName(dir)!;
        var info = new ProcessStartInfo("bash", "stubs/ArkService/start.sh") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        info.Environment["ARK_PORT"] = port;
        var start = Process.Start(info)!;
        // Standard output is read to its end before waiting for exit, so the script cannot stall
        // on a full pipe while the test waits on it; the trimmed text is both the error detail and
        // the start report.
        string output = start.StandardOutput.ReadToEnd().Trim();
        start.WaitForExit();
        if (start.ExitCode != 0) throw new InvalidOperationException("stubs/ArkService/start.sh failed: " + output);
        // Output such as "started 4242" means the script launched a process whose id is the text
        // after the 8-character "started " prefix. Any other output from a successful run gives
        // null, meaning there is nothing here to stop.
        return output.StartsWith("started ") ? Process.GetProcessById(int.Parse(output.Substring(8))) : null;
    }

    public void Dispose()
    {
        started?.Kill();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}

/// <summary>Each AI render job through the plug-in's wiring (AiRenderServices) against the stand-in service.</summary>
public class AiRenderServiceTests : IClassFixture<ArkServiceFixture>
{
    const string Key = "ark-local-key", ImageModel = "doubao-seedream-4-0-250828", VideoModel = "doubao-seedance-2-0-260128";
    static readonly CancellationToken None = CancellationToken.None;
    readonly ArkServiceFixture ark;

    public AiRenderServiceTests(ArkServiceFixture ark) { this.ark = ark; }

    /// <summary>Settings and key saved as the settings window saves them, then the wiring the command creates.</summary>
    AiRenderServices Wiring(string key = Key, string? root = null, string? baseUrl = null)
    {
        // Each call gets a new folder, unless a test passes root to share one folder between
        // wirings.
        root ??= Path.Combine(ark.Root, Guid.NewGuid().ToString("N"));
        var first = new AiRenderServices(root);
        var settings = first.SettingsStore.LoadAsync(None).Result;
        settings.VolcengineArk!.BaseUrl = baseUrl ?? ark.BaseUrl;
        first.SettingsStore.SaveAsync(settings, None).Wait();
        first.CredentialStore.WriteSecret(settings.VolcengineArk.CredentialReferenceId, key);
        // A second instance over the same root is returned, so the services come up from the saved
        // files and the stored key alone.
        return new AiRenderServices(root);
    }

    static string Png(string name = "frame.png")
    {
        // Writes the same fixed PNG bytes under a unique temp name ending in name, so each call
        // gives its own input file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
        File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        return path;
    }

    /// <summary>
    /// Every request asks for 320 × 180 output and gets a fresh ClientRequestId; references is a
    /// params array, so calls pass it by name.
    /// </summary>
    static ImageGenerationRequest Image(string prompt = "现代建筑，黄昏", string model = ImageModel, string baseImage = "", int count = 1, params string[] references) => new()
    {
        ProviderId = "volcengine-ark-cn", ModelId = model, Prompt = prompt, BaseImagePath = baseImage, ReferenceImagePaths = references,
        OutputSize = new PixelSize(320, 180), ProviderResolutionValue = "2K", OutputCount = count, ClientRequestId = Guid.NewGuid().ToString("N")
    };

    static VideoGenerationRequest Video(string frame, string prompt = "镜头缓慢推进") => new()
    {
        ProviderId = "volcengine-ark-cn", ModelId = VideoModel, Prompt = prompt, FirstFrameImagePath = frame, AspectRatio = "16:9", Resolution = "720p", DurationSeconds = 5
    };

    /// <summary>
    /// Bytes 1 to 3 of a PNG signature spell PNG, and bytes 16 to 23 are the header's width and
    /// height as 32-bit big-endian numbers. The high two bytes of each must be zero, so 320 is
    /// expected as 0, 0, 1, 64, and sizes must stay below 65536.
    /// </summary>
    static void AssertPng(string path, int width, int height)
    {
        byte[] png = File.ReadAllBytes(path);
        Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
        Assert.Equal(new byte[] { 0, 0, (byte)(width >> 8), (byte)width, 0, 0, (byte)(height >> 8), (byte)height }, png.Skip(16).Take(8));
    }

    [Fact]
    public async Task ImageGeneration_TextOnly_DownloadsEachPngIntoTheTaskFolder()
    {
        var services = Wiring();
        var task = await services.ImageCoordinator.RunImageAsync(Image(count: 2), null, None);

        Assert.Equal(GenerationTaskState.Completed, task.State);
        // A text-only run copies no input, so InputPath stays null.
        Assert.Null(task.InputPath);
        Assert.Equal(2, task.Results.Count);
        Assert.All(task.Results, r => AssertPng(r.MediaPath, 320, 180));
        // Each result is saved as results/<ResultId>.png inside a folder named by the task id.
        Assert.All(task.Results, r => Assert.EndsWith(Path.Combine(task.TaskId, "results", r.ResultId + ".png"), r.MediaPath));
    }

    [Fact]
    public async Task ImageGeneration_WithBaseImageAndReferences_SendsTheTaskFolderCopies()
    {
        var services = Wiring();
        // Each Png call makes a distinct file, so the base image and both references are separate
        // inputs.
        var task = await services.ImageCoordinator.RunImageAsync(Image(baseImage: Png(), references: new[] { Png(), Png() }), null, None);

        Assert.Equal(GenerationTaskState.Completed, task.State);
        string input = Path.GetDirectoryName(task.InputPath)!;
        // Inputs are copied into the task's input folder and renamed: the base to base.png, and
        // the references in order to reference-01.png and reference-02.png. The task records those
        // copies, not the original temp paths.
        Assert.Equal(Path.Combine(input, "base.png"), task.InputPath);
        Assert.Equal(new[] { "reference-01.png", "reference-02.png" }, task.ReferenceInputPaths.Select(Path.GetFileName));
        // The input folder and the results folder share one parent, the task folder.
        Assert.Equal(Path.GetDirectoryName(input), Path.GetDirectoryName(Path.GetDirectoryName(task.Results.Single().MediaPath)));
    }

    [Fact]
    public async Task VideoGeneration_FromFirstFrame_DownloadsACheckedMp4AndKeepsTheRecord()
    {
        var services = Wiring();
        var task = await services.VideoCoordinator.RunVideoAsync(Video(Png()), null, None);

        Assert.Equal(GenerationTaskState.Completed, task.State);
        // Bytes 4 to 7 of an MP4 file hold the ftyp box type.
        Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(task.Results.Single().MediaPath), 4, 4));
        // The video task is read back through the image coordinator, so both coordinators share
        // one task history.
        var stored = (await services.ImageCoordinator.LoadRecentTasksAsync(10, None)).Single();
        Assert.Equal((task.TaskId, GenerationTaskState.Completed, task.RemoteJobId), (stored.TaskId, stored.State, stored.RemoteJobId));
    }

    [Fact]
    public async Task VideoGeneration_ResumesAfterARestartFromTheHistory()
    {
        // Left as a run leaves it once the task is submitted: first frame copied, record Queued.
        string root = Path.Combine(ark.Root, Guid.NewGuid().ToString("N"));
        // Only provider and repository calls run here, not the coordinator, and root is kept so
        // that a second wiring can be built over the same folder.
        var before = Wiring(root: root);
        var created = DateTimeOffset.UtcNow;
        string input = await before.Workspace.ImportInputAsync("t1", created, Png(), None);
        var submission = await before.VideoProvider.SubmitAsync(Video(input), None);
        await before.TaskRepository.SaveAsync(new GenerationTaskRecord { TaskId = "t1", MediaType = GenerationMediaType.Video, ModelId = VideoModel, InputPath = input, RemoteJobId = submission.RemoteJobId, State = GenerationTaskState.Queued, CreatedAtUtc = created }, None);

        // A new AiRenderServices over the same root stands for a restart; it can find the task
        // only through the saved record.
        var after = new AiRenderServices(root);
        var record = (await after.ImageCoordinator.LoadRecentTasksAsync(10, None)).Single();
        record = await after.VideoCoordinator.ResumeVideoAsync(record, null, None);
        Assert.True(VideoGenerationTaskCoordinator.CanResume(record));
        await Task.Delay(3500);
        record = await after.VideoCoordinator.ResumeVideoAsync(record, null, None);

        Assert.Equal(GenerationTaskState.Completed, record.State);
        // The result lands under the task folder, two directory levels above the copied first
        // frame.
        Assert.StartsWith(Path.GetDirectoryName(Path.GetDirectoryName(input))!, record.Results.Single().MediaPath);
        // The repository holds Completed too, so resuming also saves the record.
        Assert.Equal(GenerationTaskState.Completed, (await after.TaskRepository.LoadRecentAsync(1, None)).Single().State);
    }

    [Fact]
    public async Task VideoGeneration_Cancel_CancelsTheRemoteTask()
    {
        var services = Wiring();
        using var cancel = new CancellationTokenSource();
        // The callback cancels the token as soon as the task reports Queued, which comes after
        // submission, so the coordinator must also cancel the remote job; the provider check below
        // confirms it.
        var task = await services.VideoCoordinator.RunVideoAsync(Video(Png()), new OnProgress(p => { if (p.State == GenerationTaskState.Queued) cancel.Cancel(); }), cancel.Token);

        Assert.Equal(GenerationTaskState.Cancelled, task.State);
        Assert.Equal(ProviderJobState.Cancelled, (await services.VideoProvider.GetStatusAsync(task.RemoteJobId!, None)).State);

        // The service goes away before the remote cancel: the run ends Failed, and so does its record.
        using var service = ArkServiceFixture.Start("8453") ?? throw new InvalidOperationException("port 8453 is taken");
        // Start returns null when something already answers on 8453, and the test turns that into
        // an exception because it must own a service it can kill; gone talks only to that second
        // instance.
        var gone = Wiring(baseUrl: "https://localhost:8453/api/v3");
        using var stop = new CancellationTokenSource();
        var failed = await gone.VideoCoordinator.RunVideoAsync(Video(Png()), new OnProgress(p =>
        {
            if (p.State == GenerationTaskState.Queued) stop.Cancel();
            // Killing the service on CancelRequested comes after the local cancel but before the
            // remote cancel is sent through, so the remote cancel cannot succeed.
            if (p.State == GenerationTaskState.CancelRequested) { service.Kill(); service.WaitForExit(); }
        }), stop.Token);
        Assert.Equal(GenerationTaskState.Failed, failed.State);
        // The saved record must match the Failed state that the run returned.
        Assert.Equal(GenerationTaskState.Failed, (await gone.TaskRepository.LoadRecentAsync(1, None)).Single().State);
    }

    [Fact]
    public async Task VideoJobs_FailedOrCancelledByTheService_EndFailedOrCancelled()
    {
        var services = Wiring();
        var failed = await services.VideoCoordinator.RunVideoAsync(Video(Png(), "违禁内容"), null, None);
        Assert.Equal((GenerationTaskState.Failed, "OutputVideoSensitiveContentDetected"), (failed.State, failed.FailureCode));

        // Cancelled elsewhere (another client with the same key) while the run waits.
        var cancelled = await services.VideoCoordinator.RunVideoAsync(Video(Png()), new OnProgress(p =>
        {
            // By the time Queued is reported, the record holding RemoteJobId is already saved, so
            // the callback reads it from the repository and cancels through the provider, blocking
            // with Result and Wait.
            if (p.State == GenerationTaskState.Queued)
                services.VideoProvider.CancelAsync(services.TaskRepository.LoadRecentAsync(1, None).Result.Single().RemoteJobId!, None).Wait();
        }), None);
        Assert.Equal(GenerationTaskState.Cancelled, cancelled.State);
    }

    [Fact]
    public async Task ConnectionTest_VerifiesTheStoredKeyAndRejectsAWrongOne()
    {
        var services = Wiring();
        var settings = (await services.SettingsStore.LoadAsync(None)).VolcengineArk!;
        var good = await services.ConnectionTester.TestAsync(settings, services.CredentialStore.ReadSecret(settings.CredentialReferenceId), None);
        // good uses the key that Wiring stored, and wrong differs only in the key, so the 401
        // comes from the service rejecting that key.
        var wrong = await services.ConnectionTester.TestAsync(settings, "wrong-key", None);

        Assert.Equal(ProviderConnectionTestOutcome.CredentialVerified, good.Outcome);
        Assert.Equal((ProviderConnectionTestOutcome.InvalidCredential, 401), (wrong.Outcome, wrong.HttpStatusCode));
    }

    [Fact]
    public async Task ModelLists_KeepSeedreamAndSeedanceIdsAndReportARejectedKey()
    {
        var services = Wiring();
        var images = await services.ImageModelCatalog.ListAsync(None);
        var videos = await services.VideoModelCatalog.ListAsync(None);
        // A wiring with a wrong key gets no list and must flag the failure as an authentication
        // failure.
        var rejected = await Wiring("wrong-key").VideoModelCatalog.ListAsync(None);

        // Ids are compared as ordered sequences, so each catalog must return them in exactly this
        // order.
        Assert.Equal(new[] { "doubao-seededit-3-0-i2i-250628", "doubao-seedream-3-0-t2i-250415", "doubao-seedream-4-0-250828", "doubao-seedream-5-0-lite-260128" }, images.Models.Select(m => m.ModelId));
        Assert.Equal(new[] { "doubao-seedance-2-0-260128", "doubao-seedance-2-0-fast-260128" }, videos.Models.Select(m => m.ModelId));
        Assert.True(images.IsSuccess && videos.IsSuccess);
        Assert.Equal((false, true), (rejected.IsSuccess, rejected.IsAuthenticationFailure));
    }

    [Fact]
    public async Task TaskHistory_LoadsNewestFirstAndDeletes_AndNeverHoldsTheApiKey()
    {
        string root = Path.Combine(ark.Root, Guid.NewGuid().ToString("N"));
        var services = Wiring(root: root);
        // Two runs in a row; the history must list the later one first.
        var older = await services.ImageCoordinator.RunImageAsync(Image(), null, None);
        var newer = await services.ImageCoordinator.RunImageAsync(Image(), null, None);

        var history = await services.ImageCoordinator.LoadRecentTasksAsync(10, None);
        Assert.Equal(new[] { newer.TaskId, older.TaskId }, history.Select(t => t.TaskId));
        Assert.All(history, t => Assert.Equal(GenerationTaskState.Completed, t.State));
        // DeleteTaskAsync takes the creation time as well as the id, here read from the loaded
        // record, and must remove the task's result files along with its record.
        await services.ImageCoordinator.DeleteTaskAsync(newer.TaskId, history[0].CreatedAtUtc, None);
        Assert.Equal(older.TaskId, (await services.ImageCoordinator.LoadRecentTasksAsync(10, None)).Single().TaskId);
        Assert.False(File.Exists(newer.Results[0].MediaPath));
        Assert.True(File.Exists(older.Results[0].MediaPath));

        // The key is only in the credential store, and not as plain text there either.
        Assert.All(Directory.GetFiles(root, "*", SearchOption.AllDirectories), f => Assert.DoesNotContain(Key, File.ReadAllText(f)));
        // volcengine-ark-cn/default is the credential reference id that the saved settings carry,
        // as in the schema-1 file in the next test.
        Assert.Equal(Key, services.CredentialStore.ReadSecret("volcengine-ark-cn/default"));
        services.CredentialStore.DeleteSecret("volcengine-ark-cn/default");
        // With the secret deleted, a run returns a task failed with Authentication rather than
        // throwing.
        Assert.Equal("Authentication", (await services.ImageCoordinator.RunImageAsync(Image(), null, None)).FailureCode);
    }

    [Fact]
    public async Task Settings_LoadUpgradesAnOldFileAndSaveKeepsChanges()
    {
        string root = Path.Combine(ark.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // A schema-1 file holding only the connection section stands for an older settings file.
        File.WriteAllText(Path.Combine(root, "settings.json"), "{\"SchemaVersion\":1,\"VolcengineArk\":{\"ProviderId\":\"volcengine-ark-cn\",\"BaseUrl\":\"" + ark.BaseUrl + "\",\"CredentialReferenceId\":\"volcengine-ark-cn/default\"}}");
        var store = new AiRenderServices(root).SettingsStore;

        var settings = await store.LoadAsync(None);
        // Loading upgrades it to the current schema, keeps the stored base URL, and adds the
        // missing workspace sections.
        Assert.Equal((AiRenderSettingsMigration.CurrentSchemaVersion, ark.BaseUrl), (settings.SchemaVersion, settings.VolcengineArk!.BaseUrl));
        Assert.NotNull(settings.ImageWorkspace);
        settings.VideoWorkspace!.DurationSeconds = 8;
        settings.VolcengineArk.CachedVideoModelIds.Add(VideoModel);
        await store.SaveAsync(settings, None);

        // A fresh AiRenderServices rereads the file, so both changes must have been written to
        // disk.
        var reloaded = await new AiRenderServices(root).SettingsStore.LoadAsync(None);
        Assert.Equal((8, VideoModel), (reloaded.VideoWorkspace!.DurationSeconds, reloaded.VolcengineArk!.CachedVideoModelIds.Single()));
    }

    [Fact]
    public async Task ServiceErrors_MapToFailedTasks()
    {
        var services = Wiring();
        async Task<string?> Code(AiRenderServices s, ImageGenerationRequest r) => (await s.ImageCoordinator.RunImageAsync(r, null, None)).FailureCode;

        // Each failure maps to a short code. A wrong key gives Authentication, and the SeedEdit
        // and Seedream 3.0 ids give Permission and ServiceUnavailable. An unknown id gives
        // ModelNotFound, and the prohibited prompt leaves an image run with no results,
        // EmptyResult.
        Assert.Equal("Authentication", await Code(Wiring("wrong-key"), Image()));
        Assert.Equal("Permission", await Code(services, Image(model: "doubao-seededit-3-0-i2i-250628")));
        Assert.Equal("ServiceUnavailable", await Code(services, Image(model: "doubao-seedream-3-0-t2i-250415")));
        Assert.Equal("ModelNotFound", await Code(services, Image(model: "doubao-seedream-9-9")));
        Assert.Equal("EmptyResult", await Code(services, Image("违禁内容")));
        var slow = Wiring("ark-local-slow-key");
        // The outcome of the first slow-key run is not checked; the second run with the same key
        // must come back RateLimited.
        await Code(slow, Image());
        Assert.Equal("RateLimited", await Code(slow, Image()));
        // Video runs also map a wrong key to Authentication.
        Assert.Equal("Authentication", (await Wiring("wrong-key").VideoCoordinator.RunVideoAsync(Video(Png()), null, None)).FailureCode);
    }

    [Fact]
    public async Task MissingInputFile_IsRejectedBeforeAnythingIsSent()
    {
        var services = Wiring();
        string missing = Path.Combine(ark.Root, "missing.png");

        // A missing input fails differently at each layer. The image coordinator throws
        // InvalidOperationException, the video coordinator returns a Failed task, and the provider
        // throws ProviderRequestException with code InputMissing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => services.ImageCoordinator.RunImageAsync(Image(baseImage: missing), null, None));
        Assert.Equal(GenerationTaskState.Failed, (await services.VideoCoordinator.RunVideoAsync(Video(missing), null, None)).State);
        var error = await Assert.ThrowsAsync<ProviderRequestException>(() => services.VideoProvider.SubmitAsync(Video(missing), None));
        Assert.Equal("InputMissing", error.Code);
    }

    /// <summary>
    /// Report calls the action at once on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context. The tests rely on this so that a cancel or kill
    /// happens before the coordinator goes on.
    /// </summary>
    sealed class OnProgress : IProgress<TaskProgress>
    {
        readonly Action<TaskProgress> report;
        public OnProgress(Action<TaskProgress> report) { this.report = report; }
        public void Report(TaskProgress value) => report(value);
    }
}

/// <summary>
/// Joins the RhinoDoc collection, whose tests xUnit runs one after another rather than in parallel.
/// </summary>
[Collection("RhinoDoc")]
public class ViewportCaptureTests
{
    [Fact]
    public async Task Capture_WritesColourAndDepthImagesOfTheRequestedSize_AndTheCacheIsCleared()
    {
        var doc = new RhinoDoc();
        // A 10 × 10 × 10 box standing on the XY plane gives the view something to draw.
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(-5, -5, 0), new Point3d(5, 5, 10))));
        string root = Path.Combine(Path.GetTempPath(), "priviro-capture-" + Guid.NewGuid().ToString("N"));
        var capture = new AiRenderServices(root).CaptureService;

        var package = await capture.CaptureAsync(new CaptureRequest { PixelSize = new PixelSize(640, 360), IncludeDepthMap = true, ScaleScreenItems = true }, CancellationToken.None);

        // The capture uses the document's Perspective view, and both the colour and the depth
        // image come out at exactly the requested 640 × 360.
        Assert.Equal("Perspective", package.Camera.ViewName);
        foreach (string path in new[] { package.ColorImagePath, package.DepthImagePath })
            using (var image = new System.Drawing.Bitmap(path))
                Assert.Equal((640, 360), (image.Width, image.Height));
        // A cutoff one minute ahead makes the fresh capture count as old, so exactly one cached
        // capture is removed, and its depth image goes with it.
        Assert.Equal(1, await capture.DeleteCacheOlderThanAsync(DateTimeOffset.UtcNow.AddMinutes(1), CancellationToken.None));
        Assert.False(File.Exists(package.DepthImagePath));
        Directory.Delete(root, true);
    }
}
