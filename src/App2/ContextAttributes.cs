using System.Text.Json.Serialization;

namespace App2;

/// <summary>
/// See: https://developer.mozilla.org/en-US/docs/Web/API/WebGLRenderingContext/getContextAttributes
/// </summary>
internal sealed record class ContextAttributes
{
  /// <summary>
  /// Every flag is nullable, so an unset attribute stays distinct from an explicit false. The JSON
  /// names match the WebGL context attribute names.
  /// </summary>
  [JsonPropertyName("alpha")]
  public bool? Alpha { get; init; }

  [JsonPropertyName("antialias")]
  public bool? Antialias { get; init; }

  [JsonPropertyName("depth")]
  public bool? Depth { get; init; }

  [JsonPropertyName("stencil")]
  public bool? Stencil { get; init; }

  [JsonPropertyName("premultipliedAlpha")]
  public bool? PremultipliedAlpha { get; init; }

  [JsonPropertyName("preserveDrawingBuffer")]
  public bool? PreserveDrawingBuffer { get; init; }

  [JsonPropertyName("desynchronized")]
  public bool? Desynchronized { get; init; }

  [JsonPropertyName("failIfMajorPerformanceCaveat")]
  public bool? FailIfMajorPerformanceCaveat { get; init; }

  /// <summary>
  /// WebGL defines this as a string choice rather than a flag, so it is kept as text.
  /// </summary>
  [JsonPropertyName("powerPreference")]
  public string? PowerPreference { get; init; }
}

/// <summary>Describes a WebGL shader program.</summary>
/// <param name="UseWebGL2">Whether a WebGL2 context is used.</param>
/// <param name="Attrs">The WebGL context attributes.</param>
/// <param name="Extensions">The WebGL extensions to enable.</param>
/// <param name="VertexShader">The vertex shader source.</param>
/// <param name="FragmentShader">The fragment shader source.</param>
internal sealed record class ProgramSpec(bool UseWebGL2, ContextAttributes? Attrs, string[] Extensions, string VertexShader, string? FragmentShader)
{
    /// <summary>A short label for the log: the start of the program's key.</summary>
    public string l => ProgramCache.ComputeKey("", 0, Extensions, VertexShader, FragmentShader ?? "")[..8];
}
