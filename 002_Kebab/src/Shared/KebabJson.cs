using System.Text.Encodings.Web;
using System.Text.Json;

namespace Kebab.Shared;

/// <summary>
/// JSON options used when serializing replies: camelCase policy, nulls ignored,
/// relaxed UnsafeRelaxed escaping (no HTML escaping).
/// </summary>
public static class KebabJson
{
    /// <summary>
    /// Shared by every reply; instances are cached because System.Text.Json builds per-options
    /// metadata caches. Mutating either instance after first use throws, so derive a copy for
    /// different settings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Pretty-printed variant of <see cref="Options"/>.</summary>
    public static readonly JsonSerializerOptions PrettyOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
