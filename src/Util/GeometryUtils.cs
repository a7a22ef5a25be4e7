/*
 * 2D polygon helpers on FastVec2f: signed distance to an outline, segment and self-intersection
 * tests, offsetting, collinear-point trimming, area, point-in-polygon and cached triangulation of
 * an outline with holes. Most convert the points to a Clipper2 PathD, call Clipper and convert
 * back, using Precision decimal places where Clipper rounds.
 */
using System.Collections.Concurrent;
using Clipper2Lib;
using Coinage.Database;
using Vintagestory.API.MathTools;

namespace Coinage.Util;

internal static class GeometryUtils
{
    private const int Precision = 4;

    /// <summary>
    /// Each entry keeps copies of the rings it was built from, so a key reused with different rings
    /// is recomputed rather than answered from the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (FastVec2f[][] Rings, (FastVec2f, FastVec2f, FastVec2f)[] Triangles)> TriangulationCache = new();

    /// <summary>
    /// Signed distance to the nearest edge, positive inside and negative outside. For the square
    /// from (0,0) to (10,10), the point (5,5) gives 5 and (15,5) gives -5.
    /// </summary>
    public static float CalculateDistanceToPolygon(float x, float y, List<FastVec2f> polygon)
    {
        bool inside = false;
        float minDistanceSquared = float.MaxValue;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            FastVec2f a = polygon[i];
            FastVec2f b = polygon[j];
            // Ray cast: j trails i, so the closing edge is included, and each edge that straddles
            // y and crosses to the right of the point flips inside. Horizontal edges fail the
            // first test, so the division never sees a zero.
            if (a.Y > y != b.Y > y && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
            minDistanceSquared = Math.Min(minDistanceSquared, SegmentDistanceSquared(x, y, a, b));
        }
        float distance = MathF.Sqrt(minDistanceSquared);
        return inside ? distance : -distance;
    }

    public static float Distance(FastVec2f a, FastVec2f b)
    {
        float dx = b.X - a.X;
        float dy = b.Y - a.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    public static bool IsClockwise(FastVec2f[] points)
    {
        return Clipper.IsPositive(ToPath(points));
    }

    /// <summary>
    /// Tests each pair of edges that share no point: j starts two edges past i, and the pair of
    /// first and last edges, which meet at p[0], is skipped. Touching or overlapping edges count as
    /// crossings.
    /// </summary>
    public static bool IsValidPolygon(IEnumerable<FastVec2f> points)
    {
        FastVec2f[] p = points.ToArray();
        int n = p.Length;
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue;
                if (LineIntersects(p[i], p[i + 1], p[j], p[(j + 1) % n])) return false;
            }
        }
        return true;
    }

    public static bool LineIntersects(FastVec2f a1, FastVec2f a2, FastVec2f b1, FastVec2f b2)
    {
        float d1 = Cross(b1, b2, a1);
        float d2 = Cross(b1, b2, a2);
        float d3 = Cross(a1, a2, b1);
        float d4 = Cross(a1, a2, b2);
        if (d1 * d2 < 0 && d3 * d4 < 0) return true;
        // A zero cross product puts an endpoint on the other segment's line; it counts only inside
        // that segment's bounding box, which catches touching and collinear overlap.
        return (d1 == 0 && IsWithinBox(b1, b2, a1))
            || (d2 == 0 && IsWithinBox(b1, b2, a2))
            || (d3 == 0 && IsWithinBox(a1, a2, b1))
            || (d4 == 0 && IsWithinBox(a1, a2, b2));
    }

    public static FastVec3f Normalize(FastVec3f v)
    {
        float length = MathF.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        return new FastVec3f(v.X / length, v.Y / length, v.Z / length);
    }

    public static FastVec2f[] Offset(FastVec2f[] points, float delta)
    {
        PathD path = ToPath(points);
        PathsD result = Clipper.InflatePaths([path], delta, JoinType.Miter, EndType.Polygon, 2, Precision);
        // Inflating, or shrinking for a negative delta, can split the outline into pieces. Only
        // the largest piece is kept and turned to the input's winding, and an outline that shrinks
        // away entirely gives an empty array.
        PathD largest = result.MaxBy(p => Math.Abs(Clipper.Area(p)));
        if (largest is null) return [];
        if (Clipper.IsPositive(largest) != Clipper.IsPositive(path)) largest.Reverse();
        return largest.Select(ToVec).ToArray();
    }

    public static FastVec2i[] RemoveCollinearPointsFromPolygon(IEnumerable<FastVec2i> points)
    {
        // A tolerance of 0 drops only exactly collinear points, and the coordinates are rounded
        // back to integers.
        PathD trimmed = Clipper.TrimCollinear(new PathD(points.Select(p => new PointD(p.X, p.Y))), 0);
        return trimmed.Select(p => new FastVec2i((int)Math.Round(p.x), (int)Math.Round(p.y))).ToArray();
    }

    public static float ShoelaceArea(IEnumerable<FastVec2f> points)
    {
        return (float)Math.Abs(Clipper.Area(ToPath(points)));
    }

    public static (FastVec2f, FastVec2f, FastVec2f)[] Triangulate(FastVec2f[][] rings, string cacheKey)
    {
        if (TriangulationCache.TryGetValue(cacheKey, out var cached)
            && cached.Rings.Length == rings.Length
            && cached.Rings.Zip(rings).All(r => r.First.SequenceEqual(r.Second)))
        {
            return cached.Triangles;
        }

        PathsD paths = [];
        // Rings with fewer than three points are dropped. The first ring kept is forced to
        // positive winding as the outer outline, and later rings to negative winding as holes,
        // whatever order the caller used.
        foreach (FastVec2f[] ring in rings.Where(r => r.Length >= 3))
        {
            PathD path = ToPath(ring);
            if (Clipper.IsPositive(path) != (paths.Count == 0)) path.Reverse();
            paths.Add(path);
        }
        Clipper.Triangulate(paths, Precision, out PathsD solution);

        var triangles = solution.Select(t =>
        {
            if (Clipper.IsPositive(t)) t.Reverse();
            return (ToVec(t[0]), ToVec(t[1]), ToVec(t[2]));
        }).ToArray();
        TriangulationCache[cacheKey] = (rings.Select(r => (FastVec2f[])r.Clone()).ToArray(), triangles);
        return triangles;
    }

    public static bool IsPointInsidePolygon(this FastVec2f point, FastVec2f[] points)
    {
        // A point lying on an edge gives IsOn, not IsInside, so it counts as outside.
        return Clipper.PointInPolygon(new PointD(point.X, point.Y), ToPath(points), Precision) == PointInPolygonResult.IsInside;
    }

    private static PathD ToPath(IEnumerable<FastVec2f> points)
    {
        return new PathD(points.Select(p => new PointD(p.X, p.Y)));
    }

    private static FastVec2f ToVec(PointD p)
    {
        return new FastVec2f((float)p.x, (float)p.y);
    }

    private static float Cross(FastVec2f o, FastVec2f a, FastVec2f b)
    {
        return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }

    private static bool IsWithinBox(FastVec2f a, FastVec2f b, FastVec2f p)
    {
        return p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
    }

    /// <summary>
    /// Projects p onto a-b and clamps it to the segment, and a zero-length segment uses a. With
    /// a=(0,0), b=(10,0) and p=(5,3), t is 0.5, the nearest point is (5,0) and the result is 9.
    /// </summary>
    private static float SegmentDistanceSquared(float px, float py, FastVec2f a, FastVec2f b)
    {
        float x = a.X;
        float y = a.Y;
        float dx = b.X - x;
        float dy = b.Y - y;
        if (dx != 0 || dy != 0)
        {
            float t = ((px - x) * dx + (py - y) * dy) / (dx * dx + dy * dy);
            if (t > 1)
            {
                x = b.X;
                y = b.Y;
            }
            else if (t > 0)
            {
                x += dx * t;
                y += dy * t;
            }
        }
        dx = px - x;
        dy = py - y;
        return dx * dx + dy * dy;
    }
}
