namespace PriviRo.AiRender.Core.Capabilities;

/// <summary>
/// 画像モデルIDから解決される、モデルが持つ機能の宣言。
/// </summary>
public sealed class ImageModelCapabilities
{
    /// <summary>
    /// 1回の生成リクエストで受け取れる出力画像の上限枚数。
    /// </summary>
    public int MaxOutputImages { get; init; }

    /// <summary>
    /// プロバイダが、マスク制約を画像モデルへ直接渡す機能を持つかどうか。
    /// </summary>
    public bool SupportsNativeMask { get; init; }
}
