/*
 * Admin dialog listing coin designs or coin shapes by id in a scrollable cell list, with one tab
 * for each kind. Each compose rebuilds the whole dialog for the current tab and asks the mod
 * system for all ids of that kind. The reply fills the list, sizes the scrollbar and clears the
 * loading flag that blocks tab switching until then. While open, the dialog listens for designs
 * and shapes loaded by the mod system and reloads the list when one it shows arrives.
 */
using Coinage.Classes.Enums;
using Coinage.Database.Entities;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using static Vintagestory.API.Client.GuiElement;

namespace Coinage.Gui;

internal class GuiCoinAdmin : GuiDialog
{
    /// <summary>
    /// Which kind the dialog shows; it starts at the enum's default value and is later set from the
    /// clicked tab index.
    /// </summary>
    private EnumRequestThing _tabThing;
    private GuiElementCellList<long> _listElement = null!;
    private long[] _ids = [];
    /// <summary>
    /// True from each compose until its fetch reply arrives; tab clicks are ignored meanwhile.
    /// </summary>
    private bool _isLoading = true;

    public override string ToggleKeyCombinationCode => "";

    public GuiCoinAdmin(ICoreClientAPI capi) : base(capi)
    {
        ComposeGuis();
    }

    private GuiTab[] Tabs => [
        new GuiTab { Name = LangUtils.Get("admindialog-tab-design"), Active = _tabThing == EnumRequestThing.Design },
        new GuiTab { Name = LangUtils.Get("admindialog-tab-shape"), Active = _tabThing == EnumRequestThing.Shape, DataInt = 1 }
    ];

    private void ComposeGuis()
    {
        ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);

        ElementBounds bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bgBounds.BothSizing = ElementSizing.FitToChildren;

        ElementBounds bounds = ElementBounds.Fixed(0, 0, scaled(400), scaled(30));
        // The list area sits below the 30-unit tab row and is 300 units tall; the list takes its
        // width less 20, and the 20-wide scrollbar fills that gap on its right.
        ElementBounds clipBounds = bounds.BelowCopy().WithFixedHeight(scaled(300));
        ElementBounds listBounds = clipBounds.CopyOnlySize().WithFixedWidth(clipBounds.fixedWidth - 20);
        ElementBounds scrollbarBounds = listBounds.RightCopy().WithFixedWidth(20);

        CairoFont font = CairoFont.WhiteMediumText();
        CairoFont hoverFont = CairoFont.WhiteMediumText().WithColor(GuiStyle.LinkTextColor);
        CairoFont tabFont = CairoFont.TextInput();

        ClearComposers();
        SingleComposer = capi.Gui.CreateCompo("coin-admindialog", dialogBounds)
            .AddShadedDialogBG(bgBounds)
            .AddDialogTitleBar(LangUtils.Get("admindialog-title"), () => TryClose())
            .BeginChildElements(bgBounds)
                .AddHorizontalTabs(Tabs, bounds, HandleTabClicked, font, hoverFont)
                .BeginClip(clipBounds)
                .AddInset(clipBounds.CopyOnlySize(), 4)
                .AddIf(_tabThing == EnumRequestThing.Design)
                    .AddCellList<long>(listBounds, HandleCreateDesignCell, key: "list")
                .EndIf()
                .AddIf(_tabThing == EnumRequestThing.Shape)
                    .AddCellList<long>(listBounds, HandleCreateShapeCell, key: "list")
                .EndIf()
                .EndClip()
                .AddVerticalScrollbar(HandleScroll, scrollbarBounds, "scrollbar")
            .EndChildElements()
            .Compose();
        _listElement = SingleComposer.GetCellList<long>("list");

        capi.ModLoader.GetModSystem<CoinageModSystem>().FetchAllCoinData(_tabThing, res =>
        {
            _ids = res.ThingIds ?? [];
            _listElement.ReloadCells(_ids);
            // The scrollbar compares the visible clip height with the list's full height, which is
            // only known after the cells are loaded.
            SingleComposer.GetScrollbar("scrollbar").SetHeights((float)clipBounds.fixedHeight, (float)_listElement.Bounds.fixedHeight);
            _isLoading = false;
        });
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        CoinageModSystem modSystem = capi.ModLoader.GetModSystem<CoinageModSystem>();
        modSystem.OnCoinDesignLoaded += HandleDesignLoaded;
        modSystem.OnCoinShapeLoaded += HandleShapeLoaded;
    }

    public override void OnGuiClosed()
    {
        CoinageModSystem modSystem = capi.ModLoader.GetModSystem<CoinageModSystem>();
        modSystem.OnCoinDesignLoaded -= HandleDesignLoaded;
        modSystem.OnCoinShapeLoaded -= HandleShapeLoaded;
        base.OnGuiClosed();
    }

    private void HandleDesignLoaded(CoinDesign design) => ReloadLoadedCell(EnumRequestThing.Design, design.Id);

    private void HandleShapeLoaded(CoinShape shape) => ReloadLoadedCell(EnumRequestThing.Shape, shape.Id);

    private void ReloadLoadedCell(EnumRequestThing thing, long id)
    {
        // Cells are reloaded only when the loaded item is of the shown kind and its id is in the
        // current list, so unrelated loads cause no redraw.
        if (_tabThing == thing && _ids.Contains(id))
        {
            _listElement.ReloadCells(_ids);
        }
    }

    private void HandleTabClicked(int index)
    {
        if (_isLoading)
        {
            return;
        }

        // The tab index is cast straight to the enum, so the tab order (design first, shape
        // second) must match the enum's order.
        _tabThing = (EnumRequestThing)index;
        _isLoading = true;
        ComposeGuis();
    }

    private void HandleScroll(float scrollValue)
    {
        // Scrolling shifts the list up by the scroll value inside the clip; world bounds must be
        // recalculated for the shift to show.
        _listElement.Bounds.fixedY = 0 - scrollValue;
        _listElement.Bounds.CalcWorldBounds();
    }

    private IGuiElementCell HandleCreateDesignCell(long id, ElementBounds bounds)
    {
        return new GuiElementDesignDetailCell(capi, bounds, CollectibleUtils.GetCoinDesign(id), () =>
        {
            Logger.Notification("ASDA");
        });
    }

    private IGuiElementCell HandleCreateShapeCell(long id, ElementBounds bounds)
    {
        return new GuiElementDesignDetailCell(capi, bounds, new() { Id = id, Name = CollectibleUtils.GetCoinShape(id)?.Name, VoxelMap = new ushort[Constants.GridSquaresMax] }, () =>
        {
            Logger.Notification("AAA");
        });
    }

}
