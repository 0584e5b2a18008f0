/*
 * Checks an image generation request and returns a validation result.
 */
namespace PriviRo.AiRender.Core.Generation;

public interface IImageRequestValidator
{
    ImageValidationResult Validate(ImageGenerationRequest request);
}
