/*
 * Tells image generation apart from video generation.
 */
namespace PriviRo.AiRender.Core.Generation;

public enum GenerationMediaType
{
    Image,
    Video
}
