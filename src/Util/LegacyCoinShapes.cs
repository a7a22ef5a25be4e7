/*
 * Six built-in coin shapes with fixed negative ids from -6 to -1, looked up by id through
 * extension methods on long. Each is a circle or a square centred on (8, 8), with its design
 * centred at a fixed scale.
 */
using Coinage.Database;
using Coinage.Database.Entities;
using Vintagestory.API.MathTools;

namespace Coinage.Util;

internal static class LegacyCoinShapes
{
    private static readonly Dictionary<long, CoinShape> Shapes = new[]
    {
        Create(-6, "Small Circle", Circle((0, -4), (2, -3), (3, -2)), 0.3f),
        Create(-5, "Medium Circle", Circle((0, -6), (3, -5), (5, -3)), 0.45f),
        Create(-4, "Large Circle", Circle((0, -8), (3, -7), (5, -6), (6, -5), (7, -3)), 0.6f),
        Create(-3, "Small Square", Square(4), 0.4f),
        Create(-2, "Medium Square", Square(6), 0.6f),
        Create(-1, "Large Square", Square(8), 0.8f),
    }.ToDictionary(s => s.Id);

    public static bool IsLegacyId(this long id)
    {
        return Shapes.ContainsKey(id);
    }

    public static CoinShape GetLegacyCoinShape(this long id)
    {
        // An id that is not one of the six gives null.
        return Shapes.GetValueOrDefault(id);
    }

    private static CoinShape Create(long id, string name, FastVec2i[] points, float designScale)
    {
        // Centres the design: a scale of 0.6 gives an offset of 0.2, so the design spans 0.2 to
        // 0.8.
        float designOffset = 0.5f - designScale / 2;
        return new CoinShape
        {
            Id = id,
            Name = name,
            ShapePoints = points,
            DesignPosition = new FastVec2f(designOffset, designOffset),
            DesignScale = designScale
        };
    }

    private static FastVec2i[] Circle(params (int X, int Y)[] quarter)
    {
        List<FastVec2i> points = [];
        for (int q = 0; q < 4; q++)
        {
            foreach (var (x, y) in quarter)
            {
                // Rotates the given quarter by 90 degrees for each q. The point (0,-4) becomes
                // (8,4), (12,8), (8,12) and (4,8), so the small circle has 12 points.
                var (rx, ry) = q switch { 0 => (x, y), 1 => (-y, x), 2 => (-x, -y), _ => (y, -x) };
                points.Add(new FastVec2i(8 + rx, 8 + ry));
            }
        }
        return points.ToArray();
    }

    private static FastVec2i[] Square(int halfSide)
    {
        int min = 8 - halfSide;
        int max = 8 + halfSide;
        // Square(4) spans 4 to 12, an extent of 8, which CoinShape.Size rates Small.
        return [new(min, min), new(max, min), new(max, max), new(min, max)];
    }
}
