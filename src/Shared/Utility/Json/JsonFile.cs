using Shared.Debug;

namespace Shared.Utility.Json;

/// <summary>
/// One object kept in a JSON file. Every change is written at once, through a temporary file so
/// that a crash never leaves half a file; an unreadable file at start starts over from a new object.
/// </summary>
public class JsonFile<T> where T : new()
{
    private readonly string _path;
    private readonly object _lock = new();

    public JsonFile(string path)
    {
        _path = path;
        Value = Load();
    }

    public T Value { get; private set; }

    /// <exception cref="FormatException">The file is unreadable; the value in force stays.</exception>
    public void Reload()
    {
        lock (_lock)
        {
            Value = Load(true);
        }
    }

    public void Delete()
    {
        lock (_lock)
        {
            File.Delete(_path);
            Value = new T();
        }
    }

    public void Update(Action<T> change)
    {
        lock (_lock)
        {
            change(Value);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, Value.ToJson(Serializer.IndentedJson));
            File.Move(temporary, _path, true);
        }
    }

    private T Load(bool throwIfUnreadable = false)
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllText(_path).ToObject<T>() : new T();
        }
        catch (FormatException e) when (!throwIfUnreadable)
        {
            Log.Error($"'{_path}' is unreadable, starting over: {e.Message}");
            return new T();
        }
    }
}
