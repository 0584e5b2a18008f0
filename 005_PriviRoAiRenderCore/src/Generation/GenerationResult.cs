namespace PriviRo.AiRender.Core.Generation;

/// <summary>
/// One output file stored in the task folder; settable so task records round-trip as JSON.
/// </summary>
public sealed class GenerationResult
{
    public string ResultId { get; set; } = string.Empty;

    public string MediaPath { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }
}
