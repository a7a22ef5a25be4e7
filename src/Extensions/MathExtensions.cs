/*
 * Euclidean distance between two integer grid points, for example 5 from (0,0) to (3,4).
 */
using System;
using Vintagestory.API.MathTools;

namespace Coinage.Extensions;

internal static class MathExtensions
{
    public static double DistanceTo(this FastVec2i from, FastVec2i to)
    {
        return Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Y - from.Y, 2));
    }
}
