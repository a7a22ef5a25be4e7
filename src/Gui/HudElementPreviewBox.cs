/*
 * A base class for small HUD boxes that show a non-interactive preview. Where the box appears
 * depends on the mod's configured preview position. ComposeGuis builds the composer, which draws
 * the background and outline and then asks the subclass to draw through DrawShape. The box closes
 * itself once 3.5 seconds have passed since it was constructed. It never takes focus, keyboard
 * input or mouse-down events.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using Coinage.Classes.Enums;

namespace Coinage.Gui;

internal abstract class HudElementPreviewBox : HudElement
{
    public override bool Focusable
    {
        get => false;
    }
 
    /// <summary>
    /// Colours are copied from GuiStyle so the box matches the game's dialog style.
    /// </summary>
    protected readonly Cairo.Color WhiteColor = new Cairo.Color(GuiStyle.DialogDefaultTextColor[0], GuiStyle.DialogDefaultTextColor[1], GuiStyle.DialogDefaultTextColor[2]);
    protected readonly Cairo.Color BackgroundColor = new Cairo.Color(GuiStyle.DialogLightBgColor[0], GuiStyle.DialogLightBgColor[1], GuiStyle.DialogLightBgColor[2], GuiStyle.DialogLightBgColor[3]);
    protected readonly Cairo.Color OutlineColor = new Cairo.Color(GuiStyle.DialogBorderColor[0], GuiStyle.DialogBorderColor[1], GuiStyle.DialogBorderColor[2], GuiStyle.DialogBorderColor[3]);
    protected readonly Cairo.Color FadedWhiteColor = new Cairo.Color(0.7, 0.7, 0.7);

    /// <summary>
    /// Set in ComposeGuis; subclasses read it while drawing, so it is only meaningful after
    /// ComposeGuis has run.
    /// </summary>
    protected EnumDesignPreviewPosition _position;
    protected readonly float Padding;

    private readonly string _name;
    /// <summary>
    /// Fixed in the constructor and not reset by ComposeGuis. An instance composed more than 3500
    /// ms after it was created closes on its next rendered frame.
    /// </summary>
    private readonly DateTime _closeAt;
    private const int MaxDisplayTime = 3500;

    public HudElementPreviewBox(ICoreClientAPI? capi, string name) : base(capi)
    {
        _closeAt = DateTime.UtcNow.AddMilliseconds(MaxDisplayTime);
        _name = name;
        Padding = GuiElement.scaledi(2.0);
    }

    protected void ComposeGuis()
    {
        _position = capi!.ModLoader.GetModSystem<CoinageModSystem>(true).Config.DesignPreviewPosition;
        // Default is a 200 by 200 scaled box, centred. Positions not handled below keep this
        // default.
        ElementBounds bounds = new ElementBounds() { Alignment = EnumDialogArea.CenterFixed,
            BothSizing = ElementSizing.Fixed,
            fixedWidth = GuiElement.scaled(200.0), fixedHeight = GuiElement.scaled(200.0) };

        if (_position == EnumDesignPreviewPosition.TopRight)
        {
            // TopRight shrinks the box to 40 by 40, moves it 220 scaled units right of centre and
            // sets its y to 10.
            bounds.fixedOffsetX = GuiElement.scaled(220.0);
            bounds.WithFixedSize(GuiElement.scaled(40.0), GuiElement.scaled(40.0));
            bounds.fixedY = 10.0;
        }

        if (_position == EnumDesignPreviewPosition.Center)
        {
            // Center anchors the box to the bottom centre and lifts it by 160 scaled units.
            bounds.WithAlignment(EnumDialogArea.CenterBottom);
            bounds.fixedOffsetY = GuiElement.scaled(-160.0);
        }

        // Composers are cleared first, so calling ComposeGuis again replaces the old composer
        // instead of adding another.
        ClearComposers();
        // The composer name includes _name, so each subclass gets its own composer.
        SingleComposer = capi
            .Gui.CreateCompo("shapepreview-" + this._name, bounds)
            .BeginChildElements(bounds)
            .AddStaticCustomDraw(bounds, (context, surface, currentBounds) => OnRender(context, surface, currentBounds))
            .EndChildElements()
            .Compose(true);
    }

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        // The time is checked on every rendered frame, after the base render.
        if (DateTime.UtcNow >= this._closeAt)
        {
            TryClose();
        }
    }
    
    public virtual void OnRender(Context ctx, ImageSurface surface, ElementBounds currentBounds)
    {
        // Save and Restore keep any drawing state changed by the subclass from carrying over to
        // later drawing.
        ctx.Save();
        ctx.Rectangle(0.0, 0.0, surface.Width, surface.Height);
        ctx.SetSourceColor(BackgroundColor);
        // FillPreserve keeps the rectangle path so that Stroke can outline the same rectangle.
        ctx.FillPreserve();
        ctx.LineWidth = 2.0;
        ctx.SetSourceColor(OutlineColor);
        ctx.Stroke();
        DrawShape(ctx, surface);
        ctx.Restore();
    }
    
    public abstract void DrawShape(Context ctx, ImageSurface surface);
    
    /// <summary>
    /// Keyboard events go elsewhere because the preview is display-only.
    /// </summary>
    public override bool ShouldReceiveKeyboardEvents()
    {
        return false;
    }

    /// <summary>
    /// Focus changes are ignored.
    /// </summary>
    protected override void OnFocusChanged(bool on)
    {
        
    }

    /// <summary>
    /// Mouse clicks do nothing on the preview.
    /// </summary>
    public override void OnMouseDown(MouseEvent args)
    {
    }
}
