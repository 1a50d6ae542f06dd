/*
 * Saves a SessionState as indented JSON at one fixed path and reads it back. Load returns null
 * when the file is missing or its JSON is malformed (with a warning logged); other I/O errors
 * propagate.
 */
using System.IO;
using System.Text.Json;

namespace DalmeTia.App.Services;

public sealed class SessionService : ISessionService
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    private readonly string _filePath;

    public SessionService(string filePath)
    {
        _filePath = filePath;
    }

    public SessionState? Load()
    {
        if (!File.Exists(_filePath))
            return null;

        try
        {
            string json = File.ReadAllText(_filePath);
            // A file containing just the JSON literal null also yields null.
            return JsonSerializer.Deserialize<SessionState>(json, JsonOptions);
        }
        catch (JsonException)
        {
            Serilog.Log.Warning("[会话] 会话文件损坏，将使用默认会话：{Path}", _filePath);
            return null;
        }
    }

    public void Save(SessionState state)
    {
        string? directory = Path.GetDirectoryName(_filePath);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        string json = JsonSerializer.Serialize(state, JsonOptions);
        File.WriteAllText(_filePath, json);
    }
}
