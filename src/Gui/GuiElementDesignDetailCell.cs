/*
 * A clickable list cell that shows a small drawing of a coin design next to the design's name. The
 * cell draws itself once into two textures, a normal one and a darker hover one. It does this the
 * first time it is rendered with a design, and afterwards only picks which texture to show, based
 * on where the mouse is. A left mouse-up calls the click callback passed to the constructor.
 */
using System;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Coinage.Gui;

internal class GuiElementDesignDetailCell : GuiElementTextBase, IGuiElementCell
{
    /// <summary>
    /// Becomes true once Compose has run from the render loop, so the textures are built only once.
    /// </summary>
    private bool Initialized;

    private readonly float _iconSize = (float)GuiElement.scaled(32.0);
    private readonly Action _onClick;
    private LoadedTexture _texture;
    private LoadedTexture _hoverTexture;
    private const int MinHeight = 30;
    internal static readonly int Padding = 4;
    private const int Spacing = 10;
    private readonly Database.Entities.CoinDesign _design;

    ElementBounds IGuiElementCell.Bounds
    {
        get => Bounds;
    }

    /// <summary>
    /// Inner width minus the icon, the padding on both sides and the gap between icon and text.
    /// </summary>
    private double TextWidth
    {
        get => Bounds.InnerWidth - _iconSize - Padding * 2 - Spacing;
    }

    private double TextHeight
    {
        get => textUtil.GetMultilineTextHeight(Font, Text, this.TextWidth, EnumLinebreakBehavior.Default);
    }

    /// <summary>
    /// Never less than 30: a text height of 18 gives 4 * 2 + 18 = 26, so the cell stays 30 high.
    /// </summary>
    private double CellHeight
    {
        get => Math.Max(MinHeight, Padding * 2 + this.TextHeight);
    }

    /// <summary>
    /// A null design gives empty text and is never composed, so the cell only renders the empty
    /// textures.
    /// </summary>
    public
        GuiElementDesignDetailCell(ICoreClientAPI capi,
            ElementBounds listItemBounds,
            Database.Entities.CoinDesign design,
            Action onClick)
        : base(capi, design?.Name ?? "",CairoFont.WhiteMediumText(),
            listItemBounds)
    {
        _onClick = onClick;
        _design = design;
        _texture = new LoadedTexture(capi);
        _hoverTexture = new LoadedTexture(capi);
        // Padding is applied and the world bounds are calculated here, so Bounds gives usable
        // sizes before the first render.
        Bounds.WithFixedPadding(Padding);
        Bounds.CalcWorldBounds();
    }

    private void Initialize()
    {
        Initialized = true;
        Compose();
    }

    public void Compose()
    {
        // A temporary preview element is used only for its DrawShape. Passing false to SetDesign
        // avoids building a HUD composer for it.
        using (HudElementTrussellDesign design = new HudElementTrussellDesign(api))
        {
            design.SetDesign(_design, false);
            using (ImageSurface surface = new ImageSurface(Format.Argb32, (int)Math.Ceiling(Bounds.OuterWidth),
                       Bounds.OuterHeightInt))
            {
                using (Context ctx = genContext(surface))
                {
                    using (ImageSurface icon = new ImageSurface(Format.Argb32, (int)_iconSize, (int)_iconSize))
                    {
                        ctx.SetSourceSurface(icon, Padding, Padding);
                        design.DrawShape(ctx, icon);
                        ctx.SetSourceSurface(surface, 0, 0);
                        TextExtents extents = Font.GetTextExtents(Text);
                        // Centres the text vertically: with CellHeight 30, TextHeight 20 and
                        // YBearing −14 this gives (30 − 20 + 14) / 2 = 12.
                        double top = (this.CellHeight - this.TextHeight - extents.YBearing) / 2.0;
                        // The text starts to the right of the icon, after the padding and the gap.
                        textUtil.AutobreakAndDrawMultilineTextAt(ctx, Font, Text, _iconSize + Padding + Spacing, top, this.TextWidth);
                        generateTexture(surface, ref _texture);

                        // The hover image reuses the surface that already holds the normal image
                        // and adds a 15% black layer over the whole cell.
                        ctx.Rectangle(0.0, 0.0, Math.Ceiling(Bounds.OuterWidth), Bounds.OuterHeight);
                        ctx.SetSourceRGBA(0.0, 0.0, 0.0, 0.15);
                        ctx.Fill();
                        // The icon is drawn again after the dark layer so it appears above it.
                        design.DrawShape(ctx, icon);
                        generateTexture(surface, ref _hoverTexture);
                    }
                }
            }
        }
    }

    public void OnMouseUpOnElement(MouseEvent args, int elementIndex)
    {
        if (args.Button == EnumMouseButton.Left)
        {
            _onClick();
        }
    }

    public void OnMouseDownOnElement(MouseEvent args, int elementIndex)
    {
    }

    public void OnMouseMoveOnElement(MouseEvent args, int elementIndex)
    {
    }

    public void OnRenderInteractiveElements(ICoreClientAPI api, float dt)
    {
        // Composing is put off until the first render and skipped when there is no design.
        if (this.Initialized == false && _design != null)
        {
            Initialize();
        }

        if (!IsPositionInside(api.Input.MouseX, api.Input.MouseY))
        {
            // The hover texture is shown only while the mouse is inside the bounds; otherwise the
            // normal texture is drawn.
            api.Render.Render2DTexturePremultipliedAlpha(_texture!.TextureId, Bounds.absX, Bounds.absY, Math.Ceiling(Bounds.OuterWidth), Bounds.OuterHeight, 50);
        }
        else
        {
            api.Render.Render2DTexturePremultipliedAlpha(_hoverTexture!.TextureId, Bounds.absX, Bounds.absY, Math.Ceiling(Bounds.OuterWidth), Bounds.OuterHeight, 50);
        }
    }

    public void UpdateCellHeight()
    {
        // World bounds are worked out first so that the width used to measure the text is current;
        // they are worked out again after the fixed height is set.
        this.Bounds.CalcWorldBounds();
        this.Bounds.WithFixedHeight(this.CellHeight);
        this.Bounds.CalcWorldBounds();
    }

    public override void Dispose()
    {
        // Both textures are owned by the cell and are freed here, before the base dispose runs.
        _texture?.Dispose();
        _hoverTexture?.Dispose();
        base.Dispose();
    }
}
