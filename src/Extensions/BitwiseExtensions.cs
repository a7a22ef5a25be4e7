/*
 * Treats a ushort array as a bit grid: each element is row y, and column x is bit 15 − x.
 */
namespace Coinage.Extensions;

internal static class BitwiseExtensions
{
    public static bool HasBitSet(this ushort[] map, int x, int y)
    {
        // Example: x = 0 tests 0x8000 and x = 15 tests 0x0001.
        return (map[y] & (1 << (15 - x))) > 0;
    }

    public static void ToggleBit(this ushort[] map, int x, int y)
    {
        map[y] ^= (ushort)(1 << (15 - x));
    }
}
