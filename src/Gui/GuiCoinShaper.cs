/*
 * Runs a two-step dialog for making a coin shape: first the player clicks dots on a grid to build
 * a polygon outline, then drags and resizes a square design area inside that outline. The active
 * step decides which elements are composed, and switching steps rebuilds the whole composer
 * through a queued call to SetupDialog. The outline list is the shared state read by the drawing
 * code, the validity checks and the mouse handlers. DrawGridDots records which dot is under the
 * pointer while drawing, and OnMouseDown then uses that dot. On create, the shape goes to the mod
 * system only while the held item is an ItemPunch that has no coin shape id.
 */
using Cairo;
using Coinage.Database;
using Coinage.Database.Entities;
using Coinage.Extensions;
using Coinage.Items;
using Coinage.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using FastVec2i = Vintagestory.API.MathTools.FastVec2i;


namespace Coinage.Gui;


internal class GuiCoinShaper : GuiDialog
{
    /// <summary>
    /// Cairo colours with red, green and blue as fractions from 0 to 1.
    /// </summary>
    private static readonly Color ColorHoverBright = new(0.5, 0.8, 0.8);
    private static readonly Color ColorHoverOutline = new(0.1, 0.1, 0.09);
    private static readonly Color ColorDot = new(0.5, 0.6, 0.6);
    private static readonly Color ColorDotActive = new(1, 0.3, 0.4);
    private static readonly Color ColorDotOutline = new(0.9, 0.9, 0.9);
    private static readonly Color ColorGridLines = new(0.3, 0.44, 0.4);
    private static readonly Color ColorGridCenterLines = new(0.5, 0.64, 0.6);
    private static readonly Color ColorGridTemplateLines = new(0.3, 0.6, 0.7);
    private static readonly Color ColorGreen = new(0.2, 1.0, 0.3);
    private static readonly Color ColorRed = new(1.0, 0.3, 0.2);
    private static readonly Color ColorWhite = new(1.0, 1.0, 1.0);
    private static readonly Color ColorWhiteFaded = new(0.7, 0.7, 0.7);
    /// <summary>
    /// These four sizes are set once in the constructor from the GUI scale, so they are readonly
    /// instance fields rather than static.
    /// </summary>
    private readonly int GridGutterSize;
    private readonly int GridBoxSize;
    private readonly double PointRadius;
    private readonly double PointPadding;

    /// <summary>
    /// Marked null! because SetupDialog assigns both fields from the constructor, and again on
    /// every recompose.
    /// </summary>
    private GuiElementCustomDraw _canvas = null!;
    private GuiElementDynamicText _errorText = null!;
    /// <summary>
    /// Grid index of the dot found under the pointer during the last dot redraw. It keeps its last
    /// value while the pointer is between dots.
    /// </summary>
    private FastVec2i _hoverPosition = new();
    /// <summary>
    /// Polygon vertices in grid indices. List order defines the edges, and the last vertex joins
    /// back to the first.
    /// </summary>
    private readonly List<FastVec2i> _outlinePositions = [];
    private int _mouseX;
    private int _mouseY;
    private bool _mouseIsDown;
    private DesignStep _designStep = DesignStep.Shape;
    /// <summary>
    /// The vertex after which a clicked point is inserted. It is null until the first point is
    /// added, and it is shown in the active colour.
    /// </summary>
    private FastVec2i? _endPosition;
    /// <summary>
    /// Top-left corner of the design square in canvas pixels, relative to the canvas origin. It is
    /// turned into fractions of the canvas only when the shape is created.
    /// </summary>
    private FastVec2f _designPosition;
    /// <summary>
    /// Side of the design square as a fraction of the canvas size. The slider maps it to 10–90
    /// percent.
    /// </summary>
    private float _designScale = .5f;
    /// <summary>
    /// Offset from the square's corner to the pointer at the moment of pickup, so the square does
    /// not jump to the cursor while dragging.
    /// </summary>
    private FastVec2f _grabOffset;
    private string _coinShapeName = "";
    /// <summary>
    /// Set to true the first time the name is non-empty, and never reset.
    /// </summary>
    private bool _hadNameAtSomePoint;
    private bool IsCoinShapeStep => _designStep == DesignStep.Shape;
    private bool IsDesignPositionStep => _designStep == DesignStep.Position;
    public override bool UnregisterOnClose => true;


    /// <summary>
    /// At GUI scale 1, GridBoxSize is 20, so the dot radius is 5 pixels and the grid padding is
    /// about 6.67 pixels.
    /// </summary>
    public GuiCoinShaper(ICoreClientAPI capi) : base(capi)
    {
        GridGutterSize = GuiElement.scaledi(2);
        GridBoxSize = GuiElement.scaledi(20);
        PointRadius = GuiElement.scaled(GridBoxSize) / 4;
        PointPadding = GuiElement.scaled(GridBoxSize) / 3;
        SetupDialog();
    }


    public override string ToggleKeyCombinationCode => "coindesignerkeycombo";

#nullable disable
    /// <summary>
    /// Builds the composer from scratch. The AddIf blocks choose the elements for the current step,
    /// so the name, slider value, canvas and error text must be fetched and restored from fields
    /// each time.
    /// </summary>
    private void SetupDialog()
    {
        int inputHeight = 30;
        double innerPadding = GuiStyle.ElementToDialogPadding;
        int tabWidth = 120;
        ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
        // At scale 1 this is 15 gutters of 2 pixels plus one 20-pixel box per grid square, and it
        // is used for both width and height.
        int gridSize = GridGutterSize * 15 + GridBoxSize * Constants.GridSquaresMax;
        ElementBounds nameTextInputBounds = ElementBounds.Fixed(5, innerPadding, gridSize, inputHeight);
        ElementBounds validationErrorTextBounds = nameTextInputBounds.BelowCopy(0, 2);
        ElementBounds gridBounds = validationErrorTextBounds.BelowCopy(0, 1).WithFixedSize(gridSize, gridSize).WithFixedPadding(2);
        // Starts the slider caption two and a half input heights above the grid's vertical middle,
        // so the slider and buttons stack around the middle.
        ElementBounds sliderTextBounds = ElementBounds.Fixed(gridSize + innerPadding, gridSize / 2 - inputHeight * 5 / 2 + innerPadding, tabWidth, inputHeight);
        ElementBounds sliderBounds = sliderTextBounds.BelowCopy();
        ElementBounds centerBounds = sliderBounds.BelowCopy(0, innerPadding);
        ElementBounds maximizeBounds = centerBounds.BelowCopy(0, innerPadding);
        ElementBounds backButtonBounds = ElementBounds.Fixed(gridSize + innerPadding, innerPadding, tabWidth, inputHeight);
        ElementBounds resetButtonBounds = ElementBounds.Fixed(gridSize + innerPadding, gridSize + innerPadding * 2, tabWidth, inputHeight);
        ElementBounds createButtonBounds = maximizeBounds.BelowCopy(0, innerPadding * 2);
        // Puts the next button half an input height below the grid's middle line.
        ElementBounds nextStepButtonBounds = ElementBounds.Fixed(gridSize + innerPadding, gridSize / 2 - inputHeight / 2 + inputHeight + innerPadding, tabWidth, inputHeight);
        ElementBounds shapeHelpLabelBounds = gridBounds.BelowCopy(0, 4).WithFixedHeight(inputHeight);
        ElementBounds canvasBounds = ElementBounds.Fill.WithFixedPadding(14, 30);
        canvasBounds.BothSizing = ElementSizing.FitToChildren;
        CairoFont font = CairoFont.WhiteSmallText();
        CairoFont smallFont = CairoFont.WhiteDetailText();
        smallFont.Color = GuiStyle.ErrorTextColor;
        // Needed because SetupDialog runs again on every step change or reset.
        ClearComposers();
        SingleComposer = capi.Gui
            .CreateCompo("coinshaper", dialogBounds)
            .AddShadedDialogBG(canvasBounds)
            .AddDialogTitleBar(LangUtils.Get("shaper-title"), OnClose)
            .BeginChildElements(canvasBounds)
                .AddTextInput(nameTextInputBounds, HandleChangeCoinName, null, "coinShapeName")
                .AddIf(IsCoinShapeStep)
                    .AddDynamicCustomDraw(gridBounds, OnDrawGrid, "grid")
                    .AddButton(LangUtils.Get("next"), HandleClickNextStep, nextStepButtonBounds, EnumButtonStyle.Normal, "nextButton")
                    .AddRichtext(LangUtils.Get("shaper-shape-instructions"), font, shapeHelpLabelBounds, "message")
                .EndIf()
                .AddIf(IsDesignPositionStep)
                    .AddStaticText(LangUtils.Get("scale"), CairoFont.WhiteDetailText(), sliderTextBounds)
                    .AddSlider(OnDesignScaleChange, sliderBounds, "slider")
                    .AddButton(LangUtils.Get("back"), HandleClickPrevStep, backButtonBounds, EnumButtonStyle.Small, "backButton")
                    .AddButton(LangUtils.Get("designer-btn-center"), CenterDesignPositionInShape, centerBounds, EnumButtonStyle.Normal, "centerButton")
                    .AddButton(LangUtils.Get("designer-btn-maximize"), MaximizeDesignPositionInShape, maximizeBounds, EnumButtonStyle.Normal, "maximizeButton")
                    .AddButton(LangUtils.Get("designer-btn-create"), HandleClickNextStep, createButtonBounds, EnumButtonStyle.Normal, "createButton")
                    .AddHoverText(LangUtils.Get("designer-btndesc-center"), font, tabWidth * 2, centerBounds)
                    .AddHoverText(LangUtils.Get("designer-btndesc-maximize"), font, tabWidth * 2, maximizeBounds)
                    .AddRichtext(LangUtils.Get("shaper-position-instructions"), font, shapeHelpLabelBounds, "message")
                .EndIf()
                .AddDynamicCustomDraw(gridBounds, OnDrawCanvas, "canvas")
                .AddButton(LangUtils.Get("designer-btn-reset"), HandleResetDesign, resetButtonBounds, EnumButtonStyle.Normal, "resetButton")
                .AddDynamicText("", smallFont, validationErrorTextBounds, "errorText")
            .EndChildElements()
        .Compose();

        // The text input is new after each compose, so the stored name is written back into it.
        GuiElementTextInput textInput = SingleComposer.GetTextInput("coinShapeName");
        textInput.SetPlaceHolderText(LangUtils.Get("shaper-name-placeholder"));
        textInput.SetValue(_coinShapeName);
        // The slider exists only in the position step, hence the null check. A scale of 0.5 shows
        // as 50 within the 10–90 range, in steps of 1.
        SingleComposer.GetSlider("slider")?.SetValues((int)(_designScale * 100), 10, 90, 1, "%");
        _canvas = SingleComposer.GetCustomDraw("canvas");
        _errorText = SingleComposer.GetDynamicText("errorText");
    }

    private void HandleChangeCoinName(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.Length > 0 && !_hadNameAtSomePoint)
        {
            _hadNameAtSomePoint = true;
        }
        if (trimmed.Length > 0)
        {
            // Only a non-empty name clears the error. Clearing the name leaves any current message
            // in place.
            DisplayError("");
        }
        _coinShapeName = trimmed;
    }

    private void DisplayError(string text)
    {
        _errorText.SetNewText(text);
    }

    #region Controlls

    /// <summary>
    /// Resizes the square around its current centre. It finds the centre as a fraction of the
    /// canvas, then places the top-left corner again for the new scale. Example: width 300, scale
    /// 0.5 and X 75 give a centre of 0.5; at scale 0.3, X becomes (0.5 − 0.15) × 300 = 105, which
    /// keeps the centre at 150.
    /// </summary>
    private bool OnDesignScaleChange(int value)
    {
        double inWidth = _canvas.Bounds.InnerWidth;
        double inHeight = _canvas.Bounds.InnerHeight;
        float wsOffset = _designScale / 2;
        double xPercentage = _designPosition.X / inWidth + wsOffset;
        double yPercentage = _designPosition.Y / inHeight + wsOffset;
        _designScale = value / 100f;
        wsOffset = _designScale / 2;
        _designPosition.X = (float)((xPercentage - wsOffset) * inWidth);
        _designPosition.Y = (float)((yPercentage - wsOffset) * inHeight);
        _canvas.Redraw();
        return true;
    }

    /// <summary>
    /// Going back keeps the outline, so the player can edit it again.
    /// </summary>
    private bool HandleClickPrevStep()
    {
        if (IsDesignPositionStep)
        {
            _designStep = DesignStep.Shape;
            Recompose();
        }
        return true;
    }

    /// <summary>
    /// In the shape step this validates the polygon, then moves on and fits the square: centring
    /// comes first, and maximizing keeps that centre because each trial scale resizes around it. In
    /// the position step it requires a name and a valid placement before creating the shape.
    /// </summary>
    private bool HandleClickNextStep()
    {
        DisplayError("");
        if (IsCoinShapeStep)
        {
            string validity = GetCoinShapeValidity(_outlinePositions);
            if (!string.IsNullOrEmpty(validity))
            {
                DisplayError(validity);
                return false;
            }
            _designStep = DesignStep.Position;
            CenterDesignPositionInShape();
            MaximizeDesignPositionInShape();
            Recompose();
        }
        else if (IsDesignPositionStep)
        {
            if (_coinShapeName.Length == 0)
            {
                DisplayError(LangUtils.Get("shaper-empty-name-error"));
                return false;
            }
            // Checked again here because the player may have dragged or scaled the square into an
            // invalid spot.
            if (IsDesignPositionInvalid())
            {
                DisplayError(LangUtils.Get("shaper-invalid-position-error"));
                return false;
            }

            // Make the coin shape, then close the GUI
            ItemSlot slot = capi.World.Player.InventoryManager.ActiveHotbarSlot;
            // The held punch must not already carry a coin shape id.
            if (slot?.Itemstack?.Item is ItemPunch && slot.Itemstack.GetCoinShapeId() == null)
            {
                // Send server request to create coin shape using these settings
                CoinShape shape = new()
                {
                    Name = _coinShapeName,
                    CreatedBy = capi.World.Player.PlayerName,
                    ShapePoints = GeometryUtils.RemoveCollinearPointsFromPolygon(_outlinePositions),
                    DesignPosition = new FastVec2f(_designPosition.X / (float)_canvas.Bounds.InnerWidth, _designPosition.Y / (float)_canvas.Bounds.InnerHeight),
                    DesignScale = _designScale
                };
                // ShapePoints stay in grid units with collinear points removed. DesignPosition is
                // divided by the canvas inner size, so it is stored as a fraction of the canvas
                // rather than in pixels.
                capi.ModLoader.GetModSystem<CoinageModSystem>().CreateCoinShape(shape);
                OnClose();
            }
            else
            {
                // The dialog stays open so the player can pick up a blank punch and try again.
                capi.ShowChatMessage(LangUtils.Get("shaper-missing-punch-error"));
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Keeps the name, scale and _endPosition. With an empty list, IndexOf on the old end returns
    /// −1, so the next clicked point goes in at index 0.
    /// </summary>
    private bool HandleResetDesign()
    {
        _designStep = DesignStep.Shape;
        _outlinePositions.Clear();
        _designPosition = default;
        Recompose();
        return true;
    }

    /// <summary>
    /// Divides grid indices by 16 to get fractions of the grid, takes GetPolygonPolylabel of that
    /// polygon, and subtracts half the scale so the square is centred there. Example: a label X of
    /// 0.5, scale 0.4 and width 300 give X = 90, so the square spans 90 to 210.
    /// </summary>
    private bool CenterDesignPositionInShape()
    {
        FastVec2f center = _outlinePositions.Select(p => new FastVec2f(p.X / 16f, p.Y / 16f)).ToList().GetPolygonPolylabel();
        double w = _canvas.Bounds.InnerWidth;
        double h = _canvas.Bounds.InnerHeight;
        _designPosition.X = (float)((center.X - _designScale / 2) * w);
        _designPosition.Y = (float)((center.Y - _designScale / 2) * h);
        _canvas.Redraw();
        return true;
    }

    /// <summary>
    /// Tries scales from 100 downward, each centred on the current centre, and stops at the first
    /// one that fits. Because the scale is decremented before the test, the smallest scale applied
    /// is 11.
    /// </summary>
    private bool MaximizeDesignPositionInShape()
    {
        int scale = 100;
        do
        {
            OnDesignScaleChange(scale);
            scale--;
        } while (scale > 10 && IsDesignPositionInvalid());
        return true;
    }

    #endregion

    #region Drawing

    /// <summary>
    /// The shape step shows a white outline with dots. The position step fades the outline and
    /// draws the design square over it.
    /// </summary>
    private void OnDrawCanvas(Context ctx, ImageSurface surface, ElementBounds currentBounds)
    {
        ctx.Save();

        if (IsCoinShapeStep)
        {
            DrawCoinShape(ctx, surface, ColorWhite);
            DrawGridDots(ctx, surface, currentBounds);
        }
        if (IsDesignPositionStep)
        {
            DrawCoinShape(ctx, surface, ColorWhiteFaded);
            DrawDesignPosition(ctx, surface);
        }

        ctx.Restore();
    }

    /// <summary>
    /// Lines are placed at sixteenths of the area inset by PointPadding on every side.
    /// </summary>
    private void OnDrawGrid(Context ctx, ImageSurface surface, ElementBounds currentBounds) // Cosmetic only
    {
        ctx.Save();

        ctx.LineWidth = 2;
        int w = surface.Width;
        int h = surface.Height;
        ctx.SetSourceColor(ColorGridLines);
        for (int i = 0; i <= Constants.GridSquaresMax; i++)
        {
            // Indices 0 and 16 are the border and 8 is the middle, so these are left for the
            // thicker centre-line pass below.
            if (i is 0 or 16 or 8) continue;

            // Vertical lines
            double x = i / 16f * (w - PointPadding * 2) + PointPadding;
            ctx.MoveTo(x, PointPadding);
            ctx.LineTo(x, h - PointPadding);

            // Horizontal lines
            double y = i / 16f * (h - PointPadding * 2) + PointPadding;
            ctx.MoveTo(PointPadding, y);
            ctx.LineTo(w - PointPadding, y);
        }
        ctx.Stroke();

        // Draw circles around the middle of the grid
        ctx.LineWidth = 1;
        ctx.SetSourceColor(ColorGridTemplateLines);
        // Guide circles at full, three-quarter and half of the inset radius.
        ctx.Arc(w / 2f, h / 2f, w / 2f - PointPadding, 0, 360);
        ctx.Stroke();
        ctx.Arc(w / 2f, h / 2f, (w / 2f - PointPadding) * .75, 0, 360);
        ctx.Stroke();
        ctx.Arc(w / 2f, h / 2f, (w / 2f - PointPadding) * .5, 0, 360);
        ctx.Stroke();

        // Center lines
        ctx.LineWidth = 4;
        ctx.SetSourceColor(ColorGridCenterLines);
        ctx.Rectangle(PointPadding, PointPadding, w - PointPadding * 2, h - PointPadding * 2);
        ctx.MoveTo(w / 2, PointPadding);
        ctx.LineTo(w / 2, h - PointPadding);
        ctx.MoveTo(PointPadding, h / 2);
        ctx.LineTo(w - PointPadding, h / 2);
        ctx.Stroke();

        ctx.Restore();
    }

    /// <summary>
    /// Walks every dot in row-major order, where i = dy × GridPointsMax + dx. Each dot gets a
    /// boxSize hit square centred on it in screen coordinates. Only dots in the outline, or the one
    /// under the pointer, are drawn.
    /// </summary>
    private void DrawGridDots(Context ctx, ImageSurface surface, ElementBounds currentBounds)
    {
        ctx.LineWidth = 2;
        float boxSize = (float)(surface.Width - PointPadding * 2) / Constants.GridSquaresMax;
        for (int i = 0; i < Constants.GridPointsMax * Constants.GridPointsMax; i++)
        {
            int dx = i % Constants.GridPointsMax;
            int dy = i / Constants.GridPointsMax;
            double x = PointPadding + dx * boxSize;
            double y = PointPadding + dy * boxSize;
            double rx = currentBounds.renderX + x - boxSize / 2;
            double ry = currentBounds.renderY + y - boxSize / 2;
            // The edges are inclusive, so on a shared edge the later dot in the loop overwrites
            // _hoverPosition and wins.
            bool mouseIsOver = _mouseX >= rx && _mouseX <= rx + boxSize && _mouseY >= ry && _mouseY <= ry + boxSize;
            FastVec2i pos = new(dx, dy);
            bool hasPos = _outlinePositions.Contains(pos);
            bool isActive = pos == _endPosition;
            if (mouseIsOver)
            {
                _hoverPosition.X = dx;
                _hoverPosition.Y = dy;
            }
            if (hasPos || mouseIsOver)
            {
                // The hover colour takes precedence over the active colour, and the active colour
                // over the plain dot colour.
                ctx.SetSourceColor(mouseIsOver ? ColorHoverBright : isActive ? ColorDotActive : ColorDot);
                ctx.Arc(x, y, PointRadius, 0, 2 * Math.PI);
                ctx.FillPreserve();
                ctx.SetSourceColor(mouseIsOver ? ColorHoverOutline : ColorDotOutline);
                ctx.Stroke();
            }
        }
    }

    private void DrawCoinShape(Context ctx, ImageSurface surface, Color color)
    {
        // A single point makes no line, so fewer than two points draw nothing.
        if (_outlinePositions.Count < 2) return;

        float boxSize = (float)(surface.Width - PointPadding * 2) / Constants.GridSquaresMax;
        ctx.LineWidth = 4;
        ctx.LineJoin = LineJoin.Round;
        ctx.SetSourceColor(color);
        ctx.MoveTo(_outlinePositions[0].X * boxSize + PointPadding, _outlinePositions[0].Y * boxSize + PointPadding);
        for (int i = 1; i < _outlinePositions.Count; i++)
        {
            ctx.LineTo(_outlinePositions[i].X * boxSize + PointPadding, _outlinePositions[i].Y * boxSize + PointPadding);
        }
        // Joins the last vertex back to the first so the closing edge is visible.
        ctx.LineTo(_outlinePositions[0].X * boxSize + PointPadding, _outlinePositions[0].Y * boxSize + PointPadding);
        ctx.ClosePath();
        ctx.Stroke();
    }

    /// <summary>
    /// Size comes from the surface times the scale, while position comes from the canvas-relative
    /// field. The border turns red when IsDesignPositionInvalid reports a problem.
    /// </summary>
    private void DrawDesignPosition(Context ctx, ImageSurface surface)
    {
        float x = _designPosition.X;
        float y = _designPosition.Y;
        float w = surface.Width * _designScale;
        float h = surface.Height * _designScale;
        bool invalidPos = IsDesignPositionInvalid();
        ctx.LineWidth = 2;
        ctx.SetSourceColor(new Color(0.1, 0.2, 0.2));
        ctx.Rectangle(x, y, w, h);
        ctx.FillPreserve();

        // Draw a little grid within the design position rect to emulate the size of a single item on the grid above it
        ctx.LineWidth = 1;
        ctx.SetSourceColor(ColorGridLines);
        // Sixteen subdivisions inside the square, matching the spacing fractions used by the main
        // grid.
        for (int i = 0; i <= Constants.GridSquaresMax; i++)
        {
            ctx.MoveTo(i / 16f * w + x, y);
            ctx.LineTo(i / 16f * w + x, y + h);
            ctx.MoveTo(x, i / 16f * h + y);
            ctx.LineTo(x + w, i / 16f * h + y);
        }
        ctx.Stroke();

        ctx.LineWidth = 2;
        ctx.SetSourceColor(invalidPos ? ColorRed : ColorGreen);
        ctx.Rectangle(x, y, w, h);
        ctx.Stroke();
    }

    /// <summary>
    /// Returns true when the square leaves the canvas, when any corner lies outside the outline, or
    /// when any square edge crosses an outline edge. The edge test catches concave outlines whose
    /// notch cuts into the square even though all four corners are inside. Outline points are
    /// mapped to pixels the same way DrawCoinShape maps them.
    /// </summary>
    private bool IsDesignPositionInvalid()
    {
        float inHeight = (float)_canvas.Bounds.InnerHeight;
        float inWidth = (float)_canvas.Bounds.InnerWidth;
        float boxSize = (float)(inWidth - PointPadding * 2) / Constants.GridSquaresMax;
        // These are the far corner's coordinates, not a width and height.
        float rectX = _designPosition.X + inWidth * _designScale;
        float rectY = _designPosition.Y + inHeight * _designScale;

        // Shape minimum/maximum rectangle bounds checks
        if (_designPosition.X < 0 || _designPosition.Y < 0 || rectX > inWidth || rectY > inHeight) return true;

        // Shape minimum/maximum rectangle point collision checks
        FastVec2f[] shapePoints = _outlinePositions.Select(p => new FastVec2f(p.X * boxSize + (float)PointPadding, p.Y * boxSize + (float)PointPadding)).ToArray();
        if (!_designPosition.IsPointInsidePolygon(shapePoints)) return true;
        if (!new FastVec2f(rectX, _designPosition.Y).IsPointInsidePolygon(shapePoints)) return true;
        if (!new FastVec2f(rectX, rectY).IsPointInsidePolygon(shapePoints)) return true;
        if (!new FastVec2f(_designPosition.X, rectY).IsPointInsidePolygon(shapePoints)) return true;

        // Shape minimum/maximum rectangle line intersection checks
        FastVec2f[] designPoints = [_designPosition, new FastVec2f(rectX, _designPosition.Y), new FastVec2f(rectX, rectY), new FastVec2f(_designPosition.X, rectY)];
        for (int i = 0; i < designPoints.Length; i++)
        {
            FastVec2f start = designPoints[i];
            // The modulo pairs the last corner with the first, so all four sides are tested; the
            // same applies to the outline's closing edge below.
            FastVec2f end = designPoints[(i + 1) % designPoints.Length];
            for (int j = 0; j < shapePoints.Length; j++)
            {
                FastVec2f start2 = shapePoints[j];
                FastVec2f end2 = shapePoints[(j + 1) % shapePoints.Length];
                if (GeometryUtils.LineIntersects(start, end, start2, end2)) return true;
            }
        }

        return false;
    }

    #endregion

    #region Utility

    /// <summary>
    /// Returns an empty string when the outline is acceptable, otherwise a localized message.
    /// Points stay in grid units, so an area below 0.1 means almost no area; three collinear
    /// points, for example, give 0.
    /// </summary>
    private static string GetCoinShapeValidity(IEnumerable<FastVec2i> points)
    {
        if (points.Count() < 3) return LangUtils.Get("shape-error-minimum-points");
        var mappedPoints = points.Select(p => new FastVec2f(p.X, p.Y));
        if (!GeometryUtils.IsValidPolygon(mappedPoints)) return LangUtils.Get("shape-error-intersection");
        if (GeometryUtils.ShoelaceArea(mappedPoints) < 0.1f) return LangUtils.Get("shape-error-negative-area");
        return "";
    }

    #endregion

    #region Events

    /// <summary>
    /// Only moves inside the canvas update the pointer or the drag. The square's new corner is the
    /// pointer minus the canvas origin minus the grab offset, and it is not clamped, so invalid
    /// spots simply draw red.
    /// </summary>
    public override void OnMouseMove(MouseEvent args)
    {
        if (_canvas.IsPositionInside(args.X, args.Y))
        {
            _mouseX = args.X;
            _mouseY = args.Y;
            if (IsDesignPositionStep && _mouseIsDown)
            {
                _designPosition.X = (float)(args.X - _canvas.Bounds.renderX - _grabOffset.X);
                _designPosition.Y = (float)(args.Y - _canvas.Bounds.renderY - _grabOffset.Y);
            }
            _canvas.Redraw();
        }
        base.OnMouseMove(args);
    }

    /// <summary>
    /// Left click in the shape step selects an existing vertex as the end, or adds a new one. A new
    /// point lying on an edge is inserted into that edge; otherwise it goes after the end vertex
    /// and becomes the new end.
    /// </summary>
    public override void OnMouseDown(MouseEvent args)
    {
        if (_canvas.IsPositionInside(args.X, args.Y))
        {
            _mouseIsDown = true;
            if (args.Button == EnumMouseButton.Left && IsCoinShapeStep) // Add to polygon
            {
                FastVec2i pos = new(_hoverPosition.X, _hoverPosition.Y);
                if (!_outlinePositions.Contains(pos))
                {
                    bool addedByLine = false;
                    // Check if the point is close to any existing lines, and add it as a new point to that line if so
                    for (int i = 0; i < _outlinePositions.Count; i++)
                    {
                        FastVec2i p1 = _outlinePositions.ElementAt(i);
                        FastVec2i p2 = _outlinePositions.ElementAt((i + 1) % _outlinePositions.Count);
                        // The point lies on the segment when its distances to both ends add up to
                        // the segment length. Example: ends (0,0) and (4,0) with point (2,0) give
                        // 2 + 2 = 4, which matches; (2,1) gives about 4.47, which does not.
                        var ab = pos.DistanceTo(p1) + pos.DistanceTo(p2);
                        var cd = p1.DistanceTo(p2);
                        if (Math.Abs(ab - cd) < 0.1f)
                        {
                            _outlinePositions.Insert(i + 1, pos);
                            addedByLine = true;
                            break;
                        }
                    }
                    // Otherwise, add it after the last point clicked
                    if (!addedByLine)
                    {
                        // If no end is set yet, the point is appended at the end of the list.
                        var index = _endPosition.HasValue ? _outlinePositions.IndexOf(_endPosition.Value) + 1 : _outlinePositions.Count;
                        _outlinePositions.Insert(index, pos);
                        _endPosition = pos;
                    }
                }
                else
                {
                    _endPosition = pos;
                }
            }
            else if (args.Button == EnumMouseButton.Right && IsCoinShapeStep) // Remove from polygon
            {
                FastVec2i pos = new(_hoverPosition.X, _hoverPosition.Y);
                // The index is taken before removal so the previous vertex can become the new end.
                // Example: removing A, the end, from [A,B,C] leaves [B,C], and index 0 wraps the
                // end to C.
                int index = _outlinePositions.IndexOf(pos);
                if (_outlinePositions.Remove(pos) && index != -1)
                {
                    if (_endPosition == pos && _outlinePositions.Count > 0)
                        _endPosition = _outlinePositions[index == 0 ? _outlinePositions.Count - 1 : index - 1];
                }
            }
            else if (args.Button == EnumMouseButton.Left && IsDesignPositionStep) // Pick up design shape
            {
                // Stores where inside the square the pointer grabbed it, for OnMouseMove.
                _grabOffset.X = (float)(args.X - _canvas.Bounds.renderX - _designPosition.X);
                _grabOffset.Y = (float)(args.Y - _canvas.Bounds.renderY - _designPosition.Y);
            }
            _canvas.Redraw();
        }
        base.OnMouseDown(args);
    }

    public override void OnMouseUp(MouseEvent args)
    {
        // Released wherever the pointer is, so a drag ends even outside the canvas.
        _mouseIsDown = false;
        base.OnMouseUp(args);
    }

    private void OnClose()
    {
        // Also used by the title bar close button and after creating the shape, so a held drag
        // state does not carry into the next open.
        _mouseIsDown = false;
        TryClose();
    }

    #endregion

    private void Recompose()
    {
        // SetupDialog runs later as a queued main thread task, so the current composer's elements
        // stay in place until the calling handler has returned.
        capi.Event.EnqueueMainThreadTask(SetupDialog, "setupcoinshapergui");
    }

    /// <summary>
    /// The two dialog steps, in the order the player moves through them.
    /// </summary>
    private enum DesignStep
    {
        Shape,
        Position
    }
}
