/*
 * Draws a coin design's voxel map as filled white squares, one square for each set bit in a
 * row-major grid. SetDesign can skip composing, so the drawing can also be used on another
 * surface, as the list cell does.
 */
using Cairo;
using Coinage.Classes.Enums;
using Coinage.Database.Entities;
using Coinage.Extensions;
using Vintagestory.API.Client;

namespace Coinage.Gui;

internal class HudElementTrussellDesign(ICoreClientAPI? capi)
    : HudElementPreviewBox(capi, "coindesign")
{
    private CoinDesign _design;

    public void SetDesign(CoinDesign design, bool recompose = true)
    {
        _design = design;
        // Passing false only stores the design, leaving it ready for direct DrawShape calls.
        if (recompose)
        {
            ComposeGuis();
        }
    }

    public override void OnRender(Context ctx, ImageSurface surface, ElementBounds currentBounds)
    {
        if (_design == null)
        {
            return;
        }
        base.OnRender(ctx, surface, currentBounds);
    }

    public override void DrawShape(Context ctx, ImageSurface surface)
    {
        ushort[] voxelMap = _design.VoxelMap;
        // At the Center position a one-pixel gap is left between cells. GridSquaresMax pixels are
        // taken off the width, and each step adds 1.
        int oneIfCenter = _position == EnumDesignPreviewPosition.Center ? 1 : 0;
        float gridSize = (surface.Width - Padding * 2.0f - oneIfCenter * Constants.GridSquaresMax) / Constants.GridSquaresMax;

        ctx.SetSourceColor(WhiteColor);
        // Walks the grid row by row: x = i % GridSquaresMax, y = i / GridSquaresMax.
        for (int i = 0; i < Constants.GridSquaresMax * Constants.GridSquaresMax; i++)
        {
            int x = i % Constants.GridSquaresMax;
            int y = i / Constants.GridSquaresMax;

            // doesn't have to be precise pixels, but it makes for nicer drawing
            float xPos = x * (gridSize + oneIfCenter) + Padding;
            float yPos = y * (gridSize + oneIfCenter) + Padding;

        
            // Each row is one ushort, read as bit 15 − x.
            if (voxelMap.HasBitSet(x,y))
            {
                ctx.Rectangle(xPos, yPos, gridSize, gridSize);
            }
        }

        // One Fill paints every rectangle added in the loop.
        ctx.Fill();
    }
}
