using System;

namespace PriviRo.AiRender.UI.Services;

public static class VideoModelCatalog
{
    /// <summary>
    /// Seedance ids are the video models, matched ignoring case as the video catalog does.
    /// </summary>
    public static bool IsVideoModel(string modelId)
    {
        return !string.IsNullOrWhiteSpace(modelId)
            && modelId.IndexOf("seedance", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
