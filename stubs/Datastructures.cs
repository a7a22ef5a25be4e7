// Stand-in for Vintage Story (the game can't be had here): tree attributes and JSON objects that really store and read values.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures;

/// <summary>
/// A class here, whereas the game declares ITreeAttribute as an interface; its values are raw
/// objects rather than the game's attribute wrappers.
/// </summary>
public class ITreeAttribute : IEnumerable<KeyValuePair<string, object>>
{
    protected readonly Dictionary<string, object> _values = [];

    public object this[string key]
    {
        get => _values.GetValueOrDefault(key);
        set => _values[key] = value;
    }

    public int Count => _values.Count;
    public bool HasAttribute(string key) => _values.ContainsKey(key);
    public void RemoveAttribute(string key) => _values.Remove(key);

    public long? TryGetLong(string key) => _values.TryGetValue(key, out var v) && v is long l ? l : null;
    public long GetLong(string key, long defaultValue = 0) => TryGetLong(key) ?? defaultValue;
    public void SetLong(string key, long value) => _values[key] = value;
    public int GetInt(string key, int defaultValue = 0) => _values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public void SetInt(string key, int value) => _values[key] = value;
    public float GetFloat(string key, float defaultValue = 0) => _values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    public void SetFloat(string key, float value) => _values[key] = value;
    public bool GetBool(string key, bool defaultValue = false) => _values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
    public void SetBool(string key, bool value) => _values[key] = value;
    public string GetString(string key, string defaultValue = null) => _values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public void SetString(string key, string value) => _values[key] = value;
    public ITreeAttribute GetTreeAttribute(string key) => _values.GetValueOrDefault(key) as ITreeAttribute;
    public ItemStack GetItemstack(string key) => _values.GetValueOrDefault(key) as ItemStack;
    public void SetItemstack(string key, ItemStack stack) => _values[key] = stack;

    public ITreeAttribute Clone()
    {
        var copy = new TreeAttribute();
        foreach (var (key, value) in _values)
        {
            copy._values[key] = value switch
            {
                ITreeAttribute tree => tree.Clone(),
                ItemStack stack => stack.Clone(),
                _ => value,
            };
        }
        return copy;
    }

    public bool Equals(ITreeAttribute other, string[] ignorePaths)
    {
        var keys = _values.Keys.Union(other._values.Keys).Where(k => ignorePaths == null || !ignorePaths.Contains(k));
        return keys.All(k => Equals(_values.GetValueOrDefault(k), other._values.GetValueOrDefault(k)) || (_values.GetValueOrDefault(k) is ITreeAttribute a && other._values.GetValueOrDefault(k) is ITreeAttribute b && a.Equals(b, null)));
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class TreeAttribute : ITreeAttribute
{
}

public class JsonObject
{
    public JToken Token { get; }

    public JsonObject(JToken token)
    {
        Token = token;
    }

    public JsonObject this[string key] => new(Token is JObject obj ? obj[key] : null);

    public bool Exists => Token != null && Token.Type != JTokenType.Null;

    public string AsString(string defaultValue = null) => Exists ? Token.ToString() : defaultValue;
    public int AsInt(int defaultValue = 0) => Exists ? Token.Value<int>() : defaultValue;
    public float AsFloat(float defaultValue = 0) => Exists ? Token.Value<float>() : defaultValue;
    public bool AsBool(bool defaultValue = false) => Exists ? Token.Value<bool>() : defaultValue;
    public T AsObject<T>(T defaultValue = default) => Exists ? Token.ToObject<T>() : defaultValue;
    public ModelTransform AsModelTransform() => Exists ? Token.ToObject<ModelTransform>() : null;

    public static bool operator ==(JsonObject a, object b) => b is null ? a is null || !a.Exists : ReferenceEquals(a, b);
    public static bool operator !=(JsonObject a, object b) => !(a == b);
    public override bool Equals(object obj) => this == obj;
    public override int GetHashCode() => Token?.GetHashCode() ?? 0;
}
