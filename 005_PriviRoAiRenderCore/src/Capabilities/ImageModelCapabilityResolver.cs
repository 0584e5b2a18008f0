using System;

namespace PriviRo.AiRender.Core.Capabilities;

/// <summary>
/// 画像モデルIDから <see cref="ImageModelCapabilities"/> を
/// 解決するロジック本体。
/// </summary>
public static class ImageModelCapabilityResolver
{
    /// <summary>
    /// Seedream 4.x/5.x のシリーズで、1回のリクエストで受けられる
    /// 出力画像の上限枚数。
    /// </summary>
    private const int SeedreamSequenceLimit = 15;

    /// <summary>
    /// モデルIDから、そのモデルの機能宣言を解決する。
    /// モデルIDが未知の場合は、出力1枚・ネイティブマスク非対応へ
    /// 安全側にフォールバックする。呼び出し元に例外を出さない。
    /// </summary>
    /// <param name="modelId">
    /// 解決済み <c>Providers:Image:Model</c> に対応するモデルID。
    /// null や空文字列の場合もフォールバック値を返す。
    /// </param>
    public static ImageModelCapabilities Resolve(string? modelId)
    {
        // Substring match, so any ID containing "seedream-4" or "seedream-5" in any case
        // qualifies, including prefixed or suffixed variants.
        if (!string.IsNullOrWhiteSpace(modelId)
            && (modelId.IndexOf("seedream-4", StringComparison.OrdinalIgnoreCase) >= 0
                || modelId.IndexOf("seedream-5", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            // SupportsNativeMask is left false in both branches.
            return new ImageModelCapabilities
            {
                MaxOutputImages = SeedreamSequenceLimit,
            };
        }

        // Unknown, null or blank IDs get one image per request.
        return new ImageModelCapabilities
        {
            MaxOutputImages = 1,
        };
    }
}
