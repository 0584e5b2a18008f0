using PriviRo.AiRender.Core.Capture;

namespace PriviRo.AiRender.Core.Capabilities;

/// <summary>
/// 解像度とアスペクト比の不変キー（<see cref="UiValue"/> と
/// <see cref="AspectRatio"/>）に対応する出力プリセット。
/// </summary>
public sealed class OutputPreset
{
    /// <summary>解像度UI値の不変キー。</summary>
    public string UiValue { get; init; } = null!;

    /// <summary>アスペクト比の不変キー。</summary>
    public string AspectRatio { get; init; } = null!;

    /// <summary>
    /// プロバイダ識別子の不変キー。
    /// </summary>
    public string ProviderValue { get; init; } = null!;

    /// <summary>解像度ピクセルサイズ。キャンバスサイズ計算の入力。</summary>
    public PixelSize CapturePixelSize { get; init; }
}
