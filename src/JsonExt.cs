using System.Text.Json;

namespace Ixvanor;

/// <summary>Short readers for the fields of a JSON object, as the run events use them.</summary>
public static class JsonExt
{
    /// <summary>The field as text (see Api.J); the fallback when that is empty.</summary>
    public static string P(this JsonElement e, string name, string fallback = "") =>
        Api.J(e, name) is { Length: > 0 } s ? s : fallback;

    public static int I(this JsonElement e, string name) => Api.JInt(e, name);

    /// <summary>Only a JSON true is true.</summary>
    public static bool B(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The field itself; an undefined element when it is missing.</summary>
    public static JsonElement T(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
}
