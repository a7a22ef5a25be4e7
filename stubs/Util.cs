// Stand-in for Vintage Story (the game can't be had here): serializer (protobuf-net) and small helpers.
using ProtoBuf;

namespace Vintagestory.API.Util;

public static class SerializerUtil
{
    public static byte[] Serialize<T>(T data)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, data);
        return stream.ToArray();
    }

    public static T Deserialize<T>(byte[] data)
    {
        using var stream = new MemoryStream(data ?? []);
        return Serializer.Deserialize<T>(stream);
    }

    public static object Deserialize(Type type, byte[] data)
    {
        using var stream = new MemoryStream(data ?? []);
        return Serializer.Deserialize(type, stream);
    }
}

public static class StringUtil
{
    public static bool ContainsFast(string value, string reference) => value.Contains(reference, StringComparison.Ordinal);
}

public static class ArrayExtensions
{
    public static T[] Append<T>(this T[] array, T value) => [.. array ?? [], value];
}

public static class WildcardUtil
{
    public static bool Match(string pattern, string text) =>
        System.Text.RegularExpressions.Regex.IsMatch(text, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$");
}
