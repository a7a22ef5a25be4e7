/*
 * Shows a coin shape in the preview box: a closed outline of the shape's points on the grid, plus
 * a fainter square marking where the design sits inside the shape. SetShape stores the shape and
 * composes the box.
 */
using Cairo;
using Coinage.Database.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Coinage.Gui;

internal class HudElementPunchShape : HudElementPreviewBox
{
    private CoinShape _shape;

    public HudElementPunchShape(ICoreClientAPI? capi) : base(capi, "punchshape")
    {
    }

    public void SetShape(CoinShape shape)
    {
        _shape = shape;
        ComposeGuis();
    }

    public override void OnRender(Context ctx, ImageSurface surface, ElementBounds currentBounds)
    {
        // With no shape, nothing is drawn, not even the background.
        if (_shape == null)
        {
            return;
        }
        base.OnRender(ctx, surface, currentBounds);
    }

    public override void DrawShape(Context ctx, ImageSurface surface)
    {
        FastVec2i[] shape = _shape.ShapePoints;
        // Fewer than three points cannot form a closed outline, so nothing is drawn.
        if (shape.Length < 3)
        {
            return;
        }

        float width = surface.Width - Padding * 2.0f;
        // Each grid unit is one GridSquaresMax-th of the surface width after padding; points are
        // scaled by it and shifted by Padding.
        float gridSize = width / Constants.GridSquaresMax;

        ctx.LineWidth = 2.0;
        ctx.LineJoin = LineJoin.Bevel;
        ctx.SetSourceColor(WhiteColor);
        ctx.MoveTo(shape[0].X * gridSize + Padding, shape[0].Y * gridSize + Padding);
        for (int i = 1; i < shape.Length; i++)
        {
            ctx.LineTo(shape[i].X * gridSize + Padding, shape[i].Y * gridSize + Padding);
        }
        ctx.LineTo(shape[0].X * gridSize + Padding, shape[0].Y * gridSize + Padding);
        ctx.ClosePath();
        ctx.Stroke();

        // DesignPosition and DesignScale are multiplied by the padded width, and Padding is not
        // added here.
        ctx.Rectangle(_shape.DesignPosition.X * width, _shape.DesignPosition.Y * width, _shape.DesignScale * width, _shape.DesignScale * width);
        ctx.LineJoin = LineJoin.Miter;
        ctx.SetSourceColor(FadedWhiteColor);
        ctx.Stroke();
    }
}
