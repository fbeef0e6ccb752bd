using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// <summary>JSON files on disk, PascalCase as the stores write them.</summary>
public static class JsonFile
{
    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static readonly JsonSerializerOptions IndentedNoNull = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The file's object, or a new one when it is missing, empty or unreadable.</summary>
    public static T ReadOrNew<T>(string path) where T : new()
    {
        try
        {
            if (!File.Exists(path)) return new T();
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text)) return new T();
            return JsonSerializer.Deserialize<T>(text, Indented) ?? new T();
        }
        catch (JsonException)
        {
            return new T();
        }
    }
}

public static class Ids
{
    /// <summary>12 lowercase hex characters.</summary>
    public static string NewShort() => Guid.NewGuid().ToString("N")[..12];
}
