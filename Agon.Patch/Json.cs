using System.Text.Json;

namespace Agon.Patch;

/// <summary>
/// The serializer settings for everything this system writes and parses: camelCase names, nulls
/// omitted, indented output, case-insensitive reads.
/// </summary>
public static class Json
{
    /// <summary>
    /// These options decide the exact bytes written. Signatures cover exact bytes, so changing a
    /// setting here changes every re-serialized signed document.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>
    /// Parses a JSON document. Throws <see cref="InvalidDataException"/> when the document is empty.
    /// </summary>
    public static T Parse<T>(byte[] utf8) => JsonSerializer.Deserialize<T>(utf8, Options) ?? throw new InvalidDataException($"empty {typeof(T).Name}");

    public static T Load<T>(string path) => Parse<T>(File.ReadAllBytes(path));

    public static void Save<T>(string path, T value) => Files.WriteAtomic(path, Bytes(value));
}
