/*
 * Stored coin shape: an integer outline, plus where the design sits on it and at what scale. The
 * bounding box and size class are worked out from the outline each time they are read.
 */
using Coinage.Classes.Enums;
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace Coinage.Database.Entities;

[ProtoContract]
public class CoinShape
{
    [ProtoMember(1)]
    public long Id { get; set; }

    [ProtoMember(2)]
    public string Name { get; set; }

    [ProtoMember(3)]
    public string CreatedBy { get; set; }

    [ProtoMember(4)]
    public FastVec2i[] ShapePoints { get; set; }

    [ProtoMember(5)]
    public FastVec2f DesignPosition { get; set; }

    [ProtoMember(6)]
    public float DesignScale { get; set; }

    /// <summary>
    /// Min and Max throw on an empty ShapePoints, so a shape needs at least one point before its
    /// bounds or size are read.
    /// </summary>
    public (int X1, int Y1, int X2, int Y2) ShapeBounds =>
        (ShapePoints.Min(p => p.X), ShapePoints.Min(p => p.Y), ShapePoints.Max(p => p.X), ShapePoints.Max(p => p.Y));

    public EnumCoinSize Size
    {
        get
        {
            var (x1, y1, x2, y2) = ShapeBounds;
            int extent = Math.Max(x2 - x1, y2 - y1);
            // The longer side of the bounding box picks the size: a box from 4 to 12 has extent 8
            // and is Small, an extent of 9 to 12 is Medium, and 13 or more is Large.
            return extent <= 8 ? EnumCoinSize.Small : extent <= 12 ? EnumCoinSize.Medium : EnumCoinSize.Large;
        }
    }
}
