using System.Text.Json;

namespace Calmevel.Core;

/// Minimal strongly-typed JSON persistence: .tmp + overwriting move so a crash mid-Save can't
/// truncate the file. Loading falls back to T's parameterless ctor on any error.
public sealed class JsonFile<T> where T : class, new()
{
    private readonly string _path;

    public JsonFile(string path)
    {
        _path = path;
    }

    public T Load()
    {
        // A literal JSON null deserializes to null, which is replaced by defaults as well.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(_path), Json.Options) ?? new T(); }
        catch { return new T(); }      // missing/empty/malformed -> defaults
    }

    public void Save(T value)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json.Options));
            // The overwriting move puts the whole new file in place, or the old one stays if
            // writing the temp file fails.
            File.Move(tmp, _path, overwrite: true);
        }
        catch { /* best-effort persistence; never fail the app on I/O */ }
    }
}
