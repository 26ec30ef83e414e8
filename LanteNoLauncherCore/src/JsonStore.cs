using System.Text.Json;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The launcher's own small files (config, install state). A file that is missing or cannot be
/// read starts over from defaults; a save never leaves half a file behind.
/// </summary>
public static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static T Load<T>(string file, ILog log) where T : new()
    {
        if (!File.Exists(file))
            return new T();
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(file), Options) ?? new T();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            log.Warn($"Could not read {file} ({ex.Message}); starting from defaults.");
            return new T();
        }
    }

    /// <summary>Writes a temporary file beside the target and moves it over, so a crash
    /// leaves either the old file or the new one.</summary>
    public static void Save<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temp = file + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value, Options));
        File.Move(temp, file, overwrite: true);
    }
}
