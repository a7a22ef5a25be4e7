// Stand-in for Vintage Story (the game can't be had here): the GUI elements a composer holds; drawing does nothing.
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public abstract class GuiElement : IDisposable
{
    private static int _lastTextureId;
    protected ICoreClientAPI api;
    public ElementBounds Bounds;

    protected GuiElement(ICoreClientAPI capi, ElementBounds bounds)
    {
        api = capi;
        Bounds = bounds;
    }

    /// <summary>
    /// Returns the value unchanged here; in the game it multiplies the value by the GUI scale
    /// setting.
    /// </summary>
    public static double scaled(double value)
    {
        return value;
    }

    public static int scaledi(double value)
    {
        return (int)value;
    }

    public virtual bool IsPositionInside(int posX, int posY)
    {
        return Bounds.PointInside(posX, posY);
    }

    protected Context genContext(ImageSurface surface)
    {
        return new Context(surface);
    }

    /// <summary>
    /// Only hands out a new id from a static counter here; in the game the surface's pixels are
    /// uploaded as a texture.
    /// </summary>
    protected void generateTexture(ImageSurface surface, ref LoadedTexture intoTexture)
    {
        intoTexture ??= new LoadedTexture(api);

        if (intoTexture.TextureId == 0)
        {
            intoTexture.TextureId = ++_lastTextureId;
        }
    }

    public virtual void ComposeElements()
    {
        Bounds.CalcWorldBounds();
    }

    public virtual void RenderInteractiveElements(float deltaTime)
    {
    }

    public virtual void OnMouseDown(ICoreClientAPI api, MouseEvent args)
    {
    }

    public virtual void OnMouseUp(ICoreClientAPI api, MouseEvent args)
    {
    }

    public virtual void Dispose()
    {
    }
}

public abstract class GuiElementTextBase : GuiElement
{
    protected TextDrawUtil textUtil = new();
    public CairoFont Font;

    protected GuiElementTextBase(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds)
    {
        Text = text;
        Font = font;
    }

    public string Text { get; set; }
}

public class GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds) : GuiElement(capi, bounds);

public class GuiElementInset(ICoreClientAPI capi, ElementBounds bounds) : GuiElement(capi, bounds);

public class GuiElementClip(ICoreClientAPI capi, ElementBounds bounds) : GuiElement(capi, bounds);

public class GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewScrollbarValue, ElementBounds bounds) : GuiElement(capi, bounds)
{
    private float _visibleHeight;
    private float _totalHeight;

    public void SetHeights(float visibleHeight, float totalHeight)
    {
        _visibleHeight = visibleHeight;
        _totalHeight = totalHeight;
    }

    public void ScrollToBottom()
    {
        onNewScrollbarValue(Math.Max(0, _totalHeight - _visibleHeight));
    }
}

public class GuiElementStaticText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : GuiElementTextBase(capi, text, font, bounds);

public class GuiElementRichtext(ICoreClientAPI capi, string vtmlCode, CairoFont baseFont, ElementBounds bounds) : GuiElementTextBase(capi, vtmlCode, baseFont, bounds);

public class GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : GuiElementTextBase(capi, text, font, bounds);

public class GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : GuiElementTextBase(capi, text, font, bounds)
{
    public void SetNewText(string text)
    {
        Text = text;
    }
}

public class GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, ElementBounds bounds)
    : GuiElementTextBase(capi, text, CairoFont.WhiteSmallText(), bounds)
{
    public void Close()
    {
        onClose?.Invoke();
    }
}

public class GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font)
    : GuiElementTextBase(capi, "", font, bounds)
{
    public string PlaceHolderText { get; private set; }

    public void SetPlaceHolderText(string text)
    {
        PlaceHolderText = text;
    }

    /// <summary>
    /// setCaretPosToEnd is ignored in this stub, which has no caret.
    /// </summary>
    public void SetValue(string text, bool setCaretPosToEnd = true)
    {
        Text = text;
        onTextChanged?.Invoke(text);
    }
}

public class GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, ActionConsumable onClick, ElementBounds bounds)
    : GuiElementTextBase(capi, text, font, bounds)
{
    private bool _pressed;

    public bool Press()
    {
        return onClick();
    }

    public override void OnMouseDown(ICoreClientAPI api, MouseEvent args)
    {
        _pressed = IsPositionInside(args.X, args.Y);
        args.Handled = _pressed;
    }

    public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
    {
        if (_pressed && IsPositionInside(args.X, args.Y))
        {
            args.Handled = true;
            Press();
        }

        _pressed = false;
    }
}

public class GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds onDraw) : GuiElement(capi, bounds)
{
    public override void ComposeElements()
    {
        base.ComposeElements();
        Redraw();
    }

    /// <summary>
    /// The callback draws onto a surface that is thrown away afterwards in this stub; in the game
    /// the drawing becomes the element's texture.
    /// </summary>
    public void Redraw()
    {
        using ImageSurface surface = new(Format.Argb32, (int)Bounds.InnerWidth, (int)Bounds.InnerHeight);
        using Context ctx = genContext(surface);
        onDraw(ctx, surface, Bounds);
    }
}

public class GuiElementSlider(ICoreClientAPI capi, ActionConsumable<int> onNewSliderValue, ElementBounds bounds) : GuiElement(capi, bounds)
{
    private int _currentValue;

    /// <summary>
    /// Only the current value is kept here; minValue, maxValue, step and unit are ignored, while
    /// the game's slider uses them for its range and label.
    /// </summary>
    public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
    {
        _currentValue = currentValue;
    }

    public void SetValue(int currentValue)
    {
        _currentValue = currentValue;
    }

    public int GetValue()
    {
        return _currentValue;
    }

    public bool TriggerChange(int value)
    {
        SetValue(value);
        return onNewSliderValue(value);
    }
}

public class GuiElementHorizontalTabs(ICoreClientAPI capi, GuiTab[] tabs, CairoFont font, ElementBounds bounds, Action<int> onTabClicked)
    : GuiElementTextBase(capi, "", font, bounds)
{
    public GuiTab[] Tabs { get; } = tabs;

    public int ActiveElement { get; private set; } = Math.Max(0, Array.FindIndex(tabs, tab => tab.Active));

    public void SetValue(int index, bool callhandler = true)
    {
        ActiveElement = index;

        if (callhandler)
        {
            onTabClicked(Tabs[index].DataInt);
        }
    }
}

public class GuiElementCellList<T> : GuiElement
{
    private const double CellSpacing = 5;
    private const double CellHeight = 30;
    private readonly OnRequireCell<T> _cellCreator;
    public List<IGuiElementCell> elementCells = new();

    public GuiElementCellList(ICoreClientAPI capi, ElementBounds bounds, OnRequireCell<T> cellCreator, IEnumerable<T> cells = null) : base(capi, bounds)
    {
        _cellCreator = cellCreator;

        if (cells != null)
        {
            ReloadCells(cells);
        }
    }

    public void ReloadCells(IEnumerable<T> cells)
    {
        foreach (IGuiElementCell cell in elementCells)
        {
            Bounds.ChildBounds.Remove(cell.Bounds);
            cell.Dispose();
        }

        elementCells.Clear();
        double y = 0;

        foreach (T value in cells)
        {
            ElementBounds cellBounds = new() { fixedY = y, fixedWidth = Bounds.fixedWidth, fixedHeight = CellHeight };
            Bounds.WithChild(cellBounds);
            IGuiElementCell cell = _cellCreator(value, cellBounds);
            cell.UpdateCellHeight();
            elementCells.Add(cell);
            y += cell.Bounds.OuterHeight + CellSpacing;
        }

        Bounds.fixedHeight = y;
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        foreach (IGuiElementCell cell in elementCells.ToArray())
        {
            cell.OnRenderInteractiveElements(api, deltaTime);
        }
    }

    public override void OnMouseUp(ICoreClientAPI api, MouseEvent args)
    {
        int index = elementCells.FindIndex(cell => cell.Bounds.PointInside(args.X, args.Y));

        if (index >= 0)
        {
            args.Handled = true;
            elementCells[index].OnMouseUpOnElement(args, index);
        }
    }

    public override void Dispose()
    {
        elementCells.ForEach(cell => cell.Dispose());
    }
}

public class GuiElementItemSlotGrid(ICoreClientAPI capi, IInventory inventory, Action<object> sendPacket, int[] selectiveSlots, ElementBounds bounds) : GuiElement(capi, bounds)
{
    public IInventory Inventory { get; } = inventory;

    public int[] SlotIds { get; } = selectiveSlots;

    public override void OnMouseDown(ICoreClientAPI api, MouseEvent args)
    {
        if (IsPositionInside(args.X, args.Y))
        {
            args.Handled = true;
            int index = (int)((args.X - Bounds.renderX) / (Bounds.fixedWidth / SlotIds.Length));
            sendPacket(((InventoryBase)Inventory).InvNetworkUtil.ActivateSlot(api.World.Player, SlotIds[index]));
        }
    }

    public void OnGuiClosed(ICoreClientAPI api)
    {
    }
}
