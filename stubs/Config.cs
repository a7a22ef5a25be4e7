// Stand-in for Vintage Story (the game can't be had here): lang strings, game paths and global constants.
using Vintagestory.API.Util;

namespace Vintagestory.API.Config;

public static class Lang
{
    static readonly Dictionary<string, string> _entries = [];

    public static void Load(string domain, Dictionary<string, string> entries)
    {
        foreach (var (key, value) in entries)
        {
            _entries[domain + ":" + key] = value;
        }
    }

    public static string Get(string key, params object[] args)
    {
        string fullKey = key.Contains(':') ? key : "game:" + key;
        if (!_entries.TryGetValue(fullKey, out var text))
        {
            var wildcard = _entries.Keys.FirstOrDefault(k => k.Contains('*') && WildcardUtil.Match(k, fullKey));
            text = wildcard is null ? key : _entries[wildcard];
        }
        return args.Length == 0 ? text : string.Format(text, args);
    }
}

public static class GamePaths
{
    /// <summary>
    /// The data folder is placed in the system temp folder here, whereas the game uses its own user
    /// data folder.
    /// </summary>
    public static string DataPath = Path.Combine(Path.GetTempPath(), "vintagestory-data");
    public static string ModConfig => Path.Combine(DataPath, "ModConfig");
}

public static class GlobalConstants
{
    public static readonly string[] IgnoredStackAttributes = ["temperature"];
}
