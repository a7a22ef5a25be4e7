/*
 * Dialog for drawing a new coin design on a square grid and naming it. The grid state lives in a
 * voxel bit map read and written by x and y. The canvas draw pass paints every square and records
 * which one lies under the pointer, and the mouse handlers use that record to toggle squares,
 * including by dragging. Name edits and create or reset clicks change fields and then rebuild the
 * dialog from them through a queued main-thread task. Creating needs a non-empty name and a
 * trussell without a design in the active hotbar slot; the design then goes to the mod system and
 * the dialog closes.
 */
using Cairo;
using Coinage.Database.Entities;
using Coinage.Extensions;
using Coinage.Items;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using static Vintagestory.API.Client.GuiElement;

namespace Coinage.Gui;

internal class GuiCoinDesigner : GuiDialog
{
    private const int GridGutterSize = 2;
    private const int GridBoxSize = 20;

    private GuiElementCustomDraw _canvas = null!;

    private string _coinName = "";
    private int _mouseX;
    private int _mouseY;
    /// <summary>
    /// Set once the name has held text; the empty-name warning is only shown after that, so a fresh
    /// dialog does not open with an error.
    /// </summary>
    private bool _hadNameAtSomePoint;
    private bool _showNameError;

    private ushort[] _voxelMap = new ushort[Constants.GridSquaresMax];
    /// <summary>
    /// Grid position under the pointer, written by the draw pass and read by the mouse handlers; it
    /// keeps its last value while the pointer is over a gutter.
    /// </summary>
    private FastVec2i _hoverIndexes = new();

    private bool _mouseIsDown;
    /// <summary>
    /// Marks squares already changed during the current drag so each is set at most once per press;
    /// cleared on mouse up and on close.
    /// </summary>
    private readonly bool[,] _swipedPositions = new bool[Constants.GridSquaresMax, Constants.GridSquaresMax];
    /// <summary>
    /// State every square swiped during a drag is set to: the opposite of the square first pressed.
    /// </summary>
    private bool _togglingSquaresOn;

    private readonly Color ColorHoverBright = new(0.5, 0.8, 0.8);
    private readonly Color ColorHover = new(0, 0.5, 0.5);
    private readonly Color ColorHoverOutline = new(0.1, 0.1, 0.09);
    private readonly Color ColorSquareActive = new(0.9, 0.9, 0.9);
    private readonly Color ColorSquareInactive = new(0.23, 0.2, 0.19);

    public override bool UnregisterOnClose => true;

    public GuiCoinDesigner(ICoreClientAPI capi) : base(capi)
    {
        SetupDialog();
    }

    public override string ToggleKeyCombinationCode => "coindesignerkeycombo";

    private void SetupDialog()
    {
        var headerHeight = 30;
        var padding = GuiStyle.ElementToDialogPadding;

        ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);

        var inputWidth = 350;

        ElementBounds nameInputBounds = ElementBounds.Fixed(5, padding, inputWidth, headerHeight);
        ElementBounds nameErrorBounds = ElementBounds.Fixed(5, padding + headerHeight, inputWidth, padding);
        ElementBounds canvasBounds = ElementBounds.Fixed(5, padding * 2 + headerHeight, inputWidth, inputWidth).WithFixedPadding(GridGutterSize);
        // The create button is centred vertically beside the canvas: 350 / 2 - 30 / 2 + 30 +
        // padding, that is 190 + padding.
        ElementBounds createButtonBounds = ElementBounds.Fixed(inputWidth + padding, inputWidth / 2 - headerHeight / 2 + headerHeight + padding, 120, headerHeight);
        ElementBounds resetButtonBounds = ElementBounds.Fixed(inputWidth + padding, inputWidth + padding * 2, 120, headerHeight);

        ElementBounds canvasContainer = ElementBounds.Fixed(0, 0, 500, inputWidth + 63).WithFixedPadding(14, 30);

        CairoFont errorFont = CairoFont.WhiteDetailText();
        errorFont.Color = GuiStyle.ErrorTextColor;

        ClearComposers();
        SingleComposer = capi.Gui.CreateCompo("coindesigner", dialogBounds)
            .AddShadedDialogBG(canvasContainer, true)
            .AddDialogTitleBar(LangUtils.Get("designer-title"), OnClose)
            .BeginChildElements(canvasContainer)
                .AddTextInput(nameInputBounds, HandleChangeCoinName, key: "coinName")
                .AddDynamicCustomDraw(canvasBounds, OnDrawCanvas, "grid")
                .AddButton(LangUtils.Get("designer-btn-create"), HandleCreateDesign, createButtonBounds, EnumButtonStyle.Normal, "createButton")
                .AddButton(LangUtils.Get("designer-btn-reset"), HandleResetDesign, resetButtonBounds, EnumButtonStyle.Normal, key: "resetButton")
                .AddIf(_showNameError)
                .AddDynamicText(LangUtils.Get("designer-empty-name-warning"), errorFont, nameErrorBounds, key: "nameError")
                .EndIf()
            .EndChildElements()
            .Compose();

        GuiElementTextInput nameInput = SingleComposer.GetTextInput("coinName");
        nameInput.SetPlaceHolderText(LangUtils.Get("designer-name-placeholder"));
        // Rebuilds reuse the stored name so the text input keeps its value across recomposes.
        nameInput.SetValue(_coinName, true);

        _canvas = SingleComposer.GetCustomDraw("grid");
    }

    private void HandleChangeCoinName(string value)
    {
        var trimmedValue = value.Trim();

        if (trimmedValue.Length > 0 && !_hadNameAtSomePoint)
        {
            _hadNameAtSomePoint = true;
        }

        // The warning is hidden as soon as text returns and shown when the field is emptied after
        // having had text; each visibility change needs a rebuild because the warning element is
        // added conditionally.
        if (trimmedValue.Length > 0 && _showNameError)
        {
            _showNameError = false;
            Recompose();
        }
        else if (trimmedValue.Length == 0 && !_showNameError && _hadNameAtSomePoint)
        {
            _showNameError = true;
            Recompose();
        }

        _coinName = trimmedValue;
    }

    private bool HandleCreateDesign()
    {
        if (_coinName.Length == 0)
        {
            _showNameError = true;
            Recompose();
            return false;
        }

        _showNameError = false;
        Recompose();

        ItemSlot slot = capi.World.Player.InventoryManager.ActiveHotbarSlot;

        // Only a trussell without a stored design id can receive a new design; any other held
        // item, or a trussell that already has one, falls through to the chat error.
        if (slot?.Itemstack?.Item is ItemTrussell)
        {
            if (slot.Itemstack.Attributes.TryGetLong(CollectibleUtils.CoinDesignAttributeKey) == null)
            {
                capi.ModLoader.GetModSystem<CoinageModSystem>().CreateCoinDesign(new CoinDesign
                {
                    Name = _coinName,
                    CreatedBy = capi.World.Player.PlayerName,
                    VoxelMap = _voxelMap
                });

                OnClose();
                return true;
            }
        }

        capi.ShowChatMessage(LangUtils.Get("designer-missing-trussel-error"));
        return false;
    }

    private bool HandleResetDesign()
    {
        HandleChangeCoinName("");
        // Reset empties the name through the change handler, which shows the warning if a name had
        // been entered, then replaces the map with an empty one.
        _voxelMap = new ushort[Constants.GridSquaresMax];
        Recompose();
        return true;
    }

    private void OnDrawCanvas(Context ctx, ImageSurface surface, ElementBounds currentBounds)
    {
        ctx.Save();
        DrawCoinSquares(ctx, currentBounds);
        ctx.Restore();
    }

    private void DrawCoinSquares(Context ctx, ElementBounds currentBounds)
    {
        ctx.LineWidth = 1;

        for (var i = 0; i < Constants.GridSquaresMax * Constants.GridSquaresMax; i++)
        {
            // Index i walks the grid row by row: x is i modulo the grid width and y is i divided
            // by it. Each square starts at 1 + index * 22 before scaling, so column 3 begins at
            // 67.
            int coordinateX = i % Constants.GridSquaresMax;
            int coordinateY = i / Constants.GridSquaresMax;

            var x = scaled(1 + coordinateX * (GridBoxSize + GridGutterSize));
            var y = scaled(1 + coordinateY * (GridBoxSize + GridGutterSize));

            var w = scaled(GridBoxSize);
            var h = scaled(GridBoxSize);

            ctx.Rectangle(x, y, w, h);

            var squareState = GetSquareState(coordinateX, coordinateY);
            var squareX = currentBounds.renderX + x;
            var squareY = currentBounds.renderY + y;
            // Hit test in screen space: the square's offset is added to the canvas render position
            // and compared with the last stored pointer position.
            var isHovering = _mouseX >= squareX && _mouseX <= squareX + w && _mouseY >= squareY && _mouseY <= squareY + h;

            if (isHovering)
            {
                _hoverIndexes.X = coordinateX;
                _hoverIndexes.Y = coordinateY;
            }

            ctx.SetSourceColor(isHovering ? (squareState ? ColorHoverBright : ColorHover) : squareState ? ColorSquareActive : ColorSquareInactive);

            // Empty squares are filled and then outlined along the same path; set squares are only
            // filled.
            if (!squareState)
            {
                ctx.FillPreserve();
                ctx.SetSourceColor(ColorHoverOutline);
                ctx.Stroke();
            }
            else
            {
                ctx.Fill();
            }
        }
    }

    private void ToggleSquareState(int x, int y)
    {
        _voxelMap.ToggleBit(x, y);
    }

    private void SetSquareState(int x, int y, bool isChecked)
    {
        // Toggling only on a state difference turns the toggle into a plain set.
        if (GetSquareState(x, y) != isChecked)
        {
            ToggleSquareState(x, y);
        }
    }

    private bool GetSquareState(int x, int y)
    {
        return _voxelMap.HasBitSet(x, y);
    }

    public override void OnMouseMove(MouseEvent args)
    {
        if (_canvas.IsPositionInside(args.X, args.Y))
        {
            _mouseX = args.X;
            _mouseY = args.Y;
            // Redrawing first lets the draw pass refresh the hover indexes for the new pointer
            // position before the swipe below reads them.
            if (_mouseIsDown) _canvas.Redraw();

            if (_mouseIsDown && !_swipedPositions[_hoverIndexes.X, _hoverIndexes.Y])
            {
                _swipedPositions[_hoverIndexes.X, _hoverIndexes.Y] = true;
                SetSquareState(_hoverIndexes.X, _hoverIndexes.Y, _togglingSquaresOn);
            }

            _canvas.Redraw();
        }

        base.OnMouseMove(args);
    }

    public override void OnMouseDown(MouseEvent args)
    {
        if (args.Button == EnumMouseButton.Left && _canvas.IsPositionInside(args.X, args.Y))
        {
            _mouseIsDown = true;
            _swipedPositions[_hoverIndexes.X, _hoverIndexes.Y] = true;

            // The drag mode is the opposite of the pressed square's current state, so pressing a
            // set square and dragging clears every square crossed.
            _togglingSquaresOn = !GetSquareState(_hoverIndexes.X, _hoverIndexes.Y);

            ToggleSquareState(_hoverIndexes.X, _hoverIndexes.Y);
            _canvas.Redraw();
        }

        base.OnMouseDown(args);
    }

    public override void OnMouseUp(MouseEvent args)
    {
        _mouseIsDown = false;
        // Clearing the swipe marks lets the next press change the same squares again.
        Array.Clear(_swipedPositions, 0, _swipedPositions.Length);
        base.OnMouseUp(args);
    }

    private void OnClose()
    {
        _mouseIsDown = false;
        Array.Clear(_swipedPositions, 0, _swipedPositions.Length);
        TryClose();
    }

    private void Recompose()
    {
        capi.Event.EnqueueMainThreadTask(SetupDialog, "setupcoindesignergui");
    }
}
