/*
 * Checks the AI render core with no service involved: the built-in prompt template catalog and its
 * private validator, the resolvers that turn preset, resolution and ratio labels into pixel sizes,
 * the model-id rules for output counts, resolutions and durations, request validation, settings
 * migration, and the connection tester's configuration checks. The validator is reached by
 * reflection and fed one broken field at a time, from a template that otherwise passes, so each
 * assertion ties one rule to its message. Messages are Chinese, so assertions look for a fragment
 * of the expected text rather than the whole message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PriviRo.AiRender.Core.Capabilities;
using PriviRo.AiRender.Core.Configuration;
using PriviRo.AiRender.Core.Generation;
using PriviRo.AiRender.Core.PromptTemplates;
using PriviRo.AiRender.Providers.Ark;
using Xunit;

namespace PriviRo.Tests;

public class AiRenderCoreTests
{
    [Fact]
    public void BuiltInPromptCatalogLoadsImageAndVideoTemplates()
    {
        var catalog = BuiltInPromptTemplateCatalog.Load();

        Assert.Empty(catalog.Warnings);
        Assert.Contains(catalog.Templates, t => t.ParsedMediaType == GenerationMediaType.Image);
        Assert.Contains(catalog.Templates, t => t.ParsedMediaType == GenerationMediaType.Video);
        // Flattens every template's variables and requires each default to be one of that
        // variable's allowed values; one variable whose default is missing from Values fails the
        // whole test.
        Assert.All(catalog.Templates.SelectMany(t => t.Variables), v => Assert.Contains(v.Default, v.Values));
    }

    [Fact]
    public void PromptTemplateValidationRejectsBrokenTemplates()
    {
        // Validate is private and static, so it is found with NonPublic | Static; if it is renamed
        // or stops being static, GetMethod returns null and the first Invoke fails with
        // NullReferenceException.
        var validate = typeof(BuiltInPromptTemplateCatalog).GetMethod("Validate", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Check starts from a template that passes, so Check with no change must return null. It
        // applies one change and returns Validate's message, with null meaning valid; takenIds
        // plays the ids already in use, which the duplicate rule compares against.
        string? Check(Action<PromptTemplateDefinition> change, params string[] takenIds)
        {
            // The body is the {{style}} sentence plus 60 filler characters, long enough for the
            // body-length rule that a bare "{{style}}" body breaks, and its single enum variable
            // has a default inside its two values.
            var template = new PromptTemplateDefinition
            {
                Id = "t1", Category = "architecture", Title = "T", MediaType = "image",
                Body = "生成{{style}}风格的效果图。" + new string('字', 60),
                Variables = { new PromptTemplateVariableDefinition { Key = "style", Label = "风格", Type = "enum", Values = { "现代", "古典" }, Default = "现代" } }
            };
            change(template);
            // The taken-id set is built case-insensitively, so passing "T1" counts as a duplicate
            // of the template's "t1".
            return (string?)validate.Invoke(null, new object[] { template, new HashSet<string>(takenIds, StringComparer.OrdinalIgnoreCase) });
        }

        Assert.Null(Check(_ => { }));
        // The fragments are the Chinese words for duplicate, category, media type, body length,
        // enum dropdown, default value and placeholder, one per broken rule.
        Assert.Contains("重复", Check(_ => { }, "T1"));
        Assert.Contains("分类", Check(t => t.Category = "misc"));
        // A capitalised "Video" must fail with the media-type message, even though the catalog
        // holds video templates.
        Assert.Contains("媒体类型", Check(t => t.MediaType = "Video"));
        Assert.Contains("正文长度", Check(t => t.Body = "{{style}}"));
        // Only enum variables are accepted: changing the type to "text" is rejected with the
        // enum-dropdown message, even though the values and the default stay valid.
        Assert.Contains("枚举下拉", Check(t => t.Variables[0].Type = "text"));
        Assert.Contains("默认值", Check(t => t.Variables[0].Default = "未知"));
        // Placeholders are checked both ways. A body naming {{mood}}, which no variable defines,
        // fails, and so does a body whose {{style}} is replaced by plain text, which leaves the
        // style variable unused.
        Assert.Contains("占位符", Check(t => t.Body = t.Body.Replace("{{style}}", "{{mood}}")));
        Assert.Contains("占位符", Check(t => t.Body = t.Body.Replace("{{style}}", "现代")));
    }

    [Fact]
    public void OutputPresetsResolveByTrimmedCaseInsensitiveKeys()
    {
        // Resolve looks presets up by a trimmed, case-insensitive resolution key plus a ratio. "
        // 2k " finds the 2K preset, and 16:9 at that level gives 2048 × 1152 (2048 / 16 × 9 =
        // 1152), while the provider still receives the preset's own "2K".
        var resolver = new CaptureSizeResolver(BuiltInImageCapabilities.Seedream);

        var preset = resolver.Resolve(" 2k ", "16:9");
        Assert.Equal("2048 × 1152", preset.CapturePixelSize.ToString());
        Assert.Equal("2K", preset.ProviderValue);
        // An unknown ratio such as 自动 (auto) is a missing key and throws KeyNotFoundException,
        // while a blank ratio is bad input and throws ArgumentException, so the two failures can
        // be told apart.
        Assert.Throws<KeyNotFoundException>(() => resolver.Resolve("2K", "自动"));
        Assert.Throws<ArgumentException>(() => resolver.Resolve("2K", " "));
        // The constructor throws ArgumentException for an empty preset list, and also for the
        // Seedream list concatenated with the Seedream2K list.
        Assert.Throws<ArgumentException>(() => new CaptureSizeResolver(new OutputPreset[0]));
        Assert.Throws<ArgumentException>(() => new CaptureSizeResolver(
            BuiltInImageCapabilities.Seedream.Concat(BuiltInImageCapabilities.Seedream2K).ToArray()));
    }

    /// <summary>
    /// Height follows the resolution label and width follows the ratio. 720p at 16:9 is 720 × 16 /
    /// 9 = 1280, and 4K at 21:9 is 2160 × 21 / 9 = 5040; " 4K" also shows that the label is
    /// trimmed.
    /// </summary>
    [Theory]
    [InlineData("720p", "16:9", 1280, 720)]
    [InlineData(" 4K", "21:9", 5040, 2160)]
    public void VideoOutputSizeFollowsResolutionAndRatio(string resolution, string ratio, int width, int height)
    {
        var size = VideoOutputSizeResolver.Resolve(resolution, ratio);

        Assert.Equal((width, height), (size.Width, size.Height));
    }

    [Fact]
    public void VideoOutputSizeRejectsUnknownLabels()
    {
        // "2k" is an image preset label, not a video resolution, and 2:1 is no known ratio, so
        // both throw ArgumentException rather than falling back to a default.
        Assert.Throws<ArgumentException>(() => VideoOutputSizeResolver.Resolve("2k", "16:9"));
        Assert.Throws<ArgumentException>(() => VideoOutputSizeResolver.Resolve("720p", "2:1"));
    }

    [Fact]
    public void ImageModelCapabilitiesFollowModelId()
    {
        // Model ids match in any case: the upper-case Seedream 4.0 id still allows 15 outputs, a
        // SeedEdit id allows 1, and a null id falls back to a single output.
        Assert.Equal(15, ImageModelCapabilityResolver.Resolve("doubao-SEEDREAM-4-0-250828").MaxOutputImages);
        Assert.Equal(1, ImageModelCapabilityResolver.Resolve("seededit-3-0").MaxOutputImages);
        Assert.Equal(1, ImageModelCapabilityResolver.Resolve(null).MaxOutputImages);
    }

    [Fact]
    public void VideoModelCapabilitiesFollowModelFamily()
    {
        // The family is read from the id with dashes or dots and in any case, as
        // "Seedance-2.0-Fast" shows.
        var v25 = VideoModelCapabilityResolver.Resolve("doubao-seedance-2-5-pro");
        var fast = VideoModelCapabilityResolver.Resolve("Seedance-2.0-Fast");
        var v20 = VideoModelCapabilityResolver.Resolve("doubao-seedance-2-0-260128");
        var unknown = VideoModelCapabilityResolver.Resolve(null);

        Assert.Equal(new[] { "480p", "720p", "1080p", "4k" }, v25.Resolutions);
        // Enumerable.Range(4, 12) is 4 through 15 seconds. The 2.0 family stops at 1080p and 12
        // seconds, and fast stops at 720p, while an unknown id keeps the narrowest choice: one
        // 5-second duration at 16:9.
        Assert.Equal(Enumerable.Range(4, 12), v25.Durations);
        Assert.Equal(new[] { "480p", "720p" }, fast.Resolutions);
        Assert.Equal(15, fast.Durations.Max());
        Assert.Equal(new[] { "480p", "720p", "1080p" }, v20.Resolutions);
        Assert.Equal(new[] { 4, 12 }, new[] { v20.Durations.Min(), v20.Durations.Max() });
        Assert.Contains("21:9", v20.AspectRatios);
        Assert.Equal(new[] { 5 }, unknown.Durations);
        Assert.Equal(new[] { "16:9" }, unknown.AspectRatios);
    }

    [Fact]
    public void ImageRequestValidationAcceptsTextOnlyAndReportsFirstFault()
    {
        // GetTempFileName creates an empty file that serves as every existing image path, and
        // appending ".missing" gives an absent one; the finally removes it even when an assertion
        // fails.
        var image = Path.GetTempFileName();
        try
        {
            var validator = new ImageRequestValidator();
            // With no arguments, Request is a valid text-only Seedream 4.0 request for one output;
            // each call below changes one field to hit one rule.
            ImageGenerationRequest Request(string model = "doubao-seedream-4-0", string? baseImage = null, int count = 1,
                bool localEdit = false, IReadOnlyList<string>? references = null, string? depth = null, string prompt = "写实效果图")
                => new ImageGenerationRequest
                {
                    ProviderId = "volcengine-ark-cn", ModelId = model, Prompt = prompt, BaseImagePath = baseImage ?? string.Empty,
                    DepthImagePath = depth, IsLocalEdit = localEdit, ReferenceImagePaths = references ?? new string[0],
                    ProviderResolutionValue = "2K", OutputCount = count
                };
            // Fault requires the request to fail and hands back the message, which reports the
            // first rule broken.
            string Fault(ImageGenerationRequest request)
            {
                var result = validator.Validate(request);
                Assert.False(result.IsValid);
                return result.Message;
            }

            Assert.True(validator.Validate(Request()).IsValid);
            // Counts add up across inputs: one base image, two references and 12 outputs make 15
            // and pass, while the same with 13 outputs make 16 and fail with the over-15 message.
            // The empty temp file is accepted, so content is not checked here.
            Assert.True(validator.Validate(Request(baseImage: image, references: new[] { image, image }, count: 12)).IsValid);
            // The fragments below mean prompt, base image does not exist, depth image must, local
            // edit must, reference image set, at most 9, and missing reference image.
            Assert.Contains("提示词", Fault(Request(prompt: " ")));
            Assert.Contains("基础图片不存在", Fault(Request(baseImage: image + ".missing")));
            // Both the depth request and the local-edit request fail here while Request supplies
            // no base image.
            Assert.Contains("深度辅助图必须", Fault(Request(depth: image)));
            Assert.Contains("局部修改必须", Fault(Request(localEdit: true)));
            // Built without the helper, ReferenceImagePaths is left at its default, and the
            // request fails with the reference-set message.
            Assert.Contains("参考图集合", Fault(new ImageGenerationRequest { ProviderId = "p", ModelId = "m", Prompt = "x" }));
            Assert.Contains("最多支持 9 张", Fault(Request(references: Enumerable.Repeat(image, 10).ToArray())));
            Assert.Contains("缺失的参考图", Fault(Request(references: new[] { image + ".missing" })));
            // The allowed output range depends on the model: SeedEdit shows 1～1 and rejects 2,
            // while Seedream 4.0 shows 1～15 and rejects 0.
            Assert.Contains("1～1", Fault(Request(model: "seededit-3-0", count: 2)));
            Assert.Contains("1～15", Fault(Request(count: 0)));
            Assert.Contains("总数不能超过 15", Fault(Request(baseImage: image, references: new[] { image, image }, count: 13)));
        }
        finally
        {
            File.Delete(image);
        }
    }

    [Fact]
    public void SettingsUpgradeFillsMissingSectionsAndKeepsStoredValues()
    {
        // Only the image resolution is stored. Upgrade must keep it, set the current schema
        // version, and fill the Ark connection, the video workspace and the template variables
        // with their defaults.
        var stored = new AiRenderSettings { ImageWorkspace = new ImageWorkspaceSettings { Resolution = "4K" } };

        var settings = AiRenderSettingsMigration.Upgrade(stored);

        // Upgrade changes and returns the same object rather than a copy, and given null it builds
        // a whole default settings object.
        Assert.Same(stored, settings);
        Assert.Equal(AiRenderSettingsMigration.CurrentSchemaVersion, settings.SchemaVersion);
        Assert.Equal("4K", settings.ImageWorkspace!.Resolution);
        Assert.Equal("volcengine-ark-cn", settings.VolcengineArk!.ProviderId);
        Assert.Equal(ProviderConnectionSettings.VolcengineDefaultBaseUrl, settings.VolcengineArk.BaseUrl);
        Assert.Equal("16:9", settings.VideoWorkspace!.AspectRatio);
        Assert.NotNull(settings.PromptTemplateVariables);
        Assert.NotNull(AiRenderSettingsMigration.Upgrade(null).VolcengineArk);
        // The default image ratio must be one the output presets can resolve after the UI maps it.
        Assert.Equal("维持比例", settings.ImageWorkspace.AspectRatio);
    }

    [Fact]
    public void ConnectionTestReportsConfigurationFaultsBeforeAnyRequest()
    {
        using var tester = new VolcengineArkConnectionTester();
        // TestAsync is awaited by blocking on Result, so Test returns the finished result.
        ProviderConnectionTestResult Test(string providerId, string baseUrl, string? key) =>
            tester.TestAsync(new ProviderConnectionSettings { ProviderId = providerId, BaseUrl = baseUrl }, key, CancellationToken.None).Result;

        var wrongProvider = Test("openai", "https://localhost/api/v3", "k");
        // Plain http and a blank URL both fail on the Base URL. A provider id other than
        // volcengine-ark-cn fails on the provider (供应商), and a whitespace key fails on the API
        // Key.
        var badUrl = Test("volcengine-ark-cn", "http://localhost/api/v3", "k");
        var blankUrl = Test("volcengine-ark-cn", "", "k");
        var noKey = Test("volcengine-ark-cn", "https://localhost/api/v3", " ");

        // A null HttpStatusCode in every case shows that none of these checks got as far as an
        // HTTP reply.
        Assert.All(new[] { wrongProvider, badUrl, blankUrl, noKey }, r =>
        {
            Assert.Equal(ProviderConnectionTestOutcome.InvalidConfiguration, r.Outcome);
            Assert.True(r.IsError);
            Assert.Null(r.HttpStatusCode);
        });
        Assert.Contains("供应商", wrongProvider.Message);
        Assert.Contains("Base URL", badUrl.Message);
        Assert.Contains("Base URL", blankUrl.Message);
        Assert.Contains("API Key", noKey.Message);
        // Outcomes that are not failures report IsError false, as EndpointReachable does even with
        // an empty message.
        Assert.False(new ProviderConnectionTestResult(ProviderConnectionTestOutcome.EndpointReachable, "").IsError);
    }
}
