// Stand-in for Vintage Story (the game can't be had here): the GUI API, dialogs, composer, bounds, fonts and styles.
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public delegate bool ActionConsumable();

public delegate bool ActionConsumable<T>(T t1);

public delegate void DrawDelegateWithBounds(Context ctx, ImageSurface surface, ElementBounds currentBounds);

public delegate IGuiElementCell OnRequireCell<T>(T cell, ElementBounds bounds);

public class IGuiAPI
{
    private readonly ICoreClientAPI _capi;

    public IGuiAPI(ICoreClientAPI capi)
    {
        _capi = capi;
        WindowBounds.CalcWorldBounds();
    }

    public List<GuiDialog> OpenedGuis { get; } = new();

    /// <summary>
    /// The window is a fixed 1920 by 1080 box in this stub, while in the game the window bounds
    /// follow the real screen size.
    /// </summary>
    public ElementBounds WindowBounds { get; } = ElementBounds.Fixed(0, 0, 1920, 1080);

    public GuiComposer CreateCompo(string dialogName, ElementBounds bounds)
    {
        bounds.ParentBounds ??= WindowBounds;
        return new GuiComposer(_capi, bounds, dialogName);
    }
}

public abstract class GuiDialog : IDisposable
{
    protected ICoreClientAPI capi;
    private bool _opened;

    protected GuiDialog(ICoreClientAPI capi)
    {
        this.capi = capi;
    }

    public event Action OnClosed;

    public GuiComposer SingleComposer { get; set; }

    public abstract string ToggleKeyCombinationCode { get; }

    public virtual bool UnregisterOnClose => false;

    public virtual bool Focusable => true;

    public virtual bool ShouldReceiveKeyboardEvents()
    {
        return true;
    }

    protected virtual void OnFocusChanged(bool on)
    {
    }

    public void ClearComposers()
    {
        SingleComposer?.Dispose();
        SingleComposer = null;
    }

    public virtual bool IsOpened()
    {
        return _opened;
    }

    public virtual bool TryOpen()
    {
        if (!_opened)
        {
            _opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
        }

        return true;
    }

    public virtual bool TryClose()
    {
        if (!_opened)
        {
            return false;
        }

        _opened = false;
        capi.Gui.OpenedGuis.Remove(this);
        OnGuiClosed();
        OnClosed?.Invoke();
        return true;
    }

    public virtual void OnGuiOpened()
    {
    }

    public virtual void OnGuiClosed()
    {
    }

    public virtual void OnRenderGUI(float deltaTime)
    {
        SingleComposer?.Render(deltaTime);
    }

    public virtual void OnMouseDown(MouseEvent args)
    {
        SingleComposer?.OnMouseDown(args);
    }

    public virtual void OnMouseMove(MouseEvent args)
    {
        SingleComposer?.OnMouseMove(args);
    }

    public virtual void OnMouseUp(MouseEvent args)
    {
        SingleComposer?.OnMouseUp(args);
    }

    public virtual void Dispose()
    {
        SingleComposer?.Dispose();
    }
}

public abstract class HudElement : GuiDialog
{
    protected HudElement(ICoreClientAPI capi) : base(capi)
    {
    }

    public override string ToggleKeyCombinationCode => null;
}

public abstract class GuiDialogBlockEntity : GuiDialog
{
    public GuiDialogBlockEntity(string DialogTitle, InventoryBase Inventory, BlockPos BlockEntityPosition, ICoreClientAPI capi) : base(capi)
    {
        IsDuplicate = capi.Gui.OpenedGuis.OfType<GuiDialogBlockEntity>().Any(dialog =>
            dialog.BlockEntityPosition.X == BlockEntityPosition.X &&
            dialog.BlockEntityPosition.Y == BlockEntityPosition.Y &&
            dialog.BlockEntityPosition.Z == BlockEntityPosition.Z);
        this.DialogTitle = DialogTitle;
        this.Inventory = Inventory;
        this.BlockEntityPosition = BlockEntityPosition;
    }

    public bool IsDuplicate { get; }

    public string DialogTitle { get; }

    public InventoryBase Inventory { get; }

    public BlockPos BlockEntityPosition { get; }

    public override string ToggleKeyCombinationCode => null;

    public override bool TryOpen()
    {
        return !IsDuplicate && base.TryOpen();
    }

    public override void OnGuiClosed()
    {
        capi.World.Player.InventoryManager.CloseInventory(Inventory);
        capi.Network.SendBlockEntityPacket(BlockEntityPosition, 1001);
    }
}

public class GuiComposer : IDisposable
{
    private readonly ICoreClientAPI _capi;
    private readonly Stack<ElementBounds> _parentBounds = new();
    private readonly Stack<bool> _conditions = new();
    private readonly Dictionary<string, GuiElement> _elementsByKey = new();
    private int _autoKey;

    public GuiComposer(ICoreClientAPI capi, ElementBounds bounds, string dialogName)
    {
        _capi = capi;
        Bounds = bounds;
        DialogName = dialogName;
        _parentBounds.Push(bounds);
    }

    public string DialogName { get; }

    public ElementBounds Bounds { get; }

    public List<GuiElement> Elements { get; } = new();

    private bool Adding => _conditions.Count == 0 || _conditions.Peek();

    public GuiComposer AddIf(bool condition)
    {
        _conditions.Push(Adding && condition);
        return this;
    }

    public GuiComposer EndIf()
    {
        _conditions.Pop();
        return this;
    }

    public GuiComposer BeginChildElements(ElementBounds bounds)
    {
        if (Adding)
        {
            _parentBounds.Peek().WithChild(bounds);
            _parentBounds.Push(bounds);
        }

        return this;
    }

    public GuiComposer EndChildElements()
    {
        if (Adding)
        {
            _parentBounds.Pop();
        }

        return this;
    }

    public GuiComposer BeginClip(ElementBounds clipBounds)
    {
        return Add(new GuiElementClip(_capi, clipBounds), null).BeginChildElements(clipBounds);
    }

    public GuiComposer EndClip()
    {
        return EndChildElements();
    }

    /// <summary>
    /// In this stub withTitleBar, strokeWidth and alpha are ignored and the added background
    /// element draws nothing; in the game they shape the drawn dialog background.
    /// </summary>
    public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
    {
        return Add(new GuiElementDialogBackground(_capi, bounds), null);
    }

    public GuiComposer AddDialogTitleBar(string text, Action onClose = null)
    {
        ElementBounds bounds = new() { horizontalSizing = ElementSizing.Percentual, percentWidth = 1, fixedHeight = 31 };
        return Add(new GuiElementDialogTitleBar(_capi, text, onClose, bounds), null);
    }

    public GuiComposer AddInset(ElementBounds bounds, int depth = 4, float brightness = 0.85f)
    {
        return Add(new GuiElementInset(_capi, bounds), null);
    }

    public GuiComposer AddTextInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
    {
        return Add(new GuiElementTextInput(_capi, bounds, onTextChanged, font ?? CairoFont.TextInput()), key);
    }

    /// <summary>
    /// The style argument is ignored here and every button gets the small white font; in the game
    /// the style changes how the button looks.
    /// </summary>
    public GuiComposer AddButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
    {
        return Add(new GuiElementTextButton(_capi, text, CairoFont.WhiteSmallText(), onClick, bounds), key);
    }

    public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
    {
        return Add(new GuiElementStaticText(_capi, text, font, bounds), key);
    }

    public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
    {
        return Add(new GuiElementDynamicText(_capi, text, font, bounds), key);
    }

    public GuiComposer AddRichtext(string vtmlCode, CairoFont baseFont, ElementBounds bounds, string key = null)
    {
        return Add(new GuiElementRichtext(_capi, vtmlCode, baseFont, bounds), key);
    }

    /// <summary>
    /// The width argument is ignored in this stub; in the game it limits how wide the hover box
    /// grows before the text wraps.
    /// </summary>
    public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null)
    {
        return Add(new GuiElementHoverText(_capi, text, font, bounds), key);
    }

    public GuiComposer AddStaticCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onRender)
    {
        return Add(new GuiElementCustomDraw(_capi, bounds, onRender), null);
    }

    public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null)
    {
        return Add(new GuiElementCustomDraw(_capi, bounds, onDraw), key);
    }

    public GuiComposer AddSlider(ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key = null)
    {
        return Add(new GuiElementSlider(_capi, onNewSliderValue, bounds), key);
    }

    public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key = null)
    {
        return Add(new GuiElementHorizontalTabs(_capi, tabs, font, bounds, onTabClicked), key);
    }

    public GuiComposer AddCellList<T>(ElementBounds bounds, OnRequireCell<T> cellCreator, IEnumerable<T> cells = null, string key = null)
    {
        return Add(new GuiElementCellList<T>(_capi, bounds, cellCreator, cells), key);
    }

    public GuiComposer AddVerticalScrollbar(Action<float> onNewScrollbarValue, ElementBounds bounds, string key = null)
    {
        return Add(new GuiElementScrollbar(_capi, onNewScrollbarValue, bounds), key);
    }

    /// <summary>
    /// The columns argument is ignored here; in the game it sets how many columns the slot grid
    /// has.
    /// </summary>
    public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null)
    {
        return Add(new GuiElementItemSlotGrid(_capi, inventory, sendPacket, selectiveSlots, bounds), key);
    }

    private GuiComposer Add(GuiElement element, string key)
    {
        if (!Adding)
        {
            return this;
        }

        ElementBounds parent = _parentBounds.Peek();

        if (element.Bounds != parent && element.Bounds.ParentBounds == null)
        {
            parent.WithChild(element.Bounds);
        }

        Elements.Add(element);
        _elementsByKey[key ?? "element-" + ++_autoKey] = element;
        return this;
    }

    /// <summary>
    /// Here composing only lays out the bounds and calls each element's ComposeElements, and
    /// focusFirstElement is ignored; in the game Compose also draws the elements and, when the flag
    /// is true, focuses the first focusable one.
    /// </summary>
    public GuiComposer Compose(bool focusFirstElement = true)
    {
        Bounds.CalcWorldBounds();

        foreach (GuiElement element in Elements)
        {
            element.ComposeElements();
        }

        return this;
    }

    public GuiElement GetElement(string key)
    {
        return _elementsByKey.GetValueOrDefault(key);
    }

    public GuiElementTextInput GetTextInput(string key)
    {
        return (GuiElementTextInput)GetElement(key);
    }

    public GuiElementTextButton GetButton(string key)
    {
        return (GuiElementTextButton)GetElement(key);
    }

    public GuiElementCustomDraw GetCustomDraw(string key)
    {
        return (GuiElementCustomDraw)GetElement(key);
    }

    public GuiElementDynamicText GetDynamicText(string key)
    {
        return (GuiElementDynamicText)GetElement(key);
    }

    public GuiElementSlider GetSlider(string key)
    {
        return (GuiElementSlider)GetElement(key);
    }

    public GuiElementItemSlotGrid GetSlotGrid(string key)
    {
        return (GuiElementItemSlotGrid)GetElement(key);
    }

    public GuiElementScrollbar GetScrollbar(string key)
    {
        return (GuiElementScrollbar)GetElement(key);
    }

    public GuiElementCellList<T> GetCellList<T>(string key)
    {
        return (GuiElementCellList<T>)GetElement(key);
    }

    public void Render(float deltaTime)
    {
        foreach (GuiElement element in Elements.ToArray())
        {
            element.RenderInteractiveElements(deltaTime);
        }
    }

    public void OnMouseDown(MouseEvent args)
    {
        foreach (GuiElement element in Elements.ToArray())
        {
            if (args.Handled)
            {
                return;
            }

            element.OnMouseDown(_capi, args);
        }
    }

    /// <summary>
    /// Mouse moves are dropped in this stub, while the game's composer passes them on to its
    /// elements.
    /// </summary>
    public void OnMouseMove(MouseEvent args)
    {
    }

    public void OnMouseUp(MouseEvent args)
    {
        foreach (GuiElement element in Elements.ToArray())
        {
            if (args.Handled)
            {
                return;
            }

            element.OnMouseUp(_capi, args);
        }
    }

    public void Dispose()
    {
        foreach (GuiElement element in Elements)
        {
            element.Dispose();
        }
    }
}

public interface IGuiElementCell : IDisposable
{
    ElementBounds Bounds { get; }

    void OnRenderInteractiveElements(ICoreClientAPI api, float deltaTime);

    void UpdateCellHeight();

    void OnMouseUpOnElement(MouseEvent args, int elementIndex);
}

public class GuiTab
{
    public string Name;
    public bool Active;
    public int DataInt;
}

public class MouseEvent
{
    public MouseEvent(int x, int y, EnumMouseButton button = EnumMouseButton.None)
    {
        X = x;
        Y = y;
        Button = button;
    }

    public int X { get; }
    public int Y { get; }
    public EnumMouseButton Button { get; }
    public bool Handled { get; set; }
}

public class LoadedTexture : IDisposable
{
    public LoadedTexture(ICoreClientAPI capi)
    {
    }

    public int TextureId { get; set; }

    /// <summary>
    /// Disposing only resets the id here; the game's LoadedTexture also frees the texture on the
    /// graphics card.
    /// </summary>
    public void Dispose()
    {
        TextureId = 0;
    }
}

public enum EnumDialogArea
{
    None,
    CenterMiddle,
    CenterFixed,
    CenterBottom,
    RightTop
}

public enum ElementSizing
{
    Fixed,
    Percentual,
    FitToChildren
}

public enum EnumButtonStyle
{
    Normal,
    Small
}

public enum EnumLinebreakBehavior
{
    Default
}

public class ElementBounds
{
    public ElementBounds ParentBounds;
    public List<ElementBounds> ChildBounds = new();
    public EnumDialogArea Alignment;
    public ElementSizing horizontalSizing;
    public ElementSizing verticalSizing;
    public double percentWidth;
    public double percentHeight;
    public double fixedX;
    public double fixedY;
    public double fixedWidth;
    public double fixedHeight;
    public double fixedOffsetX;
    public double fixedOffsetY;
    public double fixedPaddingX;
    public double fixedPaddingY;

    public static ElementBounds Fill => new() { BothSizing = ElementSizing.Percentual, percentWidth = 1, percentHeight = 1 };

    public ElementSizing BothSizing
    {
        get => horizontalSizing;
        set
        {
            horizontalSizing = value;
            verticalSizing = value;
        }
    }

    public double absX { get; private set; }
    public double absY { get; private set; }
    public double absInnerWidth { get; private set; }
    public double absInnerHeight { get; private set; }
    public double renderX => absX + fixedPaddingX;
    public double renderY => absY + fixedPaddingY;
    public double InnerWidth => absInnerWidth;
    public double InnerHeight => absInnerHeight;
    public double OuterWidth => absInnerWidth + 2 * fixedPaddingX;
    public double OuterHeight => absInnerHeight + 2 * fixedPaddingY;
    public int OuterHeightInt => (int)OuterHeight;

    public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
    {
        return new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
    }

    public ElementBounds WithAlignment(EnumDialogArea alignment)
    {
        Alignment = alignment;
        return this;
    }

    public ElementBounds WithFixedAlignmentOffset(double x, double y)
    {
        fixedOffsetX = x;
        fixedOffsetY = y;
        return this;
    }

    public ElementBounds WithFixedPadding(double padding)
    {
        return WithFixedPadding(padding, padding);
    }

    public ElementBounds WithFixedPadding(double x, double y)
    {
        fixedPaddingX = x;
        fixedPaddingY = y;
        return this;
    }

    public ElementBounds WithFixedSize(double width, double height)
    {
        fixedWidth = width;
        fixedHeight = height;
        return this;
    }

    public ElementBounds WithFixedWidth(double width)
    {
        fixedWidth = width;
        return this;
    }

    public ElementBounds WithFixedHeight(double height)
    {
        fixedHeight = height;
        return this;
    }

    public ElementBounds WithChild(ElementBounds bounds)
    {
        if (bounds != this && !ChildBounds.Contains(bounds))
        {
            ChildBounds.Add(bounds);
            bounds.ParentBounds ??= this;
        }

        return this;
    }

    public ElementBounds WithChildren(params ElementBounds[] bounds)
    {
        foreach (ElementBounds child in bounds)
        {
            WithChild(child);
        }

        return this;
    }

    public ElementBounds CopyOnlySize()
    {
        return new ElementBounds
        {
            horizontalSizing = horizontalSizing,
            verticalSizing = verticalSizing,
            percentWidth = percentWidth,
            percentHeight = percentHeight,
            fixedWidth = fixedWidth,
            fixedHeight = fixedHeight,
            fixedPaddingX = fixedPaddingX,
            fixedPaddingY = fixedPaddingY
        };
    }

    public ElementBounds BelowCopy(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0)
    {
        return CopyMoved(fixedDeltaX, fixedDeltaY + fixedHeight + 2 * fixedPaddingY, fixedDeltaWidth, fixedDeltaHeight);
    }

    public ElementBounds RightCopy(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0)
    {
        return CopyMoved(fixedDeltaX + fixedWidth + 2 * fixedPaddingX, fixedDeltaY, fixedDeltaWidth, fixedDeltaHeight);
    }

    private ElementBounds CopyMoved(double deltaX, double deltaY, double deltaWidth, double deltaHeight)
    {
        ElementBounds copy = CopyOnlySize();
        copy.Alignment = Alignment;
        copy.fixedX = fixedX + deltaX;
        copy.fixedY = fixedY + deltaY;
        copy.fixedWidth += deltaWidth;
        copy.fixedHeight += deltaHeight;
        return copy;
    }

    public bool PointInside(double x, double y)
    {
        return x >= absX && x <= absX + OuterWidth && y >= absY && y <= absY + OuterHeight;
    }

    /// <summary>
    /// No GUI scale is applied in this stub, so positions and sizes are the fixed values as given;
    /// in the game fixed sizes, offsets and paddings are multiplied by the GUI scale.
    /// </summary>
    public void CalcWorldBounds()
    {
        CalcSize();

        ElementBounds parent = ParentBounds;
        double parentWidth = parent?.InnerWidth ?? 0;
        double parentHeight = parent?.InnerHeight ?? 0;

        absX = (parent?.renderX ?? 0) + fixedX + fixedOffsetX + Alignment switch
        {
            EnumDialogArea.CenterMiddle or EnumDialogArea.CenterFixed or EnumDialogArea.CenterBottom => (parentWidth - OuterWidth) / 2,
            EnumDialogArea.RightTop => parentWidth - OuterWidth,
            _ => 0
        };
        absY = (parent?.renderY ?? 0) + fixedY + fixedOffsetY + Alignment switch
        {
            EnumDialogArea.CenterMiddle => (parentHeight - OuterHeight) / 2,
            EnumDialogArea.CenterBottom => parentHeight - OuterHeight,
            _ => 0
        };

        foreach (ElementBounds child in ChildBounds)
        {
            if (child.ParentBounds == this)
            {
                child.CalcWorldBounds();
            }
        }
    }

    private void CalcSize()
    {
        List<ElementBounds> fitted = ChildBounds.Where(child => child.horizontalSizing != ElementSizing.Percentual && child.verticalSizing != ElementSizing.Percentual).ToList();

        if (horizontalSizing == ElementSizing.FitToChildren || verticalSizing == ElementSizing.FitToChildren)
        {
            fitted.ForEach(child => child.CalcSize());
        }

        absInnerWidth = horizontalSizing switch
        {
            ElementSizing.Fixed => fixedWidth,
            ElementSizing.Percentual => (ParentBounds?.InnerWidth ?? 0) * percentWidth,
            _ => fitted.Select(child => child.fixedX + child.fixedOffsetX + child.OuterWidth).DefaultIfEmpty(0).Max()
        };
        absInnerHeight = verticalSizing switch
        {
            ElementSizing.Fixed => fixedHeight,
            ElementSizing.Percentual => (ParentBounds?.InnerHeight ?? 0) * percentHeight,
            _ => fitted.Select(child => child.fixedY + child.fixedOffsetY + child.OuterHeight).DefaultIfEmpty(0).Max()
        };
    }
}

public static class ElementStdBounds
{
    private const double SlotSize = 51;

    public static ElementBounds AutosizedMainDialog => new() { Alignment = EnumDialogArea.CenterMiddle, BothSizing = ElementSizing.FitToChildren };

    public static ElementBounds SlotGrid(EnumDialogArea alignment, double x, double y, int cols, int rows)
    {
        return new ElementBounds { Alignment = alignment, fixedX = x, fixedY = y, fixedWidth = cols * SlotSize, fixedHeight = rows * SlotSize };
    }
}

public class CairoFont
{
    public double[] Color;
    public double UnscaledFontsize;

    public CairoFont(double unscaledFontsize, double[] color)
    {
        UnscaledFontsize = unscaledFontsize;
        Color = color;
    }

    public static CairoFont WhiteDetailText() => new(14, GuiStyle.DialogDefaultTextColor);

    public static CairoFont WhiteSmallText() => new(16, GuiStyle.DialogDefaultTextColor);

    public static CairoFont TextInput() => new(18, GuiStyle.DialogDefaultTextColor);

    public static CairoFont WhiteMediumText() => new(20, GuiStyle.DialogDefaultTextColor);

    public CairoFont WithColor(double[] color)
    {
        Color = (double[])color.Clone();
        return this;
    }

    /// <summary>
    /// Widths are estimated as half the font size per character here, so "abcd" at size 16 gives
    /// 32; in the game Cairo measures the real glyphs of the text.
    /// </summary>
    public TextExtents GetTextExtents(string text)
    {
        return new TextExtents { Width = text.Length * UnscaledFontsize / 2, YBearing = -UnscaledFontsize * 0.75 };
    }
}

public static class GuiStyle
{
    public static double ElementToDialogPadding => 20;
    public static double DialogToScreenPadding => 10;
    public static double[] DialogDefaultTextColor => [0.88, 0.84, 0.78, 1];
    public static double[] DialogLightBgColor => [0.25, 0.2, 0.17, 0.75];
    public static double[] DialogBorderColor => [0, 0, 0, 0.3];
    public static double[] ErrorTextColor => [1, 0.5, 0.5, 1];
    public static string ErrorTextColorHex => "#ff8080";
    public static double[] LinkTextColor => [0.5, 0.75, 1, 1];
}

public class TextDrawUtil
{
    private const double LineHeight = 1.2;

    /// <summary>
    /// This stub estimates line count from each line's estimated width divided by the box width,
    /// not by breaking at words as the game does, so heights can differ from the game's.
    /// </summary>
    public double GetMultilineTextHeight(CairoFont font, string text, double width, EnumLinebreakBehavior linebreak = EnumLinebreakBehavior.Default)
    {
        int lines = text.Split('\n').Sum(line => width <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(font.GetTextExtents(line).Width / width)));
        return lines * font.UnscaledFontsize * LineHeight;
    }

    /// <summary>
    /// Draws nothing in this stub; in the game it wraps the text to boxWidth and draws it into the
    /// context.
    /// </summary>
    public void AutobreakAndDrawMultilineTextAt(Context ctx, CairoFont font, string text, double posX, double posY, double boxWidth)
    {
    }
}
