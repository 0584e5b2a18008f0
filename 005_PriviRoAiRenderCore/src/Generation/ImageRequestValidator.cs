/*
 * Checks an image generation request before it is sent and returns a failure result with a
 * user-facing message for the first rule broken, or the shared success result. The checks run in a
 * fixed order: required selections and prompt, image files on disk, local-edit rules, reference
 * images, resolution, then the model's output limit and a combined input and output cap. Each call
 * reports only one message, so the order decides which problem the user sees.
 */
using System.IO;
using System.Linq;
using PriviRo.AiRender.Core.Capabilities;

namespace PriviRo.AiRender.Core.Generation
{
    public sealed class ImageRequestValidator : IImageRequestValidator
    {
        public ImageValidationResult Validate(ImageGenerationRequest request)
        {
            if (request == null) return new ImageValidationResult(false, "生成请求不能为空。");
            if (string.IsNullOrWhiteSpace(request.ProviderId)) return new ImageValidationResult(false, "请选择服务平台。");
            if (string.IsNullOrWhiteSpace(request.ModelId)) return new ImageValidationResult(false, "请选择图片模型。");
            if (string.IsNullOrWhiteSpace(request.Prompt)) return new ImageValidationResult(false, "请输入提示词。");
            // The base image is optional and is only checked on disk when a path is given.
            if (!string.IsNullOrWhiteSpace(request.BaseImagePath) && !File.Exists(request.BaseImagePath)) return new ImageValidationResult(false, "基础图片不存在，请重新选择或获取 Rhino 视窗截图。");
            // A depth image is rejected without a base image before its own file is checked.
            if (!string.IsNullOrWhiteSpace(request.DepthImagePath)) { if (string.IsNullOrWhiteSpace(request.BaseImagePath)) return new ImageValidationResult(false, "深度辅助图必须与基础彩色图一起提交。"); if (!File.Exists(request.DepthImagePath)) return new ImageValidationResult(false, "深度辅助图不存在，请重新获取 Rhino 视窗截图。"); }
            if (request.IsLocalEdit)
            {
                if (string.IsNullOrWhiteSpace(request.BaseImagePath)) return new ImageValidationResult(false, "局部修改必须提供基础图片。");
                if (string.IsNullOrWhiteSpace(request.MaskImagePath) || !File.Exists(request.MaskImagePath)) return new ImageValidationResult(false, "请先创建局部修改选区。");
                // The region guide is only needed when the native mask is not used.
                if (!request.UseNativeMask && (string.IsNullOrWhiteSpace(request.RegionGuideImagePath) || !File.Exists(request.RegionGuideImagePath)))
                    return new ImageValidationResult(false, "无法创建局部修改定位图，请重新框选区域。");
                // This runs before the model range check, so a local edit always fails here if the
                // count is not 1.
                if (request.OutputCount != 1) return new ImageValidationResult(false, "局部修改当前只支持生成 1 张结果。");
            }
            // A null list fails, but an empty list passes.
            if (request.ReferenceImagePaths == null) return new ImageValidationResult(false, "参考图集合不能为空。");
            if (request.ReferenceImagePaths.Count > 9) return new ImageValidationResult(false, "当前最多支持 9 张参考图。");
            if (request.ReferenceImagePaths.Any(path => string.IsNullOrWhiteSpace(path) || !File.Exists(path))) return new ImageValidationResult(false, "存在缺失的参考图，请重新选择或移除。");
            if (string.IsNullOrWhiteSpace(request.ProviderResolutionValue)) return new ImageValidationResult(false, "请选择输出分辨率。");
            var capability = ImageModelCapabilityResolver.Resolve(request.ModelId);
            if (request.OutputCount < 1 || request.OutputCount > capability.MaxOutputImages) return new ImageValidationResult(false, $"当前模型生成张数必须在 1～{capability.MaxOutputImages} 之间。");
            // Example: 3 references, a base and a depth image give 5 inputs. A region guide adds 1
            // only without the native mask.
            int inputCount = request.ReferenceImagePaths.Count + (string.IsNullOrWhiteSpace(request.BaseImagePath) ? 0 : 1) + (string.IsNullOrWhiteSpace(request.DepthImagePath) ? 0 : 1) + (!request.UseNativeMask && !string.IsNullOrWhiteSpace(request.RegionGuideImagePath) ? 1 : 0);
            // Example: 5 inputs and 11 outputs make 16, which is rejected even if the model allows
            // 11.
            if (inputCount + request.OutputCount > 15) return new ImageValidationResult(false, "Seedream 输入图片与输出图片总数不能超过 15 张。");
            return ImageValidationResult.Success;
        }
    }
}
