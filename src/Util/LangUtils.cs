/*
 * Looks up translations under the mod's domain and wraps text in font tags of a given color.
 */
using Vintagestory.API.Config;

namespace Coinage.Util;

internal static class LangUtils
{
    public static string Get(string key, params object[] args)
    {
        return Lang.Get($"{Constants.ModDomain}:{key}", args);
    }

    public static string Colorize(this string text, string color)
    {
        return $"<font color=\"{color}\">{text}</font>";
    }
}
