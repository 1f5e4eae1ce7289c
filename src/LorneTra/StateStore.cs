using System.IO;
using System.Text.Json;

namespace LorneTra;

/// <summary>Keeps UserState as one JSON file in the profile folder.</summary>
public sealed class StateStore
{
    private readonly string folder;
    private readonly string file;

    /// <summary>Set by Load when the saved state could not be read and defaults are in use.</summary>
    public string? Warning { get; private set; }

    public StateStore(string? directory)
    {
        folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra");
        file = Path.Combine(folder, "state.json");
    }

    public UserState Load()
    {
        try
        {
            if (!File.Exists(file)) return new();
            using var stream = File.OpenRead(file);
            return JsonSerializer.Deserialize<UserState>(stream) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Warning = "Your saved library and settings could not be read. Defaults are in use.";
            return new();
        }
    }

    /// <summary>
    /// Writes beside the state file and then moves over it, so a crash mid-save keeps the last
    /// good state. Errors reach the caller.
    /// </summary>
    public void Save(UserState state)
    {
        Directory.CreateDirectory(folder);
        string temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, file, true);
    }
}
