/*
 * Client dialog for an anvil pile block entity with two single-slot grids, with inventory slot 1
 * (planchet) drawn above slot 0 (anvil). The constructor opens the inventory for the player and
 * builds the layout. While the dialog is open, each slot change queues a rebuild on the main
 * thread, and slot clicks are forwarded to the block entity as network packets. The handler is
 * subscribed in OnGuiOpened and removed in OnGuiClosed, so rebuilds only happen while the dialog
 * is shown.
 */
using Coinage.Inventory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.Gui;

internal class GuiAnvilPile : GuiDialogBlockEntity
{
    public GuiAnvilPile(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPosition, ICoreClientAPI capi) : base(dialogTitle, inventory, blockEntityPosition, capi)
    {
        // A second dialog for the same block entity stops here, so the inventory is not opened
        // again and no layout is built.
        if (IsDuplicate)
        {
            return;
        }

        capi.World.Player.InventoryManager.OpenInventory(Inventory);

        SetupDialog();
    }

    void OnInventorySlotModified(int slotid)
    {
        // The rebuild is queued to the main thread under a named task rather than run inside the
        // slot event.
        capi.Event.EnqueueMainThreadTask(SetupDialog, "setupanvilpiledialog");
    }

    private void SetupDialog()
    {
        ItemSlot hoveredSlot = capi.World.Player.InventoryManager.CurrentHoveredSlot;

        // A slot of this dialog under the cursor gets a leave event before the composer is thrown
        // away, and is kept so hover can be restored after the rebuild; a hovered slot of any
        // other inventory is dropped.
        if (hoveredSlot != null && hoveredSlot.Inventory == Inventory)
        {
            capi.Input.TriggerOnMouseLeaveSlot(hoveredSlot);
        }
        else
        {
            hoveredSlot = null!;
        }

        var ElementInvBounds = ElementBounds.Fixed(0, 0, 90, 200);
        var anvilSlotBounds = ElementStdBounds.SlotGrid(EnumDialogArea.None, 22, 120, 1, 1);
        var planchetSlotBounds = ElementStdBounds.SlotGrid(EnumDialogArea.None, 22, 50, 1, 1);

        var DialogInvBounds = ElementBounds.Fill
            .WithFixedPadding(GuiStyle.ElementToDialogPadding);

        DialogInvBounds.BothSizing = ElementSizing.FitToChildren;
        DialogInvBounds.WithChildren(ElementInvBounds);

        var dialogBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.RightTop)
            .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0);

        ClearComposers();
        SingleComposer = capi.Gui
            .CreateCompo("bepile" + BlockEntityPosition?.ToString(), dialogBounds)
            .AddShadedDialogBG(DialogInvBounds, true, 5, 0.75f)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
            .BeginChildElements(DialogInvBounds)
                .AddItemSlotGrid(Inventory, SendInvPacket, 1, new int[] { 0 }, anvilSlotBounds, "anvilSlot")
                .AddItemSlotGrid(Inventory, SendInvPacket, 1, new int[] { 1 }, planchetSlotBounds, "planchetSlot")
            .EndChildElements()
            .Compose();

        // Replaying a mouse move at the current cursor position lets the new slot grid pick up the
        // hover again.
        if (hoveredSlot != null)
        {
            SingleComposer.OnMouseMove(new MouseEvent(capi.Input.MouseX, capi.Input.MouseY));
        }
    }

    private void SendInvPacket(object p)
    {
        capi.Network.SendBlockEntityPacket(
            BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z,
            p
        );
    }

    private void OnTitleBarClose()
    {
        TryClose();
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        Inventory.SlotModified += OnInventorySlotModified;
    }

    public override void OnGuiClosed()
    {
        Inventory.SlotModified -= OnInventorySlotModified;

        var anvilSlotGrid = SingleComposer.GetSlotGrid("anvilSlot");
        var planchetSlotGrid = SingleComposer.GetSlotGrid("planchetSlot");

        anvilSlotGrid.OnGuiClosed(capi);
        planchetSlotGrid.OnGuiClosed(capi);

        base.OnGuiClosed();
    }
}
